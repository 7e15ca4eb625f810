// Stand-in for UnityEngine.GUISkin (not Unity's code): the set of styles IMGUI controls use, with plain defaults.
namespace UnityEngine
{
    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbarUpButton { get; set; }
        public GUIStyle verticalScrollbarDownButton { get; set; }
        public GUIStyle scrollView { get; set; }

        public GUISkin()
        {
            box = Make("box", TextAnchor.UpperCenter, 4, 4, Color.white);
            label = Make("label", TextAnchor.UpperLeft, 2, 4, Color.white);
            label.wordWrap = true;
            textField = Make("textfield", TextAnchor.UpperLeft, 3, 4, Color.white);
            textArea = Make("textarea", TextAnchor.UpperLeft, 3, 4, Color.white);
            textArea.wordWrap = true;
            button = Make("button", TextAnchor.MiddleCenter, 4, 4, Color.white);
            button.padding = new RectOffset(6, 6, 3, 3);
            window = Make("window", TextAnchor.UpperCenter, 8, 0, Color.white);
            window.padding = new RectOffset(8, 8, 20, 8);
            horizontalSlider = Make("horizontalslider", TextAnchor.MiddleLeft, 0, 4, Color.white);
            horizontalSlider.fixedHeight = 18f;
            verticalScrollbar = Make("verticalscrollbar", TextAnchor.UpperLeft, 0, 0, Color.white);
            verticalScrollbar.fixedWidth = 14f;
            verticalScrollbarThumb = Make("verticalscrollbarthumb", TextAnchor.UpperLeft, 0, 0, Color.white);
            verticalScrollbarThumb.fixedWidth = 14f;
            verticalScrollbarUpButton = Make("verticalscrollbarupbutton", TextAnchor.UpperLeft, 0, 0, Color.white);
            verticalScrollbarDownButton = Make("verticalscrollbardownbutton", TextAnchor.UpperLeft, 0, 0, Color.white);
            scrollView = Make("scrollview", TextAnchor.UpperLeft, 0, 0, Color.white);
        }

        static GUIStyle Make(string name, TextAnchor a, int pad, int margin, Color text)
        {
            GUIStyle s = new GUIStyle
            {
                name = name,
                alignment = a,
                padding = new RectOffset(pad, pad, pad, pad),
                margin = new RectOffset(margin, margin, margin, margin),
                richText = true
            };
            s.normal.textColor = text;
            s.hover.textColor = text;
            s.active.textColor = text;
            s.focused.textColor = text;
            s.onNormal.textColor = text;
            return s;
        }
    }
}
