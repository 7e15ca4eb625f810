// Stand-in for UnityEngine.UI auto layout (not Unity's code): LayoutElement sizes, vertical and horizontal
// layout groups that stack their active children, ContentSizeFitter, and LayoutRebuilder applying them now.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        internal abstract Vector2 Arrange(RectTransform rt);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool Vertical { get; }

        // Stacks the active children from the top-left; returns the size the group needs.
        internal override Vector2 Arrange(RectTransform rt)
        {
            Rect area = rt.rect;
            float innerW = area.width - padding.horizontal;
            float innerH = area.height - padding.vertical;
            float along = 0f;
            float across = 0f;
            bool first = true;
            foreach (RectTransform child in LayoutRebuilder.Children(rt))
            {
                Vector2 pref = LayoutRebuilder.Preferred(child);
                float w = pref.x;
                float h = pref.y;
                if (Vertical)
                {
                    if (childControlWidth && childForceExpandWidth)
                    {
                        w = innerW;
                    }
                }
                else if (childControlHeight && childForceExpandHeight)
                {
                    h = innerH;
                }
                if (!first)
                {
                    along += spacing;
                }
                first = false;
                float x = padding.left + (Vertical ? 0f : along);
                float y = padding.top + (Vertical ? along : 0f);
                child.anchorMin = new Vector2(0f, 1f);
                child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(w, h);
                child.anchoredPosition = new Vector2(x + child.pivot.x * w, -(y + (1f - child.pivot.y) * h));
                along += Vertical ? h : w;
                across = Math.Max(across, Vertical ? w : h);
            }
            return Vertical
                ? new Vector2(across + padding.horizontal, along + padding.vertical)
                : new Vector2(along + padding.horizontal, across + padding.vertical);
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool Vertical => true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        // Lays out this rect and everything under it at once (children first, so their sizes are known).
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }
            Rebuild(layoutRoot);
        }

        static Vector2 Rebuild(RectTransform rt)
        {
            foreach (RectTransform child in Children(rt))
            {
                Rebuild(child);
            }
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            if (g == null || !g.enabled)
            {
                return rt.rect.size;
            }
            Vector2 need = g.Arrange(rt);
            ContentSizeFitter f = rt.GetComponent<ContentSizeFitter>();
            if (f != null && f.enabled)
            {
                if (f.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                {
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, need.x);
                }
                if (f.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                {
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, need.y);
                }
                g.Arrange(rt);
            }
            return need;
        }

        // The children a layout group places: active, and not marked ignoreLayout.
        internal static IEnumerable<RectTransform> Children(RectTransform rt)
        {
            for (int i = 0; i < rt.childCount; i++)
            {
                if (!(rt.GetChild(i) is RectTransform c) || !c.gameObject.activeSelf)
                {
                    continue;
                }
                LayoutElement le = c.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout)
                {
                    continue;
                }
                yield return c;
            }
        }

        // A LayoutElement's preferred size where set, else what a nested group needs, else the rect's size.
        internal static Vector2 Preferred(RectTransform rt)
        {
            Vector2 size = rt.rect.size;
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.enabled)
            {
                size = g.Arrange(rt);
            }
            LayoutElement le = rt.GetComponent<LayoutElement>();
            if (le != null && le.enabled)
            {
                if (le.preferredHeight >= 0f)
                {
                    size.y = le.preferredHeight;
                }
                size.y = Math.Max(size.y, le.minHeight);
            }
            return size;
        }
    }
}
