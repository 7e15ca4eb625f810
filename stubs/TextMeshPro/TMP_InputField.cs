// Stand-in for TextMeshPro's TMP_InputField (not TextMeshPro's code): the text, the focus and the events.
// While focused it takes the frame's typed characters (Input.inputString) and Backspace; Return is left to
// the game's own Enter handling (sending, closing).
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        string m_Text = "";
        bool m_Focused;
        int m_Caret;

        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public bool onFocusSelectAll { get; set; } = true;

        public string text
        {
            get { return m_Text; }
            set { SetText(value); }
        }

        void SetText(string value)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (value == m_Text)
            {
                return;
            }
            m_Text = value;
            m_Caret = Math.Min(m_Caret, m_Text.Length);
            if (textComponent != null)
            {
                textComponent.text = value;
            }
        }

        public bool isFocused => m_Focused;

        public int caretPosition
        {
            get { return m_Caret; }
            set { m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public int stringPosition
        {
            get { return caretPosition; }
            set { caretPosition = value; }
        }

        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }

        // Focus and selection: typed characters go here from the next frame on.
        public void ActivateInputField()
        {
            if (!m_Focused)
            {
                m_Focused = true;
                m_Caret = m_Text.Length;
            }
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject)
            {
                es.SetSelectedGameObject(gameObject);
            }
        }

        public void DeactivateInputField()
        {
            DeactivateInputField(false);
        }

        public void DeactivateInputField(bool clearSelection)
        {
            if (!m_Focused)
            {
                return;
            }
            m_Focused = false;
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject == gameObject)
            {
                es.SetSelectedGameObject(null);
            }
        }

        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            if (!m_Focused && interactable)
            {
                ActivateInputField();
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
        }

        void Update()
        {
            if (!m_Focused || !interactable)
            {
                return;
            }
            string typed = Input.inputString;
            if (!string.IsNullOrEmpty(typed))
            {
                string t = m_Text;
                int caret = Math.Min(m_Caret, t.Length);
                foreach (char c in typed)
                {
                    if (c == '\b')
                    {
                        if (caret > 0)
                        {
                            t = t.Remove(caret - 1, 1);
                            caret--;
                        }
                    }
                    else if (c == '\n' || c == '\r')
                    {
                        // Enter belongs to the game.
                    }
                    else
                    {
                        t = t.Insert(caret++, c.ToString());
                    }
                }
                SetText(t);
                m_Caret = Math.Min(caret, m_Text.Length);
            }
            else if (Input.GetKeyDown(KeyCode.Backspace) && m_Caret > 0)
            {
                int caret = Math.Min(m_Caret, m_Text.Length);
                SetText(m_Text.Remove(caret - 1, 1));
                m_Caret = caret - 1;
            }
        }
    }
}
