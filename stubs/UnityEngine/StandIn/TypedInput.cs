// Stand-in input device (not Unity's code): keys, mouse and scrolling typed by the host's script, turned into the
// held/down/up state that Input reports frame by frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class TypedInput
    {
        static readonly object s_Lock = new object();
        static readonly Dictionary<KeyCode, int> s_FramesLeft = new Dictionary<KeyCode, int>();
        static HashSet<KeyCode> s_Prev = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_Now = new HashSet<KeyCode>();
        static Vector2 s_Mouse = new Vector2(960f, 540f);
        static Vector2 s_MouseLastFrame = new Vector2(960f, 540f);
        static float s_ScrollPending, s_ScrollPendingX;
        static string s_TextPending = "";

        internal static Vector3 MouseScreen;
        internal static Vector2 MouseDelta;
        internal static float ScrollNow;
        // The horizontal wheel (tilt or side wheel) of the same frame; positive scrolls right.
        internal static float ScrollNowX;
        internal static string TextNow = "";

        // Holds the key for that long (at least one frame), starting with the next frame.
        public static void PressKey(KeyCode key, float seconds)
        {
            lock (s_Lock)
            {
                int frames = Math.Max(1, (int)Math.Round(seconds / Engine.FrameTime));
                s_FramesLeft[key] = frames;
            }
        }

        // GUI coordinates: top-left origin on the 1920x1080 screen.
        public static void SetMouse(float x, float y)
        {
            lock (s_Lock)
            {
                s_Mouse = new Vector2(x, y);
            }
        }

        // Moves the mouse there, presses button 0 for one frame and lets it go the next.
        public static void ClickAt(float x, float y)
        {
            SetMouse(x, y);
            PressKey(KeyCode.Mouse0, 0f);
        }

        public static void Scroll(float n, float x = 0f)
        {
            lock (s_Lock)
            {
                s_ScrollPending += n;
                s_ScrollPendingX += x;
            }
        }

        // Characters typed during the next frame (Input.inputString).
        public static void TypeText(string text)
        {
            lock (s_Lock)
            {
                s_TextPending += text;
            }
        }

        // The mouse in GUI coordinates (top-left origin).
        public static Vector2 MouseGui
        {
            get
            {
                lock (s_Lock)
                {
                    return s_Mouse;
                }
            }
        }

        internal static void BeginFrame()
        {
            lock (s_Lock)
            {
                s_Prev = s_Now;
                s_Now = new HashSet<KeyCode>();
                foreach (KeyCode k in new List<KeyCode>(s_FramesLeft.Keys))
                {
                    s_Now.Add(k);
                    if (--s_FramesLeft[k] <= 0)
                    {
                        s_FramesLeft.Remove(k);
                    }
                }
                Vector2 screen = new Vector2(s_Mouse.x, Screen.height - s_Mouse.y);
                Vector2 last = new Vector2(s_MouseLastFrame.x, Screen.height - s_MouseLastFrame.y);
                MouseDelta = screen - last;
                s_MouseLastFrame = s_Mouse;
                MouseScreen = new Vector3(screen.x, screen.y, 0f);
                ScrollNow = s_ScrollPending;
                s_ScrollPending = 0f;
                ScrollNowX = s_ScrollPendingX;
                s_ScrollPendingX = 0f;
                TextNow = s_TextPending;
                s_TextPending = "";
            }
        }

        internal static bool Held(KeyCode k) => s_Now.Contains(k);
        internal static bool Down(KeyCode k) => s_Now.Contains(k) && !s_Prev.Contains(k);
        internal static bool Up(KeyCode k) => !s_Now.Contains(k) && s_Prev.Contains(k);
        internal static bool AnyHeld => s_Now.Count > 0;

        // Keys that went down this frame, for the IMGUI pass to turn into key events.
        public static KeyCode[] KeysDownThisFrame()
        {
            List<KeyCode> list = new List<KeyCode>();
            foreach (KeyCode k in s_Now)
            {
                if (!s_Prev.Contains(k))
                {
                    list.Add(k);
                }
            }
            return list.ToArray();
        }
    }
}
