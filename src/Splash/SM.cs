/*
 * Drives the splash scene's startup. Awake stores the instance in the static ins field, creates
 * the DB and AssetDataLoad objects exposed by the two getters, and caches components from the
 * assigned objects. Start then applies the saved settings, and either reuses a saved language or
 * asks DownloadUserChk for one. Both paths end in UserChkResult, which shows one effect and runs
 * the language coroutine; when that finishes, it calls ApplicationLogin to choose auto login, the
 * login form or the manager load. Other scripts reach this object through SM.ins, so they depend
 * on Awake having run first.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MO.Splash
{
  public class SM : MonoBehaviour
  {
    [Header("업데이트 버젼 (Pianl : 15, Drum : 18)")]
    [SerializeField] int updateVer = 15;
    public int GetUpdateVer
    {
      get { return updateVer; }
    }

    public GameObject objLoading;
    public GameObject objMember;
    public GameObject objMsgPopup;
    public GameObject objDownLoadUserChk;
    public GameObject[] objEffect;
    public AudioMixer audioMixer;

    DB database;
    AssetDataLoad assetDataLoad;

    [Header( "케시 삭제시 = true" )]
    [SerializeField] bool CacheClear;
    [Header( "씬포함(ios) = true, 씬 별도 = false" )]
    [SerializeField] bool SceneLoad;
    [Header( "피아노 = true, 드럼 = false" )]
    [SerializeField] bool Instrument;

    [HideInInspector] public bool chkLanguageText = false;
    public static SM ins;
    [HideInInspector] public Loading loading;
    [HideInInspector] public Member member;
    [HideInInspector] public SplashMsgPopup msgPopup;
    [HideInInspector] public SplashNotics splashNotics;
    [HideInInspector] public DownloadUserChk downloadUserChk;
    
    void Start()
    {
      // Wipes every PlayerPrefs key, including the language and login keys read later in Start,
      // and also clears the asset cache.
      if ( CacheClear )
      {
        PlayerPrefs.DeleteAll();
        Caching.ClearCache();
      }

      GM.Ins.SceneLoad = SceneLoad;
      chkLanguageText = false;

      downloadUserChk.DirectoryCacheChk();
      GM.Ins.app = Instrument;
      //SoundVolume 값
      for ( int i = 0; i <5; i++)
        GM.Ins.SoundVolume[i] = PlayerPrefs.GetInt("SoundSetting_" + i, 60);

      // The five volumes read just above default to 60 when no SoundSetting_0 to SoundSetting_4
      // key is saved, and map by index to the Master, BGM, MR, Voice and Effect mixer parameters
      // through MixerSoundVolumeSetting.
      audioMixer.SetFloat("Master", GM.Ins.MixerSoundVolumeSetting( GM.Ins.SoundVolume[0] ));
      audioMixer.SetFloat("BGM", GM.Ins.MixerSoundVolumeSetting( GM.Ins.SoundVolume[1] ));
      audioMixer.SetFloat("MR", GM.Ins.MixerSoundVolumeSetting( GM.Ins.SoundVolume[2] ));
      audioMixer.SetFloat("Voice", GM.Ins.MixerSoundVolumeSetting( GM.Ins.SoundVolume[3] ));
      audioMixer.SetFloat("Effect", GM.Ins.MixerSoundVolumeSetting( GM.Ins.SoundVolume[4] ));

      //언어 체크
      if ( PlayerPrefs.HasKey("DownLoadUserChk")  )
      {
        // The saved value is both the language index and the sign that a language was already
        // chosen, so the choice popup is skipped.
        GM.Ins.language = PlayerPrefs.GetInt("DownLoadUserChk");
        UserChkResult();
      }
      else
      {
        downloadUserChk.DownloadUserChkOpen( UserChkResult );
      }
    }

    void UserChkResult()
    {
      // 국가언어 기능으로 어플리케이션 리로딩
      if ( GM.Ins.app )
        objEffect[0].SetActive( true );
      else
        objEffect[1].SetActive( true );

      StartCoroutine( downloadUserChk.SettingLanguage( ApplicationLogin ) );
    }

    /// <summary>
    /// Reruns the same language coroutine without replaying the effect, so the step can be retried.
    /// </summary>
    public void LanguageNetError()
    {
      StartCoroutine( downloadUserChk.SettingLanguage( ApplicationLogin ) );
    }


    void ApplicationLogin()
    {
      GM.Ins.SystemReSet();
      member.Init();

      // A missing MANAGER_SAVE key reads as 0, so the normal login path is the default; auto login
      // also needs a saved ACCOUNT_Key and AUTOLOGIN set to 1.
      if ( PlayerPrefs.GetInt( "MANAGER_SAVE" ) == 0 )
      {
        //자동로그인
        if ( PlayerPrefs.HasKey( "ACCOUNT_Key" ) && PlayerPrefs.GetInt( "AUTOLOGIN" ) == 1 )
        {
          loading.DownloadDisplay( true );
          member.MemberAutoLogin();
        }
        else
        {
          member.LoginForm( true );
        }
      }
      else
      {
        loading.ManagerLoad();
      }

    }

    private void Awake()
    {
      ins = this;

      if ( !Screen.fullScreen )
        Screen.fullScreen = true;

      database = new DB();
      assetDataLoad = new AssetDataLoad();

      GM.Ins.languageUI = null;
      //Download
      loading = objLoading.GetComponent<Loading>();
      // Member
      member = objMember.GetComponent<Member>();
      //개방
      msgPopup = objMsgPopup.GetComponent<SplashMsgPopup>();

      // Both popup components are taken from the same object, objMsgPopup.
      splashNotics = objMsgPopup.GetComponent<SplashNotics>();
      downloadUserChk = objDownLoadUserChk.GetComponent<DownloadUserChk>();

      // Both effects start hidden, and UserChkResult later turns one of them on.
      objEffect[0].SetActive( false );
      objEffect[1].SetActive( false );
    }

    public DB GetDB
    {
      get
      {
        return database;
      }

    }
    public AssetDataLoad GetDataLoad
    {
      get
      {
        return assetDataLoad;
      }
    }
  }
}
