/*
 * Turns the finished play's hit counts in GM.Ins.playScoreInfo into a percentage rate and a grade
 * index, and writes them with the raw counts into the result texts. When the score beats the
 * stored best for the chosen song and difficulty, it overwrites that entry in
 * GM.Ins.listAccountMusic, sends it to the server and saves the local JSON. In study mode it also
 * records the song as finished the first time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MO.Result {
	/// <summary>
	/// Shows the play's score and keeps a new best for the song's difficulty.
	/// </summary>
	public class Result : MonoBehaviour {
		public Text textScore;
		public Text textMaxCombo;
		public Text textPerfect;
		public Text textGreat;
		public Text textGood;
		public Text textBad;
		public Text textMiss;
		public Text textRate;
		public Text textGrade;

		// The rate counts Perfect, Great and Good as hit. Grades by rate: 95 and more S, 85 A, 70 B, 50 C, else D; kept as the index.
		readonly int[] gradeRate = { 0, 50, 70, 85, 95 };
		readonly string[] gradeName = { "D", "C", "B", "A", "S" };

		public void Init() {
			GM.PlayerScoreInfo info = GM.Ins.playScoreInfo;
			int total = info.i_Perfect + info.i_Great + info.i_Good + info.i_Bad + info.i_Miss;
			// Integer division truncates, so 8 hits out of 9 notes gives 88, not 88.9. A play with
			// no counted notes gives 0 instead of dividing by zero.
			int rate = total == 0 ? 0 : (info.i_Perfect + info.i_Great + info.i_Good) * 100 / total;
			int grade = 0;
			// The thresholds rise, so the last one reached wins. For example, rate 90 passes 0,
			// 50, 70 and 85 but not 95, which leaves grade 3, "A".
			for (int i = 0; i < gradeRate.Length; i++) {
				if (rate >= gradeRate[i]) grade = i;
			}

			textScore.text = info.i_Score.ToString();
			textMaxCombo.text = info.i_MaxCombo.ToString();
			textPerfect.text = info.i_Perfect.ToString();
			textGreat.text = info.i_Great.ToString();
			textGood.text = info.i_Good.ToString();
			textBad.text = info.i_Bad.ToString();
			textMiss.text = info.i_Miss.ToString();
			textRate.text = rate + "%";
			textGrade.text = gradeName[grade];

			string id = GM.Ins.playMusicSelect.musicInfo.musicID;
			// noteDifficulty starts at 1. The arrays are read at no - 1, while the server field
			// names use no itself, as in "score_3".
			int no = GM.Ins.playMusicSelect.noteDifficulty;
			AccountMusic accountMusic = GM.Ins.listAccountMusic.Find(x => x.musicID == id);
			// Only a strictly higher score replaces the best. Grade, combo and rate are stored
			// with it, so they belong to the best-scoring play rather than being separate bests. A
			// song missing from the account list saves nothing.
			if (accountMusic != null && info.i_Score > accountMusic.difficulty_score[no - 1]) {
				accountMusic.difficulty_score[no - 1] = info.i_Score;
				accountMusic.difficulty_grade[no - 1] = grade;
				accountMusic.difficulty_combo[no - 1] = info.i_MaxCombo;
				accountMusic.difficulty_rate[no - 1] = rate;
				DB db = new DB();
				// The server's answer is only logged, and the JSON save on the next line does not
				// wait for this coroutine.
				StartCoroutine(db.IEServerMOAccountMusicUpdate(id, "score_" + no, "grade_" + no, "combo_" + no, "rate_" + no, info.i_Score, grade, info.i_MaxCombo, rate, x => Debug.Log(x)));
				db.ResultJsonSave();
			}

			// The Contains check keeps a finished study song from being saved a second time.
			if (GM.Ins.musicListMode == GM.MusicListMode.Study && !LoadingPopup.Ins.studyFinishList.studyFinish.Contains(id)) {
				LoadingPopup.Ins.StudyFinishSave(id);
			}
		}
	}
}
