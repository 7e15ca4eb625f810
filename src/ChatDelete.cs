/*
 * Adds a red X beside each chat message that removes it on click, and keeps an index of recent
 * rows so deletes broadcast by other players can find them. Rows are keyed on sender ID plus a
 * hash of the markup-free text, so every client can rebuild the same key. A click blanks the line
 * only for you, unless it is your message or your rank is at least 1; then it is also sent as a Z
 * message. OnRemote blanks matching rows and stores the key in Pending, so a matching message
 * added later is blanked on arrival.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TogetherPlus
{
    /// <summary>
    /// Optional "X" glued to the top-left of a chat message (same row, margin trick). Removes the
    /// message only for you; your own messages, and any message for mods/host, are removed for everyone -
    /// the remove is keyed on sender + text hash and only accepted when broadcast by that sender (or a mod/host).
    /// </summary>
    internal static class ChatDelete
    {
        private const string Gone = "<color=#ff3b3b>[TP] This message was deleted</color>";
        private const string Hidden = "<color=#9a8a80>[TP] Message hidden (only for you)</color>";

        /// <summary>
        /// One displayed message: its label, its X object (null for rows from TrackOnly), its key,
        /// whether it is already blanked, and whether the local player sent it.
        /// </summary>
        private sealed class Row { public TMP_Text Txt; public GameObject X; public string Key; public bool Deleted; public bool Own; }
        private static readonly List<Row> Rows = new List<Row>();
        private static readonly FieldInfo F_Local = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsLocal");
        private static readonly FieldInfo F_Global = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsGlobal");
        /// <summary>
        /// Keys of remote deletes already received, capped at 50 with the oldest dropped first;
        /// each new message is checked against it, so a delete that arrives before its message
        /// still applies.
        /// </summary>
        private static readonly List<string> Pending = new List<string>();

        /// <summary>
        /// Rank 1 or more counts as moderator; without the moderation feature, or if it throws, the
        /// host gets 3 and everyone else 0.
        /// </summary>
        private static int MyRank() { try { var m = Plugin.Get<ModerationFeature>(); if (m != null) return m.MyRank; } catch { } return GtNet.IsHost ? 3 : 0; }

        private static string Key(string sid, string text)
        {
            // Emoji substitution and code conversion run first, then every angle-bracket tag is
            // stripped, so decorated and plain copies of a message hash alike.
            string plain = System.Text.RegularExpressions.Regex.Replace(ChatPlusFeature.ToCodes(ChatPlusFeature.Replace(text ?? "")), "<[^>]+>", "").Trim();
            // Default unchecked arithmetic, so overflow wraps; e.g. "hi": 17*31+104=631,
            // 631*31+105=19666, giving sid|19666.
            int h = 17; foreach (char c in plain) h = h * 31 + c; return sid + "|" + h;
        }

        // Called after a message GameObject is created (tcm already added the text + laid it out).
        public static void OnMessage(TextChannelManager tcm, string text, bool isLocal, int senderIndex, bool byPlayer)
        {
            try
            {
                var mod = Plugin.Get<ModerationFeature>();
                if (mod == null || !mod.Enabled.Value || !mod.ChatDeleteButton.Value) return;
                var pp = Game.Panel; if (pp == null || senderIndex < 0 || senderIndex >= pp.PlayerSteamIDs.Count) return;
                var list = (isLocal ? F_Local : F_Global).GetValue(tcm) as List<GameObject>; if (list == null || list.Count == 0) return;
                var go = list[list.Count - 1];
                var txt = go != null ? go.GetComponent<TMP_Text>() : null;
                if (txt == null) return;
                Rows.RemoveAll(r => r.Txt == null);
                var key = Key(ChatNamePatch.LastSenderId ?? pp.PlayerSteamIDs[senderIndex], text);
                var row = new Row { Txt = txt, Key = key, Own = byPlayer };
                // A delete for this key already arrived, so the row is blanked at once and no X is
                // made.
                if (Pending.Contains(key)) { Apply(row, false); return; }

                // Space on the left + a clickable "X" glued to the first line's left edge.
                var m = txt.margin; m.x = Mathf.Max(20f, txt.fontSize * 1.2f); txt.margin = m;
                // The left margin was widened to max(20, 1.2 × font size), e.g. 28.8 for size 24;
                // the X is anchored at the top-left corner so it sits in that gap.
                var xo = new GameObject("TP_X", typeof(RectTransform));
                xo.transform.SetParent(go.transform, false);
                var xr = (RectTransform)xo.transform; xr.anchorMax = xr.anchorMin = new Vector2(0f, 1f);
                xr.pivot = new Vector2(0f, 1f); xr.anchoredPosition = new Vector2(0f, 0f);
                xr.sizeDelta = new Vector2(Mathf.Max(18f, txt.fontSize * 1.1f), txt.fontSize * 1.3f);
                var xt = xo.AddComponent<TextMeshProUGUI>();
                xt.font = txt.font; xt.fontSize = txt.fontSize; xt.fontStyle = FontStyles.Bold;
                xt.alignment = TextAlignmentOptions.TopLeft; xt.color = new Color(1f, 0.28f, 0.28f);
                xt.text = "X"; xt.raycastTarget = true; xt.enableWordWrapping = false;
                xo.AddComponent<XClick>().Row = row;
                row.X = xo; Rows.Add(row);
                // Past 300 rows the oldest 100 are forgotten and can no longer be matched by
                // remote deletes.
                if (Rows.Count > 300) Rows.RemoveRange(0, 100);
            }
            catch (Exception e) { Plugin.Log.LogDebug("ChatDelete: " + e.Message); }
        }

        private sealed class XClick : MonoBehaviour, IPointerClickHandler
        {
            public Row Row;
            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left || Row == null || Row.Deleted) return;
                bool hostish = Row.Own || MyRank() >= 1;    // own message (or mod/host) -> everyone; else just you
                Apply(Row, !hostish);
                // Sent after the local blank as Z|sid|hash, the shape OnRemote splits; send errors
                // are swallowed.
                if (hostish) { try { GtNet.Send("Z|" + Row.Key); } catch { } }
            }
        }

        private static void Apply(Row r, bool onlyMe)
        {
            r.Deleted = true;
            if (r.Txt != null)
            {
                var m = r.Txt.margin; m.x = 0f; r.Txt.margin = m;
                r.Txt.text = onlyMe ? Hidden : Gone;
            }
            if (r.X != null) UnityEngine.Object.Destroy(r.X);
        }

        // A player deleted one of THEIR messages for everyone (mods/host may remove anyone's).
        public static void OnRemote(string sender, string[] parts)
        {
            try
            {
                if (parts.Length < 3) return;              // Z|<sender id>|<hash>
                var mod = Plugin.Get<ModerationFeature>();
                if (mod == null || !mod.Enabled.Value) return;
                // Accepted only from a sender of rank 1 or more, or when the key's sender ID is
                // the broadcaster's own.
                if (mod.RankOf(sender) < 1 && parts[1] != sender) return;
                string k = parts[1] + "|" + parts[2];
                foreach (var r in Rows) if (!r.Deleted && r.Txt != null && r.Key == k) Apply(r, false);
                // Stored even when a row matched, so a later copy with the same sender and text is
                // blanked too.
                Pending.Add(k); if (Pending.Count > 50) Pending.RemoveAt(0);
            }
            catch { }
        }

        // Still index incoming messages when the X button is off, so a remotely-broadcast delete can
        // still match them.
        public static void TrackOnly(TextChannelManager tcm, string text, bool isLocal, int senderIndex, bool byPlayer)
        {
            try
            {
                var mod = Plugin.Get<ModerationFeature>();
                if (mod != null && mod.Enabled.Value && mod.ChatDeleteButton.Value) return;   // OnMessage handles it
                var pp = Game.Panel; if (pp == null || senderIndex < 0 || senderIndex >= pp.PlayerSteamIDs.Count) return;
                var list = (isLocal ? F_Local : F_Global).GetValue(tcm) as List<GameObject>; if (list == null || list.Count == 0) return;
                var go = list[list.Count - 1]; var txt = go != null ? go.GetComponent<TMP_Text>() : null; if (txt == null) return;
                Rows.RemoveAll(r => r.Txt == null);
                var key = Key(ChatNamePatch.LastSenderId ?? pp.PlayerSteamIDs[senderIndex], text);
                var row = new Row { Txt = txt, Key = key };
                if (Pending.Contains(key)) { Apply(row, false); return; }
                Rows.Add(row); if (Rows.Count > 300) Rows.RemoveRange(0, 100);
            }
            catch { }
        }
    }
}
