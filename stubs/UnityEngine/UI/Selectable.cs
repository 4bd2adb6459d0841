// Stand-in for the Unity engine's UI controls (UnityEngine.UI.Selectable, Navigation, Button,
// Scrollbar, ScrollRect): data holders with working events; no input, no layout maths.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; }
        public Navigation navigation { get; set; }

        // Called by EventSystem.SetSelectedGameObject when this control's object gains or loses the selection.
        public virtual void OnSelect() { }

        public virtual void OnDeselect() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public class ScrollEvent : UnityEvent<float>
        {
        }

        public enum Direction { BottomToTop }

        public float m_Value;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public Direction direction { get; set; }

        // The value lies between 0 and 1; a change raises onValueChanged.
        public float value
        {
            get => m_Value;
            set
            {
                value = Mathf.Clamp01(value);
                if (value == m_Value) return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Clamped }

        public enum ScrollbarVisibility { AutoHide }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public bool inertia { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        // 1 is the top of the content, 0 its bottom; a new list shows its top.
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}
