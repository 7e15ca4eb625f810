// Stand-in for UnityEngine.Input (not Unity's code): keys, mouse and axes read from the typed input of this frame.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => TypedInput.Held(key);
        public static bool GetKeyDown(KeyCode key) => TypedInput.Down(key);

        public static bool GetMouseButton(int button) => TypedInput.Held(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => TypedInput.Down(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => TypedInput.Up(MouseKey(button));

        static KeyCode MouseKey(int button) => KeyCode.Mouse0 + button;

        // Screen pixels, bottom-left origin.
        public static Vector3 mousePosition => TypedInput.MouseScreen;

        public static Vector2 mouseScrollDelta => new Vector2(TypedInput.ScrollNowX, TypedInput.ScrollNow);

        public static bool anyKey => TypedInput.AnyHeld;

        public static string inputString => TypedInput.TextNow;

        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X":
                    return TypedInput.MouseDelta.x * 0.1f;
                case "Mouse Y":
                    return TypedInput.MouseDelta.y * 0.1f;
                case "Mouse ScrollWheel":
                    return TypedInput.ScrollNow * 0.1f;
                case "Horizontal":
                    return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                default:
                    throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;
    }
}
