// Stand-in for Unity: the UI (Slider, UnityEvent) and TextMeshPro's text.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Keeps value inside minValue..maxValue, also when those change, and reports a change.</summary>
    public class Slider : MonoBehaviour
    {
        private float minimum;
        private float maximum = 1f;
        private float current;

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        public float minValue { get => minimum; set { minimum = value; Set(current, true); } }
        public float maxValue { get => maximum; set { maximum = value; Set(current, true); } }
        public float value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, minimum, maximum);
            if (clamped == current) return;
            current = clamped;
            if (notify) onValueChanged.Invoke(current);
        }
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
