// Stand-in for UnityEngine.GUIUtility (not Unity's code): control ids counted per pass, the hot (pressed)
// control, keyboard focus by id and name, ExitGUI, and the clipboard kept by the stand-in engine.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class GUIUtility
    {
        static int s_NextId;
        static string s_FocusName;
        internal static int keyboardControl;

        public static int hotControl { get; set; }

        // The clipboard; setting it prints "[clipboard] text".
        public static string systemCopyBuffer
        {
            get { return Engine.Clipboard; }
            set { Engine.Clipboard = value; }
        }

        internal static void ResetPass()
        {
            s_NextId = 0;
        }

        // Ids run in drawing order, so the same interface gives the same ids every pass.
        public static int GetControlID(FocusType focus)
        {
            int id = ++s_NextId;
            string name = GUI.TakeNextName();
            if (name != null)
            {
                Imgui.Names[id] = name;
                if (s_FocusName != null && s_FocusName == name)
                {
                    keyboardControl = id;
                }
            }
            return id;
        }

        // Ends the current GUI pass at once.
        public static void ExitGUI()
        {
            throw new ExitGUIException();
        }

        internal static void Focus(int id)
        {
            keyboardControl = id;
            s_FocusName = Imgui.Names.TryGetValue(id, out string n) ? n : null;
        }

        internal static void FocusByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                keyboardControl = 0;
                s_FocusName = null;
                return;
            }
            s_FocusName = name;
            foreach (KeyValuePair<int, string> kv in Imgui.Names)
            {
                if (kv.Value == name)
                {
                    keyboardControl = kv.Key;
                    return;
                }
            }
            foreach (KeyValuePair<int, string> kv in Imgui.LastNames)
            {
                if (kv.Value == name)
                {
                    keyboardControl = kv.Key;
                    return;
                }
            }
        }

        internal static string FocusedName()
        {
            if (keyboardControl == 0)
            {
                return "";
            }
            if (Imgui.Names.TryGetValue(keyboardControl, out string n) || Imgui.LastNames.TryGetValue(keyboardControl, out n))
            {
                return n;
            }
            return "";
        }
    }
}
