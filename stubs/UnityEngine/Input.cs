// Stand-in for Unity: the Input System's devices and the EventSystem's pointer events. The host
// sets the devices' state each frame.
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; set; }
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
    }

    public class Touchscreen
    {
        public static Touchscreen current { get; set; }
        public Controls.TouchControl[] touches { get; } = { new Controls.TouchControl(), new Controls.TouchControl() };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; set; }
        /// <summary>
        /// This is settable here so that the host can write the press. In Unity's Input System,
        /// isPressed and wasPressedThisFrame are read-only and come from the device state.
        /// </summary>
        public bool wasPressedThisFrame { get; set; }
    }

    public class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }

    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>Whether the pointer is over a UI element, as the host's raycast would find.</summary>
        public bool pointerOverGameObject;
        public bool IsPointerOverGameObject() => pointerOverGameObject;
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public int pointerId { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
    }

    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
}
