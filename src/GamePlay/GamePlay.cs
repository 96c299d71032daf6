/*
 * Runs a song. Init resets the per-track state and beat lines, CountDown shows 3, 2, 1 and then
 * puts PM in play or practice. From then on, Update advances the clock by frame time times tempo.
 * Notes are taken from a fixed pool speed seconds before their time, and the shared Follow
 * transform moves down as the clock runs. Each track keeps the index of its next unjudged note; a
 * key press judges only that note, and Update counts it as missed once it is more than 0.2 s late.
 * Judge frees the note's prefab, adds to GM's score info and shows the result through PM's
 * GameEffect.
 */
namespace MO.GamePlay
{
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The song clock, the notes and beat lines on the scrolling track, and the judging of key
    /// presses against the notes.
    /// </summary>
    public class GamePlay : MonoBehaviour
    {
        public Pause pause;
        public Text textCountDown;
        // Local y of the judge line; the track reaches from it to the top of the view (5.4).
        public float judgeLineY = -3.4f;

        // Judgment windows in seconds and their names, Perfect to Bad, then Miss.
        readonly float[] judgeTime = { 0.05f, 0.1f, 0.15f, 0.2f };
        readonly string[] judgeName = { "Perfect", "Great", "Good", "Bad", "Miss" };
        /// <summary>
        /// Points by the same index as judgeName; only 0 to 3 have a window in judgeTime, and 4,
        /// Miss, scores nothing.
        /// </summary>
        readonly int[] judgeScore = { 1000, 700, 400, 100, 0 };

        /// <summary>
        /// Song seconds. With tempo 0.5, ten real seconds of play add five.
        /// </summary>
        float playTime;
        float tempo = 1f;
        /// <summary>
        /// speed is the seconds a note is on screen before its time. scale is track units per song
        /// second; for example, with judgeLineY -3.4 and speed 2, scale is (5.4 + 3.4) / 2 = 4.4.
        /// </summary>
        float speed;
        float scale;
        /// <summary>
        /// key, nextNote and holdNote are indexed by track (key or pad number - 1) and sized in
        /// Init. They hold the pressed state, the first unjudged note, and the long note being
        /// held.
        /// </summary>
        bool[] key;
        int[] nextNote;
        NoteClass[] holdNote;
        /// <summary>
        /// nextShow indexes noteClass, nextBeat indexes jointTickTime, and lineIndex picks the beat
        /// line for the next beat.
        /// </summary>
        int nextShow;
        int nextBeat;
        int lineIndex;
        /// <summary>
        /// Notes now drawn, mapped to their pooled prefab so Judge can free it.
        /// </summary>
        Dictionary<NoteClass, NotePrefab> shown = new Dictionary<NoteClass, NotePrefab>();

        public float SetTempo { set { tempo = value; } }
        public float GetGamePlayTime { get { return playTime; } }
        public float SetGamePlayTime { set { playTime = value; } }
        public bool[] GetKey { get { return key; } }

        bool Playing
        {
            // Only these two states run the clock and judge presses; IDLE and any other state
            // freeze the song.
            get { return PM.ins.gamePlayState == PM.GamePlayState.PLAY || PM.ins.gamePlayState == PM.GamePlayState.PRACTICE; }
        }

        /// <summary>
        /// Puts the clock, the notes and the beat lines back to the song's start.
        /// </summary>
        public void Init()
        {
            // Stops a countdown still running, so an old one can't set the state after the reset.
            StopAllCoroutines();
            textCountDown.gameObject.SetActive(false);
            playTime = 0;
            int length = GM.Ins.playerMusicData.noteTrack.Length;
            key = new bool[length];
            nextNote = new int[length];
            holdNote = new NoteClass[length];
            nextShow = 0;
            // Gives every drawn note back to the pool before forgetting them.
            foreach (NotePrefab note in shown.Values)
                note.Init();
            shown.Clear();

            speed = GM.Ins.playerSpeed[LoadingPopup.Ins.secectSpeed];
            scale = (5.4f - judgeLineY) / speed;
            nextBeat = lineIndex = 0;
            // Clears every line, then hands out the first beats one per line through the step a
            // line takes when it finishes.
            for (int i = 0; i < LoadingPopup.Ins.noteLine.Length; i++)
                LoadingPopup.Ins.noteLine[i].Init();
            for (int i = 0; i < LoadingPopup.Ins.noteLine.Length; i++)
                NoteLineFinishCount();
            // Places Follow for time 0 before the first frame.
            Follow();
        }

