// Stand-in for UnityEngine.UI.InputField: holds the text, focus and caret, raises onValueChanged when the text changes and onEndEdit when editing ends; typed characters go through onValidateInput.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = string.Empty;
        [NonSerialized] public OnValidateInput onValidateInput;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public bool isFocused { get; private set; }
        int m_Anchor, m_Caret; // the selection runs between these two

        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                m_Anchor = Math.Min(m_Anchor, m_Text.Length);
                m_Caret = Math.Min(m_Caret, m_Text.Length);
                onValueChanged.Invoke(m_Text);
            }
        }

        // Focuses the field with all its text selected, as Unity does.
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            isFocused = true;
            m_Anchor = 0;
            m_Caret = m_Text.Length;
        }

        // Ends editing: the field loses focus and onEndEdit gets the text.
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public void MoveTextEnd(bool shift)
        {
            m_Caret = m_Text.Length;
            if (!shift) m_Anchor = m_Caret;
        }

        // A typed character (the host types through this): replaces the selection unless
        // onValidateInput turns it into '\0'.
        protected internal virtual void Append(char input)
        {
            if (onValidateInput != null) input = onValidateInput(m_Text, m_Caret, input);
            if (input == 0) return;
            int i = Math.Min(m_Anchor, m_Caret);
            text = m_Text.Remove(i, Math.Abs(m_Caret - m_Anchor)).Insert(i, input.ToString());
            m_Anchor = m_Caret = i + 1;
        }

        public virtual void OnPointerClick(PointerEventData eventData) { ActivateInputField(); }
    }
}
