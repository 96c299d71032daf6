/*
 * Runs the play-screen status panel. Init loads the saved sync offset and tempo, applies the
 * tempo, and fills either the arcade labels or the study labels, chosen by the music list mode,
 * along with the voice or metronome icon. The sync buttons adjust and save an offset that others
 * read through GetSync. The tempo buttons go through SetTempo to the game clock, the game settings
 * pitch and PlaySound. The vocal button forwards its flag to PlaySound.VoiceSound. MusicTimer is
 * called with the elapsed play time and rewrites the countdown label only when the whole-second
 * value changes.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace MO.GamePlay
{
    public class PlayState : MonoBehaviour
    {
        /// <summary>
        /// Only one label set is used per mode: the arcade/practice labels, or the study labels
        /// under objStudyState, which Init shows only for study modes.
        /// </summary>
        public MusicStateInfo musicStateInfo;
        [System.Serializable]
        public struct MusicStateInfo
        {
            public Image albumCover;
            public Text textTitle;
            public Text textArtist;
            public Text textDifficulty;
            public Text textDifficulty_Code;
            public Text textTimer;
            public Text textPageStudy;
            public Text textTitleStudy;
            public Text textTimerStudy;
        }
        public PlayStateInfo playStateInfo;
        [System.Serializable]
        public struct PlayStateInfo
        {
            public Text textSync;
            public Text textTempo;
            public Image imgVoice;
            [HideInInspector]
            public Sprite[] spriteVoice;
            [HideInInspector]
            public Sprite[] spriteMetronome;
        }
        /// <summary>
        /// Indexed by noteDifficulty - 1, so only 1 to 11 are valid. Entries 7 to 11 repeat the
        /// names of 1 to 5 and are told apart by textDifficulty_Code, which Init shows only above
        /// 6. For example, 8 shows "EASY-R" with that label visible.
        /// </summary>
        private string[] strDifficulty = { "EASY-L", "EASY-R", "EASY", "NORMAL", "HARD", "ORIGINAL", "EASY-L", "EASY-R", "EASY", "NORMAL", "HARD" };
        public GameObject objStudyState;

        /// <summary>
        /// sync is a step count saved as "SyncTime". finalSync is sync * 0.05 and the label shows
        /// sync * 0.5, so sync -3 gives finalSync -0.15 and the label "-1.5".
        /// </summary>
        int sync;
        float finalSync;
        /// <summary>
        /// Starts true in Init and is flipped only by BtnVocalOnOff; VocalSet leaves it unchanged.
        /// </summary>
        bool vocal;
        public float GetSync { get { return finalSync; } }

        public void Init()
        {
            // The loaded value is not clamped here; only the buttons keep sync within -20 to 2.
            sync = PlayerPrefs.GetInt("SyncTime", 0);
            finalSync = sync * 0.05f;

            vocal = true;             

            // tempoNo moves 5 per step, so selectTempo 2 gives tempoNo 110: pitch 1.1 and a label
            // of "x1.1".
            GM.Ins.playMusicSelect.tempoNo = 100 + LoadingPopup.Ins.secectTempo * 5;
            SetTempo();

            if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice)
            {
                objStudyState.SetActive(false);
                musicStateInfo.textTitle.text = GM.Ins.playMusicSelect.musicInfo.title;
                musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists;
                musicStateInfo.textDifficulty.text = strDifficulty[GM.Ins.playMusicSelect.noteDifficulty - 1];
                musicStateInfo.textDifficulty_Code.gameObject.SetActive((GM.Ins.playMusicSelect.noteDifficulty > 6) ? true : false);
                // When no cover is stored under the song's musicID, the shared "ALBUM" entry is
                // used.
                if (!GM.Ins.albumCover.ContainsKey(GM.Ins.playMusicSelect.musicInfo.musicID))
                {
                    musicStateInfo.albumCover.sprite = GM.Ins.albumCover["ALBUM"];
                }
                else
                {
                    musicStateInfo.albumCover.sprite = GM.Ins.albumCover[GM.Ins.playMusicSelect.musicInfo.musicID];
                }
                playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Voice_On"];
            }
            // This check is separate from the arcade check, so a mode outside both groups leaves
            // all title and icon labels as they were.
            if (GM.Ins.musicListMode == GM.MusicListMode.Study || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice || GM.Ins.musicListMode == GM.MusicListMode.Lesson)
            {
                objStudyState.SetActive(true);

                if (GM.Ins.app)
                {
                    // On an enum, GetHashCode returns its underlying integer, so each range maps
                    // to a chapter counted from 1. Values 0-7 add 1, 8-10 subtract 7, 11-15
                    // subtract 10 and 16-18 subtract 15, while any higher value shows 24. For
                    // example, studyMode 12 shows "chapter - 2". The first two ranges label the
                    // song by its index plus 1, and the rest label it by its title.
                    if (GM.Ins.studyMode.GetHashCode() < 8)
                    {
                        musicStateInfo.textPageStudy.text = GM.Ins.languageText["chapter"] + " - " + (GM.Ins.studyMode.GetHashCode() + 1);
                        musicStateInfo.textTitleStudy.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + (GM.Ins.selectMusicNo + 1) + "]";
                    }
                    else if (GM.Ins.studyMode.GetHashCode() < 11)
                    {
                        musicStateInfo.textPageStudy.text = GM.Ins.languageText["chapter"] + " - " + (GM.Ins.studyMode.GetHashCode() - 7);
                        musicStateInfo.textTitleStudy.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + (GM.Ins.selectMusicNo + 1) + "]";
                    }
                    else if (GM.Ins.studyMode.GetHashCode() < 16)
                    {
                        musicStateInfo.textPageStudy.text = GM.Ins.languageText["chapter"] + " - " + (GM.Ins.studyMode.GetHashCode() - 10);
                        musicStateInfo.textTitleStudy.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
                    }
                    else if (GM.Ins.studyMode.GetHashCode() < 19)
                    {
                        musicStateInfo.textPageStudy.text = GM.Ins.languageText["chapter"] + " - " + (GM.Ins.studyMode.GetHashCode() - 15);
                        musicStateInfo.textTitleStudy.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
                    }
                    else
                    {
                        musicStateInfo.textPageStudy.text = GM.Ins.languageText["chapter"] + " - " + 24;
                        musicStateInfo.textTitleStudy.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
                    }
                }
                else
                {
                    // The same numbering with different ranges: 0-7 add 1, 8-13 subtract 7 and the
                    // rest subtract 13, each followed by the page text and the song index plus 1.
                    // For example, studyMode 9 with selectMusicNo 0 gives "2" + page + " - 1".
                    if (GM.Ins.studyMode.GetHashCode() < 8)
                    {
                        musicStateInfo.textPageStudy.text = (GM.Ins.studyMode.GetHashCode() + 1) + GM.Ins.languageText["page"] + " - " + (GM.Ins.selectMusicNo + 1);
                    }
                    else if (GM.Ins.studyMode.GetHashCode() < 14)
                    {
                        musicStateInfo.textPageStudy.text = (GM.Ins.studyMode.GetHashCode() - 7) + GM.Ins.languageText["page"] + " - " + (GM.Ins.selectMusicNo + 1);
                    }
                    else
                    {
                        musicStateInfo.textPageStudy.text = (GM.Ins.studyMode.GetHashCode() - 13) + GM.Ins.languageText["page"] + " - " + (GM.Ins.selectMusicNo + 1);
                    }
                    musicStateInfo.textTitleStudy.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
                }
                playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Metronome_On"];
            }
            playStateInfo.textSync.text = (sync * 0.5f).ToString("#0.0");

            // Both caches are cleared so the first MusicTimer call writes the label, unless its
            // remaining time is already 0.
            tempTimer = tempPlayTimer = 0;
        }

        /// <summary>
        /// The icon depends on the mode: arcade and practice show voice icons, all other modes show
        /// metronome icons. PlaySound.Init calls this when voice was saved off, and the new flag is
        /// always sent to PlaySound.VoiceSound.
        /// </summary>
        public void BtnVocalOnOff()
        {
            vocal = !vocal;
            if (vocal)
            {
                if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice)
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Voice_On"];
                }
                else
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Metronome_On"];
                }
            }
            else
            {
                if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice)
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Voice_Off"];
                }
                else
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Metronome_Off"];
                }
            }
            PM.ins.playSound.VoiceSound(vocal);
        }

        /// <summary>
        /// Sets the icon the same way as BtnVocalOnOff but changes neither the vocal flag nor the
        /// audio.
        /// </summary>
        public void VocalSet(bool vocal)
        {
            if (vocal)
            {
                if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice)
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Voice_On"];
                }
                else
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Metronome_On"];
                }
            }
            else
            {
                if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice)
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Voice_Off"];
                }
                else
                {
                    playStateInfo.imgVoice.sprite = GM.Ins.languageImage["Metronome_Off"];
                }
            }
        }

        int tempPlayTimer;
        int tempTimer;
        public void MusicTimer(float timer)
        {
            // Remaining seconds are truncated: a total of 185.0 at timer 62.4 leaves 122.6, giving
            // 122 and "02:02". A negative result after the end skips the update.
            tempPlayTimer = (int)(GM.Ins.playMusicSelect.totalPlayTime - timer);
            if (tempTimer != tempPlayTimer && tempPlayTimer >= 0)
            {
                if (GM.Ins.musicListMode == GM.MusicListMode.Arcade || GM.Ins.musicListMode == GM.MusicListMode.Practice)
                {
                    musicStateInfo.textTimer.text = PlayTimeMMSS(tempPlayTimer);
                }
                else if (GM.Ins.musicListMode == GM.MusicListMode.Study || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice || GM.Ins.musicListMode == GM.MusicListMode.Lesson)
                {
                    musicStateInfo.textTimerStudy.text = PlayTimeMMSS(tempPlayTimer);
                }
                tempTimer = tempPlayTimer;
            }
        }
        StringBuilder sb_time;
        /// <summary>
        /// Minutes are not wrapped into hours, so 3725 gives "62:05". Each part below 10 gets a
        /// leading zero.
        /// </summary>
        string PlayTimeMMSS(int i_time)
        {
            sb_time = new StringBuilder();

            int temp = i_time / 60;
            if (temp < 10)
            {
                sb_time.Append("0");
            }
            sb_time.Append(temp);
            sb_time.Append(":");
            temp = i_time % 60;
            if (temp<10)
            {
                sb_time.Append("0");
            }
            sb_time.Append(temp);
            return sb_time.ToString();
        }
        /// <summary>
        /// Capped at 2, which gives a label of 1.0 and finalSync 0.1. The label, the offset and the
        /// saved value are rewritten even when the cap stops the change.
        /// </summary>
        public void BtnSyncUp()
        {
            sync++;
            if (sync > 2)
            {
                sync = 2;
            }
            playStateInfo.textSync.text = (sync * 0.5f).ToString("#0.0");
            finalSync = sync * 0.05f;
            PlayerPrefs.SetInt("SyncTime", sync);
        }

        /// <summary>
        /// Floored at -20, which gives a label of -10.0 and finalSync -1.0.
        /// </summary>
        public void BtnSyncDown()
        {
            sync--;
            if (sync < -20)
            {
                sync = -20;
            }
            playStateInfo.textSync.text = (sync * 0.5f).ToString("#0.0");
            finalSync = sync * 0.05f;
            PlayerPrefs.SetInt("SyncTime", sync);
        }
                

        public void BtnTempoUp()
        {
            // tempoNo stays between 75 and 120; the guard checks it alone, so tempoNo and
            // selectTempo move in lockstep only while both start consistent.
            if(GM.Ins.playMusicSelect.tempoNo >= 120)
            {
                return;
            }
            GM.Ins.playMusicSelect.tempoNo += 5;
            LoadingPopup.Ins.secectTempo++;
            PlayerPrefs.SetInt("PlayTempo", LoadingPopup.Ins.secectTempo);
            SetTempo();
        }

        public void BtnTempoDown()
        {
            // 75 is the lowest tempo, giving a pitch of 0.75.
            if (GM.Ins.playMusicSelect.tempoNo <= 75)
            {
                return;
            }
            GM.Ins.playMusicSelect.tempoNo -= 5;
            LoadingPopup.Ins.secectTempo--;
            PlayerPrefs.SetInt("PlayTempo", LoadingPopup.Ins.secectTempo);
            SetTempo();
        }

        /// <summary>
        /// tempoNo 90 gives a factor of 0.9 and the label "x0.9". The game clock gets 0.9, the
        /// settings pitch gets 1 / 0.9 (about 1.11) and both audio sources get 0.9. At 100 the
        /// factor is 1, so PlaySound takes its pitch == 1 branch.
        /// </summary>
        void SetTempo()
        {
            float temp = GM.Ins.playMusicSelect.tempoNo * 0.01f;
            playStateInfo.textTempo.text = "x" + (GM.Ins.playMusicSelect.tempoNo / 100f);

            PM.ins.gamePlay.SetTempo = temp;
            PM.ins.gameSetting.PlayTempoPitch(1 / temp);
            PM.ins.playSound.PlayTempoPitch(temp);
        }
    }
}
