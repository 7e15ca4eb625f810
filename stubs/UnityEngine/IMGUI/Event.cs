// Stand-in for UnityEngine.Event (not Unity's code): the one event of the current IMGUI pass, built by the
// stand-in Imgui from the typed input (mouse down/up/drag, keys, wheel) or Repaint when nothing happened.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
        Ignore = 11
    }

    [System.Flags]
    internal enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    public sealed class Event
    {
        EventType m_Type;
        readonly EventType m_RawType;

        // Where the event happened on the screen (GUI coordinates, top-left origin, before GUI.matrix).
        internal Vector2 ScreenPosition;

        internal Event(EventType type, Vector2 screenPosition)
        {
            m_Type = type;
            m_RawType = type;
            ScreenPosition = screenPosition;
        }

        // Null outside an IMGUI pass, as in Unity.
        public static Event current
        {
            get { return Imgui.Current; }
        }

        public EventType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public EventType rawType => m_RawType;

        // In the coordinates of the current group, window or scroll view.
        public Vector2 mousePosition
        {
            get { return Imgui.ToLocal(ScreenPosition); }
        }

        internal Vector2 delta;

        public int button { get; internal set; }

        public KeyCode keyCode { get; internal set; }

        // The typed character of a KeyDown (used by text fields).
        internal char character;

        internal EventModifiers modifiers;

        public void Use()
        {
            m_Type = EventType.Used;
        }

        // Mouse drags and releases belong to the control holding hotControl; others see Ignore.
        public EventType GetTypeForControl(int controlID)
        {
            if (GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID
                && (m_Type == EventType.MouseDrag || m_Type == EventType.MouseUp))
            {
                return EventType.Ignore;
            }
            return m_Type;
        }

        public override string ToString() => "Event:" + m_Type + " " + mousePosition;
    }

    public sealed class ExitGUIException : System.Exception
    {
        public ExitGUIException() : base("ExitGUI")
        {
        }
    }
}
