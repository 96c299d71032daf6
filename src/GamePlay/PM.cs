namespace MO.GamePlay
{
    using UnityEngine;

    /// <summary>
    /// The game scene's manager: hands out the scene's parts and starts, restarts and ends a play.
    /// </summary>
    public class PM : MonoBehaviour
    {
        public static PM ins;

        public enum GamePlayState
        {
            IDLE,
            PLAY,
            PRACTICE,
            PAUSE,
            RESTART
        }
        [HideInInspector] public GamePlayState gamePlayState;

        public GamePlay gamePlay;
        public PlayState playState;
        public PlaySound playSound;
        public GameSetting gameSetting;
        public GameEffect gameEffect;
        public DrumKeyboard drumKeyboard;

        bool playStart;
        /// <summary>
        /// True from the start or a restart until the countdown has ended.
        /// </summary>
        public bool GetPlayStart { get { return playStart; } }

        void Awake()
        {
            ins = this;
        }

        void Start()
        {
            PlayInit();
        }

        void Update()
        {
            if (gamePlayState == GamePlayState.PLAY || gamePlayState == GamePlayState.PRACTICE)
                playStart = false;
        }

        void PlayInit()
        {
            playStart = true;
            gamePlayState = GamePlayState.IDLE;
            GM.Ins.playScoreInfo = new GM.PlayerScoreInfo();

            gameSetting.Init();
            playState.Init();
            playSound.Init();
            gamePlay.Init();

            LoadingPopup.Ins.FadeInOut(true, gamePlay.CountDown);
        }

        public void ReStartInit()
        {
            gameEffect.GameEffectDelete();
            PlayInit();
        }
    }
}
