// Stand-in for UnityEngine.UI graphics (not Unity's code): Graphic (the base of TextMeshPro's texts), RectMask2D
// and the canvas raycaster, as plain data on RectTransform objects.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest canvas above (or on) this object.
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    // A canvas answers clicks only while its raycaster is enabled (see EventSystem).
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
