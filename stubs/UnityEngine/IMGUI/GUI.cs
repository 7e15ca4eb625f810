// Stand-in for UnityEngine.GUI (not Unity's code): immediate-mode controls at given rects. Each control is
// recorded in the stand-in Imgui pass; buttons, fields and windows react to the pass's event.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_DefaultSkin;
        static GUISkin s_Skin;
        static Matrix4x4 s_Matrix = Matrix4x4.identity;
        static string s_Tooltip = "";
        static string s_NextName;
        static int s_DragWindow;
        static Vector2 s_DragGrab;
        static int s_CurrentWindow;
        static Rect s_CurrentWindowRect;

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static int depth { get; set; }

        public static string tooltip
        {
            get { return s_Tooltip; }
            set { s_Tooltip = value ?? ""; }
        }

        public static Matrix4x4 matrix
        {
            get { return s_Matrix; }
            set { s_Matrix = value; }
        }

        public static GUISkin skin
        {
            get
            {
                if (s_Skin != null)
                {
                    return s_Skin;
                }
                if (s_DefaultSkin == null)
                {
                    s_DefaultSkin = ScriptableObject.CreateInstance<GUISkin>();
                    s_DefaultSkin.name = "DefaultSkin";
                }
                return s_DefaultSkin;
            }
            set { s_Skin = value; }
        }

        // Unity starts every OnGUI with fresh GUI state; the stand-in does so for every pass.
        internal static void ResetPass()
        {
            s_Skin = null;
            s_Matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            depth = 0;
            s_Tooltip = "";
            s_NextName = null;
            s_CurrentWindow = 0;
        }

        // ---- labels and boxes -----------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, string text)
        {
            DoLabel(position, new GUIContent(text), skin.label);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, string text, GUIStyle style)
        {
            DoLabel(position, new GUIContent(text), style);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            DoLabel(position, content, style);
        }

        internal static void DoLabel(Rect position, GUIContent content, GUIStyle style)
        {
            style = style ?? GUIStyle.none;
            Imgui.Record("Label", content, position, style.richText);
            Hover(position, content);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Box(Rect position, string text)
        {
            DoBox(position, new GUIContent(text));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Box(Rect position, GUIContent content)
        {
            DoBox(position, content);
        }

        static void DoBox(Rect position, GUIContent content)
        {
            Imgui.Record("Box", content, position, skin.box.richText);
            Hover(position, content);
        }

        // The tooltip of the control under the mouse.
        static void Hover(Rect position, GUIContent content)
        {
            if (content != null && !string.IsNullOrEmpty(content.tooltip) && Event.current != null
                && position.Contains(Event.current.mousePosition))
            {
                s_Tooltip = content.tooltip;
            }
        }

        // ---- buttons ---------------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(Rect position, string text)
        {
            return DoButton(position, new GUIContent(text), skin.button);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return DoButton(position, new GUIContent(text), style);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return DoButton(position, content, style);
        }

        // Pressed on mouse down inside, clicked on mouse up still inside (or by a typed click).
        internal static bool DoButton(Rect position, GUIContent content, GUIStyle style)
        {
            style = style ?? GUIStyle.none;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            bool typed = Imgui.Record("Button", content, position, style.richText);
            Hover(position, content);
            Event e = Event.current;
            if (typed)
            {
                return true;
            }
            if (e == null || !enabled)
            {
                return false;
            }
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
            }
            return false;
        }

        // ---- text fields -----------------------------------------------------------------------

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, maxLength, style, false, '\0');
        }

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, maxLength, style, true, '\0');
        }

        // Takes focus on a click, edits with typed characters and Backspace when focused, and takes a
        // whole new value from Imgui.Field.
        internal static string DoTextField(Rect position, string text, int maxLength, GUIStyle style, bool multiline, char mask)
        {
            text = text ?? "";
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            bool visible = Imgui.Visible(position);
            int field = visible ? ++Imgui.FieldCount : 0;
            if (field > 0 && Imgui.TakeField(field, out string typed))
            {
                text = typed;
                GUIUtility.Focus(id);
            }
            Event e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
                {
                    GUIUtility.Focus(id);
                    e.Use();
                }
                else if (GUIUtility.keyboardControl == id)
                {
                    if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Backspace)
                    {
                        text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                        e.Use();
                    }
                    else if (e.type == EventType.KeyDown && e.character != '\0'
                        && (e.character >= ' ' || multiline && e.character == '\n'))
                    {
                        text += e.character;
                        e.Use();
                    }
                    text = Typed(text, Input.inputString, multiline);
                }
            }
            if (maxLength > 0 && text.Length > maxLength)
            {
                text = text.Substring(0, maxLength);
            }
            string shown = mask != '\0' ? new string(mask, text.Length) : text;
            string kind = mask != '\0' ? "PasswordField" : multiline ? "TextArea" : "TextField";
            string extra = GUIUtility.keyboardControl == id ? "(focused)" : null;
            Imgui.Record(kind, shown.Replace("\n", " / "), "", position, extra, field);
            return text;
        }

        // Input.inputString of this frame applied once (the frame has one pass).
        static string Typed(string text, string input, bool multiline)
        {
            if (string.IsNullOrEmpty(input))
            {
                return text;
            }
            foreach (char c in input)
            {
                if (c == '\b')
                {
                    text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                }
                else if (c == '\n' || c == '\r')
                {
                    if (multiline)
                    {
                        text += '\n';
                    }
                }
                else
                {
                    text += c;
                }
            }
            return text;
        }

        // ---- textures --------------------------------------------------------------------------

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            RecordImage(position, image);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius)
        {
            RecordImage(position, image);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            RecordImage(position, image);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            RecordImage(position, image);
        }

        static void RecordImage(Rect position, Texture image)
        {
            if (image != null && Event.current != null && Event.current.rawType == EventType.Repaint)
            {
                Imgui.Record("Image", image.name ?? "", "", position, null, 0);
            }
        }

        // ---- groups and scroll views ------------------------------------------------------------

        public static void BeginGroup(Rect position)
        {
            Imgui.PushSpace(position, position.position);
        }

        public static void EndGroup()
        {
            Imgui.PopSpace();
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            return BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, GUIStyle.none, skin.verticalScrollbar);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            scrollPosition = Scroll(position, scrollPosition, viewRect.size);
            Imgui.PushSpace(position, position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Imgui.PopSpace();
        }

        // The wheel over the view scrolls it; the position stays inside the content.
        internal static Vector2 Scroll(Rect view, Vector2 pos, Vector2 content)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                pos += e.delta * 10f;
                e.Use();
            }
            pos.x = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, content.x - view.width));
            pos.y = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, content.y - view.height));
            return pos;
        }

        // ---- windows ---------------------------------------------------------------------------

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content)
        {
            return DoWindow(id, clientRect, func, content, skin.window);
        }

        // The window runs its function at once, in its own space and layout area; a drag started by
        // DragWindow moves it while the mouse button is held.
        static Rect DoWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (s_DragWindow == id && e != null)
            {
                if (e.type == EventType.MouseDrag)
                {
                    clientRect.position = Imgui.MouseMatrixSpace() - s_DragGrab;
                    e.Use();
                }
                else if (e.rawType == EventType.MouseUp || !Input.GetMouseButton(0))
                {
                    s_DragWindow = 0;
                }
            }
            Imgui.Record("Window", content ?? GUIContent.none, clientRect, style.richText);
            int prevWindow = s_CurrentWindow;
            Rect prevRect = s_CurrentWindowRect;
            s_CurrentWindow = id;
            s_CurrentWindowRect = clientRect;
            int spaces = Imgui.Spaces.Count;
            Imgui.PushSpace(clientRect, clientRect.position);
            GUILayoutUtility.BeginArea(new Rect(0f, 0f, clientRect.width, clientRect.height), style.padding, id);
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                GUILayoutUtility.EndArea();
                while (Imgui.Spaces.Count > spaces)
                {
                    Imgui.Spaces.Pop();
                }
                s_CurrentWindow = prevWindow;
                s_CurrentWindowRect = prevRect;
            }
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e != null && s_CurrentWindow != 0 && e.type == EventType.MouseDown && e.button == 0
                && position.Contains(e.mousePosition))
            {
                s_DragWindow = s_CurrentWindow;
                s_DragGrab = Imgui.MouseMatrixSpace() - s_CurrentWindowRect.position;
                e.Use();
            }
        }

        // ---- keyboard focus --------------------------------------------------------------------

        public static void SetNextControlName(string name)
        {
            s_NextName = name;
        }

        // The name for a control being created now (set by SetNextControlName just before).
        internal static string TakeNextName()
        {
            string n = s_NextName;
            s_NextName = null;
            return n;
        }

        public static void FocusControl(string name)
        {
            GUIUtility.FocusByName(name);
        }

        public static string GetNameOfFocusedControl()
        {
            return GUIUtility.FocusedName();
        }
    }
}
