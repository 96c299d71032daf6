using System.Globalization;
using System.Reflection;
using MO.Example;
using MO.Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MO.Tests
{
    /// <summary>
    /// Each test gets a fresh player (no objects, GM and PlayerPrefs new, its own data folders) and
    /// its own server stand-in, which http_proxy points at.
    /// </summary>
    public abstract class Game : IDisposable
    {
        protected readonly GameServer server = new GameServer(GameServer.DefaultDataDir);
        protected readonly string dir = Directory.CreateTempSubdirectory("mo").FullName;

        protected Game()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Start());
            Application.dataPath = dir + "/Assets";
            Application.persistentDataPath = dir + "/Persistent";
            Screen.width = 1920;
            Screen.height = 1080;
            Host.Reset();
            typeof(GM).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Scenes.Piano = true;
            Scenes.CacheClear = false;
            Scenes.Register();
        }

        public virtual void Dispose()
        {
            Host.Reset();
            server.Dispose();
            Directory.Delete(dir, true);
        }

        protected static void Until(Func<bool> condition, float seconds = 30)
        {
            Assert.True(Host.RunUntil(condition, seconds), "timed out");
        }

        /// <summary>
        /// Runs a coroutine of the game's own code to its end on the loading popup's object.
        /// </summary>
        protected static void Run(System.Collections.IEnumerator routine)
        {
            MonoBehaviour runner = new GameObject("Runner").AddComponent<Runner>();
            bool done = false;
            runner.StartCoroutine(Wrap(routine, () => done = true));
            Until(() => done);
        }

        static System.Collections.IEnumerator Wrap(System.Collections.IEnumerator routine, Action end)
        {
            yield return routine;
            end();
        }

        class Runner : MonoBehaviour { }

        protected static GameObject Find(string name)
        {
            return GameObject.Find(name);
        }

        protected static string Text(string name)
        {
            return Find(name).GetComponent<Text>().text;
        }

        protected static bool Shown(string name)
        {
            GameObject obj = Find(name);
            return obj != null && obj.GetComponent<RectTransform>().anchoredPosition == Vector2.zero;
        }

        protected static void Click(string name, string method, object arg = null)
        {
            Find(name).SendMessage(method, arg);
        }

        /// <summary>
        /// Starts the splash and picks English on a first start; ends with the login form shown.
        /// </summary>
        protected void Start(bool piano = true)
        {
            Scenes.Piano = piano;
            Host.LoadScene("Splash");
            Host.Run(0.1f);
            if (!PlayerPrefs.HasKey("DownLoadUserChk"))
                Click("DownloadUserChk", "BtnLanguage", 1);
            Until(() => Shown("Member") || Shown("MsgPopup") || MO.Splash.SM.ins.loading.objDownload.activeSelf);
        }

        protected void Type(string id, string pw, string name = "")
        {
            Find("InputId").GetComponent<InputField>().text = id;
            Find("InputPw").GetComponent<InputField>().text = pw;
            Find("InputName").GetComponent<InputField>().text = name;
        }

        protected void SignUp(string id, string pw = "pw", string name = null)
        {
            Type(id, pw, name ?? id);
            Click("Member", "BtnMembership");
            Until(() => Shown("MsgPopup"));
            Click("MsgPopup", "SplashMsgPopupOk");
        }

        /// <summary>
        /// A first start through sign-up, login, the tutorial and the notices to the Lobby.
        /// </summary>
        protected void ToLobby(bool piano = true, string id = "player")
        {
            Start(piano);
            SignUp(id);
            Type(id, "pw");
            Click("Member", "BtnLogin");
            Until(() => Shown("Tutorial"));
            Click("MsgPopup", "BtnTutorialClose");
            Until(() => Shown("NoticeImage") || Host.SceneName == "Lobby" || Find("Notics").GetComponent<RectTransform>().anchoredPosition != Vector2.zero);
            if (Find("Notics").GetComponent<RectTransform>().anchoredPosition == Vector2.zero)
                Click("MsgPopup", "SplashNoticsClose");
            Until(() => Host.SceneName == "Lobby");
        }

        /// <summary>
        /// From the Lobby into the game scene with the song loaded, through the count-down.
        /// </summary>
        protected void Play(string id, int difficulty, string mode = "Arcade")
        {
            MO.Example.Program.Play(id, difficulty, mode);
            Until(() => Host.SceneName.EndsWith("GamePlay"));
            Until(() => MO.GamePlay.PM.ins.gamePlayState == MO.GamePlay.PM.GamePlayState.PLAY
                || MO.GamePlay.PM.ins.gamePlayState == MO.GamePlay.PM.GamePlayState.PRACTICE);
        }

        protected static float Clock => MO.GamePlay.PM.ins.gamePlay.GetGamePlayTime;

        /// <summary>
        /// Runs until the song clock reaches time, then presses and releases key (piano) or pad.
        /// </summary>
        protected static void Hit(int key, float time, float hold = 0)
        {
            Until(() => Clock >= time);
            MO.GamePlay.PM.ins.gamePlay.NoteKeyDown(key);
            if (hold > 0)
                Until(() => Clock >= time + hold);
            MO.GamePlay.PM.ins.gamePlay.NoteKeyUp(key);
        }
    }
}
