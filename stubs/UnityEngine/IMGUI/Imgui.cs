// Stand-in for Unity's IMGUI event pass (not Unity's code): records each pass's controls as text
// and answers typed clicks and field input by control text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine.StandIn
{
    public static class Imgui
    {
        // One recorded control of a pass.
        internal sealed class Entry
        {
            public string Kind;
            public string Text;
            public string Tooltip;
            public Rect Screen;
            public int Field;            // 1-based text field number, 0 for other controls
            public string Extra;

            public string Line()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('[').Append(Kind);
                if (Field > 0)
                {
                    sb.Append(' ').Append(Field);
                }
                sb.Append("] ").Append(Text);
                if (!string.IsNullOrEmpty(Tooltip))
                {
                    sb.Append(" {").Append(Tooltip).Append('}');
                }
                if (!string.IsNullOrEmpty(Extra))
                {
                    sb.Append(' ').Append(Extra);
                }
                sb.Append(" @").Append(R(Screen.x)).Append(',').Append(R(Screen.y)).Append(',')
                  .Append(R(Screen.width)).Append(',').Append(R(Screen.height));
                return sb.ToString();
            }

            public bool Matches(string text)
            {
                return (Text ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || (Tooltip ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            static string R(float v) => Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
        }

        // A coordinate space: groups, scroll views and windows move the origin and clip.
        internal sealed class Space
        {
            public Vector2 Offset;       // local (0,0) in matrix space
            public Rect Clip;            // visible part, matrix space
        }

        sealed class PendingClick
        {
            public string Text;
            public int N;                // n-th matching button of the pass
            public int Passes;
        }

        sealed class PendingField
        {
            public int N;
            public string Text;
            public int Passes;
        }

        static readonly object s_Lock = new object();
        static readonly List<Entry> s_Entries = new List<Entry>();
        static List<Entry> s_LastEntries = new List<Entry>();
        static string s_LastPass = "";
        static readonly Queue<Event> s_Events = new Queue<Event>();
        static PendingClick s_Click;
        static int s_ClickSeen;
        static PendingField s_Field;
        internal static int FieldCount;
        internal static bool InPass;
        internal static Event Current;
        internal static readonly Stack<Space> Spaces = new Stack<Space>();

        // Names given by GUI.SetNextControlName, per control id, this pass and the last.
        internal static Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static Dictionary<int, string> LastNames = new Dictionary<int, string>();

        // The text of the last Repaint pass: one control per line, e.g. "[Button] Save @100,200,80,24".
        public static string LastPass
        {
            get
            {
                lock (s_Lock)
                {
                    return s_LastPass;
                }
            }
        }

        // Queues a click on the n-th control of the last pass whose text contains `text`. Buttons answer
        // true in the next pass; any other control (a label drawn as a button, a field) gets a mouse click
        // at its centre.
        public static bool Click(string text, int n = 1)
        {
            if (string.IsNullOrEmpty(text) || n < 1)
            {
                return false;
            }
            lock (s_Lock)
            {
                int seen = 0;
                int buttons = 0;
                foreach (Entry e in s_LastEntries)
                {
                    if (!e.Matches(text))
                    {
                        continue;
                    }
                    if (e.Kind == "Button")
                    {
                        buttons++;
                    }
                    if (++seen < n)
                    {
                        continue;
                    }
                    if (e.Kind == "Button")
                    {
                        s_Click = new PendingClick { Text = text, N = buttons };
                    }
                    else
                    {
                        TypedInput.ClickAt(e.Screen.center.x, e.Screen.center.y);
                    }
                    return true;
                }
                return false;
            }
        }

        // Types into the n-th text field of the next pass (which also takes the keyboard focus).
        public static bool Field(int n, string text)
        {
            lock (s_Lock)
            {
                int fields = 0;
                foreach (Entry e in s_LastEntries)
                {
                    if (e.Field > 0)
                    {
                        fields++;
                    }
                }
                if (n < 1 || n > fields)
                {
                    return false;
                }
                s_Field = new PendingField { N = n, Text = text ?? "" };
                return true;
            }
        }

        public static void BeginPass()
        {
            lock (s_Lock)
            {
                CollectEvents();
                Current = s_Events.Count > 0 ? s_Events.Dequeue() : new Event(EventType.Repaint, TypedInput.MouseGui);
                s_Entries.Clear();
                s_ClickSeen = 0;
                FieldCount = 0;
                InPass = true;
                Spaces.Clear();
                Spaces.Push(new Space { Offset = Vector2.zero, Clip = new Rect(-100000f, -100000f, 200000f, 200000f) });
                GUI.ResetPass();
                GUIUtility.ResetPass();
                GUILayoutUtility.BeginPass();
                Names = new Dictionary<int, string>();
            }
        }

        public static void EndPass()
        {
            lock (s_Lock)
            {
                bool repaint = Current != null && Current.rawType == EventType.Repaint;
                if (repaint)
                {
                    s_LastEntries = new List<Entry>(s_Entries);
                    StringBuilder sb = new StringBuilder();
                    foreach (Entry e in s_Entries)
                    {
                        sb.Append(e.Line()).Append('\n');
                    }
                    s_LastPass = sb.ToString().TrimEnd('\n');
                }
                if (s_Click != null && ++s_Click.Passes >= 3)
                {
                    Engine.Print("[imgui] no button \"" + s_Click.Text + "\" to click");
                    s_Click = null;
                }
                if (s_Field != null && ++s_Field.Passes >= 3)
                {
                    Engine.Print("[imgui] no text field " + s_Field.N + " to type into");
                    s_Field = null;
                }
                LastNames = Names;
                GUILayoutUtility.EndPass();
                InPass = false;
                Current = null;
                Spaces.Clear();
            }
        }

        // Turns this frame's typed input into IMGUI events, one handled per pass.
        static void CollectEvents()
        {
            Vector2 mouse = TypedInput.MouseGui;
            EventModifiers mods = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                mods |= EventModifiers.Shift;
            }
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                mods |= EventModifiers.Control;
            }
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                mods |= EventModifiers.Alt;
            }
            bool held = false;
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonUp(b))
                {
                    s_Events.Enqueue(new Event(EventType.MouseUp, mouse) { button = b, modifiers = mods });
                }
                if (Input.GetMouseButton(b) && !Input.GetMouseButtonDown(b))
                {
                    held = true;
                }
            }
            if (held && TypedInput.MouseDelta != Vector2.zero)
            {
                Vector2 d = TypedInput.MouseDelta;
                s_Events.Enqueue(new Event(EventType.MouseDrag, mouse) { delta = new Vector2(d.x, -d.y), modifiers = mods });
            }
            foreach (KeyCode k in TypedInput.KeysDownThisFrame())
            {
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse0 + 6)
                {
                    s_Events.Enqueue(new Event(EventType.MouseDown, mouse) { button = k - KeyCode.Mouse0, modifiers = mods });
                }
                else
                {
                    s_Events.Enqueue(new Event(EventType.KeyDown, mouse) { keyCode = k, character = CharOf(k, mods), modifiers = mods });
                }
            }
            Vector2 wheel = Input.mouseScrollDelta;
            if (wheel != Vector2.zero)
            {
                s_Events.Enqueue(new Event(EventType.ScrollWheel, mouse) { delta = new Vector2(wheel.x * 3f, -wheel.y * 3f), modifiers = mods });
            }
        }

        static char CharOf(KeyCode k, EventModifiers mods)
        {
            bool shift = (mods & EventModifiers.Shift) != 0;
            if (k >= KeyCode.A && k <= KeyCode.Z)
            {
                char c = (char)('a' + (k - KeyCode.A));
                return shift ? char.ToUpperInvariant(c) : c;
            }
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
            {
                return (char)('0' + (k - KeyCode.Alpha0));
            }
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
            {
                return (char)('0' + (k - KeyCode.Keypad0));
            }
            switch (k)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return '\n';
                case KeyCode.Tab:
                    return '\t';
                case KeyCode.Space:
                    return ' ';
                default:
                    return '\0';
            }
        }

        // ---- coordinate spaces -------------------------------------------------------------

        internal static Space Top => Spaces.Count > 0 ? Spaces.Peek() : new Space { Clip = new Rect(-100000f, -100000f, 200000f, 200000f) };

        internal static void PushSpace(Rect localRect, Vector2 contentOrigin)
        {
            Space top = Top;
            Rect r = new Rect(localRect.x + top.Offset.x, localRect.y + top.Offset.y, localRect.width, localRect.height);
            Spaces.Push(new Space { Offset = top.Offset + contentOrigin, Clip = Intersect(r, top.Clip) });
        }

        internal static void PopSpace()
        {
            if (Spaces.Count > 1)
            {
                Spaces.Pop();
            }
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin);
            float y0 = Math.Max(a.yMin, b.yMin);
            float x1 = Math.Min(a.xMax, b.xMax);
            float y1 = Math.Min(a.yMax, b.yMax);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, x1), Math.Max(y0, y1));
        }

        // A local rect in matrix space (before GUI.matrix).
        internal static Rect ToMatrixSpace(Rect local)
        {
            Space top = Top;
            return new Rect(local.x + top.Offset.x, local.y + top.Offset.y, local.width, local.height);
        }

        // The part of a local rect that shows, on the screen.
        static Rect VisibleOnScreen(Rect local)
        {
            Rect m = Intersect(ToMatrixSpace(local), Top.Clip);
            Matrix4x4 mx = GUI.matrix;
            Vector3 a = mx.MultiplyPoint(new Vector3(m.xMin, m.yMin, 0f));
            Vector3 b = mx.MultiplyPoint(new Vector3(m.xMax, m.yMax, 0f));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        // A screen point in the current local space; far away when it lies outside the visible clip.
        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 m = GUI.matrix.inverse.MultiplyPoint(new Vector3(screen.x, screen.y, 0f));
            Space top = Top;
            if (!top.Clip.Contains(new Vector2(m.x, m.y)))
            {
                return new Vector2(-100000f, -100000f);
            }
            return new Vector2(m.x - top.Offset.x, m.y - top.Offset.y);
        }

        // The mouse in matrix space (for dragging windows).
        internal static Vector2 MouseMatrixSpace()
        {
            Vector2 s = Current != null ? Current.ScreenPosition : TypedInput.MouseGui;
            Vector3 m = GUI.matrix.inverse.MultiplyPoint(new Vector3(s.x, s.y, 0f));
            return new Vector2(m.x, m.y);
        }

        // Whether the local rect shows at all inside the current clip.
        internal static bool Visible(Rect local)
        {
            Rect m = ToMatrixSpace(local);
            Rect c = Top.Clip;
            return m.xMax > c.xMin && m.xMin < c.xMax && m.yMax > c.yMin && m.yMin < c.yMax;
        }

        // ---- recording ----------------------------------------------------------------------

        // Records a control of this pass; true when it is the button a typed click is aimed at.
        internal static bool Record(string kind, GUIContent content, Rect local, bool rich, string extra = null)
        {
            string text = TextMetrics.Visible(content?.text, rich).Replace("\n", " / ");
            string tip = content?.tooltip ?? "";
            return Record(kind, text, tip, local, extra, 0);
        }

        internal static bool Record(string kind, string text, string tooltip, Rect local, string extra, int field)
        {
            if (!InPass)
            {
                return false;
            }
            bool visible = Visible(local);
            if (visible && (kind != "Label" && kind != "Box" || text.Length > 0 || tooltip.Length > 0))
            {
                if (!GUI.enabled)
                {
                    extra = string.IsNullOrEmpty(extra) ? "(disabled)" : extra + " (disabled)";
                }
                s_Entries.Add(new Entry { Kind = kind, Text = text, Tooltip = tooltip, Screen = VisibleOnScreen(local), Extra = extra, Field = field });
            }
            if (kind != "Button" || s_Click == null || !visible)
            {
                return false;
            }
            Entry probe = new Entry { Text = text, Tooltip = tooltip };
            if (!probe.Matches(s_Click.Text) || ++s_ClickSeen != s_Click.N)
            {
                return false;
            }
            s_Click = null;
            return GUI.enabled;
        }

        // The value typed with Field for this text field, if it is the one asked for.
        internal static bool TakeField(int field, out string text)
        {
            text = null;
            if (s_Field == null || s_Field.N != field)
            {
                return false;
            }
            text = s_Field.Text;
            s_Field = null;
            return true;
        }
    }
}
