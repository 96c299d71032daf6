/*
 * Checks GM and CacheChk behaviour outside the play scenes: the saved url and language, version
 * lists kept per app value, the mixer volume curve, the cache marker folder, language labels and
 * camera sizes. Each test inherits Game, whose constructor starts it with no objects, a cleared GM
 * and its own temporary folder. NewGM clears the static instance again in mid-test, so the next
 * GM.Ins read builds a fresh GM.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MO.Tests
{
    public class CoreTests : Game
    {
        // A new start: GM made again from PlayerPrefs and the screen.
        static void NewGM() =>
            typeof(GM).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void SystemUrlSavesUrlAndLanguageForTheNextStart()
        {
            Assert.Equal("www.lesson-server.example/", GM.Ins.url);
            GM.Ins.language = 1;
            // SystemUrl(2) switches url to the mirror entry and stores it along with the language
            // set just before; both survive NewGM.
            GM.Ins.SystemUrl(2);
            NewGM();
            Assert.Equal(("kr.lesson-mirror.example/", 1), (GM.Ins.url, GM.Ins.language));

            // Out of range: the url stays, the language is still saved.
            GM.Ins.language = 3;
            GM.Ins.SystemUrl(10);
            NewGM();
            Assert.Equal(("kr.lesson-mirror.example/", 3), (GM.Ins.url, GM.Ins.language));
        }

        [Fact]
        public void SystemReSetReadsBackWhatVerSaveKeptForEachInstrument()
        {
            GM gm = GM.Ins;
            // app starts true, so this first VerSave files the P0000 list under true; the second,
            // after app is set false, files the D0000 list separately.
            gm.moVer.Add(new MOVer("P0000", 3));
            gm.VerSave();
            gm.app = false;
            gm.moVer = new List<MOVer> { new MOVer("D0000", 5) };
            gm.VerSave();

            // SystemReSet reloads moVer from the list saved for the current app value and sets
            // studyMode to match: false gives D0000 with DRUMCLASS1, true gives P0000 with
            // THOMPSON1.
            gm.SystemReSet();
            Assert.Equal(("D0000", 5), (gm.moVer.Single().key, gm.moVer.Single().value));
            Assert.Equal(GM.StudyMode.DRUMCLASS1, gm.studyMode);
            gm.app = true;
            gm.SystemReSet();
            Assert.Equal(("P0000", 3), (gm.moVer.Single().key, gm.moVer.Single().value));
            Assert.Equal(GM.StudyMode.THOMPSON1, gm.studyMode);
        }

        [Fact]
        public void MixerVolumeRunsFromMinus80ToAbout3Point4()
        {
            Assert.Equal(-80f, GM.Ins.MixerSoundVolumeSetting(0));
            // The last argument rounds both numbers to one decimal before comparing, so a result
            // from 3.35 up to just under 3.45 passes.
            Assert.Equal(3.4, GM.Ins.MixerSoundVolumeSetting(100), 1);
        }

        [Fact]
        public void CacheChkFolderWipesPrefsAndIsRenamed()
        {
            string folder = dir + "/Data/CacheChk";
            Directory.CreateDirectory(folder);
            PlayerPrefs.SetString("ACCOUNT_Key", "K");
            // With the marker folder present, DirectoryCacheChk removes the saved account key and
            // renames the folder to CacheChk1, so the marker is gone for the next check.
            new CacheChk().DirectoryCacheChk();
            Assert.False(PlayerPrefs.HasKey("ACCOUNT_Key"));
            Assert.False(Directory.Exists(folder));
            Assert.True(Directory.Exists(folder + "1"));

            // The marker again, with the renamed folder of the last time still there.
            Directory.CreateDirectory(folder);
            PlayerPrefs.SetString("ACCOUNT_Key", "K");
            new CacheChk().DirectoryCacheChk();
            Assert.False(PlayerPrefs.HasKey("ACCOUNT_Key"));
            Assert.False(Directory.Exists(folder));

            // No folder: nothing done.
            PlayerPrefs.SetString("ACCOUNT_Key", "K");
            new CacheChk().DirectoryCacheChk();
            Assert.True(PlayerPrefs.HasKey("ACCOUNT_Key"));
        }

        [Fact]
        public void LabelsTakeTheLoadedLanguageUntilDestroyed()
        {
            GM.Ins.language = 1;
            Run(new CacheChk().LanguageTextLoad(_ => { }));
            Run(new CacheChk().LanguageImageLoad(_ => { }, _ => { }));
            Text label = new GameObject("Label").AddComponent<Text>();
            label.gameObject.AddComponent<LangageUI>().langageID = "update";
            Image logo = new GameObject("Logo").AddComponent<Image>();
            logo.gameObject.AddComponent<LangageUI>().langageID = "Logo_S";

            // languageUI is a delegate that each LangageUI joins; invoking it gives the Text the
            // loaded line and font for its key, and the Image the loaded sprite for its key.
            GM.Ins.languageUI();
            Assert.Equal("A new version is available.\nPlease update the game.", label.text);
            Assert.Same(GM.Ins.languageFont, label.font);
            Assert.Same(GM.Ins.languageImage["Logo_S"], logo.sprite);

            UnityEngine.Object.Destroy(label.gameObject);
            // Destroying the label's object takes its handler off the delegate, leaving only the
            // logo's.
            Assert.Single(GM.Ins.languageUI.GetInvocationList());
        }

        [Fact]
        public void CamerasFitA16By9AndAWiderScreen()
        {
            (float main, float ui) = Cameras(1920, 1080);
            Assert.Equal(5.4, main, 3);
            Assert.Equal(5, ui, 3);
            (main, ui) = Cameras(2520, 1080);
            Assert.Equal(5.4, main, 3);
            // The wider screen gives the same sizes as 16:9 at the same height; precision 3
            // compares to three decimals.
            Assert.Equal(5, ui, 3);
        }

        // GM reads the screen ratio when made; the cameras set their size in Start.
        (float, float) Cameras(int width, int height)
        {
            Host.Reset();
            Screen.width = width;
            Screen.height = height;
            // The screen is set before NewGM so the rebuilt GM sees it, and the cameras are made
            // afterwards so their Start runs in the frame below.
            NewGM();
            Camera main = Cam<CameraScreenSize>(), ui = Cam<UICameraScreenSize>();
            Host.Frame(1 / 60f);
            return (main.orthographicSize, ui.orthographicSize);
        }

        static Camera Cam<T>() where T : Component
        {
            Camera cam = new GameObject("Camera").AddComponent<Camera>();
            cam.orthographic = true;
            // Zeroed so that a size read after the frame can only have come from the screen-size
            // component.
            cam.orthographicSize = 0;
            cam.gameObject.AddComponent<T>();
            return cam;
        }
    }
}
