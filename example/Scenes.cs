/*
 * Builds by hand the objects and component references that each scene's scripts read, and Register
 * hands a builder per scene name to Host. The builders share small helpers: Obj makes a UI object
 * under a parent at an anchored position, Add and Label attach components to new objects, and
 * SetField writes private fields by reflection. Many panels that start hidden are placed far
 * outside the view rather than deactivated. That lets Program find them by name, while its Show
 * skips them as off screen.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using MO;
using MO.GamePlay;
using MO.Result;
using MO.Splash;

namespace MO.Example
{
    /// <summary>
    /// Builds each scene's objects as its scene file would, with the references the scripts read.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// Read when the Splash scene is built, so both must be set before it loads; Program sets
        /// Piano from its arguments.
        /// </summary>
        public static bool Piano = true;
        public static bool CacheClear = false;
        /// <summary>
        /// The same mixer instance is given to SM in Splash and to GameSetting in the game scenes.
        /// </summary>
        public static AudioMixer audioMixer = new AudioMixer();
        /// <summary>
        /// Far past the 1000-unit limit of Program's OffScreen, so a panel placed here counts as
        /// off screen until moved in.
        /// </summary>
        static readonly Vector2 off = new Vector2(8000, 0);

        public static void Register()
        {
            Host.RegisterScene("Splash", Splash);
            // Lobby builds no objects.
            Host.RegisterScene("Lobby", () => { });
            Host.RegisterScene("PianoGamePlay", GamePlayScene);
            Host.RegisterScene("DrumGamePlay", GamePlayScene);
            Host.RegisterScene("Result", ResultScene);
        }

        /// <summary>
        /// Every object made here has a RectTransform. SetParent with false keeps the local values,
        /// and a null parent makes a root object.
        /// </summary>
        static GameObject Obj(string name, Transform parent, Vector2 pos = default(Vector2))
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            ((RectTransform)obj.transform).anchoredPosition = pos;
            return obj;
        }

        static T Add<T>(string name, Transform parent, Vector2 pos = default(Vector2)) where T : Component
        {
            return Obj(name, parent, pos).AddComponent<T>();
        }

        /// <summary>
        /// A text whose LangageUI takes the language text under id, when id is given.
        /// </summary>
        static Text Label(string name, Transform parent, string id = null, string text = "")
        {
            // With an id, the LangageUI added below carries it; without one, the label keeps the
            // text given.
            Text label = Add<Text>(name, parent);
            label.text = text;
            if (id != null)
                label.gameObject.AddComponent<LangageUI>().langageID = id;
            return label;
        }

        static Text[] Labels(Transform parent, params string[] names)
        {
            // Labels come back in the order of names, which is how the builders match them to
            // fields by index.
            Text[] labels = new Text[names.Length];
            for (int i = 0; i < names.Length; i++)
                labels[i] = Label(names[i], parent);
            return labels;
        }

        static void SetField(object target, string name, object value)
        {
            // Only a non-public instance field of the object's own type is found. A wrong name
            // makes GetField return null, and the call then throws NullReferenceException.
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        static void Camera(string name, bool main)
        {
            GameObject obj = new GameObject(name);
            // The MainCamera tag is what Camera.main looks up.
            if (main)
                obj.tag = "MainCamera";
            obj.AddComponent<Camera>().orthographic = true;
            if (main)
                obj.AddComponent<CameraScreenSize>();
            else
                obj.AddComponent<UICameraScreenSize>();
        }

        static void Splash()
        {
            Transform canvas = Obj("Canvas", null).transform;
            SM sm = new GameObject("SM").AddComponent<SM>();
            // These SM fields are private, hence SetField; updateVer takes a different number per
            // instrument.
            SetField(sm, "updateVer", Piano ? 15 : 18);
            SetField(sm, "Instrument", Piano);
            SetField(sm, "CacheClear", CacheClear);
            sm.audioMixer = audioMixer;
            // Two effect objects, piano's name first, the same order RM gets in ResultScene.
            sm.objEffect = new GameObject[] { new GameObject("PianoEffect"), new GameObject("DrumEffect") };

            Camera("MainCamera", true);
            Camera("UICamera", false);
            Label("Title", canvas, "appTitle");
            Add<Image>("Logo", canvas).gameObject.AddComponent<LangageUI>().langageID = "Logo_S";

            // The user check panel starts off screen and is its own rectLanguage.
            DownloadUserChk userChk = Add<DownloadUserChk>("DownloadUserChk", canvas, off);
            userChk.rectLanguage = userChk.GetComponent<RectTransform>();
            Label("Languages", userChk.transform, null, "0 한국어  1 English");
            sm.objDownLoadUserChk = userChk.gameObject;

            // The login panel also starts off screen. Its inputs are still active, so Program's
            // type command can fill them by name, as in "type InputId …".
            Member member = Add<Member>("Member", canvas, off);
            member.rectMember = member.GetComponent<RectTransform>();
            member.inputId = Add<InputField>("InputId", member.transform);
            member.inputPw = Add<InputField>("InputPw", member.transform);
            member.inputName = Add<InputField>("InputName", member.transform);
            Label("Login", member.transform, "login");
            Label("SignUp", member.transform, "signup");
            sm.objMember = member.gameObject;

            Loading loading = Add<Loading>("Loading", canvas);
            loading.objDownload = Label("Download", loading.transform, "loadingData").gameObject;
            // Deactivated rather than moved, so neither Find nor Show sees it until something
            // activates it.
            loading.objDownload.SetActive(false);
            sm.objLoading = loading.gameObject;

            // The message popup starts 4000 units above the view.
            GameObject popup = Obj("MsgPopup", canvas, new Vector2(0, 4000));
            SplashMsgPopup msgPopup = popup.AddComponent<SplashMsgPopup>();
            msgPopup.rectMsgPopup = popup.GetComponent<RectTransform>();
            msgPopup.textMsg = Label("Msg", popup.transform);
            msgPopup.objClose = Label("Close", popup.transform, "close").gameObject;
            sm.objMsgPopup = popup;

            // SplashNotics sits on the popup's object, but its panel is the separate Notics rect,
            // which starts off screen.
            SplashNotics notics = popup.AddComponent<SplashNotics>();
            notics.rectNotics = Obj("Notics", canvas, off).GetComponent<RectTransform>();
            notics.imgNotics = Add<Image>("NoticeImage", notics.rectNotics);
            Label("Notice", notics.rectNotics, "notice");
            // Urgent at 3000 and Tutorial at 1500 lie inside Notics above its origin, both past
            // OffScreen's 1000-unit limit.
            notics.rectUrgent = Obj("Urgent", notics.rectNotics, new Vector2(0, 3000)).GetComponent<RectTransform>();
            notics.imgUrgent = notics.rectUrgent.gameObject.AddComponent<Image>();
            notics.rectTutorial = Obj("Tutorial", notics.rectNotics, new Vector2(0, 1500)).GetComponent<RectTransform>();
            Label("TutorialTitle", notics.rectTutorial, "tutorial");
            notics.splashSnap = notics.rectTutorial.gameObject.AddComponent<SplashSnapRect>();
            notics.splashSnap.rectContent = Obj("Pages", notics.rectTutorial).GetComponent<RectTransform>();
            notics.imgTutorial = new Image[5];
            // Five tutorial pages side by side in the snap rect's content, 1920 apart; for
            // example, page 3 is at x 3840.
            for (int i = 0; i < 5; i++)
                notics.imgTutorial[i] = Add<Image>("TutorialPage" + (i + 1), notics.splashSnap.rectContent, new Vector2(i * 1920, 0));
            notics.objLoading = Label("NoticeLoading", notics.rectNotics, "loadingData").gameObject;
            notics.objNext = Label("Next", notics.rectTutorial, "ok").gameObject;
            // Next and the tutorial button start inactive.
            notics.objNext.SetActive(false);
            notics.objBtnTutorial = Label("BtnTutorial", canvas, "tutorial").gameObject;
            notics.objBtnTutorial.SetActive(false);
            notics.imgLoading = Add<Image>("NoticeLoadingImage", notics.rectNotics);

            // The loading popup is built after the splash panels.
            LoadingPopupObject();
        }

        /// <summary>
        /// The loading popup that the splash makes and every later scene keeps, with the piano
        /// keyboard and the note and beat line pools.
        /// </summary>
        public static LoadingPopup LoadingPopupObject()
        {
            GameObject note = new GameObject("Note");
            note.AddComponent<SpriteRenderer>();
            GameObject line = new GameObject("NoteLine");
            line.transform.localScale = new Vector3(19.2f, 0.04f, 1);
            line.AddComponent<SpriteRenderer>();
            line.AddComponent<BoxCollider>();

            GameObject obj = Obj("LoadingPopup", null);
            LoadingPopup popup = obj.AddComponent<LoadingPopup>();
            // The keyboard component sits on the popup's own object.
            obj.AddComponent<MO.GamePlay.Keyboard>();
            popup.notePrefabObj = note.AddComponent<NotePrefab>();
            popup.noteLinePrefabObj = line.AddComponent<NoteLine>();
            popup.tempNoteParent = new GameObject("NotePool").transform;
            popup.tempFollow = new GameObject("LinePool").transform;
            popup.transFollow = new GameObject("Follow").transform;
            // All three holders hang under the popup object.
            popup.tempNoteParent.parent = popup.tempFollow.parent = popup.transFollow.parent = obj.transform;
            popup.tempFollow.localPosition = new Vector3(0, 100, 0);

            // The loading screen starts 2500 below the view. The download bar is a child of the
            // popup object, not of the screen, so moving the screen leaves it where it is.
            popup.rectLoading = Obj("LoadingScreen", obj.transform, new Vector2(0, -2500)).GetComponent<RectTransform>();
            Transform screen = popup.rectLoading;
            popup.imgBackground = screen.gameObject.AddComponent<Image>();
            popup.anim = Add<Animator>("LoadingAnimation", screen);
            popup.imgLogo = Add<Image>("LoadingLogo", screen);
            popup.txtSmart = Label("Smart", screen);
            popup.txtDownload = Label("DownloadTitle", screen);
            popup.objTip = Obj("Tip", screen);
            popup.txtTip = Label("TipText", popup.objTip.transform);
            popup.objDownload = Obj("DownloadBar", obj.transform);
            popup.imgDownload = popup.objDownload.AddComponent<Image>();
            popup.txtDownloadMsg = Label("DownloadPercent", popup.objDownload.transform);
            popup.imgClose = Add<Image>("Close", screen);
            return popup;
        }

        static void GamePlayScene()
        {
            Transform canvas = Obj("Canvas", null).transform;
            PM pm = new GameObject("PM").AddComponent<PM>();
            Camera("MainCamera", true);
            Camera("UICamera", false);

            // The collider the beat lines run into: 30 wide and 4 tall, centred at y -5.4, below
            // GamePlay's judge line at -3.4.
            GameObject collider = new GameObject("NoteCollider");
            collider.tag = "NoteCollider";
            BoxCollider box = collider.AddComponent<BoxCollider>();
            box.size = new Vector3(30, 4, 10);
            collider.transform.position = new Vector3(0, -5.4f, 0);

            GameObject gamePlayObj = new GameObject("GamePlay");
            // GamePlay, MIDIInput and KeyboardTouch share one object.
            pm.gamePlay = gamePlayObj.AddComponent<MO.GamePlay.GamePlay>();
            gamePlayObj.AddComponent<MIDIInput>();
            gamePlayObj.AddComponent<KeyboardTouch>();
            pm.gamePlay.textCountDown = Label("CountDown", canvas);

            pm.playState = Add<PlayState>("PlayState", canvas);
            Transform state = pm.playState.transform;
            pm.playState.musicStateInfo.albumCover = Add<Image>("AlbumCover", state);
            // The five labels fill the fields below by index, in the order named.
            Text[] texts = Labels(state, "Title", "Artist", "Difficulty", "DifficultyCode", "Timer");
            pm.playState.musicStateInfo.textTitle = texts[0];
            pm.playState.musicStateInfo.textArtist = texts[1];
            pm.playState.musicStateInfo.textDifficulty = texts[2];
            pm.playState.musicStateInfo.textDifficulty_Code = texts[3];
            pm.playState.musicStateInfo.textTimer = texts[4];
            pm.playState.objStudyState = Obj("StudyState", state);
            texts = Labels(pm.playState.objStudyState.transform, "StudyPage", "StudyTitle", "StudyTimer");
            pm.playState.musicStateInfo.textPageStudy = texts[0];
            pm.playState.musicStateInfo.textTitleStudy = texts[1];
            pm.playState.musicStateInfo.textTimerStudy = texts[2];
            pm.playState.playStateInfo.textSync = Label("Sync", state);
            pm.playState.playStateInfo.textTempo = Label("Tempo", state);
            pm.playState.playStateInfo.imgVoice = Add<Image>("Voice", state);

            pm.playSound = new GameObject("PlaySound").AddComponent<PlaySound>();
            pm.playSound.audioSourceMR = pm.playSound.gameObject.AddComponent<AudioSource>();
            // The MR source sits on PlaySound's own object; voice and effect each get an object.
            pm.playSound.audioSourceVoice = new GameObject("Voice").AddComponent<AudioSource>();
            pm.playSound.audioSourceEffect = new GameObject("Effect").AddComponent<AudioSource>();
            pm.playSound.objVisualizer = new GameObject("Visualizer");
            // Test's vi points at the visualizer on the same object.
            pm.playSound.objVisualizer.AddComponent<Test>().vi = pm.playSound.objVisualizer.AddComponent<RhythmVisualizatorPro>();
            pm.playSound.toggleVisualizator = Add<Toggle>("VisualizerToggle", canvas);

            pm.gameSetting = Add<GameSetting>("Setting", canvas, off);
            pm.gameSetting.rectSetting = pm.gameSetting.GetComponent<RectTransform>();
            pm.gameSetting.audioMixer = audioMixer;
            pm.gameSetting.sliderSound = new Slider[5];
            pm.gameSetting.textSound = Labels(pm.gameSetting.transform, "Master", "BGM", "MR", "Voice", "Effect");
            for (int i = 0; i < 5; i++)
            {
                pm.gameSetting.sliderSound[i] = Add<Slider>("Slider" + i, pm.gameSetting.transform);
                pm.gameSetting.sliderSound[i].maxValue = 100;
                // A copy per pass, because a lambda capturing i would see its final value 5 in
                // every listener. Each slider thus reports its own index 0 to 4, in textSound's
                // order, Master to Effect.
                int no = i;
                pm.gameSetting.sliderSound[i].onValueChanged.AddListener(value => pm.gameSetting.SliderSoundChage(no));
            }

            // Pause starts 2500 to the right, and GamePlay reaches it through its pause field.
            Pause pause = Add<Pause>("Pause", canvas, new Vector2(2500, 0));
            pause.rectPause = pause.GetComponent<RectTransform>();
            pause.objPlayButton = Label("Play", pause.transform, null, "▶").gameObject;
            pm.gamePlay.pause = pause;

            pm.gameEffect = Add<GameEffect>("GameEffect", canvas);
            pm.gameEffect.textJudge = Label("Judge", pm.gameEffect.transform);
            pm.gameEffect.textCombo = Label("Combo", pm.gameEffect.transform);
            // Only when app is false does the scene get the drum pad row. This reads GM.Ins, so GM
            // must already exist when the scene is built.
            if (!GM.Ins.app)
                pm.drumKeyboard = new GameObject("DrumKeyboard").AddComponent<DrumKeyboard>();
        }

        static void ResultScene()
        {
            Transform canvas = Obj("Canvas", null).transform;
            GameObject obj = new GameObject("RM");
            RM rm = obj.AddComponent<RM>();
            rm.objEffect = new GameObject[] { new GameObject("PianoEffect"), new GameObject("DrumEffect") };
            rm.musicStateInfo.albumCover = Add<Image>("AlbumCover", canvas);
            rm.musicStateInfo.textTitle = Label("Title", canvas);
            rm.musicStateInfo.textArtist = Label("Artist", canvas);
            rm.musicStateInfo.imgDifficulty = Add<Image>("Difficulty", canvas);
            // Next gets a NextButton so Program's click command has a receiver for BtnGameNext.
            rm.objBtnNext = Label("Next", canvas, null, "Next").gameObject;
            rm.objBtnNext.AddComponent<NextButton>();
            Label("ResultTitle", canvas, "result");
            Camera("UICamera", false);

            // Result shares RM's object, and its nine labels are matched to the fields below by
            // position.
            Result.Result result = obj.AddComponent<Result.Result>();
            Text[] texts = Labels(canvas, "Score", "MaxCombo", "Perfect", "Great", "Good", "Bad", "Miss", "Rate", "Grade");
            result.textScore = texts[0];
            result.textMaxCombo = texts[1];
            result.textPerfect = texts[2];
            result.textGreat = texts[3];
            result.textGood = texts[4];
            result.textBad = texts[5];
            result.textMiss = texts[6];
            result.textRate = texts[7];
            result.textGrade = texts[8];
        }
    }

    /// <summary>
    /// The Result scene's Next button: its click runs RM.BtnGameNext, as the button's On Click does,
    /// so it can be clicked only while RM shows it.
    /// </summary>
    public class NextButton : MonoBehaviour
    {
        /// <summary>
        /// Program's click command reaches this through SendMessage, as in "click Next
        /// BtnGameNext".
        /// </summary>
        public void BtnGameNext() => RM.ins.BtnGameNext();
    }
}
