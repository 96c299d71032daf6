using UnityEngine;

namespace MO.Splash
{
  /// <summary>
  /// The tutorial's pages, side by side in one content rect.
  /// </summary>
  public class SplashSnapRect : MonoBehaviour
  {
    public RectTransform rectContent;

    public void BtnSetPosition()
    {
      rectContent.anchoredPosition = Vector2.zero;
    }
  }
}
