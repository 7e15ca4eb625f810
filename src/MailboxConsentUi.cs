/*
 * Draws a modal consent prompt for the friends mailbox over the whole screen. Showing decides each
 * frame whether it appears: the friends feature must exist and be enabled, and no screenshot may
 * be in progress. Beyond that, either AskAgain is set or consent is still "ask" more than 6
 * seconds after startup. Draw lays out the window from the measured body text and passes the
 * player's choice to the friends feature through SetConsent.
 */
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>One-time prompt: the backend needs friend IDs and messages, so TogetherPlus asks once.</summary>
    internal static class MailboxConsentUi
    {
        /// <summary>
        /// Forces the prompt regardless of the stored consent; both choice buttons clear it.
        /// </summary>
        public static bool AskAgain;

        static FriendsFeature Fr
        {
            // Null when the feature is missing or switched off, which keeps the prompt hidden.
            get { FriendsFeature f = Plugin.Get<FriendsFeature>(); return f != null && f.Enabled.Value ? f : null; }
        }

        public static bool Showing
        {
            get
            {
                FriendsFeature f = Fr;
                if (f == null || ScreenshotFeature.Active) return false;
                float t = Time.realtimeSinceStartup;
                // Real time since startup ignores time scale, so the 6-second wait runs even while
                // the game is paused.
                return AskAgain || (f.Consent == "ask" && t > 6f);
            }
        }

        static GUIStyle _body, _title;

        public static void Draw()
        {
            if (!Showing) return;
            FriendsFeature f = Fr;
            // Styles are built on the first shown frame and reused afterwards.
            if (_body == null)
            {
                _body = GameSkin.Text(14, GameSkin.Line, false, TextAnchor.UpperLeft, true, false);
                _body.richText = true;
            }
            if (_title == null) _title = GameSkin.Text(20, GameSkin.Line, true, TextAnchor.MiddleLeft, false, false);
            string text = L.T("To deliver messages, friend requests and invites to friends who are offline and to back up your friend list, TogetherPlus can securely send the following information to our server (mailbox.example) and store it there for a short time:")
                + "\n\n•  " + L.T("Your Steam ID and username.")
                + "\n•  " + L.T("Your friends' Steam IDs.")
                + "\n•  " + L.T("Nicknames, birthdays, groups and blocked players (backup of your friend list).")
                + "\n•  " + L.T("Messages, friend requests and invites for friends who are offline.")
                + "\n\n" + L.T("Data is stored for a maximum of 30 days after your last use and can be deleted earlier. You can disable this feature at any time (Friends window → Settings).")
                + "\n\n<color=#9a8f90>" + L.T("Without it, friends still work while you are both online - messages then wait on your PC.") + "</color>";
            // Example: on a 1920x1080 screen w is 640 and iw 596; a body 300 high gives a window
            // 446 high, placed at 640, 317.
            float w = Mathf.Min(640f, UnityEngine.Screen.width - 40f), iw = w - 44f;
            float h = _body.CalcHeight(new GUIContent(text), iw);
            // Adds 70 for the title area and 76 for the buttons, capped so the window keeps 20
            // pixels of margin top and bottom.
            float wh = Mathf.Min(UnityEngine.Screen.height - 40f, 70f + h + 76f);
            Rect r = new Rect((UnityEngine.Screen.width - w) / 2f, (UnityEngine.Screen.height - wh) / 2f, w, wh);
            // Dims the whole screen behind the window.
            GameSkin.Box(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), new Color(0f, 0f, 0f, 0.35f));
            GameSkin.Box(r, GameSkin.Cream, 16, 3);
            UiBlock.Hover = true;
            GUI.Label(new Rect(r.x + 22f, r.y + 16f, iw, 30f), L.T("Enable Friends Mailbox?"), _title);
            GUI.Label(new Rect(r.x + 22f, r.y + 56f, iw, h), text, _body);
            float bY = r.yMax - 52f;
            // Each choice stores consent and ends any forced re-ask; the privacy button stores
            // nothing.
            if (GameSkin.Button(new Rect(r.xMax - 22f - 140f, bY, 140f, 36f), L.T("Enable"), GameSkin.Green, GameSkin.GreenHi, GameSkin.Line, 15, true)) { f.SetConsent(true); AskAgain = false; }
            if (GameSkin.Button(new Rect(r.xMax - 22f - 140f - 10f - 140f, bY, 140f, 36f), L.T("Disable"), GameSkin.Card, GameSkin.Field, GameSkin.Line, 15, true)) { f.SetConsent(false); AskAgain = false; }
            if (GameSkin.Button(new Rect(r.x + 22f, bY, 170f, 36f), L.T("Privacy policy"), GameSkin.Card, GameSkin.Field, GameSkin.Line, 14, true))
            {
                // A failure to open the browser is ignored so the prompt keeps drawing.
                try { UnityEngine.Application.OpenURL("https://mailbox.example/privacy/"); } catch { }
            }
        }
    }
}
