// Stand-in for UnityEngine.GUILayoutUtility (not Unity's code): the layout engine behind GUILayout. Rows and
// columns stack their entries; space left over goes to entries that expand, sized from what the same group
// measured in the previous pass (Unity measures in a Layout event first; here one pass learns from the last).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class GUILayoutUtility
    {
        // What a group held in one pass.
        sealed class Measure
        {
            public float Fixed;          // minimum along the main axis (margins included)
            public int Flex;             // entries that expand along the main axis
            public float Cross;          // widest (or tallest) entry across
            public bool ExpandW;
            public bool ExpandH;
        }

        sealed class Group
        {
            public int Key;
            public bool Vertical;
            public Rect Rect;
            public RectOffset Padding;
            public float Cursor;
            public int Children;
            public bool Area;            // screen or window root: never closed by End*
            public bool Scroll;
            public Measure Prev;
            public Measure Cur = new Measure();

            public Rect Inner => new Rect(Rect.x + Padding.left, Rect.y + Padding.top,
                Math.Max(0f, Rect.width - Padding.horizontal), Math.Max(0f, Rect.height - Padding.vertical));
        }

        static readonly Stack<Group> s_Groups = new Stack<Group>();
        static Dictionary<int, Measure> s_Prev = new Dictionary<int, Measure>();
        static Dictionary<int, Measure> s_Cur = new Dictionary<int, Measure>();
        static readonly RectOffset s_Zero = new RectOffset();

        // ---- pass and areas --------------------------------------------------------------------

        internal static void BeginPass()
        {
            s_Groups.Clear();
            s_Cur = new Dictionary<int, Measure>();
            Push(new Group { Key = 1, Vertical = true, Rect = new Rect(0f, 0f, Screen.width, Screen.height), Padding = s_Zero, Area = true });
        }

        internal static void EndPass()
        {
            while (s_Groups.Count > 0)
            {
                Pop();
            }
            s_Prev = s_Cur;
        }

        // A window's own column (its rect in the window's space, inside the window style's padding).
        internal static void BeginArea(Rect rect, RectOffset padding, int id)
        {
            Push(new Group { Key = Hash(0x5717, id), Vertical = true, Rect = rect, Padding = padding ?? s_Zero, Area = true });
        }

        internal static void EndArea()
        {
            while (s_Groups.Count > 1)
            {
                Group g = Pop();
                if (g.Area)
                {
                    return;
                }
            }
        }

        static void Push(Group g)
        {
            s_Prev.TryGetValue(g.Key, out g.Prev);
            s_Groups.Push(g);
        }

        static Group Pop()
        {
            Group g = s_Groups.Pop();
            s_Cur[g.Key] = g.Cur;
            return g;
        }

        static Group Top => s_Groups.Count > 0 ? s_Groups.Peek() : null;

        static int Hash(int a, int b) => unchecked(a * 486187739 + b * 16777619 + 7);

        // ---- groups ----------------------------------------------------------------------------

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            Group parent = Top;
            if (parent == null)
            {
                return;
            }
            int key = Hash(parent.Key, (parent.Children + 1) * 2 + (vertical ? 1 : 0));
            s_Prev.TryGetValue(key, out Measure prev);
            RectOffset pad = style?.padding ?? s_Zero;
            float minW, minH;
            bool expandW, expandH;
            if (vertical)
            {
                minW = (prev?.Cross ?? 0f) + pad.horizontal;
                minH = (prev?.Fixed ?? 0f) + pad.vertical;
                expandW = prev?.ExpandW ?? false;
                expandH = prev?.ExpandH ?? false;
            }
            else
            {
                minW = (prev?.Fixed ?? 0f) + pad.horizontal;
                minH = (prev?.Cross ?? 0f) + pad.vertical;
                expandW = true;
                expandH = prev?.ExpandH ?? false;
            }
            Rect r = Place(minW, minH, expandW, expandH, style?.margin, null, options);
            Push(new Group { Key = key, Vertical = vertical, Rect = r, Padding = pad });
        }

        internal static void EndGroup()
        {
            Group g = Top;
            if (g != null && !g.Area && !g.Scroll)
            {
                Pop();
            }
        }

        internal static Vector2 BeginScroll(Vector2 pos, bool alwaysVertical, GUILayoutOption[] options)
        {
            Group parent = Top;
            if (parent == null)
            {
                return pos;
            }
            GUIStyle style = GUI.skin.scrollView;
            int key = Hash(parent.Key, (parent.Children + 1) * 2 + 0x2000);
            s_Prev.TryGetValue(key, out Measure prev);
            RectOffset pad = style.padding ?? s_Zero;
            float contentH = (prev?.Fixed ?? 0f) + pad.vertical;
            float contentW = (prev?.Cross ?? 0f) + pad.horizontal;
            bool expandH = HasOption(options, GUILayoutOption.Kind.ExpandHeight) || HasOption(options, GUILayoutOption.Kind.Height);
            // Like Unity's scroll group, the view does not take its content's width as its own minimum.
            Rect view = Place(pad.horizontal, expandH ? 0f : contentH, true, false, style.margin, null, options);
            float bar = 0f;
            if (alwaysVertical || contentH > view.height)
            {
                GUIStyle vs = GUI.skin.verticalScrollbar;
                bar = vs.fixedWidth > 0f ? vs.fixedWidth : 14f;
            }
            // Content wider than the view (entries of fixed width) scrolls sideways, as in Unity.
            pos = GUI.Scroll(view, pos, new Vector2(Math.Max(view.width - bar, contentW), contentH));
            Imgui.PushSpace(view, view.position - pos);
            Push(new Group
            {
                Key = key,
                Vertical = true,
                Rect = new Rect(0f, 0f, Math.Max(0f, view.width - bar), Math.Max(contentH, view.height)),
                Padding = pad,
                Scroll = true
            });
            return pos;
        }

        internal static void EndScroll()
        {
            Group g = Top;
            if (g != null && g.Scroll)
            {
                Pop();
                Imgui.PopSpace();
            }
        }

        static bool HasOption(GUILayoutOption[] options, GUILayoutOption.Kind kind)
        {
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o != null && o.kind == kind)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // ---- entries ---------------------------------------------------------------------------

        // A rect of at least that size for a control drawn by hand.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return Place(width, height, false, false, null, null, options);
        }

        internal static void Space(float pixels)
        {
            Group g = Top;
            bool vertical = g == null || g.Vertical;
            Place(vertical ? 0f : pixels, vertical ? pixels : 0f, false, false, null, null, null);
        }

        internal static void Flexible()
        {
            Group g = Top;
            bool vertical = g == null || g.Vertical;
            Place(0f, 0f, !vertical, vertical, null, null, null);
        }

        // A control sized by its style and content; wrapped text takes the height its width needs.
        internal static Rect PlaceContent(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            bool expandW = style.stretchWidth && style.fixedWidth <= 0f;
            bool expandH = style.stretchHeight && style.fixedHeight <= 0f;
            Func<float, float> hfw = null;
            float minW = size.x;
            if (style.wordWrap && style.fixedHeight <= 0f)
            {
                hfw = w => style.CalcHeight(content, w);
                if (expandW && !HasOption(options, GUILayoutOption.Kind.Width))
                {
                    minW = 0f;
                }
            }
            return Place(minW, size.y, expandW, expandH, style.margin, hfw, options);
        }

        // Places the next entry of the current row or column.
        internal static Rect Place(float minW, float minH, bool expandW, bool expandH, RectOffset margin, Func<float, float> hfw,
            GUILayoutOption[] options)
        {
            bool fixedH = false;
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o == null)
                    {
                        continue;
                    }
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.Width:
                            minW = o.value;
                            expandW = false;
                            break;
                        case GUILayoutOption.Kind.Height:
                            minH = o.value;
                            expandH = false;
                            fixedH = true;
                            break;
                        case GUILayoutOption.Kind.MinHeight:
                            minH = Math.Max(minH, o.value);
                            break;
                        case GUILayoutOption.Kind.ExpandWidth:
                            expandW = o.value != 0f;
                            break;
                        case GUILayoutOption.Kind.ExpandHeight:
                            expandH = o.value != 0f;
                            break;
                    }
                }
            }
            if (fixedH)
            {
                hfw = null;
            }
            Group g = Top;
            if (g == null)
            {
                return new Rect(0f, 0f, minW, minH);
            }
            g.Children++;
            RectOffset m = margin ?? s_Zero;
            Rect inner = g.Inner;
            Measure prev = g.Prev;
            Measure cur = g.Cur;
            float w, h, hMin;
            Rect r;
            if (g.Vertical)
            {
                w = expandW ? Math.Max(minW, inner.width - m.horizontal) : minW;
                hMin = hfw != null ? Math.Max(minH, hfw(w)) : minH;
                h = hMin;
                if (expandH && prev != null && prev.Flex > 0)
                {
                    h += Math.Max(0f, (inner.height - prev.Fixed) / prev.Flex);
                }
                r = new Rect(inner.x + m.left, inner.y + g.Cursor + m.top, w, h);
                g.Cursor += m.top + h + m.bottom;
                cur.Fixed += m.vertical + hMin;
                cur.Flex += expandH ? 1 : 0;
                cur.Cross = Math.Max(cur.Cross, (expandW ? minW : w) + m.horizontal);
            }
            else
            {
                w = minW;
                if (expandW && prev != null && prev.Flex > 0)
                {
                    w += Math.Max(0f, (inner.width - prev.Fixed) / prev.Flex);
                }
                hMin = hfw != null ? Math.Max(minH, hfw(w)) : minH;
                h = expandH ? Math.Max(hMin, inner.height - m.vertical) : hMin;
                r = new Rect(inner.x + g.Cursor + m.left, inner.y + m.top, w, h);
                g.Cursor += m.left + w + m.right;
                cur.Fixed += m.horizontal + minW;
                cur.Flex += expandW ? 1 : 0;
                cur.Cross = Math.Max(cur.Cross, hMin + m.vertical);
            }
            cur.ExpandW |= expandW;
            cur.ExpandH |= expandH;
            return r;
        }
    }
}
