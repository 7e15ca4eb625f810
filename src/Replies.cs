/*
 * Adds answerable chat lines. A click on a line's arrow stores the sender and the text as the
 * pending reply and focuses the chat input, and a bar above the input shows that reply. When the
 * input is committed, OnEnter writes a "[Re name: snippet] " marker in front of the typed text and
 * clears the pending reply. On every client with the feature on, the Harmony prefix on the game's
 * message builder finds that marker with Rx, strips it and may play the mention sound. The postfix
 * then puts a grey quote line above the built message and attaches the arrow.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using BepInEx.Configuration;

namespace TogetherPlus
{
    /// <summary>
    /// Reply button + quoted replies.
    ///
    ///  Every chat line can be answered by clicking an arrow at its end. Clicking
    ///  starts a reply — a preview bar is shown above the chat input and on sending
    ///  a marked quote is put in front of the typed text. The input's character
    ///  limit must hold the whole line, so the quote is kept short; chat commands
    ///  are left alone. A client with the mod folds the quote into a first line
    ///  above the answer. Escape, the x on the preview bar or sending breaks the
    ///  reply off.
    /// </summary>
    internal sealed class RepliesFeature : Feature
    {
        public override string Id => "Replies";
        /// <summary>
        /// Group 1 is the quoted name: 1 to 32 characters without a colon, bracket or line break.
        /// Group 2 is the quoted text: up to 80 characters without a closing bracket or line break.
        /// The marker must open the message, and it takes one following space with it. CleanName
        /// and Snippet shape outgoing quotes so that they match this pattern.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex Rx =
            new System.Text.RegularExpressions.Regex(@"^\[Re ([^:\]\n]{1,32}): ([^\]\n]{0,80})\] ?",
                                                     RegexOptions.Compiled);
        public override string Title => "Replies & quotes";
        public override string Description => "Answer a chat message: click the arrow at the end of the line. Players with the mod see the quoted message above your answer.";
        public ConfigEntry<bool> ShowButton, Ping;
        protected override void BindSettings(ConfigFile cfg)
        {
            ShowButton = Bind(cfg, "ReplyButton", true, "A small arrow at the end of every chat line to answer it.");
            Ping = Bind(cfg, "ReplySound", true, "Play the mention sound when somebody answers one of your messages.");
        }

        // -------------------------------------------------- reply state machine

        public static string PendName, PendText;
        /// <summary>
        /// A reply counts as pending only while a non-empty name is stored; the text alone does not
        /// count.
        /// </summary>
        public static bool Pending => !string.IsNullOrEmpty(PendName);

        /// <summary>
        /// Called by the arrow's click handler. A new name and text replace any earlier pending
        /// reply, and focusing the input lets the player type the answer at once. Focus errors are
        /// swallowed, so the reply stays stored either way.
        /// </summary>
        public static void Start(string name, string text)
        {
            PendName = name; PendText = text;
            try
            {
                var ui = Game.UI;
                if (ui != null && ui.MessageInput != null)
                {
                    ui.MessageInput.ActivateInputField();
                    ui.MessageInput.Select();
                }
            }
            catch { }
        }
        public static void Cancel()
        {
            PendName = null; PendText = null;
        }
        static string CleanName(string n)
        {
            // Removes rich-text tags, the colon and the brackets, any of which would end the name
            // group of Rx early. The name is then capped at 24 characters, within the pattern's
            // 32.
            n = Regex.Replace(n ?? "", "<[^>]*>", "").Replace(":", "").Replace("]", "").Replace("[", "").Trim();
            return n.Length > 24 ? n.Substring(0, 24).Trim() : n;
        }
        public static string Snippet(string text, int max)
        {
            // Returns plain one-line text of at most max characters. Tags, an existing quote
            // marker and sticker details are removed, brackets become parentheses so the marker
            // cannot close early, and runs of whitespace shrink to one space.
            string s = Regex.Replace(text ?? "", "<[^>]*>", "");
            s = Rx.Replace(s, "");                                     // never quote another quote
            s = Regex.Replace(s, @"\[Sticker: [^\]]+\]", "[Sticker]");
            s = s.Replace('\n', ' ').Replace("]", ")").Replace("[", "(").Trim();
            s = Regex.Replace(s, @"\s{2,}", " ");
            // Example: with max 40 and 50 characters left, the first 39 are kept, trailing spaces
            // are trimmed and the ellipsis is added, so the result has at most 40 characters.
            if (s.Length > max) s = s.Substring(0, System.Math.Max(0, max - 1)).TrimEnd() + "…";
            return s;
        }

        /// <summary>Runs from the chat prefix while the input is committed: put the
        /// quote marker in front of the typed text.</summary>
        public static void OnEnter(UIManager ui)
        {
            // If the feature was switched off in the meantime, the pending reply is dropped so it
            // cannot attach to a later message.
            if (!Pending || ui == null || ui.MessageInput == null) return;
            var me = Plugin.Get<RepliesFeature>();
            if (me == null || !me.Enabled.Value) { Cancel(); return; }
            // An empty line or a command keeps the pending reply, so it still applies to the next
            // message that is sent.
            string typed = ui.MessageInput.text ?? "";
            if (typed.Trim().Length == 0) return;                      // user chickened out
            if (typed.StartsWith("/"))    return;                      // chat command – leave as is
            if (Rx.IsMatch(typed))        { Cancel(); return; }        // user wrote a quote themself
            string nm = CleanName(PendName);
            int lim = ui.MessageInput.characterLimit;
            // the whole line must fit the input's character limit, so shorten the quote instead
            int snipLen = 40;
            // The 8 counts the fixed marker characters "[Re ", ": " and "] ". Example: a limit of
            // 100, 50 typed characters and a 10-character name give 100 - 50 - 10 - 8 = 32
            // characters of snippet. Without a limit (0 or less) the snippet stays at 40.
            if (lim > 0) snipLen = System.Math.Min(40, lim - typed.Length - nm.Length - 8);
            // With less than 6 characters of room, a lone ellipsis takes the place of the quoted
            // text, and Rx still accepts it.
            string sn = snipLen >= 6 ? Snippet(PendText, snipLen) : "…";
            string full = "[Re " + nm + ": " + sn + "] " + typed;
            // if it still does not fit, send plainly without the quote
            if (lim > 0 && full.Length > lim) { Cancel(); return; }
            // Writing into the input while it is being committed puts the marker into the message
            // that is sent.
            ui.MessageInput.text = full;
            Cancel();                                                   // shown locally via the folded line
        }

        /// <summary>Escape in the focused chat input breaks a started reply off.</summary>
        public override void Tick()
        {
            // Only Escape with the input focused cancels. A closed or hidden input keeps the reply
            // until the chat is opened again.
            if (!Pending) return;
            var ui = Game.UI;
            var inp = ui != null ? ui.MessageInput : null;
            if (inp == null || !inp.gameObject.activeInHierarchy) return;   // stay between frames
            if (inp.isFocused && Input.GetKeyDown(KeyCode.Escape)) Cancel();
        }
        public override void OnDisabled() { Cancel(); }

        // ------------------------------------------------------- preview display

        /// <summary>Shows what the player replies to, above the chat input.</summary>
        public override void DrawHUD()
        {
            // Hidden during screenshot mode. The bar is drawn with immediate-mode GUI every frame,
            // so it vanishes as soon as nothing is pending.
            if (!Pending || ScreenshotFeature.Active) return;
            var ui = Game.UI;
            var inp = ui != null ? ui.MessageInput : null;
            if (inp == null || !inp.gameObject.activeInHierarchy) return;
            RectTransform rt = inp.GetComponent<RectTransform>();
            if (rt == null) return;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Canvas can = inp.GetComponentInParent<Canvas>();
            // Overlay canvases map to the screen without a camera, so null is passed for them.
            Camera cam = can != null && can.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? can.rootCanvas.worldCamera : null;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]); // bottom-left
            Vector2 br = RectTransformUtility.WorldToScreenPoint(cam, corners[2]); // top-right
            float w = Mathf.Max(220f, br.x - bl.x), h = 26f;
            // Screen points count y upward and GUI rects count it downward, so Screen.height minus
            // the input's top edge gives that edge in GUI space, and the bar sits 4 pixels above
            // it. Example: on a 1080-pixel screen with the input's top at 200, y = 1080 - 200 - 26
            // - 4 = 850.
            Rect bar = new Rect(bl.x, Screen.height - br.y - h - 4f, w, h);
            GameSkin.Box(bar, GameSkin.Cream, 8, 2, 0);
            // Marks the pointer as being over mod UI while it is on the bar.
            if (bar.Contains(Event.current.mousePosition)) UiBlock.Hover = true;
            string txt = L.T("Reply to") + " <b>" + CleanName(PendName) + "</b>: " + Snippet(PendText, 60);
            var st = GameSkin.Text(13, GameSkin.Line, false, TextAnchor.MiddleLeft);
            st.richText = true; st.clipping = TextClipping.Clip;
            // The label leaves 44 pixels on the right for the 26-pixel close button.
            GUI.Label(new Rect(bar.x + 10f, bar.y, bar.width - 44f, h), txt, st);
            if (GameSkin.Button(new Rect(bar.xMax - 30f, bar.y + 3f, 26f, h - 6f), "x", GameSkin.Card, GameSkin.SalmonHi, GameSkin.Line, 12))
                Cancel();
        }

        // ------------------------------------------------ per-message button

        public void AddButton(TMP_Text line, string name, string text)
        {
            // Called from the postfix for each new chat line; lines without a sender name get no
            // arrow.
            if (line == null || !ShowButton.Value || string.IsNullOrEmpty(name)) return;
            try
            {
                // A line that already has the arrow child is left alone, so repeated calls add
                // only one arrow.
                if (line.transform.Find("TP_Re") != null) return;
                var m = line.margin;
                // TMP margin z is the right margin, so the text wraps before the top-right corner
                // where the arrow sits. Example: font size 20 gives at least 30 units of margin
                // and an arrow box of 28 by 26.
                m.z = Mathf.Max(m.z, line.fontSize * 1.5f);     // leave room for the arrow
                line.margin = m;

                var go = new GameObject("TP_Re", typeof(RectTransform));
                go.transform.SetParent(line.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(Mathf.Max(18f, line.fontSize * 1.4f), line.fontSize * 1.3f);

                var l = go.AddComponent<TextMeshProUGUI>();
                l.font = line.font; l.fontSize = line.fontSize; l.alignment = TextAlignmentOptions.TopRight;
                l.enableWordWrapping = false;
                // Fonts without the arrow glyph get a bold « instead, and a failing glyph lookup
                // counts as absent.
                bool arrow = false; try { arrow = line.font != null && line.font.HasCharacter('↩'); } catch { }
                l.text = arrow ? "↩" : "<b>«</b>";
                // The low alpha keeps the arrow faint until ReplyClick raises it on hover.
                l.color = new Color(0.55f, 0.75f, 1f, 0.28f);
                l.raycastTarget = true;                                 // must be the event target for clicks
                var cb = go.AddComponent<ReplyClick>();
                // The handler keeps the sender and text given here, so a click starts a reply to
                // exactly this line.
                cb.Name = name; cb.Text = text; cb.Label = l; cb.Line = line;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Reply button: " + e.Message); }
        }

        /// <summary>
        /// Builds the smaller grey rich-text first line that the postfix puts in front of a folded
        /// message. The trailing line break puts the answer beneath it.
        /// </summary>
        public static string QuoteLine(TMP_Text line, string name, string snip)
        {
            // use "↪" when the font has it; fall back plainly if not
            bool arrow = false; try { arrow = line != null && line.font != null && line.font.HasCharacter('↪'); } catch { }
            return "<size=80%><color=#8f8f8f>" + (arrow ? "↪ " : "» ") + "<b>" + name + "</b>: " + snip + "</color></size>\n";
        }

        /// <summary>Starts a reply on a left click; the arrow is shown fully while the line is hovered.</summary>
        internal sealed class ReplyClick : MonoBehaviour, IPointerClickHandler
        {
            public string Name, Text;
            public TMP_Text Label, Line;
            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                Start(Name, Text);
            }
            float _next;
            void Update()
            {
                // The hover check runs at most every 0.08 seconds of unscaled time, so it keeps
                // working while the game's time scale is zero.
                if (Label == null || Line == null || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.08f;
                bool show = false;
                try
                {
                    var c = Line.canvas;
                    var cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
                    // Hovering anywhere on the line, not only on the arrow, brings the arrow to
                    // full opacity. An exception leaves it faint.
                    show = RectTransformUtility.RectangleContainsScreenPoint(Line.rectTransform, Input.mousePosition, cam);
                }
                catch { }
                var col = Label.color; col.a = show ? 1f : 0.28f; Label.color = col;
            }
        }
    }

    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    static class ReplyLinePatch
    {
        /// <summary>
        /// These are the game's per-channel lists of message objects. Counting them before and
        /// after AddMessageUI shows which object the call created.
        /// </summary>
        static readonly FieldInfo F_Local  = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsLocal");
        static readonly FieldInfo F_Global = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsGlobal");

        sealed class St
        {
            public int Count;
            public string QName, QText;         // quoted part, if any
            public string Name, Plain;          // player name and actual text for the answer button
        }

        /// <summary>Runs before the line is built and strips the [Re …] marker off the
        /// text; the postfix shows it as a quote line instead.</summary>
        [HarmonyPriority(900)]
        static void Prefix(TextChannelManager __instance, string userName, ref string text, bool isLocal, bool sendByPlayer, out St __state)
        {
            // __state stays null whenever the prefix returns early or throws, which makes the
            // postfix skip the line.
            __state = null;
            try
            {
                var f = Plugin.Get<RepliesFeature>(); if (f == null || !f.Enabled.Value || string.IsNullOrEmpty(text)) return;
                if (ChatGuard.Hide(text)) return;
                var list = (isLocal ? F_Local : F_Global).GetValue(__instance) as List<GameObject>;
                // The list size before the game adds the line lets the postfix tell whether a new
                // object was appended.
                var st = new St { Count = list != null ? list.Count : 0 };
                string nm = sendByPlayer ? Game.SelfName() : Regex.Replace(userName ?? "", "<[^>]*>", "").Trim();
                // Suffixes after the name are cut, so "Ana [3]" or "Ana (3)" becomes "Ana". A
                // bracket at index 0 or 1 is kept, so a short name is never emptied.
                int cut = nm.IndexOf(" [", StringComparison.Ordinal);
                if (cut > 1) nm = nm.Substring(0, cut).Trim();
                cut = nm.IndexOf(" (", StringComparison.Ordinal);
                if (cut > 1) nm = nm.Substring(0, cut).Trim();
                st.Name = nm;

                var m = RepliesFeature.Rx.Match(text);
                // A message that is only the marker, with nothing after it, is shown unchanged
                // instead of being folded into an empty answer.
                if (m.Success && text.Length > m.Length)
                {
                    st.QName = m.Groups[1].Value.Trim(); st.QText = m.Groups[2].Value.Trim();
                    text = text.Substring(m.Length);
                    // being answered to counts as a mention
                    if (!sendByPlayer && f.Ping.Value && Game.MyNames().Any(n => string.Equals(n, st.QName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The name check ignores case and skips the player's own messages. Sound
                        // and volume come from the mention feature's settings, so nothing plays
                        // when that feature or its sound is off.
                        var men = Plugin.Get<MentionFeature>();
                        if (men != null && men.Enabled.Value && men.Sound.Value)
                            Sfx.Play("mention", men.Volume.Value);
                    }
                }
                // The answer button quotes only the text after the marker, so a reply to a reply
                // does not nest quotes.
                st.Plain = text;
                __state = st;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Reply prefix: " + e.Message); }
        }

        /// <summary>
        /// Harmony runs higher priorities first, so this postfix follows postfixes with a priority
        /// above 200.
        /// </summary>
        [HarmonyPriority(200)]
        static void Postfix(TextChannelManager __instance, bool isLocal, St __state)
        {
            if (__state == null) return;
            try
            {
                var f = Plugin.Get<RepliesFeature>(); if (f == null || !f.Enabled.Value) return;
                var list = (isLocal ? F_Local : F_Global).GetValue(__instance) as List<GameObject>;
                // The last entry is taken as the new line only if the list grew since the prefix;
                // otherwise nothing is changed.
                if (list == null || list.Count <= __state.Count || list[list.Count - 1] == null) return;
                var tmp = list[list.Count - 1].GetComponent<TMP_Text>();
                if (tmp == null) return;
                if (__state.QName != null)
                    tmp.text = RepliesFeature.QuoteLine(tmp, __state.QName, __state.QText) + tmp.text;
                f.AddButton(tmp, __state.Name, __state.Plain);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Reply postfix: " + e.Message); }
        }
    }
}
