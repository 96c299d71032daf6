/*
 * Exercises the game's server and asset calls against the test server provided by the base class.
 * This covers registration and login, owned-music lists, the shop, purchases, coupons, result
 * uploads, language and notice downloads, and the local JSON save. Each call is a coroutine that
 * reports through a string callback; Ask runs it to the end and returns that string, so most tests
 * compare the reply and then the state left in GM.Ins or PlayerPrefs. Account calls are preceded
 * by Login, and BasicAdd grants the two starter songs that several calls require. Setting
 * GM.Ins.app to false switches the same calls to the drum data.
 */
using System.Collections;
using System.Reflection;
using MO.Example;
using MO.Server;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace MO.Tests
{
    public class ServerTests : Game
    {
        readonly DB db = new DB();

        // Runs one of the game's coroutines to its end; gives the answer passed to its action.
        static string Ask(Func<UnityAction<string>, IEnumerator> call)
        {
            // Stays null if the coroutine never calls its action; if the action is called more
            // than once, the last answer wins.
            string answer = null;
            Run(call(x => answer = x));
            return answer;
        }

        static string Key => PlayerPrefs.GetString("ACCOUNT_Key");

        /// <summary>
        /// Ids of the owned songs, in the order the local list holds them.
        /// </summary>
        static IEnumerable<string> Owned => GM.Ins.listAccountMusic.Select(m => m.musicID);

        // A new account, logged in.
        void Login(string id = "amy")
        {
            // The id also serves as the user name, so registering the same id twice in one test is
            // refused with e0.
            Assert.Equal("Succesfully", Ask(a => db.IEServerMembership(id, "pw", id, "0", a)));
            Assert.Equal("Success", Ask(a => db.IEServerMOLogin(id, "pw", a)));
        }

        void BasicAdd() => Run(db.IEServerMOAccountMusicBasicAdd(_ => { }));

        [Fact]
        public void LoginChecksIdAndPasswordAndKeepsTheKey()
        {
            Ask(a => db.IEServerMembership("amy", "pw", "amy", "0", a));
            // An unknown id gives e0 and a wrong password gives p0; neither failure stores a key.
            Assert.Equal("e0", Ask(a => db.IEServerMOLogin("bob", "pw", a)));
            Assert.Equal("p0", Ask(a => db.IEServerMOLogin("amy", "no", a)));
            Assert.False(PlayerPrefs.HasKey("ACCOUNT_Key"));
            Assert.Equal("Success", Ask(a => db.IEServerMOLogin("amy", "pw", a)));
            // The key is one capital letter followed by 15 digits.
            Assert.Matches("^[A-Z][0-9]{15}$", Key);
            Assert.Equal(("amy", "piano"), (PlayerPrefs.GetString("ACCOUNT_ID"), PlayerPrefs.GetString("ACCOUNT_Instrument")));
            // The stored password is not the plain text that was given.
            Assert.NotEqual("pw", PlayerPrefs.GetString("ACCOUNT_PW"));
            Run(db.IEServerMOLogout(Key));
        }

        [Fact]
        public void MembershipRefusesATakenIdOrName()
        {
            Assert.Equal("Succesfully", Ask(a => db.IEServerMembership("amy", "pw", "Amy", "0", a)));
            // A taken id gives e0 and a taken name gives n0. Neither refused call changes the
            // first account or creates a second one.
            Assert.Equal("e0", Ask(a => db.IEServerMembership("amy", "pw2", "Other", "0", a)));
            Assert.Equal("n0", Ask(a => db.IEServerMembership("bob", "pw", "Amy", "0", a)));
            Assert.Equal("p0", Ask(a => db.IEServerMOLogin("amy", "pw2", a)));
            Assert.Equal("e0", Ask(a => db.IEServerMOLogin("bob", "pw", a)));
        }

        [Fact]
        public void AutoLoginAndDeviceCheckKnowTheKeyAndTheDevice()
        {
            Assert.Equal("e0", Ask(db.IEServerMOAutoLogin));
            Assert.Equal("e0", Ask(db.IEServerMODeviceChk));
            Login();
            Assert.Equal("Success", Ask(db.IEServerMOAutoLogin));
            Assert.Equal("Device Confirm", Ask(db.IEServerMODeviceChk));

            // Replaces SystemInfo's private static device field by reflection so the game appears
            // to run on another device; the finally puts the real value back for later tests.
            FieldInfo device = typeof(SystemInfo).GetField("device", BindingFlags.NonPublic | BindingFlags.Static);
            object mine = device.GetValue(null);
            try
            {
                device.SetValue(null, "another device");
                Assert.Equal("Device fail", Ask(db.IEServerMOAutoLogin));
                Assert.Equal("Device fail", Ask(db.IEServerMODeviceChk));
            }
            finally { device.SetValue(null, mine); }
        }

        [Fact]
        public void MusicListFillsTheSongsAndDropsOldAlbumCovers()
        {
            // A cover file left in the album folder is deleted when the music list is read.
            string album = Application.persistentDataPath + "/Album/";
            Directory.CreateDirectory(album);
            File.WriteAllText(album + "P0000.png", "");
            // A null reply goes with a successful read here, as the filled list below shows.
            Assert.Null(Ask(db.IEServerMOMusicList));
            Assert.Equal(new[] { "P0000", "P0001", "P0002" }, GM.Ins.listMusicInfo.Select(m => m.musicID));
            MusicInfo song = GM.Ins.listMusicInfo[2];
            Assert.Equal(("Blue River", 120, 100, 2, true), (song.title, song.bpm, song.ruby_price, song.difficulty, song.available));
            // level has 11 entries, the same count as the per-difficulty arrays of AccountMusic.
            Assert.Equal(new[] { 2, 2, 2, 3, 4, 5, 2, 2, 2, 3, 4 }, song.level);
            Assert.Empty(Directory.GetFiles(album));

            // With app false, the drum list replaces the piano one.
            GM.Ins.app = false;
            Ask(db.IEServerMOMusicList);
            Assert.Equal(new[] { "D0000", "D0001" }, GM.Ins.listMusicInfo.Select(m => m.musicID));
        }

        [Fact]
        public void AccountMusicListReadsTheOwnedSongs()
        {
            Login();
            Assert.Null(Ask(db.IEServerMOAccountMusicList));
            Assert.Empty(Owned);
            BasicAdd();
            // A null added to the local list is gone after the read, because the read replaces the
            // whole list.
            GM.Ins.listAccountMusic.Add(null);
            Assert.Null(Ask(db.IEServerMOAccountMusicList));
            Assert.Equal(new[] { "P0000", "P0001" }, Owned);
            // Each of the 11 per-difficulty rates starts at zero for a new song.
            Assert.Equal(new int[11], GM.Ins.listAccountMusic[1].difficulty_rate);
        }

        [Fact]
        public void BasicAddGivesTheTwoBasicSongsOnce()
        {
            Login();
            Assert.Null(Ask(db.IEServerMOAccountMusicBasicAdd));
            Assert.Equal(new[] { "P0000", "P0001" }, Owned);
            // A second grant is refused with m2, while the drum account still gets its own two
            // songs.
            Assert.Equal("m2", Ask(db.IEServerMOAccountMusicBasicAdd));
            GM.Ins.app = false;
            Assert.Null(Ask(db.IEServerMOAccountMusicBasicAdd));
            Assert.Equal(new[] { "D0000", "D0001" }, Owned);
        }

        [Fact]
        public void ShopItemsAreListed()
        {
            Run(db.IEServerMOShopItemList());
            Assert.Equal(new[] { "PFREE30", "PFREE90", "PFREE365" }, GM.Ins.listShopID.Select(s => s.itemID));
            ShopID item = GM.Ins.listShopID[1];
            // Item 1 is the 90-day pass, on sale at 24900.
            Assert.Equal((true, 24900, 90, true), (item.sale, item.price, item.day, item.available));
        }

        [Fact]
        public void MusicAddNeedsRubiesAndRefusesAnOwnedSong()
        {
            Login();
            BasicAdd();
            // P0002 costs more rubies than a new account has, and P0000 is already owned. Neither
            // call adds a song, as the list read back shows.
            Assert.Equal("루비가 부족합니다..", Ask(a => db.IEServerMOAccountMusicAdd("P0002", a)));
            Assert.Equal("계정에 뮤직 리스트가 있습니다..", Ask(a => db.IEServerMOAccountMusicAdd("P0000", a)));
            Ask(db.IEServerMOAccountMusicList);
            Assert.Equal(new[] { "P0000", "P0001" }, Owned);
        }

        [Fact]
        public void AccountMusicUpdateIsReadBack()
        {
            Login();
            // Field names end in the difficulty, which is stored one lower: score_3 goes to index
            // 2.
            IEnumerator Update(UnityAction<string> a) =>
                db.IEServerMOAccountMusicUpdate("P0000", "score_3", "grade_3", "combo_3", "rate_3", 900, 2, 5, 80, a);
            // Refused before BasicAdd, because P0000 is not owned yet.
            Assert.Equal("뮤직이 등록되어 있지 않습니다.", Ask(Update));
            BasicAdd();
            Assert.Equal("AccountMusic Update Succesfully", Ask(Update));
            Ask(db.IEServerMOAccountMusicList);
            AccountMusic m = GM.Ins.listAccountMusic[0];
            Assert.Equal((900, 2, 5, 80), (m.difficulty_score[2], m.difficulty_grade[2], m.difficulty_combo[2], m.difficulty_rate[2]));
            // A score sum of 900 shows that no other difficulty was touched.
            Assert.Equal(900, m.difficulty_score.Sum());
        }

        [Fact]
        public void ResultAddIsReadBack()
        {
            Login();
            string[] fields = { "score_4", "grade_4", "combo_4", "rate_4" };
            int[] result = { 750, 3, 9, 95 };
            // Refused until P0001 is owned.
            Assert.Equal("계정에 뮤직 리스트가 없습니다..", Ask(a => db.IEServerMOAccountMusicResultAdd("P0001", fields, result, a)));
            BasicAdd();
            Assert.Equal("AccountMusic ResultAdd Succesfully", Ask(a => db.IEServerMOAccountMusicResultAdd("P0001", fields, result, a)));
            Ask(db.IEServerMOAccountMusicList);
            AccountMusic m = GM.Ins.listAccountMusic[1];
            // score_4 and its sibling fields land at index 3.
            Assert.Equal(result, new[] { m.difficulty_score[3], m.difficulty_grade[3], m.difficulty_combo[3], m.difficulty_rate[3] });
        }

        [Fact]
        public void ResultCountCountsEachPlay()
        {
            GM.Ins.playMusicSelect.musicInfo.musicID = "P0001";
            GM.Ins.playMusicSelect.noteDifficulty = 3;
            // The play is counted against the selected id P0001 set above, not against the title
            // text passed in; two calls give a count of 2.
            Run(db.IEServerMOMusicResultCount("Little Steps | Practice Tunes"));
            Run(db.IEServerMOMusicResultCount("Little Steps | Practice Tunes"));
            Assert.Equal((2, 0), (server.PlayCount("P0001"), server.PlayCount("P0000")));
        }

        [Fact]
        public void FavoritesSaveNeedsAnAccountAndAList()
        {
            Assert.Equal("e0", Ask(a => db.IEServerFavoritesSave("P0000", a)));
            Login();
            // An empty id is refused even when an account is logged in.
            Assert.Equal("favorites fail", Ask(a => db.IEServerFavoritesSave("", a)));
            Assert.Equal("Success favorites", Ask(a => db.IEServerFavoritesSave("P0000", a)));
        }

        [Fact]
        public void CouponWorksOnlyOnceTheServerHasIt()
        {
            Login();
            IEnumerator Search(UnityAction<string> a) => db.IEServerMOCouponSearch("SPRING", a);
            IEnumerator Use(UnityAction<string> a) => db.IEServerMOCouponUpdate("SPRING", 30, 1, a);
            // Before the server has the coupon, search gives e0, use fails and no free pass is
            // given.
            Assert.Equal("e0", Ask(Search));
            Assert.Equal("Error Coupon Update", Ask(Use));
            Assert.Equal(0, GM.Ins.account.freePassCount);

            server.AddCoupon("SPRING", 0, 30, 1, "2024/01/01", "2099/12/31");
            // Search replies with the coupon's fields separated by pipes.
            Assert.Equal("Coupon|30|SPRING|1|2024/01/01|2099/12/31", Ask(Search));
            Assert.Equal("Coupon Update", Ask(Use));
            // 30 days become 30 × 1440 = 43200 minutes of free pass, and the overlap count becomes
            // 1.
            Assert.Equal((30 * 1440, 1), (GM.Ins.account.freePassCount, GM.Ins.account.couponOverlap));
            GM.Ins.app = false;
            // With app false, the same code is not found.
            Assert.Equal("e0", Ask(Search));
        }

        [Fact]
        public void InAppUpdateNeedsARecordedPurchase()
        {
            Login();
            // Without a recorded purchase the update fails and gives nothing; once the purchase is
            // recorded, 30 days give 43200 minutes.
            Assert.Equal("Error Update", Ask(a => db.IEServerMOInAppUpdate(30, a)));
            Assert.Equal(0, GM.Ins.account.freePassCount);
            server.RecordPurchase(Key, "piano");
            Assert.Equal("InApp Update", Ask(a => db.IEServerMOInAppUpdate(30, a)));
            Assert.Equal(30 * 1440, GM.Ins.account.freePassCount);
        }

        [Fact]
        public void TipTextLoadsTheLanguagesTips()
        {
            GM.Ins.language = 1;
            // Language 1 gives three English tips.
            Run(new AssetDataLoad().TipText());
            Assert.Equal(3, GM.Ins.stringTip.Length);
            Assert.Equal("Keep your wrists relaxed while you play.", GM.Ins.stringTip[0]);
        }

        [Fact]
        public void AssetSceneLoadingKeepsTheSceneBundleOnce()
        {
            // GM.Ins.init is filled by CacheChkInit before the scene bundle is fetched.
            Run(new CacheChk().CacheChkInit(_ => { }));
            float progress = 0;
            AssetDataLoad load = new AssetDataLoad();
            // The first load drives progress up to 1 and replies null. Once SceneLoad is true, a
            // second call replies SceneSuccesfully instead.
            Assert.Null(Ask(a => load.AssetSceneLoading(p => progress = p, a)));
            Assert.Equal(1, progress);
            Assert.Contains("scene.txt", GM.Ins.sceneAssetBundle.GetAllAssetNames());
            GM.Ins.SceneLoad = true;
            Assert.Equal("SceneSuccesfully", Ask(a => load.AssetSceneLoading(p => { }, a)));
        }

        [Fact]
        public void CacheChkInitFillsInitAndWipesWhenAsked()
        {
            // A stored key that the first init must leave in place.
            PlayerPrefs.SetString("ACCOUNT_Key", "K");
            Assert.Equal("initSuccess", Ask(new CacheChk().CacheChkInit));
            Init init = GM.Ins.init;
            Assert.Equal(new byte[] { 1, 1, 15, 0, 1, 1, 0 },
                new[] { init.scene_ver, init.language_ver, init.update_ver, init.system, init.notics, init.tutorial, init.urgent });
            // study_ver holds 19 values, all 1 here.
            Assert.Equal(Enumerable.Repeat((byte)1, 19), init.study_ver);
            Assert.Equal(("https://www.lesson-server.example/", 3), (init.homePage, GM.Ins.lessonAvailableNo));
            Assert.True(PlayerPrefs.HasKey("ACCOUNT_Key"));

            // The drum ini carries the wipe flag: reading it gives update_ver 18 and deletes the
            // stored key.
            server.SetIni("drum", GameServer.IniWipe, "1");
            GM.Ins.app = false;
            Assert.Equal("initSuccess", Ask(new CacheChk().CacheChkInit));
            Assert.Equal(18, GM.Ins.init.update_ver);
            Assert.False(PlayerPrefs.HasKey("ACCOUNT_Key"));

            // A reply without the success line is a failure, not silence.
            server.SetIni("drum", 0, "busy");
            Assert.Equal("initNetError", Ask(new CacheChk().CacheChkInit));
        }

        [Fact]
        public void LanguageImageLoadTakesTheLanguagesPack()
        {
            GM.Ins.language = 1;
            float progress = 0;
            // Progress reaches 1, images are keyed by their own names, and the font is the one for
            // this language.
            Assert.Equal("langImageSuccess", Ask(a => new CacheChk().LanguageImageLoad(p => progress = p, a)));
            Assert.Equal(1, progress);
            Assert.Equal("Result_Czerny", GM.Ins.languageImage["Result_Czerny"].name);
            Assert.Contains("ALBUM", GM.Ins.languageImage.Keys);
            Assert.Equal("LanguageFont_e", GM.Ins.languageFont.name);
            GM.Ins.language = 2;
            // Language 2 has no image pack, and the call fails with a net-error reply.
            Assert.Equal("langImageNetError", Ask(a => new CacheChk().LanguageImageLoad(p => { }, a)));
        }

        [Fact]
        public void LanguageTextLoadReplacesTheTexts()
        {
            Assert.Equal("langTextSuccess", Ask(new CacheChk().LanguageTextLoad));
            // The default language gives the Korean texts, kept exactly as sent, including the
            // leading space.
            Assert.Equal(("뮤직 레슨", " 페이지"), (GM.Ins.languageText["appTitle"], GM.Ins.languageText["page"]));
            GM.Ins.language = 1;
            Assert.Equal("langTextSuccess", Ask(new CacheChk().LanguageTextLoad));
            Assert.Equal("Music Lesson", GM.Ins.languageText["appTitle"]);
            GM.Ins.language = 2;
            // Language 2 has no text list, which gives a different reply from a net error.
            Assert.Equal("langTextNotList", Ask(new CacheChk().LanguageTextLoad));
        }

        [Fact]
        public void PreListeningPlaysTheSongsSample()
        {
            // The music list is read first so that P0001 is a known song.
            Ask(db.IEServerMOMusicList);
            AudioSource source = new GameObject("Audio").AddComponent<AudioSource>();
            MusicDataDownload load = new MusicDataDownload();
            Assert.Equal("audio Succesfully", Ask(a => load.AssetBundlePreListening("P0001", source, _ => { }, a)));
            Assert.Equal("P0001_p", source.clip.name);
            Assert.True(source.isPlaying);
            // An id that is not in the list gives e0.
            Assert.Equal("e0", Ask(a => load.AssetBundlePreListening("P0009", source, _ => { }, a)));
        }

        [Fact]
        public void NoticeTextImageAndUpdateAddress()
        {
            GM.Ins.language = 1;
            Notice notice = new Notice();
            Assert.StartsWith("Welcome to the piano lessons.", Ask(notice.NoticeText));
            Assert.Equal("https://update.lesson-server.example/piano/editor", Ask(notice.VerUpdateUrlText));

            Image img = new GameObject("Img").AddComponent<Image>();
            int shown = -1;
            // For prefix MOPNotice_9_ the callback gets 0 and no sprite is set; for MOPNotice_1_
            // it gets 1 and the sprite is set.
            Run(notice.NoticeImg("MOPNotice_9_", img, x => shown = x));
            Assert.Equal(0, shown);
            Assert.Null(img.sprite);
            Run(notice.NoticeImg("MOPNotice_1_", img, x => shown = x));
            Assert.Equal(1, shown);
            Assert.NotNull(img.sprite);
        }

        // The loading popup as the splash makes it, after its Awake and Start.
        static LoadingPopup Popup()
        {
            // Registered under the name Popup so Host can load it like any scene.
            Host.RegisterScene("Popup", () => Scenes.LoadingPopupObject());
            Host.LoadScene("Popup");
            Host.Frame(1 / 60f);
            return Find("DontObject").GetComponent<LoadingPopup>();
        }

        // Reloads (every second) until the popup's list read from the server is ids.
        static void Reload(Action load, Func<IEnumerable<string>> list, params string[] ids)
        {
            // load runs on frames 0, 60, 120 and so on, while the check runs every frame. A null
            // from list() counts as not yet equal, and passing no ids waits for an empty list.
            int frame = 0;
            Until(() =>
            {
                if (frame++ % 60 == 0) load();
                return list()?.SequenceEqual(ids) == true;
            });
        }

        [Fact]
        public void LoadingPopupKeepsFavoritesOnTheServer()
        {
            Login();
            Ask(db.IEServerMOMusicList);
            LoadingPopup p = Popup();
            // Counts only when the id list and the songs built from it agree, so Reload waits for
            // both to be updated.
            IEnumerable<string> Favorites() =>
                p.favoritesList.favorites?.SequenceEqual(p.FavoritesMusic.Select(m => m.musicID)) == true ? p.favoritesList.favorites : null;
            // A new account starts with no favorites.
            Reload(p.FavoritesLoad, Favorites);
            p.FavoritesSave("P0001", true);
            Reload(p.FavoritesLoad, Favorites, "P0001");
            p.FavoritesSave("P0002", true);
            Reload(p.FavoritesLoad, Favorites, "P0001", "P0002");
            p.FavoritesSave("P0001", false);
            // Removing P0001 leaves only P0002.
            Reload(p.FavoritesLoad, Favorites, "P0002");
        }

        [Fact]
        public void LoadingPopupKeepsFinishedStudyPiecesOnTheServer()
        {
            Login();
            LoadingPopup p = Popup();
            // The list is loaded once before saving, and each save adds to it: first P0000, then
            // both.
            p.StudyFinishLoad();
            p.StudyFinishSave("P0000");
            Reload(p.StudyFinishLoad, () => p.studyFinishList.studyFinish, "P0000");
            p.StudyFinishSave("P0001");
            Reload(p.StudyFinishLoad, () => p.studyFinishList.studyFinish, "P0000", "P0001");
        }

        [Fact]
        public void SavedListsAreReadBackByANewStart()
        {
            Login();
            Run(new CacheChk().CacheChkInit(_ => { }));
            Ask(db.IEServerMOMusicList);
            BasicAdd();
            GM.Ins.account.userName = "amy";
            // Changed values that the save must carry.
            GM.Ins.init.scene_ver = 7;
            GM.Ins.init.system = 2;
            db.AccountMusicListJsonSave();
            // Changed after the first save, so ResultJsonSave must carry it as well.
            GM.Ins.listAccountMusic[1].difficulty_score[3] = 700;
            db.ResultJsonSave();

            // Clears the GM singleton by reflection so GM.Ins builds a fresh instance, as a new
            // start would.
            typeof(GM).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Zeroed so that the load has to bring back the 19 ones.
            GM.Ins.init.study_ver = new byte[19];
            db.AccountMusicListJsonLoad();
            Assert.Equal("amy", GM.Ins.account.userName);
            Assert.Equal("Blue River", GM.Ins.listMusicInfo[2].title);
            Assert.Equal(new[] { "P0000", "P0001" }, Owned);
            Assert.Equal(700, GM.Ins.listAccountMusic[1].difficulty_score[3]);
            Init init = GM.Ins.init;
            // update_ver 15 is the value CacheChkInit set, saved along with the changed values.
            Assert.Equal(new byte[] { 7, 15, 2 }, new[] { init.scene_ver, init.update_ver, init.system });
            Assert.Equal(Enumerable.Repeat((byte)1, 19), init.study_ver);

            // Nothing saved for the drum: the values stay.
            GM.Ins.app = false;
            db.AccountMusicListJsonLoad();
            Assert.Equal(7, GM.Ins.init.scene_ver);
        }

        [Fact]
        public void AStoppedServerGivesNetworkErrors()
        {
            server.Stop();
            // While the server is down, each call gives its own failure reply: e4 or e5, NetError,
            // Error4, or a net-error reply from the loading calls.
            Assert.Equal("e4", Ask(a => db.IEServerMOLogin("amy", "pw", a)));
            Assert.Equal("e4", Ask(a => db.IEServerMembership("amy", "pw", "amy", "0", a)));
            Assert.Equal("e5", Ask(db.IEServerMOAutoLogin));
            Assert.Equal("e5", Ask(a => db.IEServerMOInAppUpdate(30, a)));
            Assert.Equal("NetError", Ask(db.IEServerMOMusicList));
            Assert.Equal("e4", Ask(db.IEServerMOAccountMusicBasicAdd));
            Assert.Equal("Error4", Ask(a => db.IEServerMOAccountMusicAdd("P0002", a)));
            Assert.Equal("initNetError", Ask(new CacheChk().CacheChkInit));
            Assert.Equal("langTextNetError", Ask(new CacheChk().LanguageTextLoad));
        }
    }
}
