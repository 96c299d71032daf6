namespace MO.GamePlay
{
    using UnityEngine;

    /// <summary>
    /// A pooled note: parked hidden under tempNoteParent, shown under transFollow while its note is
    /// on the track.
    /// </summary>
    public class NotePrefab : MonoBehaviour
    {
        [HideInInspector]
        public bool active;

        public void Init()
        {
            active = false;
            gameObject.SetActive(false);
            transform.parent = LoadingPopup.Ins.tempNoteParent;
            transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// y is the note's place on the track and length that of a long note (0 for a short one).
        /// </summary>
        public void SetNote(float x, float y, float length)
        {
            active = true;
            transform.parent = LoadingPopup.Ins.transFollow;
            transform.localPosition = new Vector3(x, y, 0);
            transform.localScale = new Vector3(0.2f, Mathf.Max(length, 0.1f), 1);
            gameObject.SetActive(true);
        }
    }
}
