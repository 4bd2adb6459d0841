// Stand-in for the Unity engine's UI controls (UnityEngine.UI.Selectable, Navigation, Button,
// Scrollbar, ScrollRect): data holders with working events; no input, no layout maths.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None }

        public bool interactable = true;
        public Transition transition;
        public Navigation navigation;

        // Called by EventSystem.SetSelectedGameObject when this control's object gains or loses the selection.
        public virtual void OnSelect() { }

        public virtual void OnDeselect() { }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        public enum Direction { BottomToTop }

        public ScrollEvent onValueChanged = new ScrollEvent();
        public Direction direction;
        public float m_Value;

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

        public RectTransform viewport;
        public RectTransform content;
        public bool horizontal;
        public bool vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        public bool inertia;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        // 1 is the top of the content, 0 its bottom; a new list shows its top.
        public float verticalNormalizedPosition = 1f;
    }
}
