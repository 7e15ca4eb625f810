// Stand-in for UnityEngine's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (not Unity's code): a
// screen-space canvas whose rect covers the 1920x1080 screen (world units = screen pixels), and the screen-point
// helpers over RectTransform corners.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode;

        Canvas()
        {
        }

        public RenderMode renderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; FitScreen(); }
        }

        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }

        public bool isRootCanvas => rootCanvas == this;

        // The outermost canvas above this one (or this one).
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        top = c;
                    }
                }
                return top;
            }
        }

        // A root screen-space canvas covers the screen: its centre at the screen centre, its size the screen's.
        internal void FitScreen()
        {
            if (transform is RectTransform rt && transform.parent == null && m_RenderMode != RenderMode.WorldSpace)
            {
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Screen.width / scaleFactor, Screen.height / scaleFactor);
                rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
                rt.localScale = new Vector3(scaleFactor, scaleFactor, 1f);
            }
        }

        internal override void OnAttached()
        {
            FitScreen();
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Object o in Registry.Find(typeof(Canvas), false))
            {
                ((Canvas)o).FitScreen();
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        float m_Alpha = 1f;

        public bool cull { get; set; }

        public Color GetColor() => m_Color;
        public void SetColor(Color c) => m_Color = c;
        public void SetAlpha(float a) => m_Alpha = a;
    }

    public static class RectTransformUtility
    {
        // Screen pixels of a world point: overlay canvases use world = screen; otherwise through the camera.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local))
            {
                return false;
            }
            return rect.rect.Contains(local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }
            if (cam == null)
            {
                Vector3 l = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
                localPoint = new Vector2(l.x, l.y);
                return true;
            }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter))
            {
                return false;
            }
            Vector3 lp = rect.InverseTransformPoint(ray.GetPoint(enter));
            localPoint = new Vector2(lp.x, lp.y);
            return true;
        }
    }
}
