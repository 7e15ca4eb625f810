/*
 * Runs every tick against the local player's focus controller, reached through the chat manager
 * and private fields read by reflection. While the focus key is held, it logs the focus state at
 * most once a second. Every 0.25 s it removes mod-marked areas the player has left from the reach
 * list. It then clears the current and active area fields when they still point to a mod area that
 * is no longer in that list.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PurrNet;
using TMPro;
using Cinemachine;
using UnityEngine.UI;
using BepInEx;

namespace TogetherPlus
{
    // Keeps the mod's own focus areas (marked with TpFocusMarker) from lingering
    // in the player's focus list, or as current/active area, once the player
    // has walked away from them.
    internal sealed class FocusGuardFeature : Feature
    {
        public override string Id { get { return "FocusGuard"; } }
        public override string Title { get { return "Focus guard"; } }
        public override string Description { get { return "Makes sure mod seats never block the game's focus spots (repairs stale entries)."; } }
        protected override bool DefaultEnabled { get { return true; } }
        static readonly FieldInfo F_Pfc = AccessTools.Field(typeof(PlayerMovementController), "_playerFocusController");
        static readonly FieldInfo F_Cur = AccessTools.Field(typeof(PlayerFocusController), "<CurrentFocusAreaController>k__BackingField");
        static readonly FieldInfo F_Active = AccessTools.Field(typeof(PlayerFocusController), "_activeFocusAreaController");
        static readonly PropertyInfo P_Sel = typeof(PlayerFocusController).GetProperty("IsSelectorOpened");
        float _next, _nextLog;
        public override void Tick()
        {
            TextChannelManager tcm = Game.Chat;
            PlayerMovementController pmc = tcm != null ? tcm.MainMovementController : null;
            PlayerFocusController pf = pmc != null && F_Pfc != null ? F_Pfc.GetValue(pmc) as PlayerFocusController : null;
            // Nothing happens until the chat manager, movement controller and focus controller all
            // exist.
            if (pf == null) return;
            // Focus key state, logged at most once a second.
            bool keyDown = false;
            try { keyDown = MonoSingleton<InputManager>.I.IsFocusKeyDown; } catch { }
            if (keyDown && Time.unscaledTime >= _nextLog)
            {
                _nextLog = Time.unscaledTime + 1f;
                try
                {
                    FocusAreaController ci = F_Cur != null ? F_Cur.GetValue(pf) as FocusAreaController : null;
                    Plugin.Log.LogInfo("Focus key: IsFocus=" + pf.IsFocus + ", selector=" + (P_Sel != null && (bool)P_Sel.GetValue(pf, null)) + ", current=" + (ci != null ? ci.name : "none") + ", areas in reach=[" + string.Join(", ", pf.FocusAreaControllers.Where(a => a != null).Select(a => a.name + (a.GetComponent<TogetherPlus.TpFocusMarker>() != null ? "(mod)" : "")).ToArray()) + "]");
                }
                catch { }
            }
            // The repair below runs at most four times a second and uses unscaled time, so pausing
            // or slow motion does not change the rate.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            Vector3 me = pmc.transform.position;
            // Drop mod focus areas once we're clearly away from them.
            pf.FocusAreaControllers.RemoveAll(a =>
            {
                if (a == null) return true;
                // Game areas are never removed here, and no area is removed while the player is
                // focused.
                if (a.GetComponent<TpFocusMarker>() == null || pf.IsFocus) return false;
                BoxCollider col = a.GetComponent<BoxCollider>();
                // A mod area without a BoxCollider has no reach to test and is dropped.
                if (col == null) return true;
                Bounds b = col.bounds;
                // Expand grows the bounds' size by 0.6, which is 0.3 on each side, as a margin
                // before removal.
                b.Expand(0.6f);
                return !b.Contains(me);
            });
            // A mod focus area that is current or active while no longer in
            // reach is cleared.
            if (pf.IsFocus) return;
            FocusAreaController cur = F_Cur != null ? F_Cur.GetValue(pf) as FocusAreaController : null;
            bool selector = P_Sel != null && (bool)P_Sel.GetValue(pf, null);
            // The current area is cleared only while the selector is closed, so an open selector
            // keeps its choice. The list check leaves an area that is still in reach alone.
            if (!selector && cur != null && cur.GetComponent<TpFocusMarker>() != null && !pf.FocusAreaControllers.Contains(cur)) try { F_Cur.SetValue(pf, null); } catch { }
            FocusAreaController act = F_Active != null ? F_Active.GetValue(pf) as FocusAreaController : null;
            if (act != null && act.GetComponent<TpFocusMarker>() != null && !selector && !pf.FocusAreaControllers.Contains(act)) try { F_Active.SetValue(pf, null); } catch { }
        }
    }
}
