/*
 * Drives the result screen. Awake registers the singleton and shows the piano or drum effect.
 * Start fills the difficulty sprite table, decides whether the Next button shows, and renders the
 * song info. The button handlers either advance to the next song or set lobby state, then load a
 * scene directly or after LoadingPopup fades out. Most decisions read shared state on GM.Ins: app
 * (piano versus drum), musicListMode, studyMode and selectMusicNo.
 */
using MO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static MO.GM;


namespace MO.Result {
	public class RM : MonoBehaviour {
		/// <summary>
		/// Holds the UI references for the current song. spriteDifficulty is filled in Start rather
		/// than in the inspector.
		/// </summary>
		[System.Serializable]
		public struct MusicStateInfo {
			public Image albumCover;
			public Text textTitle;
			public Text textArtist;
			public Image imgDifficulty;
			[HideInInspector] public Sprite[] spriteDifficulty;

		}
		/// <summary>
		/// Set in Awake to the most recently awakened instance.
		/// </summary>
		public static RM ins;
		public GameObject[] objEffect;
		public MusicStateInfo musicStateInfo;

		/// <summary>
		/// Taken from the same GameObject in Awake. MusicSelectInfo calls its Init once the UI is
		/// filled.
		/// </summary>
		[HideInInspector] public Result result;

