/*
 * Runs the splash steps before login. DownloadUserChkOpen brings the language panel on screen and
 * keeps a callback. BtnLanguage stores the chosen language, parks the panel again and runs that
 * callback. The SettingLanguage coroutine then performs server init, a version check, the language
 * image load and the language text load, strictly in that order. An unexpected result at any step
 * opens an error popup and ends the coroutine, so the given action runs only after every step has
 * succeeded.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace MO.Splash
{
  /// <summary>
  /// Language choice on the first start, then the server's init values, the language pack and the
  /// language texts before login.
  /// </summary>
  public class DownloadUserChk : MonoBehaviour
  {
    /// <summary>
    /// Parks the panel 8000 units to the side to hide it, instead of deactivating it.
    /// </summary>
    readonly Vector2 v2LanguagePos = new Vector2(8000, 0);
    public RectTransform rectLanguage;
    /// <summary>
    /// A single CacheChk serves the directory check and every load step.
    /// </summary>
    CacheChk cacheChk = new CacheChk();
    UnityAction languageAction;

    public void DirectoryCacheChk()
    {
      cacheChk.DirectoryCacheChk();
    }

    public void DownloadUserChkOpen( UnityAction action )
    {
      languageAction = action;
      rectLanguage.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// no is an index of GM.Ins.languageStr; SystemUrl saves it together with the server address.
    /// </summary>
    public void BtnLanguage( int no )
    {
      GM.Ins.language = no;
      GM.Ins.SystemUrl( no );
      rectLanguage.anchoredPosition = v2LanguagePos;
      if ( languageAction != null )
        languageAction.Invoke();
    }

    public IEnumerator SettingLanguage( UnityAction action )
    {
      string result = null;
      // The result comes back through the lambda. If the callback is never called it stays null,
      // and the fallback code "initNetError" is shown.
      yield return StartCoroutine( cacheChk.CacheChkInit( x => result = x ) );
      if ( result != "initSuccess" )
      {
        NetError( result ?? "initNetError" );
        yield break;
      }

      // When the server reports a newer update_ver than the app has, the update text is shown and
      // the coroutine stops before any language data is loaded.
      if ( GM.Ins.init.update_ver > SM.ins.GetUpdateVer )
      {
        result = null;
        yield return StartCoroutine( new Notice().VerUpdateUrlText( x => result = x ) );
        if ( result == null )
          NetError( "initNetError" );
        else
          SM.ins.msgPopup.SplashMsgPopupOpen( result, null, false );
        yield break;
      }

      result = null;
      // The first callback passes load progress on to the download display.
      yield return StartCoroutine( cacheChk.LanguageImageLoad( x => LoadingPopup.Ins.Download( true, x ), x => result = x ) );
      if ( result != "langImageSuccess" )
      {
        NetError( result ?? "langImageNetError" );
        yield break;
      }

      result = null;
      yield return StartCoroutine( cacheChk.LanguageTextLoad( x => result = x ) );
      if ( result != "langTextSuccess" )
      {
        NetError( result ?? "langTextNetError" );
        yield break;
      }

      SM.ins.chkLanguageText = true;
      // languageUI is a delegate that may be unset, so it is checked for null before it is called.
      if ( GM.Ins.languageUI != null )
        GM.Ins.languageUI();
      LoadingPopup.Ins.LoadingExeChange();
      action();
    }

    void NetError( string msg )
    {
      // msg is a result code, translated by Member.LanguageMsg. The popup's button hands control
      // to SM.ins.LanguageNetError.
      SM.ins.msgPopup.SplashMsgPopupOpen( Member.LanguageMsg( msg ), SM.ins.LanguageNetError, false );
    }
  }
}
