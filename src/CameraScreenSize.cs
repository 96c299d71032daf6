/*
 * Sets an orthographic camera's size once at start: 5.4 when b_cameraOr is set, otherwise derived
 * from the screen aspect.
 */
using UnityEngine;
namespace MO
{
	public class CameraScreenSize : MonoBehaviour
	{
		private Camera MOPCamera;

		private void Start()
		{
			MOPCamera = GetComponent<Camera>();
			if (MOPCamera.orthographic)
			{
				float w = Screen.width;
				float h = Screen.height;
				// At 1920x1080 this gives 1920/(1.778*200) = 5.4.
				float size = 1920f / (w / h * 200f);
				if(GM.Ins.b_cameraOr){
					MOPCamera.orthographicSize = 5.4f;
				}else{
					MOPCamera.orthographicSize = size;
				}
			}
		}
	}
}
