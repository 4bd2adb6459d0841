// Stand-in for TextMeshPro's TMPro.TMP_InputField: the text with its events and the focus as plain
// state. Setting `text` raises onValueChanged; selecting the field's object focuses it, deselecting
// it ends the edit.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineNewline }

        public string m_Text = "";
        [NonSerialized] public bool m_IsFocused;
        [NonSerialized] public int caretPosition;

        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onSelect = new UnityEvent<string>();
        public UnityEvent<string> onDeselect = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();

        public TMP_Text textComponent;
        public RectTransform textViewport;
        public Graphic placeholder;
        public Scrollbar verticalScrollbar;
        public LineType lineType;
        public int characterLimit;
        public bool readOnly;
        public bool richText;
        public bool restoreOriginalTextOnEscape;
        public bool resetOnDeActivation;
        public Color caretColor;
        public bool customCaretColor;
        public int caretWidth;
        public Color selectionColor;
        public float scrollSensitivity;

        public bool isFocused => m_IsFocused;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // The text is cut to characterLimit (0: no limit) and shown in textComponent; only a change is notified.
        public void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (sendCallback) onValueChanged.Invoke(value);
        }

        public void ActivateInputField() => m_IsFocused = true;

        // Ends the edit: onEndEdit gets the text.
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_IsFocused) return;
            m_IsFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        public override void OnSelect()
        {
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect()
        {
            DeactivateInputField();
            onDeselect.Invoke(m_Text);
        }
    }
}
