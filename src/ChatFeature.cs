/*
 * Rewrites each newly added chat line with an optional mention highlight, a coloured timestamp and
 * emoji decoration, plays a sound on mentions, and on a timer forces the chat panels back to full
 * opacity. Two Harmony patches on TextChannelManager feed it: ChannelReceivePatch drops banned
 * incoming messages, and AddMessageUIPatch vetoes or rewrites a line before the game adds it.
 * After the game builds the message object, the postfix hands it in turn to the emoji-sprite,
 * delete and ChatFeature handlers. The prefix and postfix share a static flag so a vetoed line is
 * not processed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace TogetherPlus
{
    /// <summary>
    /// Text feel: timestamps, optional dark outline (readability) and "keep visible".
    /// Keep-visible works by pinning CanvasGroup alpha/text colour back up on the
    /// game's chat content (best effort).
    /// </summary>
    internal sealed class ChatFeature : Feature
    {
        public ConfigEntry<bool> Timestamps, Outline, KeepVisible, MentionAlert, MentionSound, MentionHighlight;
        public ConfigEntry<string> TimestampFormat, ExtraNames, HighlightColor, TimestampColor, TimestampBrackets;
        public ConfigEntry<float> OutlineWidth, SoundVolume;

        public override string Id { get { return "Chat"; } }
        public override string Title { get { return "Chat"; } }
        public override string Description { get { return "Timestamps, text outline, chat that stays visible, alert when someone writes your name."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            Timestamps = Bind(cfg, "Timestamps", true, "Prefix every message with the time.");
            TimestampFormat = Bind(cfg, "TimestampFormat", "HH:mm", "Time format, e.g. HH:mm, HH:mm:ss or h:mm tt (12-hour).");
            TimestampColor = Bind(cfg, "TimestampColor", "9AA0A6", "Colour of the chat timestamp (RRGGBB).");
            TimestampBrackets = Bind(cfg, "TimestampBrackets", "",
                "Two characters around the chat timestamp, e.g. [] or (). Empty = none.");
            Outline = Bind(cfg, "Outline", true, "Draw a dark outline around chat text.");
            OutlineWidth = BindRange(cfg, "OutlineWidth", 0.2f, 0f, 0.5f, "Thickness of the outline.");
            KeepVisible = Bind(cfg, "KeepVisible", true, "Keep chat text opaque instead of fading out (best effort).");
            MentionAlert = Bind(cfg, "MentionAlert", true, "Highlight messages that contain your name.");
            MentionHighlight = Bind(cfg, "MentionHighlight", true, "Colour the whole message when you are mentioned.");
            HighlightColor = Bind(cfg, "MentionColor", "FFD54F", "Hex colour (RRGGBB) used for mentions.");
            MentionSound = Bind(cfg, "MentionSound", true, "Play a short sound when you are mentioned.");
            SoundVolume = BindRange(cfg, "SoundVolume", 0.3f, 0f, 1f, "Volume of chat sounds.");
            ExtraNames = Bind(cfg, "ExtraMentionNames", "", "Extra words that count as a mention, comma separated (e.g. a nickname).");
        }

        /// <summary>
        /// Your own name plus each comma-separated extra word, trimmed; any word shorter than 3
        /// characters, blanks included, is discarded, so very short names never trigger a mention.
        /// </summary>
        private IEnumerable<string> MentionWords()
        {
            var w = new List<string> { Game.SelfName() };
            foreach (var x in (ExtraNames.Value ?? "").Split(','))
                w.Add(x.Trim());
            return w.Where(x => x.Length >= 3);
        }

        public void OnMessage(TextChannelManager tcm, string userName, string text, bool isLocal)
        {
            // Reads the game's private message list; its last object is the line AddMessageUI just
            // built.
            var list = Traverse.Create(tcm)
                .Field(isLocal ? "_messageObjectsLocal" : "_messageObjectsGlobal")
                .GetValue<List<GameObject>>();
            if (list == null || list.Count == 0) return;
            var go = list[list.Count - 1];
            if (go == null) return;
            var label = go.GetComponent<TMP_Text>();
            if (label == null) return;

            // Starts from the label's rendered text, while mentions are searched in the raw text
            // argument.
            string content = label.text ?? "";
            bool self = string.Equals(userName, Game.SelfName(), StringComparison.OrdinalIgnoreCase);
            bool mentionsMe = false;
            // Your own messages never count; the first word found anywhere in the text, ignoring
            // case, sets the flag.
            if (MentionAlert.Value && !self && !string.IsNullOrEmpty(text))
            {
                foreach (string w in MentionWords())
                    if (text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { mentionsMe = true; break; }
            }
            if (mentionsMe && MentionHighlight.Value)
                content = "<mark=#" + HighlightColor.Value + "33>" + content + "</mark>";
            if (Timestamps.Value)
                content = Stamp(DateTime.Now) + " " + content;

            var emoji = Plugin.Get<ChatPlusFeature>();
            if (emoji != null && emoji.Enabled.Value) content = emoji.Decorate(content);

            label.text = content;

            if (Outline.Value)
            {
                label.outlineWidth = OutlineWidth.Value;
                label.outlineColor = new Color32(0, 0, 0, 255);
            }
            if (mentionsMe && MentionSound.Value)
                Sfx.Play("mention", SoundVolume.Value);
        }

        // Format the user chose (default HH:mm). Invalid .NET format -> safe fallback.
        public string Stamp(DateTime when)
        {
            // An empty format becomes HH:mm; a format that throws is replaced by HH:mm in the
            // current culture.
            string fmt = string.IsNullOrEmpty(TimestampFormat.Value) ? "HH:mm" : TimestampFormat.Value;
            string s;
            try { s = when.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture); }
            catch { s = when.ToString("HH:mm"); }
            string br = TimestampBrackets.Value ?? "";
            // First character opens, second closes, any further ones are ignored; e.g. "[]" at
            // 14:05 gives [14:05], and a lone "[" gives [14:05.
            if (br.Length > 0) s = br.Substring(0, 1) + s + (br.Length > 1 ? br.Substring(1, 1) : "");
            return "<color=#" + CleanHex(TimestampColor.Value, "9AA0A6") + ">" + s + "</color>";
        }
        internal static string CleanHex(string hex, string fallback)
        {
            // Only exactly six characters after trimming and removing leading # pass; e.g.
            // "#81C995" returns 81C995, while "FFF" or "zzzzzz" returns the fallback.
            hex = (hex ?? "").Trim().TrimStart('#');
            Color c;
            return hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out c) ? hex : fallback;
        }

        public override void Tick()
        {
            // Runs at most every 0.25 s of unscaled time, which timeScale does not slow or stop.
            if (!KeepVisible.Value || Time.unscaledTime < _nextKeep)
                return;
            _nextKeep = Time.unscaledTime + 0.25f;
            var ui = Game.UI;
            if (ui == null) return;
            // CanvasGroup.alpha is the common fade knob for these panels.
            Pin(ui.TextContentGlobalTransform);
            Pin(ui.TextContentLocalTransform);
        }
        private float _nextKeep;

        private static void Pin(Transform root)
        {
            if (root == null) return;
            // Covers inactive as well as active CanvasGroups above and below the content root,
            // then every text colour; only alpha values below 1 are written.
            foreach (var g in root.GetComponentsInParent<CanvasGroup>(true))
                if (g.alpha < 1f) g.alpha = 1f;
            foreach (var g in root.GetComponentsInChildren<CanvasGroup>(true))
                if (g.alpha < 1f) g.alpha = 1f;
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                var c = t.color;
                if (c.a < 1f) { c.a = 1f; t.color = c; }
            }
        }
    }

    /// <summary>
    /// Drops incoming channel messages that hit the banned-word filter.
    /// </summary>
    [HarmonyPatch(typeof(TextChannelManager), "OnChannelMessageReceived")]
    internal static class ChannelReceivePatch
    {
        private static bool Prefix(string message)
        {
            // Returning false skips the game's handler, so a banned message is dropped; an
            // exception lets it through.
            try { var f = Plugin.Get<ChatPlusFeature>(); if (f != null && f.Enabled.Value && f.IsBanned(message)) return false; }
            catch { }
            return true;
        }
    }

    // The one place to veto and decorate chat messages - every feature hooks in here, never the
    // game directly.
    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    internal static class AddMessageUIPatch
    {
        /// <summary>
        /// Harmony still runs postfixes when a prefix returns false, so this flag tells Postfix the
        /// line was vetoed; every Prefix call resets it first.
        /// </summary>
        private static bool _skipped;

        private static bool Prefix(string userName, ref string text, bool isLocal)
        {
            _skipped = false;
            // Hidden sender: swallow their line before anything else sees it.
            if (ChatGuard.Hide(text)) { _skipped = true; return false; }
            try
            {
                var f = Plugin.Get<ChatPlusFeature>();
                if (f != null && f.Enabled.Value && f.IsBanned(text)) { _skipped = true; return false; }
                // text is passed by ref, so the game adds the substituted version.
                if (f != null && f.Enabled.Value && f.Emoji.Value && !string.IsNullOrEmpty(text))
                    text = ChatPlusFeature.Replace(text);
            }
            catch { }
            return true;
        }

        private static void Postfix(TextChannelManager __instance, string userName, string text,
                                    bool isLocal, int senderIndex, bool sendByPlayer)
        {
            try
            {
                if (_skipped || __instance == null || ChatGuard.Hide(text)) return;   // blocked sender
                // Each handler reads the newest object in the message list; ChatDelete keys on the
                // text argument, so ChatFeature rewriting the label afterwards leaves the key
                // unchanged.
                EmojiSprites.ApplyToLast(__instance, isLocal, text);     // custom image emoji (:name:)
                ChatDelete.OnMessage(__instance, text, isLocal, senderIndex, sendByPlayer);  // X delete button
                // OnMessage and TrackOnly return early on opposite states of the button setting,
                // so at most one of them indexes the message.
                ChatDelete.TrackOnly(__instance, text, isLocal, senderIndex, sendByPlayer);   // index for remote-delete match
                var f = Plugin.Get<ChatFeature>();
                if (f != null && f.Enabled.Value)
                    f.OnMessage(__instance, sendByPlayer ? Game.SelfName() : userName, text, isLocal);
            }
            catch (Exception e) { Plugin.Log.LogDebug("AddMessageUI postfix: " + e.Message); }
        }
    }
}
