using System.Net;
using System.Net.Sockets;
using MO.Example;
using MO.GamePlay;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MO.Tests
{
    public class GameTests : Game
    {
        static GM.PlayerScoreInfo Score => GM.Ins.playScoreInfo;
        static PM pm => PM.ins;

        [Fact]
        public void SongPlayedToItsEnd()
        {
            ToLobby();
            Play("P0000", 3);
            // Each Hit waits until the song clock reaches a note's time and presses then, so every
            // press lands on its note; the third note is a long one and is held 0.4 s.
            Hit(40, 2.0f);
            Hit(42, 2.5f);
            Hit(44, 3.0f, 0.4f);
            Hit(45, 3.5f);
            Hit(47, 4.0f);
            // The score record lives on GM, so it can still be read once the Result scene has
            // loaded.
            Until(() => Host.SceneName == "Result");
            Assert.Equal(5, Score.i_Perfect);
            Assert.Equal(5, Score.i_MaxCombo);
            // Five Perfects with no break give a max combo of 5 and 5000 points.
            Assert.Equal(5000, Score.i_Score);
        }

        [Fact]
        public void LatePressJudgedLowerAndUnplayedNoteMissed()
        {
            ToLobby();
            Play("P0000", 3);
            Hit(40, 2.0f);
            // A press 0.12 s after the note at 2.5 is judged Good rather than Perfect, and Good
            // keeps the combo going: two notes, combo 2.
            Hit(42, 2.62f);
            Assert.Equal(1, Score.i_Good);
            Assert.Equal(2, Score.i_ComboCount);
            // Nothing is pressed for the note at 3.0; by clock 3.25 it has been counted a Miss,
            // which resets the combo to 0 and shows Miss on the Judge label.
            Until(() => Clock > 3.25f);
            Assert.Equal(1, Score.i_Miss);
            Assert.Equal(0, Score.i_ComboCount);
            Assert.Equal("Miss", Text("Judge"));
            // A press near no note is not judged.
            pm.gamePlay.NoteKeyDown(10);
            // Still three judgements: the Perfect at 2.0, the Good at 2.5 and the Miss at 3.0.
            Assert.Equal(3, Score.i_Perfect + Score.i_Good + Score.i_Miss);
        }

        [Fact]
        public void LongNoteHeldKeepsItsEffect()
        {
            ToLobby();
            Play("P0000", 3);
            Until(() => Clock >= 3.0f);
            // Key 44 is pressed as its long note starts and held through half a second of host
            // time.
            pm.gamePlay.NoteKeyDown(44);
            Host.Run(0.5f);
            Assert.NotNull(Find("LongNote_44"));
            // While the key is held, GetKey is true at index 43, one below the key number passed
            // to NoteKeyDown.
            Assert.True(pm.gamePlay.GetKey[43]);
            pm.gamePlay.NoteKeyUp(44);
            Host.Run(0.1f);
            // Releasing the key removes the long-note object within 0.1 s.
            Assert.Null(Find("LongNote_44"));
        }

        [Fact]
        public void SongDataFromBundleAndLocalFolder()
        {
            ToLobby();
            // With nothing in the local folder, P0001 at difficulty 4 comes from the bundle: one
            // note at index 41, a 6 s song, 13 joint ticks and one note sprite.
            Assert.Equal("MusicData Succesfully", Load("P0001", 4));
            Assert.Single(GM.Ins.playerMusicData.noteTrack[41]);
            Assert.Equal(6f, GM.Ins.playMusicSelect.totalPlayTime);
            Assert.Equal(13, GM.Ins.playMusicSelect.jointTickTime.Length);
            Assert.Single(GM.Ins.playerMusicData.musicDataNoteSprite);

            string folder = dir + "/Data/P0001/";
            Directory.CreateDirectory(folder + "P0001_n");
            // The two lines that start with 10 become the two entries at noteTrack[9], again one
            // below the key number; the second, whose third field is 0.5, is the one with a
            // long-note count of 1, and totalPlayTime 8 matches the first field of the first line.
            File.WriteAllText(folder + "P0001_n.txt", "8|0.5|0|2|2=0|4|8=\n10|1.5|0|0\n10|2.5|0.5|0");
            File.WriteAllText(folder + "P0001_ml.txt", "1.0|la\n\nchorus");
            // An empty file is enough for musicDataMR to be set.
            File.WriteAllText(folder + "P0001.ogg", "");
            File.Copy(MO.Server.GameServer.DefaultDataDir + "/templates/blank.png", folder + "P0001_n/P0001_n_1.png");
            Assert.Equal("MusicData Succesfully", Load("P0001", 4));
            Assert.Equal(2, GM.Ins.playerMusicData.noteTrack[9].Length);
            Assert.Equal(1, GM.Ins.playerMusicData.noteTrack[9][1].longNoteCount);
            Assert.Equal(8f, GM.Ins.playMusicSelect.totalPlayTime);
            // The first lyric is the text after the bar on the first line.
            Assert.Equal("la", GM.Ins.playerMusicData.musicDataLyrics[0]);
            Assert.NotNull(GM.Ins.playerMusicData.musicDataMR);
            // Still one note sprite: the single PNG copied into P0001_n.
            Assert.Single(GM.Ins.playerMusicData.musicDataNoteSprite);

            // The same loader a second time reads the notes anew.
            MusicAssetFileLoad load = new MusicAssetFileLoad(LoadingPopup.Ins);
            for (int i = 0; i < 2; i++)
            {
                string result = null;
                // AssetFileLoadStart reports through its first callback; two entries each round,
                // not four, show that a second run replaces the notes instead of adding to them.
                load.AssetFileLoadStart(x => result = x, (a, b) => { }, a => { });
                Until(() => result != null);
                Assert.Equal(2, GM.Ins.playerMusicData.noteTrack[9].Length);
            }

            File.WriteAllText(folder + "P0001_n.txt", "broken");
            // A note file that can't be parsed, and then no note file at all, each end in exactly
            // one message, e1; with all set, Load waits another 0.5 s so any later message would
            // show in the result.
            Assert.Equal("e1;", Load("P0001", 4, true));
            File.Delete(folder + "P0001_n.txt");
            Assert.Equal("e1;", Load("P0001", 4, true));
        }

        [Fact]
        public void BundleWithoutTheDifficultyRefused()
        {
            ToLobby(false);
            // ToLobby(false) starts the drum side; D0000's bundle lacks difficulty 1, so the
            // loader's message is eb2.
            Assert.Equal("eb2", Load("D0000", 1));
        }

        static string Load(string id, int difficulty, bool all = false)
        {
            string result = "";
            // Sets the song and difficulty on GM before the loader is made, since constructing
            // MusicAssetFileLoad starts the load at once.
            GM.Ins.playMusicSelect.musicInfo = GM.Ins.listMusicInfo.Find(x => x.musicID == id);
            GM.Ins.playMusicSelect.noteDifficulty = difficulty;
            new MusicAssetFileLoad(LoadingPopup.Ins, x => result += x + ";", (a, b) => { }, a => { });
            // Every message is appended with a semicolon. The success text itself contains an e,
            // so the wait ends on the first message that has that letter, error code or not.
            Until(() => result.Contains("MusicData Succesfully") || result.Contains("e"));
            if (all)
                Host.Run(0.5f);
            // Without all, the trailing separator is trimmed so a single message compares as plain
            // text; with all, the raw string shows how many messages came.
            return all ? result : result.TrimEnd(';');
        }

        [Fact]
        public void DownloadStoppedWithTheLoadingCloseButton()
        {
            ToLobby();
            using TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener takes connections but never answers; pointing http_proxy at it leaves
            // the song download hanging, so the loading popup's close button appears.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            MO.Example.Program.Play("P0000", 3, "Arcade");
            Until(() => LoadingPopup.Ins.imgClose.gameObject.activeSelf);
            // BtnFadeInOutClose on DontObject cancels the load: the close button hides again and
            // the scene stays Lobby.
            Click("DontObject", "BtnFadeInOutClose");
            Host.Run(0.2f);
            Assert.False(LoadingPopup.Ins.imgClose.gameObject.activeSelf);
            Assert.Equal("Lobby", Host.SceneName);
        }

        [Fact]
        public void LessonPieceLoadedFromItsOwnBundle()
        {
            ToLobby();
            Play("LE002", 3, "Lesson");
            // Lesson mode reads LE002 from its own bundle; the single note at index 39 shows it
            // arrived.
            Assert.Single(GM.Ins.playerMusicData.noteTrack[39]);
            Assert.Equal(" [2]", Text("StudyTitle"));
        }

        [Fact]
        public void TouchOnPianoKey()
        {
            ToLobby();
            Play("P0000", 3);
            Until(() => Clock >= 2.0f);
            // Screen point (868, 50) lands on White_40, the key of the note at 2.0; the press
            // greys the key and is judged Perfect.
            Host.Touch(0, new Vector2(868, 50), TouchPhase.Began);
            Host.Run(0.05f);
            Assert.Equal(Color.gray, Find("White_40").GetComponent<SpriteRenderer>().color);
            Assert.Equal(1, Score.i_Perfect);
            Host.Touch(0, new Vector2(868, 50), TouchPhase.Ended);
            Host.Run(0.05f);
            // Ending the touch sets the key back to white.
            Assert.Equal(Color.white, Find("White_40").GetComponent<SpriteRenderer>().color);
        }

        [Fact]
        public void TouchOnDrumPad()
        {
            ToLobby(false);
            Play("D0000", 3);
            Until(() => Clock >= 3.0f);
            // Screen point (600, 100) lands on the Snare pad, which triggers Hit on its Animator
            // and scores the note at 3.0 as Perfect.
            Host.Touch(0, new Vector2(600, 100), TouchPhase.Began);
            Host.Run(0.05f);
            Assert.Equal("Hit", Find("Snare").GetComponent<Animator>().lastTrigger);
            Assert.Equal(1, Score.i_Perfect);
        }

        [Fact]
        public void MidiTextMessages()
        {
            ToLobby();
            Play("P0000", 3);
            Until(() => Clock >= 2.0f);
            // Fields are split by |; status 144 (0x90) is a note-on and 128 (0x80) a note-off on
            // channel 1, and note 60 lights White_40 and scores the note at 2.0.
            Click("GamePlay", "MidiMessageNoteOn", "0|144|60|100");
            Assert.Equal(Color.gray, Find("White_40").GetComponent<SpriteRenderer>().color);
            Assert.Equal(1, Score.i_Perfect);
            Click("GamePlay", "MidiMessageNoteOff", "0|128|60|0");
            Assert.Equal(Color.white, Find("White_40").GetComponent<SpriteRenderer>().color);
            // A message with no note field and a note-on at velocity 2 both leave White_42 white:
            // neither presses a key.
            Click("GamePlay", "MidiMessageNoteOn", "0|144");
            Click("GamePlay", "MidiMessageNoteOn", "0|144|62|2");
            Assert.Equal(Color.white, Find("White_42").GetComponent<SpriteRenderer>().color);
            // Channel 6: 0x95 presses, 0x85 releases whatever its velocity.
            Click("GamePlay", "MidiIOSMessageNoteOnOff", "0|149|62|100");
            Assert.Equal(Color.gray, Find("White_42").GetComponent<SpriteRenderer>().color);
            Click("GamePlay", "MidiIOSMessageNoteOnOff", "0|133|62|64");
            Assert.Equal(Color.white, Find("White_42").GetComponent<SpriteRenderer>().color);
        }

        [Fact]
        public void MidiTextMessagesOnTheDrum()
        {
            ToLobby(false);
            Play("D0000", 3);
            Until(() => Clock >= 3.0f);
            // Status 153 (0x99) is a note-on on channel 10, the General MIDI percussion channel,
            // where note 38 is the snare; it hits Snare and the note at 3.0.
            Click("GamePlay", "MidiMessageNoteOn", "0|153|38|100");
            Assert.Equal("Hit", Find("Snare").GetComponent<Animator>().lastTrigger);
            Assert.Equal(1, Score.i_Perfect);
            Click("GamePlay", "MidiMessageNoteOn", "0|153|60|100");
            Click("GamePlay", "MidiMessageNoteOn", "0|153|36|3");
            Click("GamePlay", "MidiIOSMessageNoteOnOff", "0|137|36|100");
            // Note 60 with no pad, note 36 at velocity 3 and a channel 10 note-off (137, 0x89) all
            // leave Kick without a trigger.
            Assert.Null(Find("Kick").GetComponent<Animator>().lastTrigger);
        }

        [Fact]
        public void PauseResumeAndRestart()
        {
            ToLobby();
            Play("P0000", 3);
            Until(() => Clock >= 3.0f);
            pm.gamePlay.NoteKeyDown(44);
            // Pausing during a held long note: the state turns PAUSE, the panel slides in, the MR
            // audio stops and the song clock holds still through a second of host time.
            Click("Pause", "BtnPause");
            Assert.Equal(PM.GamePlayState.PAUSE, pm.gamePlayState);
            Assert.True(Shown("Pause"));
            Assert.False(pm.playSound.audioSourceMR.isPlaying);
            float paused = Clock;
            Host.Run(1);
            Assert.Equal(paused, Clock);

            // BtnPlay hides the panel and starts a count-down that reads 2 one second in; play
            // then resumes with the audio.
            Click("Pause", "BtnPlay");
            Assert.False(Shown("Pause"));
            Host.Run(1);
            Assert.Equal("2", Text("CountDown"));
            Until(() => pm.gamePlayState == PM.GamePlayState.PLAY);
            Assert.True(pm.playSound.audioSourceMR.isPlaying);

            // The long note held before the pause is still there after it.
            Assert.NotNull(Find("LongNote_44"));
            Click("Pause", "BtnPause");
            // Restart from the pause panel sets RESTART and removes the held long note at once;
            // the clock then goes back to 0 with the score cleared before play starts again.
            Click("Pause", "BtnRestart");
            Assert.Equal(PM.GamePlayState.RESTART, pm.gamePlayState);
            Assert.Null(Find("LongNote_44"));
            Until(() => pm.GetPlayStart && Clock == 0);
            Assert.Equal(0, Score.i_Perfect);
            Until(() => pm.gamePlayState == PM.GamePlayState.PLAY);
        }

        [Fact]
        public void MainAndMusicSelect()
        {
            ToLobby();
            Play("P0000", 3);
            Click("Pause", "BtnPause");
            Click("Pause", "BtnMusicSelect");
            Until(() => Host.SceneName == "Lobby");
            // BtnMusicSelect lands on the Lobby's music list and BtnMain on its menu.
            Assert.Equal(GM.LobbyState.MUSICLIST, GM.Ins.lobbyState);
            Scenes.audioMixer.GetFloat("Mix", out float mix);
            // Mix reads -80 after leaving, the value MixerSoundVolumeSetting gives for 0.
            Assert.Equal(-80, mix);

            Play("P0000", 3);
            Click("Pause", "BtnMain");
            Until(() => Host.SceneName == "Lobby");
            Assert.Equal(GM.LobbyState.MENU, GM.Ins.lobbyState);
        }

        [Fact]
        public void TempoUpAndDown()
        {
            ToLobby();
            Play("P0000", 3);
            for (int i = 0; i < 6; i++)
                Click("PlayState", "BtnTempoUp");
            // The numbers fit 5 per step from 100: step 4 gives 120 and step -5 gives 75, so the
            // six ups stop at step 4 and the twelve downs at step -5.
            Assert.Equal(120, GM.Ins.playMusicSelect.tempoNo);
            Assert.Equal(4, PlayerPrefs.GetInt("PlayTempo"));
            Assert.Equal("x1.2", Text("Tempo"));
            Assert.Equal(1.2f, pm.playSound.audioSourceMR.pitch, 3);
            float start = Clock;
            Host.Run(1);
            // At x1.2 one second of host time moves the song clock about 1.2 s; precision 1
            // compares to one decimal.
            Assert.Equal(start + 1.2f, Clock, 1);
            for (int i = 0; i < 12; i++)
                Click("PlayState", "BtnTempoDown");
            Assert.Equal(75, GM.Ins.playMusicSelect.tempoNo);
            Assert.Equal(-5, LoadingPopup.Ins.secectTempo);
            Assert.Equal("x0.75", Text("Tempo"));
            Scenes.audioMixer.GetFloat("Pitch", out float pitch);
            // The mixer's Pitch is set to the inverse of the tempo, 1 / 0.75, about 1.333.
            Assert.Equal(1 / 0.75f, pitch, 3);
        }

        [Fact]
        public void SyncUpAndDownWithinItsClamp()
        {
            ToLobby();
            Play("P0000", 3);
            for (int i = 0; i < 4; i++)
                Click("PlayState", "BtnSyncUp");
            // Four presses stop at 1.0 with SyncTime 2, so the top is two steps of 0.5 on the
            // label; thirty presses down stop at -10.0, which GetSync gives as -1, so the label
            // reads ten times the seconds.
            Assert.Equal("1.0", Text("Sync"));
            Assert.Equal(2, PlayerPrefs.GetInt("SyncTime"));
            for (int i = 0; i < 30; i++)
                Click("PlayState", "BtnSyncDown");
            Assert.Equal("-10.0", Text("Sync"));
            Assert.Equal(-1f, pm.playState.GetSync, 3);
            // Judged against the clock plus the sync: the note at 2.0 is hit at clock 3.0.
            Hit(40, 3.0f);
            Assert.Equal(1, Score.i_Perfect);
        }

        [Fact]
        public void VocalOnAndOff()
        {
            ToLobby();
            Play("P0000", 3);
            // Turning vocals off swaps the button sprite, stops the voice source and clears
            // LoadingPopup.Ins.voice; a second press restores the sprite and the voice.
            Click("PlayState", "BtnVocalOnOff");
            Assert.Equal("Voice_Off", Find("Voice").GetComponent<Image>().sprite.name);
            Assert.False(pm.playSound.audioSourceVoice.isPlaying);
            Assert.False(LoadingPopup.Ins.voice);
            Click("PlayState", "BtnVocalOnOff");
            Assert.Equal("Voice_On", Find("Voice").GetComponent<Image>().sprite.name);
            Assert.True(pm.playSound.audioSourceVoice.isPlaying);
        }

        [Fact]
        public void VisualiserToggleInTheDrumScene()
        {
            ToLobby(false);
            Play("D0000", 3);
            pm.playSound.ToggleVisualizator(false);
            Assert.False(pm.playSound.objVisualizer.activeSelf);
            // Turning the visualiser off stores PlayFX as 1.
            Assert.Equal(1, PlayerPrefs.GetInt("PlayFX"));
            Click("Pause", "BtnPause");
            Click("Pause", "BtnMain");
            Until(() => Host.SceneName == "Lobby");
            Play("D0000", 3);
            // The next D0000 round reads the saved choice back, so both the visualiser and its
            // toggle start off.
            Assert.False(pm.playSound.objVisualizer.activeSelf);
            Assert.False(pm.playSound.toggleVisualizator.isOn);
        }

        [Fact]
        public void VolumeSlidersDefaultsAndSave()
        {
            ToLobby();
            Play("P0000", 3);
            // The third slider opens at 60.
            Assert.Equal(60, pm.gameSetting.sliderSound[2].value);
            Click("Pause", "BtnPause");
            Click("Pause", "BtnSetting");
            Assert.True(Shown("Setting"));
            // Setting the value fires onValueChanged, which updates the Master label and sets the
            // mixer's Master through MixerSoundVolumeSetting.
            pm.gameSetting.sliderSound[0].value = 30;
            Assert.Equal("30", Text("Master"));
            Scenes.audioMixer.GetFloat("Master", out float master);
            Assert.Equal(GM.Ins.MixerSoundVolumeSetting(30), master);
            // SettingSave writes each slider under SoundSetting_ plus its index.
            pm.gameSetting.SettingSave();
            Assert.Equal(30, PlayerPrefs.GetInt("SoundSetting_0"));
            // BtnDefault with false sets master to 45, which GM.Ins.SoundVolume follows, and the
            // second slider to 60; with true, master goes to 60.
            Click("Setting", "BtnDefault", false);
            Assert.Equal("45", Text("Master"));
            Assert.Equal(45, GM.Ins.SoundVolume[0]);
            Assert.Equal(60, pm.gameSetting.sliderSound[1].value);
            pm.gameSetting.BtnDefault(true);
            Assert.Equal(60, pm.gameSetting.sliderSound[0].value);
        }

        [Fact]
        public void PracticePlayEndsInPracticeResult()
        {
            ToLobby();
            Play("P0000", 3, "Practice");
            Assert.Equal(PM.GamePlayState.PRACTICE, pm.gamePlayState);
            // Practice runs to the end of the song and then pauses in the same scene, with the
            // resume button hidden and the pause panel shown.
            Until(() => pm.gamePlayState == PM.GamePlayState.PAUSE, 10);
            Assert.True(Clock > 6);
            Assert.False(pm.gamePlay.pause.objPlayButton.activeSelf);
            Assert.True(Shown("Pause"));
            Assert.Equal("PianoGamePlay", Host.SceneName);
        }

        [Fact]
        public void BeatLinesMoveOnAsTheyPass()
        {
            ToLobby();
            Play("P0000", 3);
            Until(() => Clock >= 3.2f);
            // The beat lines belong to LoadingPopup.Ins; their y positions are sorted so the gaps
            // can be compared.
            float[] beats = Array.ConvertAll(LoadingPopup.Ins.noteLine, l => l.transform.position.y);
            // Every line still on the track lies at or above the judge line, one beat apart.
            Array.Sort(beats);
            // The lowest line may sit at most 0.1 below judgeLineY, and every gap must equal the
            // first to two decimals.
            Assert.True(beats[0] >= pm.gamePlay.judgeLineY - 0.1f);
            for (int i = 1; i < beats.Length; i++)
                Assert.Equal(beats[1] - beats[0], beats[i] - beats[i - 1], 2);
        }
    }
}
