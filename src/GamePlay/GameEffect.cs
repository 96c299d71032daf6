namespace MO.GamePlay
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The judgment and combo of the last hit, and the hold effects of long notes by key index.
    /// </summary>
    public class GameEffect : MonoBehaviour
    {
        public Text textJudge;
        public Text textCombo;

        Dictionary<int, ParticleSystem> longNote = new Dictionary<int, ParticleSystem>();

        public void JudgeEffect(string judge, int combo)
        {
            textJudge.text = judge;
            textCombo.text = combo > 0 ? combo.ToString() : "";
        }

        /// <summary>
        /// i is the key's index in GamePlay.GetKey (key number - 1).
        /// </summary>
        public void LongNoteEffect(int i)
        {
            if (longNote.ContainsKey(i))
                return;
            ParticleSystem effect = new GameObject("LongNote_" + (i + 1)).AddComponent<ParticleSystem>();
            effect.transform.parent = transform;
            effect.Play();
            longNote[i] = effect;
        }

        public void LongNoteEffectStop(int i)
        {
            ParticleSystem effect;
            if (longNote.TryGetValue(i, out effect))
            {
                Destroy(effect.gameObject);
                longNote.Remove(i);
            }
        }

        public void GameEffectDelete()
        {
            foreach (ParticleSystem effect in longNote.Values)
                Destroy(effect.gameObject);
            longNote.Clear();
            textJudge.text = "";
            textCombo.text = "";
        }
    }
}
