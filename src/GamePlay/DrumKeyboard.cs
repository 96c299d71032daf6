namespace MO.GamePlay
{
    using UnityEngine;

    /// <summary>
    /// The drum pads along the bottom of the game camera's view, each with a touch collider.
    /// </summary>
    public class DrumKeyboard : MonoBehaviour
    {
        readonly string[] padName = { "Clash", "Hihat", "Snare", "Kick", "Tom1", "Tom2", "Tom3", "Ride" };
        // Pad number - 1 to the pad shown; pad 3 (open hi-hat) shows on the hi-hat.
        readonly int[] padNo = { 0, 1, 1, 2, 3, 4, 5, 6, 7 };
        Animator[] pads;

        void Awake()
        {
            pads = new Animator[padName.Length];
            for (int i = 0; i < padName.Length; i++)
            {
                GameObject obj = new GameObject(padName[i]);
                obj.transform.parent = transform;
                obj.transform.localPosition = new Vector3(-8.4f + i * 2.4f, -4.4f, 0);
                obj.transform.localScale = new Vector3(2.2f, 2f, 1);
                obj.AddComponent<SpriteRenderer>();
                obj.AddComponent<BoxCollider2D>();
                pads[i] = obj.AddComponent<Animator>();
            }
        }

        /// <summary>
        /// no is the pad number - 1 (0 to 8); a MIDI device's note past the pads shows nothing.
        /// </summary>
        public void KeyboardDown(int no)
        {
            if (no < padNo.Length)
                pads[padNo[no]].SetTrigger("Hit");
        }
    }
}
