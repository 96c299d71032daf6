/*
 * Loads everything needed to play one song: backing audio, voice audio, the note chart for the
 * chosen difficulty, optional timed lyrics and note sprites. It reads them from a per-song folder
 * on disk if that folder exists, and otherwise downloads them as a cached asset bundle. Both
 * constructors and AssetFileLoadStart clear the shared GM.Ins play state, compute the base data
 * path, pick a loading coroutine and run it on the given MonoBehaviour. Both loaders pass the
 * chart text to DataCallback, which parses it into time-sorted notes and per-key tracks. Results
 * and errors are reported through the string action callback, and download progress through the
 * download callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.U2D;

namespace MO {
    /// <summary>
    /// Holds the caller's callbacks and the shared StringBuilder across coroutine steps, so one
    /// instance should drive one load at a time.
    /// </summary>
    public class MusicAssetFileLoad {
        /// <summary>
        /// Status callback; it receives either an error code such as "e1", "v0", "eb0" or "eb2", or
        /// the success string "MusicData Succesfully".
        /// </summary>
        private UnityAction<string> action;
        /// <summary>
        /// Receives true once a bundle download has run for a frame, and false when it is cancelled
        /// or has finished loading.
        /// </summary>
        private UnityAction<bool> closeActive;
        /// <summary>
        /// Reused by every method to build paths and asset names; cr reads its current contents, so
        /// the order of Clear and Append calls before the Where call matters.
        /// </summary>
        private StringBuilder sb;
        private string dataPath;
        private MonoBehaviour behaviour;
        /// <summary>
        /// Suffix table indexed by noteDifficulty - 1, so noteDifficulty must be 1 to 11; for
        /// example 4 selects "n" and 11 selects "c_h".
        /// </summary>
        private readonly string[] difficulty = new string[] { "el", "er", "e", "n", "h", "o", "c_el", "c_er", "c_e", "c_n", "c_h" };
        /// <summary>
        /// Scratch list that DataCallback fills and sorts before copying it into noteClass and
        /// noteTrack.
        /// </summary>
        private List<NoteClass> tempNoteClass = new List<NoteClass>();
        /// <summary>
        /// Cancellation flag set by MusicAssetStop and polled once per frame by the bundle download
        /// loop.
        /// </summary>
        private bool closeStop = false;
        /// <summary>
        /// The bundle currently being read; it stays non-null only between GetContent and an
        /// Unload, so MusicAssetStop can release it mid-load.
        /// </summary>
        private AssetBundle assetBundle = null;

        /// <summary>
        /// Lightweight constructor that starts nothing; call AssetFileLoadStart later to begin
        /// loading.
        /// </summary>
        public MusicAssetFileLoad(MonoBehaviour behaviour) {
            this.behaviour = behaviour;
        }
        /// <summary>
        /// Starts loading immediately, doing the same work as AssetFileLoadStart but running the
        /// coroutine on the behaviour parameter.
        /// </summary>
        public MusicAssetFileLoad(MonoBehaviour behaviour, UnityAction<string> action, UnityAction<bool, float> download, UnityAction<bool> closeActive) {
            this.action = action;
            this.closeActive = closeActive;
            // Clears the previous song's data so that stale notes, audio or sprites cannot survive
            // a load that fails partway through.
            GM.Ins.playerMusicData.noteClass = null;
            GM.Ins.playerMusicData.noteTrack = null;
            GM.Ins.playerMusicData.musicDataLyrics = null;
            GM.Ins.playerMusicData.musicDataLyricsTime = null;
            GM.Ins.playerMusicData.musicDataMR = null;
            GM.Ins.playerMusicData.musicDataVoice = null;
            GM.Ins.playerMusicData.musicDataNoteSprite = null;

            // Resets the chart header values; if the chart header has fewer than five fields, they
            // stay zero.
            GM.Ins.playMusicSelect.totalPlayTime = 0;
            GM.Ins.playMusicSelect.noteCountTime = 0;
            GM.Ins.playMusicSelect.noteSpriteStartTime = 0;
            GM.Ins.playMusicSelect.totalNumberJoint = 0;
            GM.Ins.playMusicSelect.totalNumberNote = 0;
            GM.Ins.playMusicSelect.jointTickTime = null;

            sb = new StringBuilder();
            // On mobile the base is the parent of persistentDataPath, elsewhere the parent of
            // dataPath; for example "C:/Game/Game_Data" gives "C:/Game/Data/".
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android) { //persistentDataPath 에 있는 Data폴더로 안드로이드의 Data 폴더와 똑같은 환경으로 만듦
                sb.Append(Application.persistentDataPath.Substring(0, Application.persistentDataPath.LastIndexOf("/"))); //위치
            } else {
                sb.Append(Application.dataPath.Substring(0, Application.dataPath.LastIndexOf("/"))); //위치
            }
            // dataPath is captured here, before the song ID is appended, so later methods can add
            // their own per-song parts.
            sb.Append("/Data/"); //폴더명
            dataPath = sb.ToString();

            // A folder named exactly after musicID under the data path selects local loading;
            // otherwise the asset bundle is downloaded.
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            DirectoryInfo fileEx = new DirectoryInfo(sb.ToString());
            if (fileEx.Exists) { //저장된 파일이 있는가
                behaviour.StartCoroutine(FileDataLoading());
            } else {
                behaviour.StartCoroutine(AssetBundleDataLoading(download));
            }
        }
        /// <summary>
        /// Same sequence as the four-argument constructor, for an instance built with the
        /// one-argument constructor; it uses the stored behaviour field to run the coroutine.
        /// </summary>
        public void AssetFileLoadStart(UnityAction<string> action, UnityAction<bool, float> download, UnityAction<bool> closeActive) {
            this.action = action;
            this.closeActive = closeActive;
            GM.Ins.playerMusicData.noteClass = null;
            GM.Ins.playerMusicData.noteTrack = null;
            GM.Ins.playerMusicData.musicDataLyrics = null;
            GM.Ins.playerMusicData.musicDataLyricsTime = null;
            GM.Ins.playerMusicData.musicDataMR = null;
            GM.Ins.playerMusicData.musicDataVoice = null;
            GM.Ins.playerMusicData.musicDataNoteSprite = null;

            GM.Ins.playMusicSelect.totalPlayTime = 0;
            GM.Ins.playMusicSelect.noteCountTime = 0;
            GM.Ins.playMusicSelect.noteSpriteStartTime = 0;
            GM.Ins.playMusicSelect.totalNumberJoint = 0;
            GM.Ins.playMusicSelect.totalNumberNote = 0;
            GM.Ins.playMusicSelect.jointTickTime = null;

            sb = new StringBuilder();
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android) { //persistentDataPath 에 있는 Data폴더로 안드로이드의 Data 폴더와 똑같은 환경으로 만듦
                sb.Append(Application.persistentDataPath.Substring(0, Application.persistentDataPath.LastIndexOf("/"))); //위치
            } else {
                sb.Append(Application.dataPath.Substring(0, Application.dataPath.LastIndexOf("/"))); //위치
            }
            sb.Append("/Data/"); //폴더명
            dataPath = sb.ToString();

            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            DirectoryInfo fileEx = new DirectoryInfo(sb.ToString());
            if (fileEx.Exists) { //저장된 파일이 있는가
                behaviour.StartCoroutine(FileDataLoading());
            } else {
                behaviour.StartCoroutine(AssetBundleDataLoading(download));
            }
        }

        private IEnumerator FileDataLoading() {
            sb = new StringBuilder();
            sb.Append("file://");
            sb.Append(dataPath);
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("/");
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append(".ogg");
            // A missing or failed backing track is not reported; musicDataMR simply stays null.
            using (UnityWebRequest wDataClip = UnityWebRequestMultimedia.GetAudioClip(sb.ToString(), AudioType.OGGVORBIS)) { //OGG파일 등록
                yield return wDataClip.SendWebRequest();

                // The voice track below follows the same rule: on any failure musicDataVoice stays
                // null.
                if (!wDataClip.isNetworkError && !wDataClip.isHttpError) {
                    AudioClip audioClip = DownloadHandlerAudioClip.GetContent(wDataClip);

                    if (audioClip != null) {
                        GM.Ins.playerMusicData.musicDataMR = audioClip;
                        audioClip = null;
                    }
                }
            }

            sb.Clear();
            sb.Append("file://");
            sb.Append(dataPath);
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("/");
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("_v.ogg");
            using (UnityWebRequest wDataClip = UnityWebRequestMultimedia.GetAudioClip(sb.ToString(), AudioType.OGGVORBIS)) { //OGG파일 등록
                yield return wDataClip.SendWebRequest();

                if (!wDataClip.isNetworkError && !wDataClip.isHttpError) {
                    AudioClip audioClip = DownloadHandlerAudioClip.GetContent(wDataClip);

                    if (audioClip != null) {
                        GM.Ins.playerMusicData.musicDataVoice = audioClip;
                        audioClip = null;
                    }
                }
            }

            sb.Clear();
            sb.Append("file://");
            sb.Append(dataPath);
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("/");
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("_");
            // Chart file name, for example ID "abc" with noteDifficulty 5 gives "abc/abc_h.txt".
            sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
            sb.Append(".txt");
            using (UnityWebRequest wData = UnityWebRequest.Get(sb.ToString())) {
                yield return wData.SendWebRequest();

                if (!wData.isNetworkError && !wData.isHttpError) {
                    // DataCallback has already reported "e1" when it returns false, so the
                    // coroutine just stops here.
                    if (!DataCallback(wData.downloadHandler.text)) yield break;
                } else {
                    // Chart could not be read, so the load ends without reaching lyrics, sprites
                    // or the success message.
                    action("e1");
                    yield break;
                }
            }

            //가사
            sb.Clear();
            sb.Append("file://");
            sb.Append(dataPath);
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("/");
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("_ml.txt");
            using (UnityWebRequest wLyricsData = UnityWebRequest.Get(sb.ToString())) {
                yield return wLyricsData.SendWebRequest();

                if (!(wLyricsData.isNetworkError || wLyricsData.isHttpError)) {
                    Encoding iso = Encoding.UTF8;
                    Encoding iso2 = Encoding.ASCII;

                    // Each lyric line has the form "time|text"; the arrays are sized by line
                    // count, so skipped lines keep time 0 and a null lyric at their index.
                    string[] Split = wLyricsData.downloadHandler.text.Trim().Split('\n');
                    int length = Split.Length;
                    GM.Ins.playerMusicData.musicDataLyricsTime = new float[length];
                    GM.Ins.playerMusicData.musicDataLyrics = new string[length];
                    for (int i = 0; i < length; i++) {
                        string s = Split[i].Trim();
                        string[] dataSplit = s.Split('|');
                        // Lines without a '|' are skipped instead of failing the whole lyric load.
                        if (dataSplit.Length < 2) continue;

                        // Converting UTF-8 to ASCII turns every non-ASCII character, such as a
                        // leading byte-order mark, into '?', and removing '?' leaves only ASCII
                        // for float.Parse.
                        string inputS = iso2.GetString(Encoding.Convert(iso, iso2, iso.GetBytes(dataSplit[0].Trim()))).Replace("?", "");
                        GM.Ins.playerMusicData.musicDataLyricsTime[i] = float.Parse(inputS);
                        GM.Ins.playerMusicData.musicDataLyrics[i] = dataSplit[1];
                    }
                } else {
                    // Lyrics are optional; on failure both lyric arrays stay null as cleared at
                    // start.
                    yield return null;
                }
            }

            sb.Clear();
            sb.Append(dataPath);
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("/");
            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
            sb.Append("_");
            sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
            sb.Append("/");
            DirectoryInfo folderEx = new DirectoryInfo(sb.ToString());
            if (folderEx.Exists) {
                sb.Insert(0, "file://");
                sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                sb.Append("_");
                sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
                sb.Append("_");
                string filePath = sb.ToString();
                // Any file in the folder counts toward the array length, while the images are
                // loaded by number: <id>_<diff>_1.png up to _N.png.
                FileInfo[] files = folderEx.GetFiles(); //파일을 가지고 옴
                int length = files.Length;
                GM.Ins.playerMusicData.musicDataNoteSprite = new Sprite[length];
                for (int i = 0; i < length; i++) {
                    sb.Clear();
                    sb.Append(filePath);
                    // File numbers are 1-based while array slots are 0-based, so slot 0 holds
                    // image 1.
                    sb.Append(i + 1);
                    sb.Append(".png");
                    using (UnityWebRequest x = new UnityWebRequest(sb.ToString(), UnityWebRequest.kHttpVerbGET)) {
                        DownloadHandlerTexture texDl = new DownloadHandlerTexture(true);
                        x.downloadHandler = texDl;
                        yield return x.SendWebRequest();
                        if (!(x.isNetworkError || x.isHttpError)) {
                            Texture2D t = texDl.texture;
                            // Only images wider than 10 pixels become sprites; pivot is the centre
                            // and pixels-per-unit is 1.
                            if (t.width > 10) {   //긴쿠키 스킵
                                GM.Ins.playerMusicData.musicDataNoteSprite[i] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 1);
                            } else {
                                // A narrow image ends the whole sprite loop, and later slots stay
                                // null.
                                break;
                            }
                        }
                    }
                }
                filePath = null;
            }
            // Sent even when the audio, lyrics or sprites were missing, since only the chart stops
            // this path.
            action("MusicData Succesfully");
        }
        /// <summary>
        /// Cancels a bundle load: it hides progress immediately, raises closeStop for the download
        /// loop and releases any bundle already opened.
        /// </summary>
        public void MusicAssetStop(UnityAction<bool, float> download) {
            download(false, 0);
            // The download loop checks this on its next frame and exits through its own cleanup.
            closeStop = true;
            try {
                if (assetBundle != null) {
                    // Unload(false) frees the bundle but keeps assets already loaded from it, so
                    // audio assigned to playerMusicData stays usable.
                    assetBundle.Unload(false);
                    assetBundle = null;
                }
            } catch {
                Debug.Log("catch");
            }
        }
        /// <summary>
        /// Builds the bundle URL and cache version from the instrument and music list mode,
        /// downloads the bundle with progress reporting and cancel support, then loads audio,
        /// chart, lyrics and sprites from it in order.
        /// </summary>
        private IEnumerator AssetBundleDataLoading(UnityAction<bool, float> download) {
            closeStop = false;
            AudioClip clip = null;
            byte version = 0;
            sb = new StringBuilder();
            sb.Clear();
            sb.Append("http://");
            sb.Append(GM.Ins.url);
            sb.Append("MO/MusicData/");
            if (!GM.Ins.app) {
                sb.Append("Drum/");
            } else {
                sb.Append("Piano/");
            }

            // If the mode matches none of these branches, no bundle name is appended and version
            // stays 0.
            if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice) {
                sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID.ToLower());
                // This version is passed as the cache version, so a different value makes Unity
                // fetch the bundle again instead of using the cached copy.
                version = GM.Ins.playMusicSelect.musicInfo.ver;
            } else if (GM.Ins.musicListMode == GM.MusicListMode.Study || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice) {
                sb.Append("Study/");
                // Each study book maps to a fixed bundle name and a fixed slot of init.study_ver;
                // a mode not listed appends nothing and leaves version 0.
                switch (GM.Ins.studyMode) {
                    case GM.StudyMode.THOMPSON1: sb.Append("thompson1"); version = GM.Ins.init.study_ver[0]; break;
                    case GM.StudyMode.THOMPSON2: sb.Append("thompson2"); version = GM.Ins.init.study_ver[1]; break;
                    case GM.StudyMode.THOMPSON3: sb.Append("thompson3"); version = GM.Ins.init.study_ver[2]; break;
                    case GM.StudyMode.THOMPSON4: sb.Append("thompson4"); version = GM.Ins.init.study_ver[3]; break;
                    case GM.StudyMode.THOMPSON5: sb.Append("thompson5"); version = GM.Ins.init.study_ver[4]; break;
                    case GM.StudyMode.THOMPSON6: sb.Append("thompson6"); version = GM.Ins.init.study_ver[5]; break;
                    case GM.StudyMode.THOMPSON7: sb.Append("thompson7"); version = GM.Ins.init.study_ver[6]; break;
                    case GM.StudyMode.THOMPSON8: sb.Append("thompson8"); version = GM.Ins.init.study_ver[7]; break;
                    case GM.StudyMode.BEYERBASIC1: sb.Append("beyerbasic1"); version = GM.Ins.init.study_ver[8]; break;
                    case GM.StudyMode.BEYERBASIC2: sb.Append("beyerbasic2"); version = GM.Ins.init.study_ver[9]; break;
                    case GM.StudyMode.BEYERBASIC3: sb.Append("beyerbasic3"); version = GM.Ins.init.study_ver[10]; break;
                    case GM.StudyMode.BEYER1: sb.Append("beyer1"); version = GM.Ins.init.study_ver[11]; break;
                    case GM.StudyMode.BEYER2: sb.Append("beyer2"); version = GM.Ins.init.study_ver[12]; break;
                    case GM.StudyMode.BEYER3: sb.Append("beyer3"); version = GM.Ins.init.study_ver[13]; break;
                    case GM.StudyMode.BEYER4: sb.Append("beyer4"); version = GM.Ins.init.study_ver[14]; break;
                    case GM.StudyMode.BEYER5: sb.Append("beyer5"); version = GM.Ins.init.study_ver[15]; break;
                    case GM.StudyMode.CZERNY1: sb.Append("czemy1"); version = GM.Ins.init.study_ver[16]; break;
                    case GM.StudyMode.CZERNY2: sb.Append("czemy2"); version = GM.Ins.init.study_ver[17]; break;
                    case GM.StudyMode.CZERNY3: sb.Append("czemy3"); version = GM.Ins.init.study_ver[18]; break;
                    case GM.StudyMode.DRUMCLASS1: sb.Append("drumclass1"); version = GM.Ins.init.study_ver[0]; break;
                    case GM.StudyMode.DRUMCLASS2: sb.Append("drumclass2"); version = GM.Ins.init.study_ver[1]; break;
                    case GM.StudyMode.DRUMCLASS3: sb.Append("drumclass3"); version = GM.Ins.init.study_ver[2]; break;
                    case GM.StudyMode.DRUMCLASS4: sb.Append("drumclass4"); version = GM.Ins.init.study_ver[3]; break;
                    case GM.StudyMode.DRUMCLASS5: sb.Append("drumclass5"); version = GM.Ins.init.study_ver[4]; break;
                }
            } else if (GM.Ins.musicListMode == GM.MusicListMode.Lesson) {
                sb.Append("Lesson/");
                sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID.ToLower());
                version = GM.Ins.init.study_ver[5];
            }
            // The instrument suffix is added after the name, so both parts together make up the
            // bundle file name.
            if (!GM.Ins.app) {
                sb.Append(".drum.");
            } else {
                sb.Append(".piano.");
            }
            // The platform suffix ends the name, so each platform fetches its own build of the
            // bundle.
            sb.Append(GM.Ins.GetPlatform);

            // Caching must be ready before a cached asset bundle request is made.
            while (!Caching.ready) {
                yield return null;
            }
            // A CRC of 0 tells Unity to skip the checksum check on the downloaded bundle.
            using (UnityWebRequest wFile = UnityWebRequestAssetBundle.GetAssetBundle(sb.ToString(), version, 0)) {
                AsyncOperation operation = wFile.SendWebRequest();

                bool closeActiveCk = true;
                AssetBundleRequest assetBundleRequestFile;
                // Progress is reported every frame while the request is in flight.
                while (!operation.isDone) {
                    download(true, operation.progress);
                    // On cancel it hides the UI, releases any bundle and leaves without calling
                    // action, so the caller gets no status string.
                    if (closeStop) {
                        closeActive(false);
                        operation = null;
                        if (assetBundle) {
                            assetBundle.Unload(false);
                            assetBundle = null;
                        }
                        download(false, 0);
                        yield break;
                    }
                    // closeActive(true) fires only once, after the first frame of an unfinished
                    // download.
                    yield return null;

                    // closeActiveCk makes sure this block runs only on the first pass through the
                    // loop.
                    if (closeActiveCk) {
                        closeActiveCk = false;
                        closeActive(true);
                    }
                }

                // Hides the progress display before any result is handled, whether the request
                // succeeded or failed.
                download(false, 0);

                // A failed download reports "v0" and leaves closeActive as it was.
                if (wFile.isNetworkError || wFile.isHttpError) { //네트워가 정상적인게 아님
                    action("v0");
                    yield break;
                } else {
                    // The bundle is kept in the field so that MusicAssetStop can unload it while
                    // the assets below are still loading.
                    assetBundle = DownloadHandlerAssetBundle.GetContent(wFile);
                    if (assetBundle == null) {
                        action("eb0");
                        yield break;
                    }

                    sb.Clear();
                    sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                    sb.Append(".ogg");
                    // Unlike the file path, the backing and voice clips are both required here;
                    // either one missing reports "eb0" and unloads the bundle.
                    assetBundleRequestFile = assetBundle.LoadAssetAsync<AudioClip>(sb.ToString());
                    yield return assetBundleRequestFile;

                    clip = assetBundleRequestFile.asset as AudioClip; //Asset 파일 꺼내기
                    if (clip != null) {
                        GM.Ins.playerMusicData.musicDataMR = clip;
                        clip = null;
                    } else {
                        action("eb0");
                        GM.Ins.playerMusicData.musicDataMR = null;
                        assetBundle.Unload(false);
                        assetBundle = null;
                        yield break;
                    }

                    sb.Clear();
                    sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                    sb.Append("_v.ogg");
                    // Voice asset name is <id>_v.ogg, loaded the same way as the backing track.
                    assetBundleRequestFile = assetBundle.LoadAssetAsync<AudioClip>(sb.ToString());
                    yield return assetBundleRequestFile;

                    clip = assetBundleRequestFile.asset as AudioClip; //Asset 파일 꺼내기
                    if (clip != null) {
                        GM.Ins.playerMusicData.musicDataVoice = clip;
                        clip = null;
                    } else {
                        action("eb0");
                        GM.Ins.playerMusicData.musicDataVoice = null;
                        assetBundle.Unload(false);
                        assetBundle = null;
                        yield break;
                    }

                    sb.Clear();
                    sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                    sb.Append("_");
                    sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
                    sb.Append(".txt");
                    // The chart must exist, be non-empty and parse; each failure reports "eb2",
                    // after any "e1" already sent by DataCallback.
                    assetBundleRequestFile = assetBundle.LoadAssetAsync<TextAsset>(sb.ToString());
                    yield return assetBundleRequestFile;

                    TextAsset text = assetBundleRequestFile.asset as TextAsset;
                    if (text == null || string.IsNullOrEmpty(text.text)) {
                        action("eb2");
                        assetBundle.Unload(false);
                        assetBundle = null;
                        yield break;
                    } else {
                        if (!DataCallback(text.text)) {
                            action("eb2");
                            assetBundle.Unload(false);
                            assetBundle = null;
                            yield break;
                        }
                    }
                    text = null;

                    //가사
                    sb.Clear();
                    sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                    sb.Append("_ml.txt");
                    // The lyrics asset is optional; if it is missing, the lyric arrays are created
                    // with length 0.
                    assetBundleRequestFile = assetBundle.LoadAssetAsync<TextAsset>(sb.ToString());
                    yield return assetBundleRequestFile;
                    text = assetBundleRequestFile.asset as TextAsset;
                    // The text is not trimmed, so a trailing newline adds one extra entry with
                    // time 0 and a null lyric.
                    string[] Split = text == null ? new string[0] : text.text.Split('\n');
                    int length = Split.Length;
                    GM.Ins.playerMusicData.musicDataLyricsTime = new float[length];
                    GM.Ins.playerMusicData.musicDataLyrics = new string[length];
                    string[] dataSplit;
                    for (int i = 0; i < length; i++) {
                        string s = Split[i].Trim();
                        dataSplit = s.Split('|');

                        // Lines with fewer than two '|' fields leave their index at default
                        // values.
                        if (dataSplit.Length > 1) {
                            GM.Ins.playerMusicData.musicDataLyricsTime[i] = float.Parse(dataSplit[0].Trim());
                            GM.Ins.playerMusicData.musicDataLyrics[i] = dataSplit[1];
                        }
                    }
                    Split = null;
                    dataSplit = null;
                    text = null;

                    // The lowercased "<id>_<diff>" prefix serves as the atlas asset name, or with
                    // "/" appended as the substring that cr looks for in asset names.
                    sb.Clear();
                    sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID.ToLower());
                    sb.Append("_");
                    sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
                    // sprite_type 0 loads individual sprites from the bundle; any other value
                    // reads them from one SpriteAtlas.
                    if (GM.Ins.init.sprite_type == 0) {
                        sb.Append("/");
                        // cr compares every bundle asset name with the current contents of sb, so
                        // sb must hold the folder prefix at this exact point.
                        int spriteCount = System.Linq.Enumerable.Where(assetBundle.GetAllAssetNames(), cr).Count();
                        GM.Ins.playerMusicData.musicDataNoteSprite = new Sprite[spriteCount];
                        for (int i = 0; i < spriteCount; i++) {
                            sb.Clear();
                            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                            sb.Append("_");
                            sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
                            sb.Append("_");
                            sb.Append(i + 1);
                            sb.Append(".png");
                            // Sprites are loaded by number from 1 to spriteCount; a name that does
                            // not resolve leaves a null slot.
                            assetBundleRequestFile = assetBundle.LoadAssetAsync<Sprite>(sb.ToString());
                            yield return assetBundleRequestFile;

                            GM.Ins.playerMusicData.musicDataNoteSprite[i] = assetBundleRequestFile.asset as Sprite; //Asset 파일 꺼내기
                        }
                    } else {
                        // The atlas is named by the prefix alone, and its sprites are looked up
                        // with the same numbered names as the loose files.
                        assetBundleRequestFile = assetBundle.LoadAssetAsync<SpriteAtlas>(sb.ToString());
                        SpriteAtlas spriteAtlas = assetBundleRequestFile.asset as SpriteAtlas;
                        // spriteCount sets the array length, so the lookups assume the atlas holds
                        // sprites numbered from 1 upward without gaps.
                        GM.Ins.playerMusicData.musicDataNoteSprite = new Sprite[spriteAtlas.spriteCount];
                        for (int i = 0; i < spriteAtlas.spriteCount; i++) {
                            sb.Clear();
                            sb.Append(GM.Ins.playMusicSelect.musicInfo.musicID);
                            sb.Append("_");
                            sb.Append(difficulty[GM.Ins.playMusicSelect.noteDifficulty - 1]);
                            sb.Append("_");
                            sb.Append(i + 1);
                            sb.Append(".png");
                            GM.Ins.playerMusicData.musicDataNoteSprite[i] = spriteAtlas.GetSprite(sb.ToString());
                        }
                    }

                    // Unload(false) frees the bundle's file data but keeps the clips and sprites
                    // already handed to playerMusicData.
                    assetBundle.Unload(false);
                    assetBundle = null;
                    assetBundleRequestFile = null;

                    // The success path hides the UI before reporting success.
                    closeActive(false);
                    action("MusicData Succesfully");
                }
            }
        }
        //에러 eb0 : ASset 파일 로드 시 에러
        //에러 eb2 : 다운로드한 데이터파일 로드 시 에러

        public bool DataCallback(string midiData) {
            // Parsing runs only when init.system is 0; otherwise the method returns true and
            // leaves notes and header values as they are. The chart has three sections separated
            // by '=': header, tick times and note lines.
            if (GM.Ins.init.system == 0) {
                // Any section missing makes the index below throw, which the matching catch
                // reports as "e1".
                string[] pureData = midiData.Trim().Split('='); //곡이름, 악보 데이터
                string[] dataStr;
                try {
                    dataStr = pureData[0].Trim().Split('|'); //곡에 대한 기본 정보

                    // Header fields are total play time, note count time, sprite start time, joint
                    // count and note count; fewer than five fields are accepted and leave those
                    // values zero.
                    if (dataStr.Length > 4) {
                        GM.Ins.playMusicSelect.totalPlayTime = float.Parse(dataStr[0].Trim());
                        GM.Ins.playMusicSelect.noteCountTime = float.Parse(dataStr[1].Trim());
                        GM.Ins.playMusicSelect.noteSpriteStartTime = float.Parse(dataStr[2].Trim());
                        GM.Ins.playMusicSelect.totalNumberJoint = int.Parse(dataStr[3].Trim());
                        GM.Ins.playMusicSelect.totalNumberNote = int.Parse(dataStr[4].Trim());
                    }
                } catch { //에러 : 악보 파일 형식이 다름 
                    action("e1");
                    return false;
                }

                try {
                    // The second section is a '|' list of floats; one value that does not parse
                    // rejects the whole chart.
                    dataStr = pureData[1].Trim().Split('|'); //박자 데이터
                    int dataCount = dataStr.Length;
                    GM.Ins.playMusicSelect.jointTickTime = new float[dataCount];

                    for (int i = 0; i < dataCount; i++) {
                        GM.Ins.playMusicSelect.jointTickTime[i] = float.Parse(dataStr[i].Trim());
                    }
                } catch { //에러 : 악보 파일 형식이 다름 
                    action("e1");
                    return false;
                }

                // Starts a new list on every call so notes from an earlier chart are not merged
                // in.
                tempNoteClass = new List<NoteClass>();
                try {
                    // One note per line in the form "number|time|endTime|value"; empty fields read
                    // as 0.
                    dataStr = pureData[2].Trim().Split('\n'); //노드 데이터
                    int dataCount = dataStr.Length;
                    for (int i = 0; i < dataCount; i++) {
                        string[] noteStr = dataStr[i].Split('|');
                        // Every line needs at least two fields, and in piano mode (GM.Ins.app
                        // true) at least three, or the index throws and the chart is rejected.
                        int noteNum = string.IsNullOrEmpty(noteStr[0].Trim()) ? 0 : int.Parse(noteStr[0].Trim());
                        float noteTime = string.IsNullOrEmpty(noteStr[1].Trim()) ? 0 : float.Parse(noteStr[1].Trim());
                        int noteValue = 0;
                        // In piano mode the note also gets an end time, an optional fourth value
                        // and a derived count.
                        if (GM.Ins.app) {
                            float noteEndTime = string.IsNullOrEmpty(noteStr[2].Trim()) ? 0 : float.Parse(noteStr[2].Trim());
                            if (noteStr.Length > 3) noteValue = string.IsNullOrEmpty(noteStr[3].Trim()) ? 0 : int.Parse(noteStr[3].Trim());
                            // Example: endTime 2.0 with noteCountTime 0.5 gives CeilToInt(4.0) = 4
                            // as the last argument; with noteCountTime 0 the division yields
                            // infinity or NaN instead of throwing.
                            tempNoteClass.Add(new NoteClass(noteNum, noteValue, noteTime, noteEndTime, 0, Mathf.CeilToInt(noteEndTime / GM.Ins.playMusicSelect.noteCountTime)));
                        } else {
                            tempNoteClass.Add(new NoteClass(noteNum, noteValue, noteTime, 0, 0, 0));
                        }
                    }
                } catch {  //에러 : 악보 파일 형식이 다름 
                    action("e1");
                    return false;
                }

                // The sort runs before noteClass and the tracks are filled, so every track array
                // comes out in time order as well.
                tempNoteClass.Sort((x, y) => x.noteTime.CompareTo(y.noteTime)); //시간순으로 재배열

                GM.Ins.playerMusicData.noteClass = tempNoteClass.ToArray();
                int length = 0;
                // Track count is 88 in piano mode and 10 otherwise, and note numbers are 1-based
                // track indices.
                if (GM.Ins.app) {
                    length = 88;
                } else {
                    length = 10;
                }
                // Each track array is sized exactly to the number of notes with that noteNo, so
                // the fill loop below never overflows a track.
                GM.Ins.playerMusicData.noteTrack = new NoteClass[length][];
                for (int i = 1; i <= length; i++) {
                    GM.Ins.playerMusicData.noteTrack[i - 1] = new NoteClass[tempNoteClass.FindAll(x => x.noteNo == i).Count];
                }
                // checkCount holds one write position per track and is advanced after each note
                // placed.
                int[] checkCount = new int[length];
                int notedataCount = GM.Ins.playerMusicData.noteClass.Length;
                for (int i = 0; i < notedataCount; i++) {
                    // Example: notes with noteNo 2, 5, 2 in time order go to noteTrack[1][0],
                    // noteTrack[4][0] and noteTrack[1][1].
                    GM.Ins.playerMusicData.noteTrack[GM.Ins.playerMusicData.noteClass[i].noteNo - 1][checkCount[GM.Ins.playerMusicData.noteClass[i].noteNo - 1]++] = GM.Ins.playerMusicData.noteClass[i];
                }
                tempNoteClass = null;
            }
            // Reached either after a successful parse or when init.system is not 0.
            return true;
        }

        /// <summary>
        /// Where predicate used to count sprite assets: true when the asset name contains the
        /// current contents of sb, compared case-sensitively.
        /// </summary>
        private bool cr(string x) {
            return x.Contains(sb.ToString());
        }
    }
}