		//button
		public GameObject objBtnNext;
		/// <summary>
		/// When true, handlers are called directly; when false, they are called after
		/// LoadingPopup's fade-out. MusicSelectInfo runs its body only while this is false.
		/// </summary>
		bool playStart;
		private void Start() {
			GM.Ins.languageUI();

			// Eleven slots, of which piano fills 0-4 and 6-10 and drum fills 0-3. MusicSelectInfo
			// indexes the table by noteDifficulty minus 1 for piano or minus 3 for drum, so drum
			// noteDifficulty 4 reads slot 1.
			musicStateInfo.spriteDifficulty = new Sprite[11];
			if (GM.Ins.app) {
				musicStateInfo.spriteDifficulty[0] = GM.Ins.languageImage["Difficulty_Easy_L_On"];
				musicStateInfo.spriteDifficulty[1] = GM.Ins.languageImage["Difficulty_Easy_R_On"];
				musicStateInfo.spriteDifficulty[2] = GM.Ins.languageImage["Difficulty_Easy_On"];
				musicStateInfo.spriteDifficulty[3] = GM.Ins.languageImage["Difficulty_Normal_On"];
				musicStateInfo.spriteDifficulty[4] = GM.Ins.languageImage["Difficulty_Hard_On"];

				musicStateInfo.spriteDifficulty[6] = GM.Ins.languageImage["Difficulty_Easy_L_Chord_On"];
				musicStateInfo.spriteDifficulty[7] = GM.Ins.languageImage["Difficulty_Easy_R_Chord_On"];
				musicStateInfo.spriteDifficulty[8] = GM.Ins.languageImage["Difficulty_Easy_Chord_On"];
				musicStateInfo.spriteDifficulty[9] = GM.Ins.languageImage["Difficulty_Normal_Chord_On"];
				musicStateInfo.spriteDifficulty[10] = GM.Ins.languageImage["Difficulty_Hard_Chord_On"];
			}
			else {
				musicStateInfo.spriteDifficulty[0] = GM.Ins.languageImage["Difficulty_Easy_On"];
				musicStateInfo.spriteDifficulty[1] = GM.Ins.languageImage["Difficulty_Normal_On"];
				musicStateInfo.spriteDifficulty[2] = GM.Ins.languageImage["Difficulty_Hard_On"];
				musicStateInfo.spriteDifficulty[3] = GM.Ins.languageImage["Difficulty_Original_On"];
			}


			// The Next button starts hidden and is shown only by the checks below.
			if (objBtnNext.activeSelf) {
				objBtnNext.SetActive(false);
			}
			// In study modes, Next appears when selectMusicNo is at most the limit for the current
			// studyMode and GetFreePass returns true. studyMode 0-7 indexes pno, 8-10
			// czerny299page, 11-15 czerny599page and 16-18 czerny802page, each offset by its range
			// start. For example, studyMode 12 checks czerny599page[1], which is 20.
			if (GM.Ins.musicListMode == GM.MusicListMode.Study || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice) {
				if (GM.Ins.app) {
					int[] pno = { 25, 32, 31, 23, 29, 18, 20, 18 };
					int[] czerny299page = { 22, 22, 22 };
					int[] czerny599page = { 20, 20, 20, 20, 19 };
					int[] czerny802page = { 28, 28, 38 };

					if ((int)GM.Ins.studyMode < 8) {
						if (pno[(int)GM.Ins.studyMode] >= GM.Ins.selectMusicNo) {
							if (GetFreePass()) {
								objBtnNext.SetActive(true);
							}
						}
					}
					else if ((int)GM.Ins.studyMode < 11) {
						if (czerny299page[(int)GM.Ins.studyMode - 8] >= GM.Ins.selectMusicNo) {
							if (GetFreePass()) {
								objBtnNext.SetActive(true);
							}
						}
					}
					else if ((int)GM.Ins.studyMode < 16) {
						if (czerny599page[(int)GM.Ins.studyMode - 11] >= GM.Ins.selectMusicNo) {
							if (GetFreePass()) {
								objBtnNext.SetActive(true);
							}
						}
					}
					else if ((int)GM.Ins.studyMode < 19) {
						if (czerny802page[(int)GM.Ins.studyMode - 16] >= GM.Ins.selectMusicNo) {
							if (GetFreePass()) {
								objBtnNext.SetActive(true);
							}
						}
					}
				}
				else {
					// Drum study modes start at 19, so studyMode 20 checks dStudyClass[1].
					int[] dStudyClass = { 18, 18, 18, 6 };
					if (dStudyClass[(int)GM.Ins.studyMode - 19] >= GM.Ins.selectMusicNo) {
						if (GetFreePass()) {
							objBtnNext.SetActive(true);
						}
					}
				}
			}

			// Drum lesson mode also requires selectMusicNo to be below lessonAvailableNo. Its
			// limit array is indexed from studyMode 25.
			if (GM.Ins.musicListMode == GM.MusicListMode.Lesson) {
				if (!GM.Ins.app) {
					int[] dLesson = {
						100
					};
					if(GM.Ins.selectMusicNo < GM.Ins.lessonAvailableNo) {

						if (dLesson[(int)GM.Ins.studyMode - 25] >= GM.Ins.selectMusicNo) {
							if (GetFreePass()) {
								objBtnNext.SetActive(true);
							}
						}
					}
				}
			}

			MusicSelectInfo();
		}
		/// <summary>
		/// Advances to the next song by incrementing selectMusicNo and rewriting musicID and title
		/// in place on playMusicSelect, then loads the song through NextExe.
		/// </summary>
		public void BtnGameNext()
		{
			//게임 시작 ID값 불러오기
			GM.Ins.selectMusicNo++;
			// Outside lesson mode, piano IDs are P plus an unpadded number, so "P12" becomes
			// "P13". Drum IDs use D the same way.
			if (GM.Ins.app) {
				if (GM.Ins.musicListMode == GM.MusicListMode.Lesson) {
					int num;
					// Lesson IDs are L, then a language letter, then a number padded to three
					// digits. Language "t" uses C, "i" uses E, and any other uses the upper-cased
					// first letter of its code. Example: "LC007" splits on C to "007", giving 8
					// and then "LC008".
					if (GM.Ins.languageStr[GM.Ins.language] == "t") {
						num = int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split('C')[1]) + 1;
						GM.Ins.playMusicSelect.musicInfo.musicID = "LC" + num.ToString("00#");
					}
					else if (GM.Ins.languageStr[GM.Ins.language] == "i") {
						num = int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split('E')[1]) + 1;
						GM.Ins.playMusicSelect.musicInfo.musicID = "LE" + num.ToString("00#");
					}
					else {
						num = int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split(GM.Ins.languageStr[GM.Ins.language].ToUpper()[0])[1]) + 1;
						GM.Ins.playMusicSelect.musicInfo.musicID = "L" + GM.Ins.languageStr[GM.Ins.language].ToUpper() + num.ToString("00#");
					}
				}
				else GM.Ins.playMusicSelect.musicInfo.musicID = "P"+(int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split('P')[1]) + 1);
			}
			else {
				if (GM.Ins.musicListMode == GM.MusicListMode.Lesson) {
					int num;
					if (GM.Ins.languageStr[GM.Ins.language] == "t") {
						num = int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split('C')[1]) + 1;
						GM.Ins.playMusicSelect.musicInfo.musicID = "LC" + num.ToString("00#");
					}
					else if (GM.Ins.languageStr[GM.Ins.language] == "i") {
						num = int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split('E')[1]) + 1;
						GM.Ins.playMusicSelect.musicInfo.musicID = "LE" + num.ToString("00#");
					}
					else {
						num = int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split(GM.Ins.languageStr[GM.Ins.language].ToUpper()[0])[1]) + 1;
						GM.Ins.playMusicSelect.musicInfo.musicID = "L" + GM.Ins.languageStr[GM.Ins.language].ToUpper() + num.ToString("00#");
					}
				}
				else GM.Ins.playMusicSelect.musicInfo.musicID = "D" + (int.Parse(GM.Ins.playMusicSelect.musicInfo.musicID.Split('D')[1]) + 1);

			}
			// The title must parse as an integer, since it is incremented along with the ID;
			// int.Parse throws otherwise.
			GM.Ins.playMusicSelect.musicInfo.title = (int.Parse(GM.Ins.playMusicSelect.musicInfo.title) + 1).ToString();
			if (playStart) {
				NextExe();

			}
			else {
				LoadingPopup.Ins.FadeInOut(false, NextExe);
			}
		}
		private void NextExe() {
			// The loader is built with this component and with callbacks for the result, download
			// progress and the popup's close button. Its result string arrives in
			// MusicAssetFileLoadCallback.
			new MusicAssetFileLoad(this, MusicAssetFileLoadCallback, LoadingPopup.Ins.Download, LoadingPopup.Ins.CloseButtonActive);

		}
		/// <summary>
		/// Error codes are only logged as numbers. Only the exact string "MusicData Succesfully"
		/// loads the piano or drum gameplay scene, and any unmatched string does nothing.
		/// </summary>
		private void MusicAssetFileLoadCallback(string callback) {
			switch (callback) {
				case "e0": Debug.Log("0"); break;
				case "e1": Debug.Log("1"); break;
				case "ef0": Debug.Log("2"); break;
				case "ef1": Debug.Log("3"); break;
				case "ef2": Debug.Log("4"); break;
				case "ef3": Debug.Log("5"); break;
				case "ef4": Debug.Log("6"); break;
				case "eb0": Debug.Log("7"); break;
				case "eb1": Debug.Log("8"); break;
				case "eb2": Debug.Log("9"); break;
				case "eb3": Debug.Log("10"); break;
				case "eb4": Debug.Log("11"); break;
				case "MusicData Succesfully":
					if (GM.Ins.app) SceneManager.LoadScene("PianoGamePlay");
					else SceneManager.LoadScene("DrumGamePlay");
					break;

			}
		}

		/// <summary>
		/// Reloads the gameplay scene for the current song, either directly or after the fade-out.
		/// </summary>
		public void BtnGameReStart() {
			if (playStart) {
				FadeGameReStart();
			}
			else { LoadingPopup.Ins.FadeInOut(false, FadeGameReStart); }

		}
		private void FadeGameReStart() {
			if (GM.Ins.app)
				SceneManager.LoadScene("PianoGamePlay");
			else SceneManager.LoadScene("DrumGamePlay");
		}
		/// <summary>
		/// lobbyState is set before the Lobby scene loads. BtnMain differs only in choosing MENU.
		/// </summary>
		public void BtnMusicSelect() {
			GM.Ins.lobbyState = LobbyState.MUSICLIST;
			if (playStart) {
				FadeLobby();
			}
			else { LoadingPopup.Ins.FadeInOut(false, FadeLobby); }
		}
		public void BtnMain() {
			GM.Ins.lobbyState = LobbyState.MENU;
			if (playStart) {
				FadeLobby();
			}
			else { LoadingPopup.Ins.FadeInOut(false, FadeLobby); }
		}
		private void FadeLobby() {
			SceneManager.LoadScene("Lobby");
		}
		/// <summary>
		/// Returns true for manager accounts or when freePassCount is positive. It reads the count
		/// but does not spend it.
		/// </summary>
		public bool GetFreePass() {
			if (GM.Ins.account.manager == true) {
				return true;
			}
			else if(GM.Ins.account.freePassCount > 0) {
				return true;
			}
			else {
				return false;
			}			
		}
		void MusicSelectInfo() { // 현재 곡 정보 UI 출력
			if (!playStart) {

				// The lesson title shows the chapter as studyMode minus 15, so studyMode 25 gives
				// chapter 10. The title field is shown in brackets after the artist. The piano and
				// drum branches are identical.
				if (GM.Ins.musicListMode == GM.MusicListMode.Lesson) {

					if (GM.Ins.app) {
						musicStateInfo.textTitle.text = GM.Ins.languageText["chapter"] + " - " + ((int)GM.Ins.studyMode - 15);
						musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
						musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_Lesson"];
					}
					else {
						musicStateInfo.textTitle.text = GM.Ins.languageText["chapter"] + " - " + ((int)GM.Ins.studyMode - 15);
						musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
						musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_Lesson"];
					}
				}
				else {
					// Mode 0 and Practice show the plain title and artist, with the "ALBUM" cover
					// as the fallback when no cover is stored under musicID.
					if ((int)GM.Ins.musicListMode == 0 || GM.Ins.musicListMode == GM.MusicListMode.Practice) {
						musicStateInfo.textTitle.text = GM.Ins.playMusicSelect.musicInfo.title;
						musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists;
						if (GM.Ins.albumCover.ContainsKey(GM.Ins.playMusicSelect.musicInfo.musicID)) {
							musicStateInfo.albumCover.sprite = GM.Ins.albumCover[GM.Ins.playMusicSelect.musicInfo.musicID];
						}
						else {
							musicStateInfo.albumCover.sprite = GM.Ins.albumCover["ALBUM"];
						}


					}
					else if (GM.Ins.musicListMode == GM.MusicListMode.Study || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice) {

						if (GM.Ins.app) {
							// Piano chapters restart for each studyMode range: 0-7 map to 1-8,
							// 8-10 to 1-3, 11-15 to 1-5, and 16 upward to 1 upward. The first two
							// ranges show selectMusicNo plus 1 as the piece number, and the rest
							// show the title field.
							if ((int)GM.Ins.studyMode < 8) {
								musicStateInfo.textTitle.text = GM.Ins.languageText["chapter"] + " - " + ((int)GM.Ins.studyMode + 1);
								musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + (GM.Ins.selectMusicNo + 1) + "]";
								musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_Thompson"];
							}
							else if ((int)GM.Ins.studyMode < 11) {
								musicStateInfo.textTitle.text = GM.Ins.languageText["chapter"] + " - " + ((int)GM.Ins.studyMode - 7);
								musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + (GM.Ins.selectMusicNo + 1) + "]";
								musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_Beyer"];
							}
							else if ((int)GM.Ins.studyMode < 16) {
								musicStateInfo.textTitle.text = GM.Ins.languageText["chapter"] + " - " + ((int)GM.Ins.studyMode - 10);
								musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
								musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_Beyer"];
							}
							else {
								musicStateInfo.textTitle.text = GM.Ins.languageText["chapter"] + " - " + ((int)GM.Ins.studyMode - 15);
								musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
								musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_Czerny"];
							}

						}
						else {
							if ((int)GM.Ins.studyMode < 8) {
								// The integer addition happens before string concatenation, so
								// studyMode 3 gives "4" followed by the page text and the piece
								// number, which is selectMusicNo plus 1.
								musicStateInfo.textTitle.text = (int)GM.Ins.studyMode + 1 + GM.Ins.languageText["page"] + " - " + (GM.Ins.selectMusicNo + 1);
							}
							else if ((int)GM.Ins.studyMode < 14) {
								musicStateInfo.textTitle.text = (int)GM.Ins.studyMode - 7 + GM.Ins.languageText["page"] + " - " + (GM.Ins.selectMusicNo + 1);
							}
							else musicStateInfo.textTitle.text = (int)GM.Ins.studyMode - 13 + GM.Ins.languageText["page"] + " - " + (GM.Ins.selectMusicNo + 1);
							musicStateInfo.textArtist.text = GM.Ins.playMusicSelect.musicInfo.artists + " [" + GM.Ins.playMusicSelect.musicInfo.title + "]";
							musicStateInfo.albumCover.sprite = GM.Ins.languageImage["Result_DrumClass"];
						}
					}

				}

				// The offset requires noteDifficulty to be at least 1 for piano and at least 3 for
				// drum; lower values give a negative index.
				musicStateInfo.imgDifficulty.sprite = musicStateInfo.spriteDifficulty[(int)GM.Ins.playMusicSelect.noteDifficulty + (GM.Ins.app ? -1 : -3)];
				// Unless the MANAGER_SAVE preference is nonzero, the title and artist text just
				// set is passed to DB's IEServerMOMusicResultCount.
				if(PlayerPrefs.GetInt("MANAGER_SAVE") == 0)
					StartCoroutine(new DB().IEServerMOMusicResultCount(musicStateInfo.textTitle.text+ " | "+ musicStateInfo.textArtist.text));
				result.Init();
				LoadingPopup.Ins.FadeInOut(true);
			}
		}
		/// <summary>
		/// Runs before Start, so ins and result are set before Start and the buttons use them.
		/// objEffect slot 0 is the piano effect and slot 1 the drum effect.
		/// </summary>
		private void Awake() {
			ins = this;
			GM.Ins.languageUI = null;
			result = GetComponent<Result>();
			if (GM.Ins.app) {
				objEffect[0].SetActive(true);
			}
			else {
				objEffect[1].SetActive(true);
			}
		}

	}
}
