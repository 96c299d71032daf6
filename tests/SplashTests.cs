/*
 * Exercises the Splash scene end to end through the helpers of the Game base class: first start
 * and language choice, the version and update checks, sign-up and login answers, auto-login,
 * urgent notices, the tutorial and notices, the download into the Lobby, stored settings, and the
 * two popups. A local GameServer answers the app's requests, and its ini values are changed before
 * a run to steer which branch the scene takes. Restart reloads the scene on the same PlayerPrefs,
 * so one test can check what a run leaves behind for the next start. Until waits on a condition,
 * and Host.Run advances time by a fixed amount.
 */
using System.Reflection;
using MO.Example;
using MO.Server;
using MO.Splash;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MO.Tests
{
    /// <summary>
    /// The tests rely on the inherited helpers (Start, SignUp, ToLobby, Type, Click, Text, Shown,
    /// Find, Until and the server field), so they read as a sequence of user actions.
    /// </summary>
    public class SplashTests : Game
    {
        /// <summary>
        /// Shortcut to the notice panel, read anew on every use so it follows the scene that is
        /// loaded now.
        /// </summary>
        static SplashNotics Notics => SM.ins.splashNotics;

        /// <summary>
        /// A new start of the program on the same persistent folder.
        /// </summary>
        static void Restart()
        {
            // The static _instance field is cleared by reflection after the host reset, so the
            // reloaded scene starts without the instance from the earlier run while PlayerPrefs
            // stay in place.
            Host.Reset();
            typeof(GM).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Host.LoadScene("Splash");
            Host.Run(0.1f);
        }

        void ServerBack()
        {
            // The port returned by Start is put into http_proxy on loopback, which routes the
            // app's requests to the restarted server after a server.Stop.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Start());
        }

        static string Answer(string obj, string method)
        {
            // Clicks the button, waits for the message popup, keeps its text and dismisses it with
            // OK, so the next step begins with the popup closed.
            Click(obj, method);
            Until(() => Shown("MsgPopup"));
            string msg = Text("Msg");
            Click("MsgPopup", "SplashMsgPopupOk");
            return msg;
        }

        void Login(string id = "player", string pw = "pw")
        {
            Type(id, pw);
            Click("Member", "BtnLogin");
        }

        /// <summary>
        /// A first start through sign-up, login and the tutorial to the first notice shown.
        /// </summary>
        void ToNotice()
        {
            Start();
            SignUp("player");
            Login();
            // Waiting for objNext as well as the panel means the tutorial content is ready before
            // it is closed.
            Until(() => Shown("Tutorial") && Notics.objNext.activeSelf);
            Click("MsgPopup", "BtnTutorialClose");
            // A non-null notice sprite is the sign that the first notice image has arrived.
            Until(() => Notics.imgNotics.sprite != null);
        }

        [Fact]
        public void LanguageChosenOnFirstStartOnly()
        {
            Host.LoadScene("Splash");
            Host.Run(0.5f);
            Assert.True(Shown("DownloadUserChk"));
            Assert.False(Shown("Member"));
            // The language button with argument 1 is what reads back later as language 1 and the
            // English "Log in" label.
            Click("DownloadUserChk", "BtnLanguage", 1);
            Assert.False(Shown("DownloadUserChk"));
            Assert.Equal(1, PlayerPrefs.GetInt("DownLoadUserChk"));
            Assert.Equal("www.lesson-server.example/", PlayerPrefs.GetString("URL"));
            Until(() => Shown("Member"));

            // After the restart the language screen stays hidden because DownLoadUserChk is
            // already 1 in PlayerPrefs.
            Restart();
            Assert.False(Shown("DownloadUserChk"));
            Until(() => Shown("Member"));
            Assert.Equal(1, GM.Ins.language);
            Assert.Equal("Log in", Text("Login"));
        }

        [Fact]
        public void LanguagePackReachesLabelsAndLoadingPopup()
        {
            Start();
            Sprite logo = GM.Ins.languageImage["Logo_S"];
            Assert.True(SM.ins.chkLanguageText);
            Assert.True(Find("PianoEffect").activeSelf);
            Assert.Equal("Music Lesson", Text("Title"));
            Assert.Equal("Sign up", Text("SignUp"));
            Assert.Same(logo, Find("Logo").GetComponent<Image>().sprite);
            Assert.Equal("Music Lesson", LoadingPopup.Ins.txtSmart.text);
            Assert.Equal("Loading data...", LoadingPopup.Ins.txtDownload.text);
            Assert.Same(logo, LoadingPopup.Ins.imgLogo.sprite);
        }

        [Fact]
        public void NewerServerVersionShowsUpdateAddressAndStops()
        {
            // A raised update version on the server sends the check to the update address instead
            // of the login form.
            server.SetIni("piano", GameServer.IniUpdateVer, "16");
            Start();
            Assert.Equal("https://update.lesson-server.example/piano/editor", Text("Msg"));
            // With no close button, OK is the only way out, and nothing goes on after it: the form
            // and language text stay off even two seconds later.
            Assert.False(SM.ins.msgPopup.objClose.activeSelf);
            Click("MsgPopup", "SplashMsgPopupOk");
            Host.Run(2);
            Assert.False(Shown("Member"));
            Assert.False(SM.ins.chkLanguageText);
        }

        [Fact]
        public void UpdateAddressErrorRetriedFromPopup()
        {
            string file = GameServer.DefaultDataDir + "/MO/Notice/Piano/MOPVerUpdateUrl.txt";
            server.SetIni("piano", GameServer.IniUpdateVer, "16");
            // The update-address file is hidden so that fetching it fails, and the finally block
            // puts it back before OK, so the retry on OK can reach an https address.
            File.Move(file, file + ".off");
            try
            {
                Start();
                Assert.Equal("initNetError", Text("Msg"));
            }
            finally
            {
                File.Move(file + ".off", file);
            }
            Click("MsgPopup", "SplashMsgPopupOk");
            Until(() => Text("Msg").StartsWith("https://"));
        }

        [Fact]
        public void LanguageLoadErrorRetriedFromPopup()
        {
            // With the server down before Start, loading the language fails, and the popup's OK
            // retries once ServerBack has started it again.
            server.Stop();
            Start();
            Assert.Equal("initNetError", Text("Msg"));
            Assert.False(Shown("Member"));
            ServerBack();
            Click("MsgPopup", "SplashMsgPopupOk");
            Until(() => Shown("Member"));
            Assert.Equal("Music Lesson", Text("Title"));
        }

        [Fact]
        public void LoginAnswers()
        {
            Start();
            SignUp("player");
            Type("player", "bad");
            Assert.Equal("The password is wrong.", Answer("Member", "BtnLogin"));
            // Empty ID and password get the not-registered answer, and the form stays open.
            Type("", "");
            Assert.Equal("This ID is not registered, or is already taken by another account.", Answer("Member", "BtnLogin"));
            Assert.True(Shown("Member"));
            // None of the failed attempts writes AUTOLOGIN; it first appears, as 1, with the
            // account ID after the good login.
            Assert.False(PlayerPrefs.HasKey("AUTOLOGIN"));

            Login();
            Until(() => !Shown("Member"));
            Assert.Equal(1, PlayerPrefs.GetInt("AUTOLOGIN"));
            Assert.Equal("player", PlayerPrefs.GetString("ACCOUNT_ID"));
            Assert.True(SM.ins.loading.objDownload.activeSelf);
            Assert.True(Shown("Notics") && Shown("Tutorial"));
        }

        [Fact]
        public void SignUpAnswers()
        {
            Start();
            Type("anna", "pw", "Anna");
            Assert.Equal("Your account has been created.", Answer("Member", "BtnMembership"));
            // Reusing the ID "anna" fails with the ID message, and reusing the name "Anna" with a
            // new ID fails with the name message.
            Type("anna", "x", "Other");
            Assert.Equal("This ID is not registered, or is already taken by another account.", Answer("Member", "BtnMembership"));
            Type("bob", "x", "Anna");
            Assert.Equal("This name is already taken.", Answer("Member", "BtnMembership"));
            Login("anna");
            Until(() => Shown("Tutorial"));
        }

        [Fact]
        public void AutoLoginWithGoodAndStaleKey()
        {
            ToLobby();
            Restart();
            // Waiting for either screen lets the assert tell an auto-login (notices and download)
            // from a fallback to the form.
            Until(() => Shown("Notics") || Shown("Member"));
            Assert.False(Shown("Member"));
            Assert.True(SM.ins.loading.objDownload.activeSelf);

            // A stored key the server does not accept makes the auto-login fail and brings back
            // the form, with no download or notices.
            PlayerPrefs.SetString("ACCOUNT_Key", "Z000");
            Restart();
            Until(() => Shown("Member"));
            Assert.False(SM.ins.loading.objDownload.activeSelf);
            Assert.False(Shown("Notics"));
        }

        [Fact]
        public void UrgentNoticeBeforeTutorial()
        {
            // The urgent flag on the server puts the urgent notice ahead of the tutorial.
            server.SetIni("piano", GameServer.IniUrgent, "1");
            Start();
            SignUp("player");
            Login();
            Until(() => Shown("Urgent") && Notics.imgUrgent.sprite != null);
            // One more second shows that the tutorial still waits while the urgent notice is open;
            // closing it brings the tutorial up.
            Host.Run(1);
            Assert.True(Shown("Notics"));
            Assert.False(Shown("Tutorial"));
            Click("MsgPopup", "BtnUrgentClose");
            Assert.False(Shown("Urgent"));
            Assert.True(Shown("Tutorial"));
        }

        [Fact]
        public void TutorialReopenedOnFirstPage()
        {
            // Moving the pages strip away from its start before reopening checks the state the
            // tutorial reopens with.
            server.SetIni("piano", GameServer.IniTutorial, "2");
            ToNotice();
            Assert.Equal(1, PlayerPrefs.GetInt("TutorialChk"));
            Click("MsgPopup", "SplashNoticsClose");
            Assert.True(Notics.objBtnTutorial.activeSelf);

            Find("Pages").GetComponent<RectTransform>().anchoredPosition = new Vector2(-3840, 0);
            Click("MsgPopup", "BtnTutorialOpen");
            Assert.True(Shown("Notics") && Shown("Tutorial") && Shown("Pages"));
            Assert.False(Notics.objBtnTutorial.activeSelf);
            Assert.False(Notics.objLoading.activeSelf);
            Click("MsgPopup", "BtnTutorialClose");
            Assert.False(Shown("Tutorial") || Shown("Notics"));
            Assert.True(Notics.objBtnTutorial.activeSelf);
            // Closing the reopened tutorial leaves the notices done, so the scene goes on to the
            // Lobby.
            Until(() => Host.SceneName == "Lobby");
        }

        [Fact]
        public void NoticeHiddenForTwoDays()
        {
            ToNotice();
            Click("MsgPopup", "SplashNoticsClose");
            Until(() => Host.SceneName == "Lobby");

            Restart();
            Until(() => Notics.imgNotics.sprite != null);
            Assert.True(Shown("Notics"));
            // NoticsChk closes the notice and stores it as hidden, so the next start skips the
            // notice.
            Click("MsgPopup", "NoticsChk");
            Until(() => Host.SceneName == "Lobby");

            Restart();
            // Waiting for either outcome and then asserting the Lobby proves the notice did not
            // come back.
            Until(() => Host.SceneName == "Lobby" || Notics.imgNotics.sprite != null);
            Assert.Equal("Lobby", Host.SceneName);

            // The first saved date is moved three days back, past the hiding period, so the notice
            // shows again on the next start.
            string[] dates = PlayerPrefs.GetString("NoticsDate_new").Split('|');
            dates[0] = DateTime.Now.AddDays(-3).ToString();
            PlayerPrefs.SetString("NoticsDate_new", string.Join("|", dates));
            Restart();
            Until(() => Notics.imgNotics.sprite != null);
            Assert.True(Shown("Notics"));
        }

        [Fact]
        public void MoreNoticesThanSavedSlots()
        {
            // With five notices, four closes step through the first four, and NoticsChk on the
            // fifth stores only its flag: "0|0|0|0|1".
            server.SetIni("piano", GameServer.IniNotices, "5");
            ToNotice();
            for (int i = 0; i < 4; i++)
                Click("MsgPopup", "SplashNoticsClose");
            Click("MsgPopup", "NoticsChk");
            Until(() => Host.SceneName == "Lobby");
            Assert.Equal("0|0|0|0|1", PlayerPrefs.GetString("NoticsChk_new"));
        }

        [Fact]
        public void MsgPopupRunsOnlyItsOwnAction()
        {
            Start();
            int ok = 0, close = 0;
            SplashMsgPopup popup = SM.ins.msgPopup;
            // The close action is passed with the close button shown; only one of the two actions
            // runs, and the second click finds the popup already closed.
            popup.SplashMsgPopupOpen("a", () => ok++, true, () => close++);
            Assert.True(Shown("MsgPopup") && popup.objClose.activeSelf);
            Click("MsgPopup", "SplashMsgPopupClose");
            Click("MsgPopup", "SplashMsgPopupOk");
            Assert.Equal((0, 1), (ok, close));
            Assert.False(Shown("MsgPopup"));

            // Without the close button only OK acts, so the counts end at one each.
            popup.SplashMsgPopupOpen("b", () => ok++, false, () => close++);
            Assert.Equal("b", Text("Msg"));
            Assert.False(popup.objClose.activeSelf);
            Click("MsgPopup", "SplashMsgPopupOk");
            Click("MsgPopup", "SplashMsgPopupClose");
            Assert.Equal((1, 1), (ok, close));
        }

        [Fact]
        public void DownloadEndsInLobbyWithDataSaved()
        {
            ToLobby();
            GM gm = GM.Ins;
            Assert.Equal(3, gm.listMusicInfo.Count);
            // Only the account's two songs are listed, while the saved music list still holds
            // P0002 from the full list of three.
            Assert.Equal(new[] { "P0000", "P0001" }, gm.listAccountMusic.Select(m => m.musicID));
            Assert.Equal(3, gm.listShopID.Count);
            Assert.Equal("Keep your wrists relaxed while you play.", gm.stringTip[0]);
            Assert.Equal(3, gm.stringTip.Length);
            Assert.Same(gm.languageImage["ALBUM"], gm.albumCover["ALBUM"]);
            Assert.NotNull(gm.sceneAssetBundle);
            Assert.Contains("P0002", PlayerPrefs.GetString("MUSICLIST_PIANO_SAVE"));
            Assert.Contains("P0001", PlayerPrefs.GetString("ACCOUNTMUSICLIST_PIANO_SAVE"));
            Assert.True(PlayerPrefs.HasKey("ACCOUNT_SAVE"));
            // The saved ini line is "1|15|", then nineteen "1|" pieces, then "0": twenty-two
            // fields in all.
            Assert.Equal("1|15|" + string.Concat(Enumerable.Repeat("1|", 19)) + "0", PlayerPrefs.GetString("INIT_PIANO_SAVE"));
        }

        [Fact]
        public void DownloadErrorRetried()
        {
            ToNotice();
            // Stopping the server after the notice makes the download fail on close; two more
            // seconds show the scene stays in Splash until OK retries.
            server.Stop();
            Click("MsgPopup", "SplashNoticsClose");
            Until(() => Shown("MsgPopup"));
            Assert.Equal("Network error.", Text("Msg"));
            Host.Run(2);
            Assert.Equal("Splash", Host.SceneName);
            ServerBack();
            Click("MsgPopup", "SplashMsgPopupOk");
            Until(() => Host.SceneName == "Lobby");
            Assert.Equal(2, GM.Ins.listAccountMusic.Count);
        }

        [Fact]
        public void ManagerStartLoadsSavedData()
        {
            // The first run stores these values; the new server values and MANAGER_SAVE then check
            // that the restart uses the saved 3 and the first nineteen values, not 4 and thm9.
            server.SetIni("piano", 2, "3");
            server.SetIni("piano", 5, string.Join("|", Enumerable.Range(1, 19).Select(i => "thm" + i)));
            ToLobby();
            server.SetIni("piano", 2, "4");
            server.SetIni("piano", 5, string.Join("|", Enumerable.Repeat("thm9", 19)));
            PlayerPrefs.SetInt("MANAGER_SAVE", 1);

            Restart();
            Until(() => Host.SceneName == "Lobby");
            Init init = GM.Ins.init;
            Assert.Equal((3, 15, 0), (init.scene_ver, init.update_ver, init.system));
            Assert.Equal(Enumerable.Range(1, 19).Select(i => (byte)i), init.study_ver);
            Assert.Equal(3, GM.Ins.listMusicInfo.Count);
            Assert.Equal(2, GM.Ins.listAccountMusic.Count);
            Assert.Same(GM.Ins.languageImage["ALBUM"], GM.Ins.albumCover["ALBUM"]);
        }

        [Fact]
        public void CacheClearWipesPlayerPrefs()
        {
            PlayerPrefs.SetInt("DownLoadUserChk", 1);
            PlayerPrefs.SetInt("SoundSetting_0", 10);
            // CacheClear wipes PlayerPrefs at scene start, so the stored volume goes back to 60
            // and the language choice shows again.
            Scenes.CacheClear = true;
            Host.LoadScene("Splash");
            Host.Run(0.5f);
            Assert.False(PlayerPrefs.HasKey("SoundSetting_0"));
            Assert.Equal(60, GM.Ins.SoundVolume[0]);
            Assert.True(Shown("DownloadUserChk"));
        }

        [Fact]
        public void VolumesReadIntoMixer()
        {
            string[] names = { "Master", "BGM", "MR", "Voice", "Effect" };
            foreach (string name in names)
                Scenes.audioMixer.SetFloat(name, 1000);
            PlayerPrefs.SetInt("SoundSetting_0", 0);
            PlayerPrefs.SetInt("SoundSetting_2", 100);
            Host.LoadScene("Splash");
            Host.Run(0.1f);
            // Only channels 0 and 2 were stored; the other three take the default 60.
            int[] volumes = { 0, 60, 100, 60, 60 };
            Assert.Equal(volumes, GM.Ins.SoundVolume);
            for (int i = 0; i < 5; i++)
            {
                Assert.True(Scenes.audioMixer.GetFloat(names[i], out float db));
                Assert.Equal(GM.Ins.MixerSoundVolumeSetting(volumes[i]), db);
            }
            Scenes.audioMixer.GetFloat("Master", out float master);
            // Volume 0 on Master is written to the mixer as -80.
            Assert.Equal(-80f, master);
        }

        [Fact]
        public void LoadingPopupFadeAndCloseButton()
        {
            Start();
            LoadingPopup popup = LoadingPopup.Ins;
            int done = 0, closed = 0;
            // Until the fade finishes, the done action has not run after half a second; the close
            // button then runs only the close action.
            popup.FadeInOut(true, () => done++, () => closed++);
            Assert.True(Shown("LoadingScreen"));
            Assert.Equal("LoadingStart", popup.anim.lastTrigger);
            Host.Run(0.5f);
            Assert.Equal(0, done);
            Until(() => done == 1);
            Assert.False(Shown("LoadingScreen"));
            Assert.Equal(0, closed);
            Click("DontObject", "BtnFadeInOutClose");
            Assert.Equal((1, 1), (done, closed));

            // A new fade replaces a running one: only its action runs, after its whole second.
            popup.FadeInOut(false, () => done += 10);
            Host.Run(0.5f);
            // The first replaced fade never adds 10: after 1.2 seconds done is still 1, and 0.5
            // seconds later the second fade's 100 arrives.
            popup.FadeInOut(true, () => done += 100);
            Host.Run(0.7f);
            Assert.Equal(1, done);
            Host.Run(0.5f);
            Assert.Equal(101, done);

            // A second popup, as a scene holding another copy makes, goes whole.
            Scenes.LoadingPopupObject();
            Host.Run(0.1f);
            Assert.Null(Find("LoadingPopup"));
            Assert.Same(popup, LoadingPopup.Ins);
        }

        [Fact]
        public void FreePassCountsDownUntilLoadingDestroy()
        {
            Start();
            GM.Ins.account.freePassCount = 10;
            // 61 seconds takes the count from 10 to 9 and 60 more to 8; after LoadingDestroy
            // removes DontObject, 121 seconds change nothing.
            Host.Run(61, 0.5f);
            Assert.Equal(9, GM.Ins.account.freePassCount);
            Host.Run(60, 0.5f);
            Assert.Equal(8, GM.Ins.account.freePassCount);
            Click("DontObject", "LoadingDestroy");
            Host.Run(121, 0.5f);
            Assert.Null(Find("DontObject"));
            Assert.Equal(8, GM.Ins.account.freePassCount);
        }
    }
}
