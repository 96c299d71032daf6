// Stand-in for Unity's UnityEngine.UI components (no rendering) and UnityEngine.Events delegates.
namespace UnityEngine.UI
{
    // Each UI component gives its object a RectTransform.
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        internal override bool WantsRect => true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        /// <summary>
        /// Stored as given, with no clamp; Unity's Image clamps fillAmount to the range 0 to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
    }

    public class Slider : Behaviour
    {
        float min, max = 1, current;
        public float minValue { get => min; set { min = value; this.value = current; } }
        public float maxValue { get => max; set { max = value; this.value = current; } }
        public float value
        {
            get => current;
            set
            {
                float next = Mathf.Clamp(value, min, max);
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(current);
            }
        }
        public Events.UnityEvent<float> onValueChanged { get; } = new Events.UnityEvent<float>();
        internal override bool WantsRect => true;
    }

    public class Toggle : Behaviour
    {
        /// <summary>
        /// No onValueChanged event here; in Unity, setting Toggle.isOn invokes it.
        /// </summary>
        public bool isOn { get; set; }
        internal override bool WantsRect => true;
    }

    public class InputField : Behaviour
    {
        public string text { get; set; } = "";
        internal override bool WantsRect => true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    // Listeners run in the order they were added.
    public class UnityEvent<T0>
    {
        UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}
