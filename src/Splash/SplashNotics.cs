/*
 * Runs the splash screen's sequence of urgent notice, tutorial and regular notices before loading
 * starts. Init shows the urgent notice when it is flagged and otherwise goes to TutorialChk, which
 * closing the urgent notice also reaches. TutorialChk loads the saved per-notice dates and flags,
 * shows the five-page tutorial if it is due, and otherwise calls NoticsOpen. NoticsOpen advances
 * one notice per call, skipping hidden ones, and at the end saves the slots and calls
 * SM.ins.loading.SetStart. The tutorial can also be reopened from a button; closing it then hides
 * the panels instead of continuing the sequence.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
namespace MO.Splash
{
  public class SplashNotics : MonoBehaviour
  {
    readonly Vector2 v2NoticsPos = new Vector2(8000, 0);
    public RectTransform rectNotics;
    public RectTransform rectTutorial;
    public RectTransform rectUrgent;
    public SplashSnapRect splashSnap;
    public GameObject objLoading;
    public GameObject objNext;
    public GameObject objBtnTutorial;
    public Image imgNotics;
    public Image imgUrgent;
    public Image[] imgTutorial;
    public Image imgLoading;
    string[] strDate;
    string[] strChk;
    int loadingCount;

    bool noticsChk;
    int noticeCount;
    bool tutorialSelfOpen = true;

    //셋팅
    public void Init()
    {
      // 오픈 초기화
      objBtnTutorial.GetComponent<RectTransform>().anchoredPosition = new Vector2(-781, 439);
      objBtnTutorial.SetActive(false);

      // While urgent is 1, the sequence stops here until BtnUrgentClose moves the panels away and
      // resumes at TutorialChk.
      if ( GM.Ins.init.urgent == 1 )
      {
        rectUrgent.anchoredPosition = Vector2.zero;
        rectNotics.anchoredPosition = Vector2.zero;
        StartCoroutine( new Notice().NoticeImg( ((GM.Ins.app)?"MOPUrgent_":"MODUrgent_"), imgUrgent, null ));
        return;
      }

      TutorialChk();
    }

    //튜토리얼
    public void BtnUrgentClose()
    {
      rectNotics.anchoredPosition = v2NoticsPos;
      rectUrgent.anchoredPosition = new Vector2(0, 3000);
      TutorialChk();
    }

    /// <summary>
    /// Dates and flags are pipe-separated lists of slots, one per notice. The defaults hold four
    /// entries; NoticsDate adds a slot for each notice past them.
    /// </summary>
    void TutorialChk()
    {
      // 첫 시작 공지 데이터 세팅
      strDate = PlayerPrefs.GetString("NoticsDate_new", "2020-01-30 AM 12:00:00|2020-01-30 AM 12:00:00|2020-01-30 AM 12:00:00|2020-01-30 AM 12:00:00").Split('|');
      strChk = PlayerPrefs.GetString("NoticsChk_new", "0|0|0|0").Split('|');

      rectNotics.anchoredPosition = Vector2.zero;
      // The tutorial opens by itself only until BtnTutorialClose stores TutorialChk as 1, and only
      // when init.tutorial is non-zero.
      if ( PlayerPrefs.GetInt( "TutorialChk", 0 ) == 0 && GM.Ins.init.tutorial != 0 )
      {
        objLoading.SetActive( true );
        rectTutorial.anchoredPosition = Vector2.zero;

        for ( int i = 0 ; i < 5 ; i++ )
          StartCoroutine( new Notice().NoticeImg( ((GM.Ins.app)?"MOPTutorial_":"MODTutorial_") + (i + 1) + "_" ,imgTutorial[i] ,ImageTutorialResult ));
      }
      else
      {
        NoticsOpen();
      }
    }

    void ImageTutorialResult( int no )
    {
      // Counts the callbacks from the tutorial image loads; once five have arrived, the spinner is
      // hidden and the next button is shown.
      loadingCount += 1;
      if ( loadingCount >= 5 )
      {
        objLoading.SetActive( false );
        objNext.SetActive( true );
      }
    }

    public void BtnTutorialOpen()
    {
      tutorialSelfOpen = false;
      rectNotics.anchoredPosition = Vector2.zero;

      objLoading.SetActive( true );
      splashSnap.BtnSetPosition();
      rectTutorial.anchoredPosition = Vector2.zero;
      objBtnTutorial.SetActive( false );

      // Only the first and last pages are checked; if both already have sprites, the earlier load
      // is reused and nothing is fetched.
      if ( imgTutorial[0].sprite && imgTutorial[4].sprite )
      {
        objLoading.SetActive( false );
      }
      else
      {
        for ( int i = 0 ; i < 5 ; i++ )
          StartCoroutine( new Notice().NoticeImg( ((GM.Ins.app)?"MOPTutorial_":"MODTutorial_") + (i + 1) + "_" ,imgTutorial[i] ,ImageTutorialResult ));
      }
    }

    public void BtnTutorialClose()
    {
      PlayerPrefs.SetInt( "TutorialChk", 1 );
      rectTutorial.anchoredPosition = new Vector2(0, 1500);

      // tutorialSelfOpen stays true only when the tutorial opened during the startup sequence,
      // which must then go on to the notices; BtnTutorialOpen clears it.
      if ( tutorialSelfOpen )
      {
        NoticsOpen();
      }
      else
      {
        rectNotics.anchoredPosition = v2NoticsPos;
        if ( GM.Ins.init.tutorial != 0 )
          objBtnTutorial.SetActive( true );
      }
    }

    void NoticeImgResult( int no )
    {}
    /// <summary>
    /// Steps through the notices recursively, one per call, and skips any that were dismissed
    /// within the hide window. Once the count is reached, it saves all the slots and starts
    /// loading.
    /// </summary>
    void NoticsOpen()
    {
      // noticeCount is 1-based in the image name, and the slot index is noticeCount - 1. With
      // notics 3, calls show notices 1, 2 and 3 unless hidden, and the fourth call finishes. A
      // shown notice waits for SplashNoticsClose or NoticsChk to call this again.
      if ( GM.Ins.init.notics > noticeCount )
      {
        noticeCount++;
        if ( !NoticsDate( noticeCount - 1 ))
          StartCoroutine( new Notice().NoticeImg( (GM.Ins.app ? "MOPNotice_" : "MODNotice_") + noticeCount + "_" ,imgNotics ,NoticeImgResult ));
        else
          NoticsOpen();
      }
      else
      {
        // The slots, including any added by NoticsDate, are written back only when the sequence
        // ends.
        PlayerPrefs.SetString("NoticsDate_new", string.Join("|", strDate));
        PlayerPrefs.SetString("NoticsChk_new", string.Join("|", strChk));

        rectNotics.anchoredPosition = v2NoticsPos;
        // After the notices, the tutorial button appears only when init.tutorial is above 1.
        if ( GM.Ins.init.tutorial > 1 )
          objBtnTutorial.SetActive( true );
        
        SM.ins.loading.SetStart();
      }
    }

    public void SplashNoticsClose()
    {
      NoticsOpen();
    }

    bool NoticsDate( int no )
    {
      // A notice past the saved slots gets a new one, shown and dated as the defaults are.
      if ( no >= strChk.Length )
      {
        Array.Resize( ref strChk, no + 1 );
        strChk[no] = "0";
      }
      if ( no >= strDate.Length )
      {
        Array.Resize( ref strDate, no + 1 );
        strDate[no] = "2020-01-30 AM 12:00:00";
      }
      // Any stored flag other than "0" counts as hidden.
      noticsChk = ( strChk[no].Equals( "0" ) ? false : true );

      string curDate = DateTime.Now.ToString();
      string preDate = strDate[no];

      DateTime cT = DateTime.Parse( curDate );
      DateTime pT = DateTime.Parse( preDate );
      TimeSpan tS = cT - pT; 

      // The date is kept as text from DateTime.Now.ToString and parsed back, and TimeSpan.Days
      // counts whole days. A slot stamped 3 days ago gives Days 3, which clears the flag and
      // restamps the slot; 2 days 23 hours gives Days 2 and keeps the flag.
      if ( tS.Days > 2 )
      {
        noticsChk = false;
        strChk[no] = "0";
        strDate[no] = curDate;
      }

      return noticsChk;
    }

    public void NoticsChk()
    {
      // Marks the notice now showing as hidden; its date slot is left alone, so the hide window
      // runs from the date last stamped by NoticsDate.
      strChk[noticeCount - 1] = "1";
      NoticsOpen();
    }
  }
}
