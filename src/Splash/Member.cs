/*
 * Shows the login form by moving it to the screen origin and hides it by moving it 8000 units
 * aside. Manual login, automatic login and sign-up each start a DB coroutine whose result string
 * comes back to a handler here. A "Success" login sets the AUTOLOGIN preference, hides the form,
 * shows the download display and starts the notices. A failed automatic login opens the form
 * instead. Other failures show the translated message from LanguageMsg, which other splash classes
 * also use.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MO.Splash
{
  /// <summary>
  /// The login and sign-up form of the splash.
  /// </summary>
  public class Member : MonoBehaviour
  {
    readonly Vector2 v2MemberPos = new Vector2(8000, 0);
    public RectTransform rectMember;
    public InputField inputId;
    public InputField inputPw;
    public InputField inputName;

    public void Init()
    {
      inputId.text = "";
      inputPw.text = "";
      inputName.text = "";
      LoginForm( false );
    }

    public void LoginForm( bool open )
    {
      rectMember.anchoredPosition = open ? Vector2.zero : v2MemberPos;
    }

    public void BtnLogin()
    {
      StartCoroutine( SM.ins.GetDB.IEServerMOLogin( inputId.text, inputPw.text, LoginResult ) );
    }

    public void BtnMembership()
    {
      // The sign-up result is only shown as a message. The form stays open, so the user still has
      // to log in afterwards.
      StartCoroutine( SM.ins.GetDB.IEServerMembership( inputId.text, inputPw.text, inputName.text, "0", MsgOpen ) );
    }

    public void MemberAutoLogin()
    {
      StartCoroutine( SM.ins.GetDB.IEServerMOAutoLogin( AutoLoginResult ) );
    }

    void LoginResult( string result )
    {
      if ( result == "Success" )
      {
        PlayerPrefs.SetInt( "AUTOLOGIN", 1 );
        LoginForm( false );
        SM.ins.loading.DownloadDisplay( true );
        SM.ins.splashNotics.Init();
      }
      else
      {
        MsgOpen( result );
      }
    }

    void AutoLoginResult( string result )
    {
      if ( result == "Success" )
      {
        // Sends a successful automatic login through LoginResult, so both login paths end the same
        // way.
        LoginResult( result );
      }
      else
      {
        SM.ins.loading.DownloadDisplay( false );
        LoginForm( true );
      }
    }

    void MsgOpen( string result )
    {
      SM.ins.msgPopup.SplashMsgPopupOpen( LanguageMsg( result ) );
    }

    /// <summary>
    /// The language text under a result code, or the code itself where there is none.
    /// </summary>
    public static string LanguageMsg( string code )
    {
      string text;
      // Before the language texts are loaded, languageText can be null, and the code itself is
      // returned. Stored texts hold a backslash followed by n, which is turned into a real line
      // break.
      if ( GM.Ins.languageText != null && GM.Ins.languageText.TryGetValue( code, out text ) )
        return text.Replace( "\\n", "\n" );
      return code;
    }
  }
}