        public void CountDown()
        {
            StartCoroutine(IECountDown());
        }

        IEnumerator IECountDown()
        {
            textCountDown.gameObject.SetActive(true);
            // 3, 2, 1, one WaitForSeconds each, so the song starts after three seconds of scaled
            // time.
            for (int i = 3; i > 0; i--)
            {
                textCountDown.text = i.ToString();
                yield return new WaitForSeconds(1f);
            }
            textCountDown.gameObject.SetActive(false);

            // Practice and study practice run in PRACTICE; every other mode runs in PLAY.
            if (GM.Ins.musicListMode == GM.MusicListMode.Practice || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice)
                PM.ins.gamePlayState = PM.GamePlayState.PRACTICE;
            else
                PM.ins.gamePlayState = PM.GamePlayState.PLAY;
            PM.ins.playSound.SoundPlay(true);
        }

        void Update()
        {
            if (!Playing)
                return;

            playTime += Time.deltaTime * tempo;
            PM.ins.playState.MusicTimer(playTime);

            // Notes that passed the last window unjudged are missed.
            float judge = playTime + PM.ins.playState.GetSync;
            // The sync offset shifts the judging clock. For example, at playTime 12.0 with sync
            // 0.05, a note is missed once its time is below 12.05 - 0.2 = 11.85.
            NoteClass[][] track = GM.Ins.playerMusicData.noteTrack;
            for (int i = 0; i < track.Length; i++)
            {
                // The loop stops at the first note not yet late, so each track must be in time
                // order; several late notes can be missed in one frame.
                while (nextNote[i] < track[i].Length && track[i][nextNote[i]].noteTime < judge - judgeTime[3])
                    Judge(track[i][nextNote[i]++], 4);
            }

            NoteClass[] notes = GM.Ins.playerMusicData.noteClass;
            // Notes appear speed seconds early; for example, with speed 2 a note at 10 s is drawn
            // once playTime reaches 8.
            while (nextShow < notes.Length && notes[nextShow].noteTime <= playTime + speed)
                ShowNote(notes[nextShow++]);
            Follow();

            // PLAY goes to IDLE first so the game-over result runs once; practice keeps its state.
            if (playTime > GM.Ins.playMusicSelect.totalPlayTime)
            {
                if (PM.ins.gamePlayState == PM.GamePlayState.PLAY)
                {
                    PM.ins.gamePlayState = PM.GamePlayState.IDLE;
                    pause.GamePlayOverResult();
                }
                else
                {
                    pause.PracticeResult();
                }
            }
        }

        void Follow()
        {
            // Follow sinks scale units per song second. A note given y = noteTime × scale against
            // it sits at the judge line when playTime reaches noteTime: 44 + (-3.4 - 10 × 4.4) =
            // -3.4.
            LoadingPopup.Ins.transFollow.localPosition = new Vector3(0, judgeLineY - playTime * scale, 0);
        }

        void ShowNote(NoteClass note)
        {
            // Takes the first inactive prefab; with none free the note is not drawn, but it is
            // still judged.
            foreach (NotePrefab prefab in LoadingPopup.Ins.notePrefab)
            {
                if (!prefab.active)
                {
                    // Piano spreads 88 keys over 19.2 units around 0, so key 1 is at about -9.49
                    // and key 88 at about 9.49. The drum puts pad 5 at 0 with pads 1.5 apart.
                    float x = GM.Ins.app ? -9.6f + (note.noteNo - 0.5f) * 19.2f / 88 : (note.noteNo - 5) * 1.5f;
                    // The length uses the same scale; for example, a 0.5 s long note is 2.2 units
                    // at scale 4.4.
                    prefab.SetNote(x, note.noteTime * scale, note.longNoteTime * scale);
                    shown[note] = prefab;
                    return;
                }
            }
        }

