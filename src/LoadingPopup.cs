/*
 * Keeps one loading overlay alive across scene loads and holds per-account lists and settings next
 * to it. Awake keeps the first instance, renames it "DontObject" so later copies destroy
 * themselves, and builds the note and note-line pools. FadeInOut runs a roughly one-second alpha
 * fade on the background through a coroutine and then calls the caller's action, while Download
 * drives a progress bar. Favorites and study-finished songs are kept in local lists and synced
 * with server endpoints by POST coroutines sending the stored account key. A one-minute timer
 * counts down the account's free-pass count.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using System.Text;
using System;
using MO.GamePlay;

namespace MO
{
    // 게임 서버 로딩 팝업
    public class LoadingPopup : MonoBehaviour
    {
        /// <summary>
        /// Size of the note pool NoteCreate builds in Awake, so it must be set before the object
        /// wakes; 300 notes are created by default.
        /// </summary>
        public int notePrefabTotalNum = 300;        // 노트 프리팹 총수
        public int finishLimit = 100;               // 학습완료곡 갯수현황

        /// <summary>
        /// Set only by the first Awake that finds no "DontObject"; Ins returns null before that.
        /// </summary>
        static LoadingPopup _instance;              // 싱글톤

        // 로딩 UI 및 효과
        private Color color = Color.black;          // 페이드 색상
        public RectTransform rectLoading;           // 로딩 오브젝트
        public Image imgBackground;                 // 로딩 페이드할 백그라운드
        public Animator anim;                       // 로딩 애니메이션
        public GameObject objDownload;              // 다운로드 오브젝트
        public GameObject objTip;                   // Tip 오브젝트

        public Image imgDownload;
        public Image imgLogo;                       // 로고
        public Image imgClose;                      // 에러창 출력시 닫기버튼
        public Text txtDownload;                    // 다운로드 진행데이터 여부
        public Text txtDownloadMsg;                 // 다운로드 진행%
        public Text txtSmart;                       // 로딩화면 텍스트(Motivative Piano or 게임시작오류)
        public Text txtTip;                         // 팁 텍스트

        // 게임 필요시움직임
        public NotePrefab[] notePrefab;             // 올라가는 노트
        public NoteLine[] noteLine;                 // 라인 생성
        public NotePrefab notePrefabObj;            // 노트 프리팹
        public NoteLine noteLinePrefabObj;          // 라인 노트 프리팹
        public Transform tempNoteParent;            // 노트 풀
        public Transform transFollow;               // 클릭시 생기는 이펙트 생성 프리팹
        public Transform tempFollow;                // 클릭시 생기는 이펙트 풀
        public int toggleNo;                        // 토글 번호
        public int categoryNo;                      // 클릭시 생기는 이펙트 리스트 번호
        /// <summary>
        /// These three flags start true and are set true again by the surviving instance's Awake.
        /// </summary>
        [HideInInspector] public bool studyList = true;
        [HideInInspector] public bool voice = true;
        [HideInInspector] public bool playFX = true;
        [HideInInspector] public Keyboard keyboard;                      // 게임 거문고 열기
        [HideInInspector] public FavoritesList favoritesList;            // 즐겨찾기
        [HideInInspector] public List<MusicInfo> FavoritesMusic;         // 즐겨찾기한 곡
        [HideInInspector] public StudyFinishList studyFinishList;        // 학습완료곡
        [HideInInspector] public int secectSpeed;             // Speed 셀랙 버튼 용도
        [HideInInspector] public int secectTempo;             // Tempo 셀랙 버튼 용도
        /// <summary>
        /// Keeps the fade coroutine looping; set by FadeInOut and cleared once the timer reaches
        /// one second.
        /// </summary>
        private bool fadeStart;                     // 화면 페이드 진행여부
        /// <summary>
        /// Seconds since the current fade began; reset by each FadeInOut call and used directly as
        /// the alpha, or as one minus it.
        /// </summary>
        private float timer;                        // 타이머
        /// <summary>
        /// Close callback from the latest FadeInOut call, run by BtnFadeInOutClose; each call
        /// replaces it, with null if none is given.
        /// </summary>
        private UnityAction fadeClose;              // 화면페이드 완료후 액션
        private Coroutine fadeRoutine;              // the fade running now; a new fade replaces it

        // Awake
        private void Awake()
        {
            // 최초 실행된게 아니면 삭제
            if (GameObject.Find("DontObject") == null)
            {
                // The name "DontObject" marks the instance that survived: a copy brought in by
                // reloading a scene finds it and destroys itself, so the pools and flags below are
                // set up once.
                if (_instance == null)
                {
                    // 싱글톤
                    _instance = this;
                }
                DontDestroyOnLoad(this); //파괴방지
                studyList = true;
                voice = true;
                playFX = true;
                secectSpeed = secectTempo = 0;
                NoteCreate();
                gameObject.name = "DontObject";
            }
            else
            {
                Destroy(gameObject);
            }
        }

        // 즐겨찾기 로드 및 세이브
        public void FavoritesLoad()
        {
            // Both lists are replaced before the request, so a failed or "no Favorite" reply
            // leaves them empty; FavoritesSave adds to these lists, so this must run before it.
            FavoritesMusic = new List<MusicInfo>();
            favoritesList = new FavoritesList();
            StartCoroutine(IEServerFavoritesRead());
        }
        private IEnumerator IEServerFavoritesRead()
        {
            StringBuilder requestURL = new StringBuilder();
            requestURL.Clear();
            requestURL.Append("http://");
            requestURL.Append(GM.Ins.url);
            requestURL.Append("MO/DataBase/favoritesRead.php");
            WWWForm form = new WWWForm();
            // The account key saved in PlayerPrefs identifies the user; type is "1" here and "2"
            // in the study-finished requests.
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            if (GM.Ins.app) form.AddField("instrument", "piano");
            else form.AddField("instrument", "drum");
            form.AddField("type", "1");

            using (UnityWebRequest www = UnityWebRequest.Post(requestURL.ToString(), form))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError || www.isHttpError)
                {
                    // 네트워크 에러
                }
                else
                {
                    try
                    {
                        // Replies are '|'-separated: part 0 must contain "success", part 1 names
                        // the outcome and, on success, part 2 holds the JSON list of song IDs. Any
                        // parse or index error is swallowed by the catch.
                        string[] contentsDivine = www.downloadHandler.text.Split('|');
                        if (contentsDivine[0].Contains("success"))
                        {
                            if (contentsDivine[1].Contains("no Favorite"))
                            {
                                favoritesList.favorites = new List<string>();
                            }
                            else if (contentsDivine[1].Contains("Succesfully Favorite!"))
                            {
                                favoritesList = JsonUtility.FromJson<FavoritesList>(contentsDivine[2]);
                                // Each ID is resolved against GM.Ins.listMusicInfo; List.Find
                                // yields the type's default value when no song matches, and that
                                // value is still added.
                                int iMax = favoritesList.favorites.Count;
                                // 서버의 곡 ID 리스트를 리턴하지 않고 실제 곡 정보를 넣어줌.
                                for (int i = 0; i < iMax; i++)
                                    FavoritesMusic.Add(GM.Ins.listMusicInfo.Find(x => x.musicID == favoritesList.favorites[i]));
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
        /// <summary>
        /// Updates both local lists first, then sends the whole list to the server. Add does not
        /// check for duplicates, and Remove drops only the first matching entry.
        /// </summary>
        public void FavoritesSave(string id, bool add)
        {
            if (add)
            {
                favoritesList.favorites.Add(id);
                FavoritesMusic.Add(GM.Ins.listMusicInfo.Find(x => x.musicID == id));
            }
            else
            {
                favoritesList.favorites.Remove(id);
                FavoritesMusic.Remove(GM.Ins.listMusicInfo.Find(x => x.musicID == id));
            }
            StartCoroutine(IEServerFavoritesSave());
        }
        private IEnumerator IEServerFavoritesSave()
        {
            StringBuilder requestURL = new StringBuilder();
            requestURL.Clear();
            requestURL.Append("http://");
            requestURL.Append(GM.Ins.url);
            requestURL.Append("MO/DataBase/favoritesSave.php");
            WWWForm form = new WWWForm();
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            // The entire list goes as indented JSON each time, not just the changed ID; the local
            // lists keep the change whatever the server replies.
            form.AddField("favorites", JsonUtility.ToJson(favoritesList, true));
            if (GM.Ins.app) form.AddField("instrument", "piano");
            else form.AddField("instrument", "drum");
            form.AddField("type", "1");

            using (UnityWebRequest www = UnityWebRequest.Post(requestURL.ToString(), form))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError || www.isHttpError)
                {
                    // 네트워크 에러
                }
                else
                {
                    try
                    {
                        string[] contentsDivine = www.downloadHandler.text.Split('|');
                        if (contentsDivine[0].Contains("success"))
                        {
                            if (contentsDivine[1].Contains("Error : Favorites Insert Error") || contentsDivine[1].Contains("Error : Favorites Update Error"))
                            {
                            }
                            else if (contentsDivine[1].Contains("Succesfully FavoritesSave!"))
                            {
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        // 학습완료곡 로드 및 전송
        public void StudyFinishLoad()
        {
            // The list is emptied before loading, so a failed request leaves it empty and a
            // successful one fills it from scratch.
            studyFinishList = new StudyFinishList();
            studyFinishList.studyFinish = new List<string>();
            StartCoroutine(IEServerFavoritesLoad(null));
        }
        /// <summary>
        /// Appends locally without a duplicate check and posts only this one ID, unlike
        /// FavoritesSave, which sends the full list.
        /// </summary>
        public void StudyFinishSave(string id)
        {
            studyFinishList.studyFinish.Add(id);
            StartCoroutine(IEServerFavoritesAdd(id, null));
        }
        private IEnumerator IEServerFavoritesLoad(UnityAction<string> action)
        {
            StringBuilder requestURL = new StringBuilder();
            requestURL.Clear();
            requestURL.Append("http://");
            requestURL.Append(GM.Ins.url);
            // GM.Ins.app picks the piano endpoint when true and the drum one otherwise, the same
            // switch the favorites requests send as a form field.
            if (GM.Ins.app) requestURL.Append("MO/DataBase/Piano/pianoFavoriteRead.php");
            else requestURL.Append("MO/DataBase/Drum/drumFavoriteRead.php");
            WWWForm form = new WWWForm();
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("type", "2");

            using (UnityWebRequest www = UnityWebRequest.Post(requestURL.ToString(), form))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError || www.isHttpError)
                {
                    // 네트워크 에러
                }
                else
                {
                    try
                    {
                        string[] contentsDivine = www.downloadHandler.text.Split('|');
                        if (contentsDivine[0].Contains("success"))
                        {
                            if (contentsDivine[1].Contains("no Favorite"))
                            {
                            }
                            else if (contentsDivine[1].Contains("Succesfully Favorite!"))
                            {
                                // Song IDs sit from part 2 up to the last part, which is skipped:
                                // "success|Succesfully Favorite!|a|b|" splits into five parts, so
                                // i runs from 2 to 3 and adds "a" and "b"; Trim strips surrounding
                                // whitespace and newlines.
                                int iMax = contentsDivine.Length - 1;
                                for (int i = 2; i < iMax; i++)
                                    studyFinishList.studyFinish.Add(contentsDivine[i].Trim());
                            }
                            else
                            {
                                // 에러
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
        private IEnumerator IEServerFavoritesAdd(string musicID, UnityAction<string> action)
        {
            StringBuilder requestURL = new StringBuilder();
            requestURL.Clear();
            requestURL.Append("http://");
            requestURL.Append(GM.Ins.url);
            if (GM.Ins.app) requestURL.Append("MO/DataBase/Piano/pianoFavoriteAdd.php");
            else requestURL.Append("MO/DataBase/Drum/drumFavoriteAdd.php");
            WWWForm form = new WWWForm();
            form.AddField("accountkey", PlayerPrefs.GetString("ACCOUNT_Key"));
            form.AddField("type", "2");
            form.AddField("musicid", musicID);

            using (UnityWebRequest www = UnityWebRequest.Post(requestURL.ToString(), form))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError || www.isHttpError)
                {
                    // 네트워크 에러
                }
                else
                {
                    try
                    {
                        string[] contentsDivine = www.downloadHandler.text.Split('|');
                        if (contentsDivine[0].Contains("success"))
                        {
                            // Both replies are only matched; the ID was already added locally
                            // before the request started.
                            if (contentsDivine[1].Contains("Error : insert"))
                            {
                            }
                            else if (contentsDivine[1].Contains("Succesfully FavoritesAdd!"))
                            {
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        // 이 클래스는 싱글톤이므로 외부에서 접근하기 위해 정적 속성 제공
        public static LoadingPopup Ins
        {
            get { return _instance; }
        }

        // Start
        void Start()
        {
            // Hides the download bar and close button at start; Keyboard must sit on this same
            // GameObject, since GetComponent looks only here.
            Download(false, 0);
            imgClose.gameObject.SetActive(false);
            keyboard = GetComponent<Keyboard>();
            keyboard.GunbanInit();
            // The free-pass countdown runs from Start for as long as this object lives or until
            // LoadingDestroy clears fp.
            StartCoroutine(FreePassCount());
        }

        // 노트 생성
        public void NoteCreate()
        {
            // Builds fresh arrays of notePrefabTotalNum notes and a fixed five note lines, naming
            // each note by its index (note_0, note_1 and so on) and initialising every instance
            // once.
            notePrefab = new NotePrefab[notePrefabTotalNum];
            noteLine = new NoteLine[5];
            for (int i = 0; i < notePrefabTotalNum; i++)
            {
                notePrefab[i] = Instantiate(notePrefabObj);
                notePrefab[i].name = "note_" + i;
                notePrefab[i].Init();
            }
            for (int i = 0; i < 5; i++)
            {
                noteLine[i] = Instantiate(noteLinePrefabObj);
                noteLine[i].Init();
            }
        }

        // 로딩창 on / off
        private void LoadingActive(bool active)
        {
            if (active)
            {
                anim.SetTrigger("LoadingStart");
                // Showing puts the panel at the anchor origin; hiding moves it 2500 units down,
                // along with the matching animator trigger.
                rectLoading.anchoredPosition = Vector2.zero;
            }
            else
            {
                anim.SetTrigger("LoadingStop");
                rectLoading.anchoredPosition = new Vector2(0, -2500);
            }
        }

        /// <summary>
        /// Clears the background and hides the panel at once, with no animation; it does not stop a
        /// fade coroutine already running, which keeps setting the alpha until it ends.
        /// </summary>
        public void FadeInOut()
        {
            color.a = 0f;
            imgBackground.color = color;
            LoadingActive(false);
        }

        public void Download(bool active, float dl)
        {
            // The bar appears only for a value strictly between 0 and 1 and then stays until
            // Download(false, …). For 0.427 the text reads "42%", since the cast truncates; the
            // fill and text update even while hidden.
            if (active)
            {
                if (!objDownload.activeSelf)
                {
                    if (dl > 0 && dl < 1) objDownload.SetActive(active);
                }
                txtDownloadMsg.text = ((int)(dl * 100)).ToString() + "%";
                imgDownload.fillAmount = dl;
            }
            else
            {
                objDownload.SetActive(active);
            }
        }

        // 화면전환용 인 아웃
        public void FadeInOut(bool fade, UnityAction action = null, UnityAction close = null)
        {
            // With fade true the background starts opaque and clears over about a second, then the
            // panel hides; with fade false it starts clear, shows a tip and the animation, and
            // turns opaque, leaving the panel up for the action.
            fadeClose = close;
            timer = 0;
            if (fade)
            {
                // 화면 사라짐
                objTip.SetActive(false);                    // 팁 지움
                anim.gameObject.SetActive(false);            // 멀루션 애니메이션 객체 지움
                color.a = 1f;
            }
            else
            {
                // 화면 생김
                color.a = 0;
                objTip.SetActive(true);                     // 팁 보여줌
                anim.gameObject.SetActive(true);             // 멀루션 애니메이션 객체 보여줌
                try
                {
                    // Random.Range with ints excludes the upper bound, so any index it returns is
                    // valid; a null or empty stringTip throws and the catch only logs.
                    txtTip.text = GM.Ins.stringTip[UnityEngine.Random.Range(0, GM.Ins.stringTip.Length)];
                }
                catch
                {
                    Debug.Log("Tip Read Error");
                }
            }
            imgBackground.color = color;
            LoadingActive(true);
            fadeStart = true;
            // Only one fade may run, because any two would share timer, color and fadeStart;
            // stopping the old one means its action never runs.
            if (fadeRoutine != null) StopCoroutine(fadeRoutine);
            fadeRoutine = StartCoroutine(FadeInOut(fade, action));
        }

        private IEnumerator FadeInOut(bool fade, UnityAction action)
        {
            yield return null;
            while (fadeStart)
            {
                // Alpha follows the timer directly: 0.25 s in, fade true gives 0.75 and fade false
                // gives 0.25.
                timer += Time.deltaTime;
                if (fade)
                {
                    color.a = 1 - timer;
                    imgBackground.color = color;
                }
                else
                {
                    color.a = timer;
                    imgBackground.color = color;
                }
                yield return null;
                // Checked after the frame yield, so the last alpha written can pass the 0–1 range
                // slightly, for example 1.02, before the loop ends.
                if (timer >= 1f)
                {
                    fadeStart = false;
                    if (fade)
                    {
                        // Only fade true hides the panel; with fade false it stays opaque while
                        // the action runs.
                        LoadingActive(false);
                    }
                    if (action != null)
                    {
                        action();
                    }
                    // The action may start the next fade, which then runs on its own.
                    yield break;
                }
            }
        }

        public void CloseButtonActive(bool active)
        {
            imgClose.gameObject.SetActive(active);
        }

        // 화면전환용 인 아웃 버튼
        // 재실행 페이드
        public void BtnFadeInOutClose()
        {
            // Runs the close callback stored by the latest FadeInOut call, if there is one.
            if (fadeClose != null)
            {
                fadeClose();
            }
        }

        public void LoadingDestroy()
        {
            Destroy(gameObject);
            // Destroy takes effect at the end of the frame; clearing fp also ends the
            // FreePassCount loop.
            fp = false;
        }

        public void LoadingExeChange()
        {
            // Applies the current language's font, texts and logo from GM.Ins; the keys
            // "loadingData", "appTitle" and "Logo_S" must exist in its lookups.
            txtDownload.font = GM.Ins.languageFont;
            txtDownloadMsg.font = GM.Ins.languageFont;
            txtSmart.font = GM.Ins.languageFont;
            txtTip.font = GM.Ins.languageFont;
            txtDownload.text = GM.Ins.languageText["loadingData"];
            txtSmart.text = GM.Ins.languageText["appTitle"];
            imgLogo.sprite = GM.Ins.languageImage["Logo_S"];
        }

        public bool testStart;
        WaitForSeconds ws = new WaitForSeconds(60);
        private bool fp = true;
        public IEnumerator FreePassCount()
        {
            while (fp)
            {
                yield return ws;
                // Every 60 seconds of scaled game time, starting 60 s after Start, freePassCount
                // drops by one with no lower bound, so it can go below zero.
                GM.Ins.account.freePassCount--;
            }
            yield break;
        }
    }
}
