/*
 * Checks the Result scene that follows a play. A helper fills GM.Ins with the mode, song,
 * difficulty and score as if a play had just ended, loads the scene and runs it for 1.5 s. Each
 * test then reads the shown texts and sprites, the stored best results, or where the scene's
 * buttons lead. Study results go through StudyResult, which also sets the study mode and piece
 * number the scene reads. Each Result call replaces the whole score info, so one lobby session can
 * show several results in a row.
 */
using MO.Result;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MO.Tests
{
    public class ResultTests : Game
    {
        /// <summary>
        /// Enters the Result scene as the game scene leaves a play of the selected song.
        /// </summary>
        static void Result(GM.MusicListMode mode, MusicInfo song, int difficulty, int perfect, int miss)
        {
            GM.Ins.musicListMode = mode;
            GM.Ins.playMusicSelect.musicInfo = song;
            GM.Ins.playMusicSelect.noteDifficulty = difficulty;
            // Score is 1000 per Perfect and max combo equals the Perfect count. For 4 Perfect and
            // 1 Miss this gives 4000 points, and ArcadeResultShown shows the rate as 4/5 = 80%.
            GM.Ins.playScoreInfo = new GM.PlayerScoreInfo { i_Perfect = perfect, i_Miss = miss, i_Score = perfect * 1000, i_MaxCombo = perfect };
            Host.LoadScene("Result");
            // Runs the scene for 1.5 s before the caller reads what it shows.
            Host.Run(1.5f);
        }

        /// <summary>
        /// The first piece of Thompson 1 played in the Study mode.
        /// </summary>
        static void StudyResult()
        {
            GM.Ins.studyMode = GM.StudyMode.THOMPSON1;
            GM.Ins.selectMusicNo = 1;
            Result(GM.MusicListMode.Study, Piece("P1", "1"), 3, 5, 0);
        }

        /// <summary>
        /// Builds a study piece in place rather than finding it in listMusicInfo; only id, title
        /// and artists are set.
        /// </summary>
        static MusicInfo Piece(string id, string title) => new MusicInfo { musicID = id, title = title, artists = "Thompson" };
        /// <summary>
        /// Null when the id is not in the loaded music list.
        /// </summary>
        static MusicInfo Song(string id) => GM.Ins.listMusicInfo.Find(x => x.musicID == id);
        static string Sprite(string name) => Find(name).GetComponent<Image>().sprite.name;

        [Fact]
        public void ArcadeResultShown()
        {
            ToLobby();
            Result(GM.MusicListMode.Arcade, Song("P0000"), 3, 4, 1);
            Assert.Equal("Morning Walk", Text("Title"));
            Assert.Equal("Practice Tunes", Text("Artist"));
            Assert.Equal("Difficulty_Easy_On", Sprite("Difficulty"));
            Assert.Equal("ALBUM", Sprite("AlbumCover"));
            Assert.Equal("4000", Text("Score"));
            Assert.Equal("1", Text("Miss"));
            Assert.Equal("80%", Text("Rate"));
            Assert.Equal("B", Text("Grade"));
            Assert.Equal("Result", Text("ResultTitle"));
            // Showing a result reports one play of P0000 to the server. The report can land after
            // the scene is drawn, hence Until.
            Until(() => server.PlayCount("P0000") == 1);
        }

        // A new account's first results, at a chord difficulty (9).
        [Fact]
        public void NewBestKeptAndSentLowerScoreNot()
        {
            ToLobby();
            Result(GM.MusicListMode.Arcade, Song("P0001"), 9, 4, 1);
            Assert.Equal("4000", Text("Score"));
            Result(GM.MusicListMode.Arcade, Song("P0001"), 9, 1, 4);
            AccountMusic kept = GM.Ins.listAccountMusic.Find(x => x.musicID == "P0001");
            // Difficulty 9 is kept at index 8. The better first result (4000 at 80%) stays after
            // the 1000-point second one.
            Assert.Equal(4000, kept.difficulty_score[8]);
            Assert.Equal(80, kept.difficulty_rate[8]);
            // The kept best is also saved locally under the piano account-music key.
            Assert.Contains("4000", PlayerPrefs.GetString("ACCOUNTMUSICLIST_PIANO_SAVE"));
            // Reading the list back from the server replaces the local entry, which shows the
            // server also kept the first result and not the lower second one.
            Run(new DB().IEServerMOAccountMusicList(x => { }));
            kept = GM.Ins.listAccountMusic.Find(x => x.musicID == "P0001");
            Assert.Equal(new[] { 4000, 2, 4, 80 }, new[] { kept.difficulty_score[8], kept.difficulty_grade[8], kept.difficulty_combo[8], kept.difficulty_rate[8] });
        }

        [Fact]
        public void StudyAndLessonTitles()
        {
            ToLobby();
            StudyResult();
            Assert.Equal("Chapter - 1", Text("Title"));
            Assert.Equal("Thompson [2]", Text("Artist"));
            Assert.Equal("Result_Thompson", Sprite("AlbumCover"));
            // A second result for the same piece P1 still leaves a single entry in the finished
            // list that is read back.
            StudyResult();
            LoadingPopup.Ins.StudyFinishLoad();
            Until(() => LoadingPopup.Ins.studyFinishList.studyFinish.Count > 0);
            Assert.Equal(new[] { "P1" }, LoadingPopup.Ins.studyFinishList.studyFinish);

            GM.Ins.studyMode = GM.StudyMode.PIANOLESSON;
            Result(GM.MusicListMode.Lesson, Piece("LE001", "1"), 3, 5, 0);
            Assert.Equal("Chapter - 9", Text("Title"));
            Assert.Equal("Result_Lesson", Sprite("AlbumCover"));
        }

        [Fact]
        public void NextButtonOnlyWithFreePassAndNextPieceLoaded()
        {
            ToLobby();
            StudyResult();
            Assert.False(RM.ins.objBtnNext.activeSelf);

            // A manager account shows Next without any purchase. The flag is reset afterwards so
            // the purchase path below is tested on its own.
            GM.Ins.account.manager = true;
            StudyResult();
            Assert.True(RM.ins.objBtnNext.activeSelf);
            GM.Ins.account.manager = false;

            // Recording a purchase and applying it as 30 days gives the free pass that makes Next
            // appear.
            server.RecordPurchase(PlayerPrefs.GetString("ACCOUNT_Key"), "piano");
            Run(new DB().IEServerMOInAppUpdate(30, x => { }));
            StudyResult();
            Assert.True(RM.ins.objBtnNext.activeSelf);

            // Next plays piece 2 of the same book: id P2, title 2, number 2, with its notes
            // already loaded into the track.
            Click("Next", "BtnGameNext");
            Until(() => Host.SceneName == "PianoGamePlay");
            Assert.Equal("P2", GM.Ins.playMusicSelect.musicInfo.musicID);
            Assert.Equal("2", GM.Ins.playMusicSelect.musicInfo.title);
            Assert.Equal(2, GM.Ins.selectMusicNo);
            Assert.Single(GM.Ins.playerMusicData.noteTrack[39]);
        }

        [Fact]
        public void ReStartMusicSelectAndMain()
        {
            ToLobby();
            Play("P0000", 3);
            Result(GM.MusicListMode.Arcade, Song("P0000"), 3, 5, 0);
            // Each button is pressed on a freshly entered Result scene, because each one leaves
            // the scene.
            Click("RM", "BtnGameReStart");
            Until(() => Host.SceneName == "PianoGamePlay");

            Result(GM.MusicListMode.Arcade, Song("P0000"), 3, 5, 0);
            Click("RM", "BtnMusicSelect");
            // Music Select and Main both return to the Lobby, but they leave it in the music list
            // and the menu state respectively.
            Until(() => Host.SceneName == "Lobby");
            Assert.Equal(GM.LobbyState.MUSICLIST, GM.Ins.lobbyState);

            Result(GM.MusicListMode.Arcade, Song("P0000"), 3, 5, 0);
            Click("RM", "BtnMain");
            Until(() => Host.SceneName == "Lobby");
            Assert.Equal(GM.LobbyState.MENU, GM.Ins.lobbyState);
        }
    }
}
