/*
 * Controls the backing-track (MR) and voice AudioSources of one play session. Init loads both
 * clips, rewinds and stops them, and applies the saved voice and visualizer choices. SoundPlay,
 * SoundStop and VoiceSound then start, pause and realign the two sources, while PlayTempoPitch,
 * driven by PlayState.SetTempo, gives both the same pitch.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MO.GamePlay
{
    public class PlaySound : MonoBehaviour
    {
        public AudioSource audioSourceMR;
        public AudioSource audioSourceVoice;
        public AudioSource audioSourceEffect;

        public GameObject objVisualizer;
        public Toggle toggleVisualizator;

        bool voice;
        public void Init()
        {
            voice = true;

            // PlayState.BtnVocalOnOff flips its own vocal flag and passes it to VoiceSound, so a
            // saved voice-off reaches the voice field here as false.
            if (!LoadingPopup.Ins.voice)
            {
                PM.ins.playState.BtnVocalOnOff();
            }
            if (!GM.Ins.app)
            {
                if (!LoadingPopup.Ins.playFX)
                {
                    ToggleVisualizator(false);
                }
            }

            audioSourceMR.clip = GM.Ins.playerMusicData.musicDataMR;
            audioSourceVoice.clip = GM.Ins.playerMusicData.musicDataVoice;

            audioSourceMR.time = 0;
            audioSourceVoice.time = 0;
            audioSourceMR.Stop();
            audioSourceVoice.Stop();
        }

        public void ToggleVisualizator(bool toggleVisual)
        {
            objVisualizer.SetActive(toggleVisual);
            PlayerPrefs.SetInt("PlayFX", toggleVisual ? 0 : 1);
            toggleVisualizator.isOn = LoadingPopup.Ins.playFX = toggleVisual;
        }

        public void PlayStopInit()
        {
            audioSourceMR.clip = null;
            audioSourceVoice.clip = null;
            PM.ins.gameSetting.audioMixer.SetFloat("Mix", -80);
        }

        /// <summary>
        /// Both sources always get the same pitch, so a tempo change keeps MR and voice aligned;
        /// "Mix" is set to -80 only at pitch exactly 1 and to 0 otherwise.
        /// </summary>
        public void PlayTempoPitch(float pitch)
        {
            if(pitch == 1)
            {
                PM.ins.gameSetting.audioMixer.SetFloat("Mix", -80);
            }
            else
            {
                PM.ins.gameSetting.audioMixer.SetFloat("Mix", 0);
            }
            audioSourceMR.pitch = pitch;
            audioSourceVoice.pitch = pitch;
        }

        public void SoundPlay(bool sound)
        {            
            if (sound)
            {
                // Past 5 s of game time with MR at position 0, play does not resume at all. From
                // 0.5 s on, the game clock is reset to the MR position before playing: game 30.2 s
                // with MR at 30.0 s makes the clock 30.0 s.
                if (PM.ins.gamePlay.GetGamePlayTime > 5 && audioSourceMR.time <= 0f)
                {
                    return;
                }
                if(PM.ins.gamePlay.GetGamePlayTime >= 0.5f)
                {
                    PM.ins.gamePlay.SetGamePlayTime = audioSourceMR.time;
                }
                audioSourceMR.Play();
                if (voice)
                {                    
                    audioSourceVoice.Play();
                }
            }
            else
            {                
                // Pause keeps both positions, so the next SoundPlay continues from there.
                audioSourceMR.Pause();
                audioSourceVoice.Pause();
            }
        }

        IEnumerator IESoundPlay()
        {
            yield return new WaitForSeconds(0.01f);
            PM.ins.gameSetting.audioMixer.SetFloat("FFT", 2574);
        }

        public void SoundStop()
        {
            audioSourceMR.Stop();
            audioSourceVoice.Stop();
        }

        public void VoiceSound(bool voice)
        {
            this.voice = voice;
            LoadingPopup.Ins.voice = voice;
            if (voice)
            {
                // The voice source may have been paused while MR kept playing, so it takes MR's
                // position first and restarts only when the game state is PLAY.
                audioSourceVoice.time = audioSourceMR.time;
                if (PM.ins.gamePlayState == PM.GamePlayState.PLAY)
                {
                    audioSourceVoice.Play();
                }
            }
            else
            {
                audioSourceVoice.Pause();
            }
        }
    }
}
