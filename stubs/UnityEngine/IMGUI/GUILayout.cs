// Stand-in for UnityEngine.GUILayout (not Unity's code): automatic layout of IMGUI controls in rows and
// columns. Each control gets a plain rect from GUILayoutUtility, then runs as the GUI control at that rect.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height,
            MinHeight,
            ExpandWidth,
            ExpandHeight
        }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public class GUILayout
    {
        // ---- options ---------------------------------------------------------------------------

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        // ---- labels and buttons ------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(string text, params GUILayoutOption[] options)
        {
            DoLabel(new GUIContent(text), GUI.skin.label, options);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            DoLabel(new GUIContent(text), style, options);
        }

        static void DoLabel(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            Rect r = GUILayoutUtility.PlaceContent(content, style, options);
            GUI.DoLabel(r, content, style);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return DoButton(new GUIContent(text), GUI.skin.button, options);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return DoButton(new GUIContent(text), style, options);
        }

        static bool DoButton(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            Rect r = GUILayoutUtility.PlaceContent(content, style, options);
            return GUI.DoButton(r, content, style);
        }

        // ---- text fields -----------------------------------------------------------------------

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return DoField(text, -1, GUI.skin.textField, options, false, '\0');
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            return DoField(text, maxLength, GUI.skin.textField, options, false, '\0');
        }

        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options)
        {
            return DoField(text, maxLength, GUI.skin.textArea, options, true, '\0');
        }

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            return DoField(password, -1, GUI.skin.textField, options, false, maskChar);
        }

        static string DoField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options, bool multiline, char mask)
        {
            string shown = mask != '\0' ? new string(mask, (text ?? "").Length) : text;
            Rect r = GUILayoutUtility.PlaceContent(new GUIContent(shown), style, options);
            return GUI.DoTextField(r, text, maxLength, style, multiline, mask);
        }

        // ---- slider ----------------------------------------------------------------------------

        // Set by a mouse press or drag along the track.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIStyle style = GUI.skin.horizontalSlider;
            Rect r = GUILayoutUtility.Place(100f, style.fixedHeight > 0f ? style.fixedHeight : 18f, true, false, style.margin, null, options);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            if (e != null && GUI.enabled)
            {
                switch (e.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (r.Contains(e.mousePosition))
                        {
                            GUIUtility.hotControl = id;
                            value = SliderValue(r, e.mousePosition.x, leftValue, rightValue);
                            e.Use();
                        }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id)
                        {
                            value = SliderValue(r, e.mousePosition.x, leftValue, rightValue);
                            e.Use();
                        }
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            e.Use();
                        }
                        break;
                }
            }
            string range = "(" + F(leftValue) + ".." + F(rightValue) + ")";
            Imgui.Record("Slider", F(value), "", r, range, 0);
            return value;
        }

        static float SliderValue(Rect r, float x, float left, float right)
        {
            float t = r.width > 0f ? Mathf.Clamp01((x - r.x) / r.width) : 0f;
            return left + t * (right - left);
        }

        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // ---- spacing ---------------------------------------------------------------------------

        public static void Space(float pixels)
        {
            GUILayoutUtility.Space(pixels);
        }

        public static void FlexibleSpace()
        {
            GUILayoutUtility.Flexible();
        }

        // ---- groups ----------------------------------------------------------------------------

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(false, GUIStyle.none, options);
        }

        public static void EndHorizontal()
        {
            GUILayoutUtility.EndGroup();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(true, GUIStyle.none, options);
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(true, style, options);
        }

        public static void EndVertical()
        {
            GUILayoutUtility.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return GUILayoutUtility.BeginScroll(scrollPosition, alwaysShowVertical, options);
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.EndScroll();
        }
    }
}
