/*
 * On start, sets an orthographic camera's size to 5 or to GM.Ins.f_cameraSetting, depending on
 * GM.Ins.b_cameraOr. Perspective cameras are left unchanged.
 */
using UnityEngine;


namespace MO {
	public class UICameraScreenSize :MonoBehaviour
	{
		Camera MOPUICamera;
		void Start()
		{
			MOPUICamera = GetComponent<Camera>();

			if (MOPUICamera.orthographic)
			{
				if (GM.Ins.b_cameraOr)
				{
					MOPUICamera.orthographicSize = 5;
				}
				else
				{
					MOPUICamera.orthographicSize = GM.Ins.f_cameraSetting;
				}
			}
		}
	}
}
