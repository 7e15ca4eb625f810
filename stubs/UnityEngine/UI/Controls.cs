// Stand-in for UnityEngine.UI controls (not Unity's code): Selectable, Button (onClick) and ScrollRect holding
// real state and calling their listeners; clicks arrive through the EventSystem.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null)
            {
                es.SetSelectedGameObject(gameObject);
            }
        }

        // Called by the EventSystem when this object becomes (or stops being) the selected one.
        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        internal bool CanClick(PointerEventData e)
        {
            return e.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick(eventData))
            {
                onClick.Invoke();
            }
        }
    }

    // The content moves inside the viewport; normalized positions run 0 (bottom) to 1 (top).
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        float Hidden => content == null || View == null ? 0f : Mathf.Max(0f, content.rect.height - View.rect.height);

        public float verticalNormalizedPosition
        {
            get
            {
                float hidden = Hidden;
                return hidden <= 0f ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / hidden);
            }
            set
            {
                if (content == null)
                {
                    return;
                }
                float v = movementType == MovementType.Unrestricted ? value : Mathf.Clamp01(value);
                Vector2 p = content.anchoredPosition;
                p.y = (1f - v) * Hidden;
                content.anchoredPosition = p;
            }
        }
    }
}