        /// <summary>
        /// no is the key (1 to 88) or the drum pad (1 to 9); a MIDI device's note past the drum's
        /// pads is not played.
        /// </summary>
        public void NoteKeyDown(int no)
        {
            // Numbers past the track count are dropped; the key is marked pressed even while the
            // song is not running.
            if (no > key.Length)
                return;
            key[no - 1] = true;
            if (!Playing)
                return;

            NoteClass[] track = GM.Ins.playerMusicData.noteTrack[no - 1];
            if (nextNote[no - 1] >= track.Length)
                return;
            NoteClass note = track[nextNote[no - 1]];
            float diff = Mathf.Abs(note.noteTime - (playTime + PM.ins.playState.GetSync));
            // Windows are tried narrowest first. For example, 0.12 s off fails 0.05 and 0.1 and is
            // Good; more than 0.2 s off judges nothing and the note keeps waiting.
            for (int i = 0; i < judgeTime.Length; i++)
            {
                if (diff <= judgeTime[i])
                {
                    nextNote[no - 1]++;
                    Judge(note, i);
                    // A long note is judged once, at its start; holding it only keeps the effect
                    // until NoteKeyUp.
                    if (note.longNoteTime > 0)
                    {
                        holdNote[no - 1] = note;
                        PM.ins.gameEffect.LongNoteEffect(no - 1);
                    }
                    return;
                }
            }
        }

        public void NoteKeyUp(int no)
        {
            // Releasing ends the hold without another judgment.
            key[no - 1] = false;
            if (holdNote[no - 1] != null)
            {
                holdNote[no - 1] = null;
                PM.ins.gameEffect.LongNoteEffectStop(no - 1);
            }
        }

        /// <summary>
        /// no is the index of judgeName: 0 Perfect to 3 Bad, 4 Miss. Bad and Miss break the combo.
        /// </summary>
        void Judge(NoteClass note, int no)
        {
            NotePrefab prefab;
            // A drawn note goes back to the pool as it is judged.
            if (shown.TryGetValue(note, out prefab))
            {
                prefab.Init();
                shown.Remove(note);
            }

            switch (no)
            {
                case 0: GM.Ins.playScoreInfo.i_Perfect++; break;
                case 1: GM.Ins.playScoreInfo.i_Great++; break;
                case 2: GM.Ins.playScoreInfo.i_Good++; break;
                case 3: GM.Ins.playScoreInfo.i_Bad++; break;
                default: GM.Ins.playScoreInfo.i_Miss++; break;
            }
            // For example, Perfect, Great and Miss in a row add 1000 + 700 + 0 and leave the combo
            // at 0.
            GM.Ins.playScoreInfo.i_Score += judgeScore[no];
            if (no < 3)
                GM.Ins.playScoreInfo.i_ComboCount++;
            else
                GM.Ins.playScoreInfo.i_ComboCount = 0;
            // MaxCombo keeps the longest run so far.
            if (GM.Ins.playScoreInfo.i_ComboCount > GM.Ins.playScoreInfo.i_MaxCombo)
                GM.Ins.playScoreInfo.i_MaxCombo = GM.Ins.playScoreInfo.i_ComboCount;
            PM.ins.gameEffect.JudgeEffect(judgeName[no], GM.Ins.playScoreInfo.i_ComboCount);
        }

        /// <summary>
        /// Called when a beat line reaches the note collider: the lines take the beats in turn, so
        /// the one that arrived moves on to the next beat of jointTickTime.
        /// </summary>
        public void NoteLineFinishCount()
        {
            NoteLine line = LoadingPopup.Ins.noteLine[lineIndex];
            lineIndex = (lineIndex + 1) % LoadingPopup.Ins.noteLine.Length;
            // Once jointTickTime runs out, an arriving line is cleared instead of given another
            // beat.
            if (nextBeat < GM.Ins.playMusicSelect.jointTickTime.Length)
                line.SetLine(GM.Ins.playMusicSelect.jointTickTime[nextBeat++] * scale);
            else
                line.Init();
        }
    }
}
