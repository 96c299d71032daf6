/*
 * Holds process-wide game state in one lazily created instance reached through GM.Ins: account and
 * shop data, music lists, localisation tables, the current play selection and scores. Its
 * constructor reads the screen size and saved preferences and, on Android, starts a MIDI plugin.
 * SystemReSet clears the per-session collections and structs and reloads the saved version list
 * for the mode chosen by app. VerSave writes that list back under the same key. SystemUrl picks
 * the server address and saves it with the language index, which the next construction reads back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MO
{
    /// <summary>
    /// Serializable pair of an album id and its version number.
    /// </summary>
    [System.Serializable]
    public class AlbumVer
    {
        public string id;
        public int ver;
        public AlbumVer(string id, int ver)
        {
            this.id = id;
            this.ver = ver;
        }
    }

    public class GM
    {
        private static GM _instance;

        public Account account;
        public Init init;
        public int lessonAvailableNo = 0;//레슨 악보 스테이지 수
        public List<MusicInfo> listMusicInfo;
        public List<AccountMusic> listAccountMusic;
        public List<ShopID> listShopID;
        public Dictionary<string, Sprite> albumCover;
        
        //정보
        public Dictionary<string, Sprite> languageImage;
        public Dictionary<string, string> languageText;
        public Font languageFont;
        //액션
        public delegate void LanguageUI();
        /// <summary>
        /// LangageUI components add themselves in Awake and remove themselves in OnDestroy, so
        /// invoking this reapplies the current text, image and font to every live one.
        /// </summary>
        public LanguageUI languageUI;
        public List<MOVer> moVer;
        public float f_cameraSetting;
        public bool b_cameraOr;
        public string url = "";

        public readonly float[] playerSpeed = new float[] { 3f, 2f, 1.5f, 1f, 0.8f };
        [System.Serializable]
        public struct PlayerScoreInfo
        {
            public int i_Score;
            public int i_ComboCount;
            public int i_MaxCombo;
            public int i_Perfect;
            public int i_Great;
            public int i_Good;
            public int i_Bad;
            public int i_Miss;
        }
        public PlayerScoreInfo playScoreInfo;

        [System.Serializable]
        public struct PlayMusicSelectInfo
        {
            public MusicInfo musicInfo;
            public bool musicSinger;
            public int noteDifficulty;
            public int noteSpeed;
            public int tempoNo;
            public float totalPlayTime;
            public float noteCountTime;
            public float noteSpriteStartTime;
            public int totalNumberNote;
            public int totalNumberJoint;
            public float[] jointTickTime;
            public AudioClip musicFullClip;
            public AudioClip musicSingerClip;
            public AudioClip musicInstrumentClip;
        }
        /// <summary>
        /// After SystemReSet every field is default except musicSinger, which is true.
        /// </summary>
        public PlayMusicSelectInfo playMusicSelect;

        [System.Serializable]
        public struct PlayerMusicData
        {
            public NoteClass[] noteClass;
            public NoteClass[][] noteTrack;
            public float[] musicDataLyricsTime;
            public string[] musicDataLyrics;
            public AudioClip musicDataVoice;
            public AudioClip musicDataMR;
            public Sprite[] musicDataNoteSprite;
        }
        public PlayerMusicData playerMusicData;
        /// <summary>
        /// Assigned only on Android and only later, from the UI thread, so it can still be null
        /// right after the constructor returns.
        /// </summary>
        public AndroidJavaClass midiPlugin = null;

        /// <summary>
        /// True selects the PIANO save key and THOMPSON1, false the DRUM key and DRUMCLASS1, in
        /// both SystemReSet and VerSave.
        /// </summary>
        public bool app = true;
        public GM()
        {            
            Application.runInBackground = true;
            Screen.sleepTimeout = -1;
            float ratio1 = Screen.width;
            float ratio2 = Screen.height;
            // 1920 divided by aspect ratio times 216: a 1920x1080 screen gives 1920 / (1.7778 *
            // 216) = 5, and a 2340x1080 screen gives 1920 / 468 ≈ 4.10.
            f_cameraSetting = (1920) / (ratio1 / ratio2 * 216);
            // The 2340x1080 example sets the flag, while an exact 1920x1080 screen leaves it false
            // because its float ratio sits just below this threshold.
            if ((ratio1 / ratio2) > 1.777778f)
            {
                b_cameraOr = true;
            }
            listMusicInfo = new List<MusicInfo>();
            listAccountMusic = new List<AccountMusic>();
            listShopID = new List<ShopID>();
            albumCover = new Dictionary<string, Sprite>();
            moVer = new List<MOVer>();

            if (PlayerPrefs.HasKey("URL"))
            {
                url = PlayerPrefs.GetString("URL");
            }
            else
            {
                url = "www.lesson-server.example/";
            }
            // The language index is stored under this key by SystemUrl; without a saved value it
            // starts at 0.
            if (PlayerPrefs.HasKey("DownLoadUserChk"))
            {
                language = PlayerPrefs.GetInt("DownLoadUserChk");
            }
            else
            {
                language = 0;
            }
            const string className = "com.mididriver.dreamidea.usblibrary.USBDeviceMain";
            // Creation is queued onto the Android UI thread with runOnUiThread, so it finishes
            // after the constructor returns; other platforms never create the plugin.
            if (Application.platform == RuntimePlatform.Android)
            {
                currentActivity.Call("runOnUiThread", new AndroidJavaRunnable(() =>
                {
                    try
                    {
                        midiPlugin = new AndroidJavaClass(className);
                        // Exceptions from creation or from this call are swallowed; midiPlugin
                        // stays null only if the class itself could not be created.
                        midiPlugin.CallStatic("MIDIStart", currentActivity, "GamePlay", "MidiMessageNoteOn", "MidiMessageNoteOff", "MidiMessageGuitar");
                    }
                    catch
                    {
                    }
                }));

             
            }
        }
        public enum StudyMode
        {
            THOMPSON1,  
            THOMPSON2,
            THOMPSON3,
            THOMPSON4,
            THOMPSON5,
            THOMPSON6,
            THOMPSON7,
            THOMPSON8,
            BEYERBASIC1,
            BEYERBASIC2,
            BEYERBASIC3,
            BEYER1,
            BEYER2,
            BEYER3,
            BEYER4,
            BEYER5,
            CZERNY1,
            CZERNY2,
            CZERNY3,
            DRUMCLASS1,
            DRUMCLASS2,
            DRUMCLASS3,
            DRUMCLASS4,
            DRUMCLASS5,
            PIANOLESSON,
            DRUMLESSON
        };

        public enum LobbyState
        {
            MENU,
            MUSICLIST,
            SHOP,
            SETTING,
            SYNC
        };

        public enum MusicListMode
        {
            Arcade,
            Practice,
            Study,
            StudyPractice,
            Lesson,
            Shop,
            Setting
        }

        /// <summary>
        /// Maps an index from 0 to 9 to a server address. Any other value keeps the current url,
        /// but url and the current language index are still written to PlayerPrefs, so the
        /// constructor restores both on the next launch.
        /// </summary>
        public void SystemUrl(int value)
        {
            switch (value)
            {
                case 0:
                    url = "www.lesson-server.example/";
                    break;
                case 1:
                    url = "www.lesson-server.example/";
                    break;
                case 2:
                    url = "kr.lesson-mirror.example/";
                    break;
                case 3:
                    url = "kr.lesson-mirror.example/";
                    break;
                case 4:
                    url = "www.lesson-server.example/";
                    break;
                case 5:
                    url = "www.lesson-server.example/";
                    break;
                case 6:
                    url = "www.lesson-server.example/";
                    break;
                case 7:
                    url = "www.lesson-server.example/";
                    break;
                case 8:
                    url = "www.lesson-server.example/";
                    break;                
                case 9:
                    url = "www.lesson-server.example/";
                    break;
            }
            PlayerPrefs.SetString("URL", url);
            PlayerPrefs.SetInt("DownLoadUserChk", language);
        }
       
        public AssetBundle sceneAssetBundle = null;
        public bool GManger;
        public bool SceneLoad;
        public string[] languageStr = new string[] { "k", "e", "c", "t", "j", "d", "s","v","i","f" };
        public int language;
        public string[] stringTip;
        public int[] SoundVolume = new int[5];
        public LobbyState lobbyState;
        public MusicListMode musicListMode;
        public StudyMode studyMode;
        public int selectMusicNo = 1;
        /// <summary>
        /// Resets session data in place without building a new GM, so account, url, the language
        /// tables and languageUI subscribers are kept.
        /// </summary>
        public void SystemReSet()
        {
            if(sceneAssetBundle != null)
            {
                // Unload(false) releases the bundle but keeps assets already loaded from it;
                // clearing the field stops a second unload on the next reset.
                sceneAssetBundle.Unload(false);
                sceneAssetBundle = null;
            }
            listMusicInfo.Clear();
            listAccountMusic.Clear();
            listShopID.Clear();
            albumCover.Clear();
            moVer.Clear();
            playScoreInfo = new PlayerScoreInfo();
            playMusicSelect = new PlayMusicSelectInfo();
            playMusicSelect.musicSinger = true;
            playerMusicData = new PlayerMusicData();
            string save;
            if (app)
            {
                save = PlayerPrefs.GetString("MOVer_PIANO_SAVE");
                studyMode = StudyMode.THOMPSON1;
            }
            else
            {
                save = PlayerPrefs.GetString("MOVer_DRUM_SAVE");
                studyMode = StudyMode.DRUMCLASS1;
            }
            // With nothing saved, moVer stays the list cleared above. Otherwise it is replaced by
            // a new deserialized list, so code holding the old list no longer sees updates.
            if (!string.IsNullOrEmpty(save))
            {
                JsonMOVerList json = new JsonMOVerList();
                // JsonUtility cannot read a bare list at top level, hence the JsonMOVerList
                // wrapper, which VerSave also uses.
                json = JsonUtility.FromJson<JsonMOVerList>(save);
                moVer = json.MOVerList;
            }
             lobbyState = LobbyState.MENU;
            musicListMode = MusicListMode.Arcade;
            selectMusicNo = 1;
        }
        /// <summary>
        /// Volume 0 gives 0 - (0 + 80) = -80, volume 1 gives 48 - 81 = -33, and volume 100 gives
        /// about 1.82 * 48 - (3.98 + 80) ≈ 3.4. A negative volume makes Mathf.Pow return NaN.
        /// </summary>
        public float MixerSoundVolumeSetting(int volume)
        {
            return (Mathf.Pow((float)(volume), 0.13f)) * 48f - (Mathf.Pow((float)(volume), 0.3f) + 80f);
        }

        /// <summary>
        /// The first access runs the constructor, so its screen, PlayerPrefs and Android work
        /// happens at that moment.
        /// </summary>
        public static GM Ins
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new GM();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Returns "a" for Android, "i" for iPhone and "p" for the Windows player, the Windows
        /// editor and the macOS editor. Any other platform, such as the standalone macOS player,
        /// falls through to "a".
        /// </summary>
        public string GetPlatform
        {
            get
            {
                string t_sver = "a";
                if (Application.platform == RuntimePlatform.Android)      {return "a";}
                else if (Application.platform == RuntimePlatform.IPhonePlayer){return "i";}
                else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor 
                    || Application.platform == RuntimePlatform.OSXEditor){ return "p"; }

                return t_sver;
            }
        }

        public AndroidJavaObject currentActivity
        {
            get
            {
                // Builds a new Java class wrapper and looks up the activity on every access.
                return new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");      
            }
        }
        
        /// <summary>
        /// Saves moVer as indented JSON under the key SystemReSet reads for the same app value.
        /// </summary>
        public void VerSave()
        {
            JsonMOVerList json = new JsonMOVerList();
            json.MOVerList = moVer;
            if (app)
            {
                PlayerPrefs.SetString("MOVer_PIANO_SAVE", JsonUtility.ToJson(json,true));
            }
            else
            {
                PlayerPrefs.SetString("MOVer_DRUM_SAVE", JsonUtility.ToJson(json, true));
            }
        }
    }
}
