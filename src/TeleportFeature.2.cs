/*
 * Moves the local character next to another player or back to earlier spots, keeps a
 * comma-separated favourites setting, and runs a hold-the-modifier-and-scroll picker with a short
 * on-screen label. Player lookups go through the shared game helpers. Every jump goes through
 * MoveSelf, which stores the departure point in a bounded history that Back removes from the end.
 * Tick updates the picked index, the picked name and the label's expiry time, and DrawHUD reads
 * those fields on each GUI pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static TogetherPlus.Game;

namespace TogetherPlus
{
    internal sealed class TeleportFeature : Feature
    {
        public override string Id => "Teleport";
        public override string Title => "Teleport";
        public override string Description => "Teleport to players, favorites and back to your last position.";

        public ConfigEntry<string> FavoritesList;
        public ConfigEntry<KeyCode> ModifierKey, TeleportKey;
        public ConfigEntry<float> SideOffset;
        public ConfigEntry<bool> ScrollSelect;

        /// <summary>
        /// Departure points with the oldest first. MoveSelf caps it at ten entries, and Back takes
        /// from the end, so it undoes the most recent jump first.
        /// </summary>
        private readonly LinkedList<Vector3> _history = new LinkedList<Vector3>();
        /// <summary>
        /// Index into the sorted Others list, or -1 until the first scroll. Players can join or
        /// leave between scrolls, but the modulo in Tick keeps the next index in range.
        /// </summary>
        private int _sel = -1;
        /// <summary>
        /// The teleport looks the player up by this name rather than by index, so a reordered list
        /// still reaches the player that was picked.
        /// </summary>
        private string _selName = "";
        /// <summary>
        /// Unscaled time at which the label stops showing. Setting it to 0 hides the label at once.
        /// </summary>
        private float _hudUntil;

        protected override void BindSettings(ConfigFile cfg)
        {
            FavoritesList = Bind(cfg, "Favorites", "", "Favorite player names, comma separated (/fav add <name>).");
            ModifierKey = Bind(cfg, "HotkeyModifier", KeyCode.LeftShift, "Hold this and scroll to pick a player.");
            TeleportKey = Bind(cfg, "HotkeyTeleport", KeyCode.E, "Press with the modifier to teleport to the picked player.");
            ScrollSelect = Bind(cfg, "ScrollSelect", true, "Enable the Shift+scroll / Shift+E hotkeys.");
            SideOffset = BindRange(cfg, "SideOffset", 1.2f, 0, 5, "How far next to the player you arrive.");
        }

        /// <summary>
        /// Parses the setting fresh on each read: it splits on commas, trims each piece and drops
        /// empty ones, so "a, ,b" gives [a, b], and a null value gives an empty list. Edits to the
        /// returned list are not saved until they are written back, as AddFavorite does.
        /// </summary>
        public List<string> Favorites => (FavoritesList.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        public bool IsFavorite(string name) => Favorites.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));

        public void AddFavorite(string name)
        {
            var l = Favorites;
            // The duplicate check ignores case, so adding "Bob" while "bob" is listed keeps the
            // existing entry. The setting is still rewritten, which normalises the spacing.
            if (!l.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase))) l.Add(name);
            FavoritesList.Value = string.Join(",", l.ToArray());
        }

        public void RemoveFavorite(string name)
        {
            // Drops every entry that matches without regard to case, including duplicates.
            FavoritesList.Value = string.Join(",", Favorites.Where(f => !string.Equals(f, name, StringComparison.OrdinalIgnoreCase)).ToArray());
        }

        public void ToggleFavorite(string name) { if (IsFavorite(name)) RemoveFavorite(name); else AddFavorite(name); }

        public void TeleportToName(string name)
        {
            var p = Game.FindPlayer(name);
            if (!p.HasValue) { Game.Say("Player not found: " + name, 3.2f); return; }
            TeleportTo(p.Value);
        }

        public void TeleportTo(PlayerInfo p)
        {
            if (p.Transform == null) { Game.Say("Player is not loaded.", 3.2f); return; }
            var pos = p.Transform.position;
            // A position within 0.01 units of the origin (squared length under 0.0001) is treated
            // as not loaded.
            if (pos.sqrMagnitude < 0.0001f) { Game.Say("That player is too far away / not loaded yet.", 3.2f); return; }
            // next to them, a little up so we don't get stuck in the floor
            var dst = pos + p.Transform.right * SideOffset.Value + Vector3.up * 0.1f;
            // For a target at (10,0,5) facing +z, the right vector is +x, so the default offset of
            // 1.2 gives an arrival point of (11.2,0.1,5). The message appears only if MoveSelf
            // succeeded.
            if (MoveSelf(dst)) Game.Say("Teleported to <b>" + p.Name + "</b>.", 3.2f);
        }

        public void Back()
        {
            if (_history.Count == 0) { Game.Say("Nothing to go back to.", 3.2f); return; }
            // The entry is removed before the move, and remember is false, so the return trip
            // itself is not pushed. Otherwise Back would bounce between the same two points.
            var dst = _history.Last.Value;
            _history.RemoveLast();
            if (MoveSelf(dst, remember: false)) Game.Say("Back at your previous position.", 3.2f);
        }

        private bool MoveSelf(Vector3 pos, bool remember = true)
        {
            var t = SelfTransform();
            if (t == null) { Game.Say("Your character is not ready.", 3.2f); return false; }
            if (remember)
            {
                // Records where the character stood before the move. The loop below keeps only the
                // newest ten entries.
                _history.AddLast(t.position);
                while (_history.Count > 10) _history.RemoveFirst();
            }
            // character controllers fight a plain position change
            var cc = t.GetComponentInChildren<CharacterController>(true) ?? t.GetComponentInParent<CharacterController>();
            // Stores the controller's prior state so that a controller that was already off stays
            // off after the move.
            bool was = cc != null && cc.enabled;
            if (cc != null) cc.enabled = false;
            t.position = pos;
            if (cc != null) cc.enabled = was;
            // Zeroes SpeedY on the movement controller when it exists. Any exception there is
            // swallowed, so the move still reports success.
            try { var m = Chat.MainMovementController; if (m != null) m.SpeedY = 0; } catch { }
            return true;
        }

        /// <summary>
        /// All players except the local one, sorted by name without regard to case, so the scroll
        /// order stays stable between frames.
        /// </summary>
        private List<PlayerInfo> Others() =>
            Game.Players().Where(p => !p.IsSelf).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        public override void Tick()
        {
            if (!ScrollSelect.Value) return;
            // Does nothing while typing or when the modifier is not held, so both scrolling and
            // the teleport key need the modifier.
            if (Game.IsTyping() || !Input.GetKey(ModifierKey.Value)) return;
            float s = Input.mouseScrollDelta.y;
            if (Mathf.Abs(s) > 0.01f)
            {
                var l = Others();
                if (l.Count == 0) return;
                // Scrolling up steps back and scrolling down steps forward, with wrap-around.
                // Adding l.Count before the modulo keeps the result non-negative: with 3 players
                // and _sel 0, scrolling up gives (0-1+3)%3 = 2. An unset index counts as 0, so the
                // first scroll down picks index 1.
                _sel = ((_sel < 0 ? 0 : _sel) + (s > 0 ? -1 : 1) + l.Count) % l.Count;
                _selName = l[_sel].Name;
                // Unscaled time keeps the 3-second label working even when the game's time scale
                // changes.
                _hudUntil = Time.unscaledTime + 3f;
            }
            // Shift+E rather than bare E, which is also the gesture key
            if (Input.GetKeyDown(TeleportKey.Value) && !string.IsNullOrEmpty(_selName))
            {
                // _selName is kept afterwards, so pressing the key again teleports to the same
                // player. If that player has left, a not-found message appears instead.
                TeleportToName(_selName);
                _hudUntil = 0;
            }
        }

        public override void DrawHUD()
        {
            // The label shows only before its expiry and only when a player has been picked.
            if (Time.unscaledTime > _hudUntil || string.IsNullOrEmpty(_selName)) return;
            var st = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            var r = new Rect(Screen.width / 2f - 200, Screen.height - 120, 400, 30);
            // The same text is drawn in black offset by one pixel and then in white on top, which
            // gives a drop shadow. The box is 400 wide, centred horizontally and 120 pixels above
            // the bottom edge.
            GUI.color = Color.black; GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), "Teleport: " + _selName + "  (" + ModifierKey.Value + "+" + TeleportKey.Value + ")", st);
            GUI.color = Color.white; GUI.Label(r, "Teleport: " + _selName + "  (" + ModifierKey.Value + "+" + TeleportKey.Value + ")", st);
        }
    }
}
