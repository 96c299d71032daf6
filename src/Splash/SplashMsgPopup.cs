/*
 * Message popup that is shown by moving its rect to the origin and hidden by moving it to an
 * offscreen position, with one callback for OK and one for close. Each button runs only its own
 * callback and then clears both, so no callback outlives the opening that set it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace MO.Splash
{
  public class SplashMsgPopup : MonoBehaviour
  {
    private readonly Vector2 v2MusicChoicePos = new Vector2(0, 4000);
    public RectTransform rectMsgPopup;
    public Text textMsg;
    public GameObject objClose;
    UnityAction action;
    private UnityAction closeAction;

    public void SplashMsgPopupOpen( string msg, UnityAction action = null, bool btnclose = true
       , UnityAction closeAction = null )
    {
      this.action = action;
      this.closeAction = closeAction;

      textMsg.text = msg;
      objClose.SetActive( btnclose );

      rectMsgPopup.anchoredPosition = Vector2.zero;
    }

    public void SplashMsgPopupClose()
    {
      if ( closeAction != null )
      {
        closeAction.Invoke();
      }
      action = null;
      closeAction = null;

      rectMsgPopup.anchoredPosition = v2MusicChoicePos;
    }

    public void SplashMsgPopupOk()
    {
      if ( action != null )
      {
        action.Invoke();
      }
      action = null;
      closeAction = null;
      rectMsgPopup.anchoredPosition = v2MusicChoicePos;
    }
  }
}
