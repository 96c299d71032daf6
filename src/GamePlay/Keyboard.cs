namespace MO.GamePlay
{
    using UnityEngine;

    /// <summary>
    /// The 88 piano keys along the bottom of the game camera's view (x -9.6 to 9.6), white keys
    /// below and black keys in the band above them, each with a touch collider.
    /// </summary>
    public class Keyboard : MonoBehaviour
    {
        SpriteRenderer[] keys;

        public void GunbanInit()
        {
            // Only the piano plays on these keys.
            if (!GM.Ins.app)
                return;
            keys = new SpriteRenderer[88];
            float width = 19.2f / 52;
            int white = 0;
            for (int i = 1; i <= 88; i++)
            {
                bool black = IsBlack(i);
                GameObject obj = new GameObject((black ? "Black_" : "White_") + i);
                obj.transform.parent = transform;
                if (black)
                {
                    obj.transform.localPosition = new Vector3(-9.6f + white * width, -4f, 0);
                    obj.transform.localScale = new Vector3(width * 0.6f, 0.8f, 1);
                }
                else
                {
                    obj.transform.localPosition = new Vector3(-9.6f + (white++ + 0.5f) * width, -4.9f, 0);
                    obj.transform.localScale = new Vector3(width, 1f, 1);
                }
                obj.AddComponent<BoxCollider2D>();
                keys[i - 1] = obj.AddComponent<SpriteRenderer>();
                KeyboardOnOff(i, false);
            }
        }

        /// <summary>
        /// Key 1 is A0 (MIDI note 21).
        /// </summary>
        bool IsBlack(int key)
        {
            int note = (key + 20) % 12;
            return note == 1 || note == 3 || note == 6 || note == 8 || note == 10;
        }

        public void KeyboardOnOff(int key, bool on)
        {
            keys[key - 1].color = on ? Color.gray : (IsBlack(key) ? Color.black : Color.white);
        }
    }
}
