/*
 * Runs the pause panel and the buttons that resume, restart or leave play. A panel is shown by
 * moving it to the origin and hidden by moving it off screen. Leaving goes through a fade unless
 * PM.ins.GetPlayStart is true, in which case the callback runs at once. The scene-loading
 * callbacks set the mixer Pitch back to 1 before the next scene loads.
 */
namespace MO.GamePlay
{
    //=============================================
    // UI 관련 
    //=============================================
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.Events;

    public class Pause : MonoBehaviour 
    {
        //공통
        public RectTransform rectPause;

        public GameObject objPlayButton;

        /// <summary>
        /// Off-screen position used to hide the panel.
        /// </summary>
        Vector2 v2PausePos = new Vector2(2500, 0);

        bool bPaused = false; 

        public void PauseForm(bool pause)
        {
            if (pause)
            {
                rectPause.anchoredPosition = Vector2.zero;
            }
            else
            {
                rectPause.anchoredPosition = v2PausePos;

                // Hiding the panel always brings back the play button that PracticeResult hides.
                if(!objPlayButton.activeSelf)
                    objPlayButton.SetActive(true);
            }
        }

        /// <summary>
        /// Opens the pause panel without its resume button; like any pause, this only takes effect
        /// from PLAY or PRACTICE.
        /// </summary>
        public void PracticeResult()
        {
            objPlayButton.SetActive(false);
            BtnPause();
        }

        public void GamePlayOverResult()
        {
            PM.ins.playSound.SoundStop();
            PM.ins.playSound.PlayStopInit();
            PM.ins.gameEffect.GameEffectDelete();

            if(PM.ins.GetPlayStart)
                GameOverNextScene();
            else
                LoadingPopup.Ins.FadeInOut(false, GameOverNextScene);
        }

        public void BtnPause()
        {
            // A pause request in any other state, such as RESTART or IDLE, is ignored.
            if (PM.ins.gamePlayState == PM.GamePlayState.PLAY ||
                PM.ins.gamePlayState == PM.GamePlayState.PRACTICE)
            {
                PM.ins.gamePlayState = PM.GamePlayState.PAUSE;

                PM.ins.playSound.SoundPlay(false);
    
                PauseForm(true);
            }
        }

        public void BtnRestart()
        {
            if(PM.ins.GetPlayStart)
                FadeRestart();
            else
            {
                PM.ins.gamePlayState = PM.GamePlayState.RESTART;

                if(GM.Ins.app)
                {
                    // Long-note effects are stopped for every index whose key flag is set, so none
                    // keep running after the reset.
                    bool[] key = PM.ins.gamePlay.GetKey;

                    for(int i = 0, max = key.Length; i < max; i++)
                    {
                        if(key[i])
                        {
                            PM.ins.gameEffect.LongNoteEffectStop(i);
                        }
                    }
                }
                PM.ins.playSound.PlayStopInit();

                LoadingPopup.Ins.FadeInOut(false, FadeRestart);
            }
        }

        public void BtnMain()
        {
            GM.Ins.lobbyState = GM.LobbyState.MENU;

            PM.ins.gamePlayState = PM.GamePlayState.IDLE;

            if(PM.ins.GetPlayStart)
                FadeLobby();
            else
            {
                PM.ins.playSound.PlayStopInit();
                LoadingPopup.Ins.FadeInOut(false, FadeLobby);
            }
        }

        public void BtnMusicSelect()
        {
            GM.Ins.lobbyState = GM.LobbyState.MUSICLIST;

            PM.ins.gamePlayState = PM.GamePlayState.IDLE;

            PM.ins.gameSetting.audioMixer.SetFloat("Mix", -80);

            if(PM.ins.GetPlayStart)
                FadeLobby();
            else
                LoadingPopup.Ins.FadeInOut(false, FadeLobby);
        }

        public void BtnSetting()
        {
            PM.ins.gameSetting.SettingForm(true);
        }

        public void BtnPlay()
        {
            PauseForm(false);

            // Resuming hides the panel and hands control to gamePlay.CountDown instead of setting
            // the play state here.
            PM.ins.gamePlay.CountDown();
        }

        void GameOverNextScene()
        {
            // Pitch, which PlayTempoPitch may have changed, is set back to 1 so it does not carry
            // into the next scene.
            PM.ins.gameSetting.PlayTempoPitch(1f);
            SceneManager.LoadScene("Result");
        }

        void FadeRestart()
        {
            PauseForm(false);
            PM.ins.ReStartInit();
        }

        void FadeSetting()
        {

        }

        void FadeLobby()
        {
            PM.ins.gameSetting.PlayTempoPitch(1f);
            SceneManager.LoadScene("Lobby");
        }

        void OnApplicationQuit()
        {
            // Forces a garbage collection and waits for finalizers as the application quits.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        void OnApplicationPause(bool pause)
        {
            if (pause)
                bPaused = true;        
            else
            {
                if (bPaused)
                    bPaused = false;
            }
        }
    }
}
