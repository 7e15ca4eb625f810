// Stand-in for UnityEngine.EventSystems (not Unity's code): the event system that turns mouse clicks on uGUI
// graphics into pointer-click calls, tracks the selected object, and answers "is the pointer over UI".
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentInputModule = eventSystem;
        }

        internal EventSystem currentInputModule;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    // Clicks land on the topmost raycast-target graphic under the mouse in a canvas with an enabled raycaster.
    public class EventSystem : UIBehaviour
    {
        static EventSystem s_Current;
        GameObject m_Selected;
        GameObject m_Pressed;
        int m_PressedButton = -1;

        public static EventSystem current
        {
            get
            {
                if (s_Current == null)
                {
                    s_Current = FindObjectOfType<EventSystem>();
                }
                return s_Current;
            }
        }

        public GameObject currentSelectedGameObject => m_Selected != null ? m_Selected : null;

        void Awake()
        {
            if (s_Current == null)
            {
                s_Current = this;
            }
        }

        void OnDestroy()
        {
            if (s_Current == this)
            {
                s_Current = null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selected == selected)
            {
                return;
            }
            GameObject old = m_Selected;
            m_Selected = selected;
            if (old != null)
            {
                foreach (Selectable s in old.GetComponents<Selectable>())
                {
                    s.OnDeselect(new BaseEventData(this));
                }
            }
            if (selected != null)
            {
                foreach (Selectable s in selected.GetComponents<Selectable>())
                {
                    s.OnSelect(new BaseEventData(this));
                }
            }
        }

        void Update()
        {
            Vector2 mouse = Input.mousePosition;
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b))
                {
                    Graphic hit = Raycast(mouse);
                    m_Pressed = hit != null ? hit.gameObject : null;
                    m_PressedButton = b;
                    GameObject sel = m_Pressed != null ? FindUp<Selectable>(m_Pressed) : null;
                    if (b == 0)
                    {
                        SetSelectedGameObject(sel);
                    }
                }
                if (Input.GetMouseButtonUp(b) && m_Pressed != null && m_PressedButton == b)
                {
                    Graphic hit = Raycast(mouse);
                    GameObject pressed = m_Pressed;
                    m_Pressed = null;
                    if (hit == null || !SameOrChild(hit.transform, pressed.transform) && !SameOrChild(pressed.transform, hit.transform))
                    {
                        continue;
                    }
                    GameObject target = FindUp<IPointerClickHandler>(pressed);
                    if (target == null)
                    {
                        continue;
                    }
                    PointerEventData data = new PointerEventData(this)
                    {
                        button = (PointerEventData.InputButton)b,
                        position = mouse
                    };
                    foreach (Component c in target.GetComponents<Component>())
                    {
                        if (c is IPointerClickHandler h && (!(c is Behaviour be) || be.isActiveAndEnabled))
                        {
                            h.OnPointerClick(data);
                        }
                    }
                }
            }
        }

        static bool SameOrChild(Transform t, Transform parent)
        {
            for (; t != null; t = t.parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        static GameObject FindUp<T>(GameObject go) where T : class
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    {
                        return t.gameObject;
                    }
                }
            }
            return null;
        }

        // The topmost graphic under a screen point (highest canvas sorting order, then latest in hierarchy).
        internal static Graphic Raycast(Vector2 screen)
        {
            Graphic best = null;
            int bestOrder = int.MinValue;
            List<int> bestPath = null;
            foreach (Graphic g in FindObjectsOfType<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled)
                {
                    continue;
                }
                Canvas c = g.canvas;
                Canvas root = c != null ? c.rootCanvas : null;
                if (root == null || !root.isActiveAndEnabled)
                {
                    continue;
                }
                GraphicRaycaster gr = root.GetComponent<GraphicRaycaster>();
                if (gr == null || !gr.isActiveAndEnabled || Blocked(g))
                {
                    continue;
                }
                Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screen, cam))
                {
                    continue;
                }
                int order = root.sortingOrder;
                List<int> path = Path(g.transform);
                if (best == null || order > bestOrder || order == bestOrder && Compare(path, bestPath) > 0)
                {
                    best = g;
                    bestOrder = order;
                    bestPath = path;
                }
            }
            return best;
        }

        // A canvas group above with blocksRaycasts off hides the graphic from clicks.
        static bool Blocked(Graphic g)
        {
            foreach (CanvasGroup cg in g.GetComponentsInParent<CanvasGroup>())
            {
                if (!cg.blocksRaycasts)
                {
                    return true;
                }
            }
            return false;
        }

        static List<int> Path(Transform t)
        {
            List<int> p = new List<int>();
            for (; t != null; t = t.parent)
            {
                p.Insert(0, t.GetSiblingIndex());
            }
            return p;
        }

        static int Compare(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
