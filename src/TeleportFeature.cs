/*
 * Lets the local player jump next to another player, step back through earlier positions, and keep
 * a favourites list stored as one comma-separated config string. Tick cycles a selection through
 * the other players, sorted by name, and keeps the chosen name. DrawHUD shows that name with its
 * neighbours for three seconds. Forward jumps and Back both go through MoveSelf, but only forward
 * jumps record the spot being left. Favourites are reparsed from the config string on every
 * access, so that string is the only stored copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Teleport to players by name, go back to where you were, and keep a list of favorite players.
    /// Hold the modifier key and scroll to pick a player, then press the teleport key.
    /// </summary>
    internal sealed class TeleportFeature : Feature
    {
        public ConfigEntry<string> FavoritesList;
        public ConfigEntry<KeyCode> ModifierKey;
        public ConfigEntry<KeyCode> TeleportKey;
        public ConfigEntry<float> SideOffset;
        public ConfigEntry<bool> ScrollSelect;

        private readonly LinkedList<Vector3> _history = new LinkedList<Vector3>();
        private int _sel = -1;
        private string _selName = string.Empty;
        private float _hudUntil;

        public override string Id { get { return "Teleport"; } }
        public override string Title { get { return "Teleport"; } }

        public override string Description
        {
            get { return "Teleport to players, favorites and back to your last position."; }
        }

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
            FavoritesList = Bind(cfg, "Favorites", string.Empty,
                "Favorite player names, comma separated (/fav add <name>).");
            ModifierKey = Bind(cfg, "HotkeyModifier", KeyCode.LeftShift, "Hold this and scroll to pick a player.");
            TeleportKey = Bind(cfg, "HotkeyTeleport", KeyCode.E, "Press with the modifier to teleport to the picked player.");
            ScrollSelect = Bind(cfg, "ScrollSelect", true, "Enable the Shift+scroll / Shift+E hotkeys.");
            SideOffset = BindRange(cfg, "SideOffset", 1.2f, 0f, 5f, "How far next to the player you arrive.");
        }

        /// <summary>
        /// Returns a fresh list on each call, so editing it changes nothing until it is joined back
        /// into FavoritesList. For example, " a, ,b" becomes ["a","b"], and a null value yields an
        /// empty list.
        /// </summary>
        public List<string> Favorites
        {
            get
            {
                return (FavoritesList.Value ?? string.Empty).Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries).Select(delegate (string s) { return s.Trim(); })
                    .Where(delegate (string s) { return s.Length > 0; }).ToList();
            }
        }

        public bool IsFavorite(string name)
        {
            return Favorites.Any(delegate (string f) { return string.Equals(f, name, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// The config is rewritten even when the name is already present, so stray spaces are
        /// dropped; "a, b" is saved as "a,b". Because the match ignores case, adding "Bob" while
        /// "bob" is stored adds nothing.
        /// </summary>
        public void AddFavorite(string name)
        {
            List<string> l = Favorites;
            if (!l.Any(delegate (string f) { return string.Equals(f, name, StringComparison.OrdinalIgnoreCase); })) l.Add(name);
            FavoritesList.Value = string.Join(",", l.ToArray());
        }

        public void RemoveFavorite(string name)
        {
            // Drops every entry that matches without regard to case, including duplicates.
            FavoritesList.Value = string.Join(",", Favorites.Where(delegate (string f)
                { return !string.Equals(f, name, StringComparison.OrdinalIgnoreCase); }).ToArray());
        }

        public void ToggleFavorite(string name)
        {
            if (IsFavorite(name)) RemoveFavorite(name);
            else AddFavorite(name);
        }

        public void TeleportToName(string name)
        {
            PlayerInfo? p = Game.FindPlayer(name, false);
            // The nullable struct is null when no player matches the name.
            if (p == null) { Game.Say("Player not found: " + name); return; }
            TeleportTo(p.Value);
        }

        public void TeleportTo(PlayerInfo p)
        {
            if (p.Transform == null) { Game.Say("Player is not loaded."); return; }
            Vector3 target = p.Transform.position;
            // A position within 0.01 units of the world origin counts as not loaded, and the jump
            // is refused.
            if (target.sqrMagnitude < 0.0001f) { Game.Say("That player is too far away / not loaded yet."); return; }
            // The target is shifted along the player's own right axis and raised 0.1 up. With the
            // default 1.2 you land 1.2 units to their right.
            target += p.Transform.right * SideOffset.Value + Vector3.up * 0.1f;
            if (MoveSelf(target)) Game.Say("Teleported to <b>" + p.Name + "</b>.");
        }

        public void Back()
        {
            // History works as a stack: the newest recorded position is popped first.
            if (_history.Count == 0) { Game.Say("Nothing to go back to."); return; }
            Vector3 pos = _history.Last.Value;
            _history.RemoveLast();
            // Passing false keeps Back from pushing the current spot; otherwise two Backs in a row
            // would bounce between the same two points.
            if (MoveSelf(pos, false)) Game.Say("Back at your previous position.");
        }

        /// <summary>Moves the local player with its character controller briefly disabled and resets vertical speed.</summary>
        private bool MoveSelf(Vector3 pos, bool remember = true)
        {
            Transform s = Game.SelfTransform();
            if (s == null) { Game.Say("Your character is not ready."); return false; }
            // At most ten positions are kept; the oldest is dropped when an eleventh is added.
            if (remember)
            {
                _history.AddLast(s.position);
                while (_history.Count > 10) _history.RemoveFirst();
            }
            // Looks in children first, inactive ones included, and falls back to parents.
            CharacterController cc = s.GetComponentInChildren<CharacterController>(true) ?? s.GetComponentInParent<CharacterController>();
            // The controller's prior enabled state is restored rather than forced on, so a
            // controller that was already off stays off.
            bool was = cc != null && cc.enabled;
            if (cc != null) cc.enabled = false;
            s.position = pos;
            if (cc != null) cc.enabled = was;
            // Vertical speed is zeroed so fall momentum does not carry over. Any exception here is
            // ignored because the move has already happened, and true is still returned.
            try
            {
                PlayerMovementController mc = Game.Chat.MainMovementController;
                if (mc != null) mc.SpeedY = 0f;
            }
            catch { }
            return true;
        }

        private List<PlayerInfo> Others()
        {
            // Excludes the local player and sorts case-insensitively, so Tick and DrawHUD index
            // the same order.
            return Game.Players().Where(delegate (PlayerInfo p) { return !p.IsSelf; })
                .OrderBy(delegate (PlayerInfo p) { return p.Name; }, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public override void Tick()
        {
            if (!ScrollSelect.Value || Game.IsTyping() || !Input.GetKey(ModifierKey.Value)) return;
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                List<PlayerInfo> all = Others();
                if (all.Count == 0) return;
                // With 4 others and _sel at -1, scrolling up gives (0-1+4)%4=3, the last player,
                // and scrolling down gives 1. If players left and _sel is now past the end, the
                // modulo still brings it back into range.
                _sel = ((_sel < 0 ? 0 : _sel) + (scroll > 0 ? -1 : 1) + all.Count) % all.Count;
                // The name is stored, not the index, because the list is rebuilt each frame and
                // indices can shift.
                _selName = all[_sel].Name;
                _hudUntil = Time.unscaledTime + 3f;
            }
            // Works even without a scroll this frame, as long as the modifier is held, which the
            // gate above requires. The HUD is hidden once the jump is attempted.
            if (Input.GetKeyDown(TeleportKey.Value) && !string.IsNullOrEmpty(_selName))
            {
                TeleportToName(_selName);
                _hudUntil = 0f;
            }
        }

        public override void DrawHUD()
        {
            if (Time.unscaledTime > _hudUntil || string.IsNullOrEmpty(_selName) || ScreenshotFeature.Active) return;
            List<PlayerInfo> all = Others();
            // idx is -1 when the selected player has left; the name is still shown, but the
            // neighbours and counter are not.
            int idx = all.FindIndex(delegate (PlayerInfo p) { return p.Name == _selName; });
            // Neighbours wrap around: at idx 0 of 3, prev is index 2 and next is index 1.
            string prev = all.Count > 1 && idx >= 0 ? Game.Strip(all[(idx - 1 + all.Count) % all.Count].Name) : string.Empty;
            string next = all.Count > 1 && idx >= 0 ? Game.Strip(all[(idx + 1) % all.Count].Name) : string.Empty;

            float s = Hud.S;
            GUIStyle kicker = GameSkin.Text(Hud.F(12), GameSkin.Dim, true, TextAnchor.MiddleCenter);
            GUIStyle name = GameSkin.Text(Hud.F(19), GameSkin.Line, true, TextAnchor.MiddleCenter);
            GUIStyle small = GameSkin.Text(Hud.F(13), GameSkin.Dim, false, TextAnchor.MiddleCenter);
            string pickedName = Game.Strip(_selName);
            string hint = ModifierKey.Value + " + " + TeleportKey.Value
                + "  " + L.T("teleport") + "   ·   " + ModifierKey.Value + L.T(" + scroll: next player");
            // Both side labels take the width of the wider one, so the picked name stays centred.
            float sideW = prev.Length > 0 ? Mathf.Max(small.CalcSize(new GUIContent("‹ " + prev)).x,
                small.CalcSize(new GUIContent(next + " ›")).x) + 16f * s : 0f;
            // The box is wide enough for the name plus both side labels, or for the hint line,
            // whichever is wider, and never wider than the screen minus 40.
            float w = Mathf.Max(name.CalcSize(new GUIContent(pickedName)).x + sideW * 2f + 40f * s,
                small.CalcSize(new GUIContent(hint)).x + 40f * s);
            w = Mathf.Min(w, Screen.width - 40f);
            float h = 92f * s;
            Rect box = new Rect((Screen.width - w) / 2f, Hud.TakeTop(h), w, h);
            GameSkin.Box(box, GameSkin.Cream, Mathf.RoundToInt(14f * s), 3, 0);
            GUI.Label(new Rect(box.x, box.y + 6f * s, box.width, 18f * s), L.T("Teleport to")
                + (all.Count > 1 && idx >= 0 ? "   (" + (idx + 1) + " / " + all.Count + ")" : string.Empty), kicker);
            GUI.Label(new Rect(box.x, box.y + 24f * s, box.width, 32f * s), pickedName, name);
            if (prev.Length > 0)
            {
                GUI.Label(new Rect(box.x + 8f * s, box.y + 24f * s, sideW, 32f * s), "‹ " + prev, small);
                GUI.Label(new Rect(box.xMax - 8f * s - sideW, box.y + 24f * s, sideW, 32f * s), next + " ›", small);
            }
            GUI.Label(new Rect(box.x, box.y + 60f * s, box.width, 24f * s), hint, small);
        }
    }
}
