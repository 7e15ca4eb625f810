/*
 * Scales the in-game chat by finding the smallest UI holder that contains the chat frame, the text
 * and the input row, then setting that holder's uniform local scale. Tick runs every frame. It
 * finds the holder again when the frame object changes, applies the configured scale unless a grip
 * drag is running, nudges the panel back on screen and rescales the chat fonts. DrawGrip runs in
 * IMGUI and drives the same Apply path while dragging, then stores the rounded result in
 * ChatScale. Apply moves the holder's pivot once, to the frame's bottom-left corner. The recorded
 * pivot shift is added to the game's own drag limits whenever the game starts a chat drag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TogetherPlus
{
    // Chat resize: scales the small holder that contains the chat frame, the
    // chat text and the input row.
    //
    // 1) Configured scale (ChatScale, clamped 0.6-2), applied each tick.
    // 2) Grip drag on the frame's top-right corner.
    internal static class ChatSize
    {
        /// <summary>
        /// Private UIManager fields read by reflection. A field that cannot be found stays null,
        /// and each use either checks for null or sits inside a try block.
        /// </summary>
        private static readonly FieldInfo F_Frame = AccessTools.Field(typeof(UIManager), "_messagePanelTransform");
        private static readonly FieldInfo F_Expanded = AccessTools.Field(typeof(UIManager), "_isMessagePanelExpended");
        private static readonly FieldInfo F_Parent = AccessTools.Field(typeof(UIManager), "_messagePanelParent");
        private static readonly FieldInfo F_MinX = AccessTools.Field(typeof(UIManager), "_messageLimitMinX");
        private static readonly FieldInfo F_MinY = AccessTools.Field(typeof(UIManager), "_messageLimitMinY");
        private static readonly FieldInfo F_MaxX = AccessTools.Field(typeof(UIManager), "_messageLimitMaxX");
        private static readonly FieldInfo F_MaxY = AccessTools.Field(typeof(UIManager), "_messageLimitMaxY");
        private static readonly FieldInfo F_GameDrag = AccessTools.Field(typeof(UIManager), "_isMessageDrag");
        /// <summary>
        /// Font size each TMP text had when first seen, keyed by instance id, so the text scale
        /// multiplies that base and not the current, already scaled size.
        /// </summary>
        private static readonly Dictionary<int, float> FontBase = new Dictionary<int, float>();
        private static Vector2 _pivotShift; // pivot correction applied to the game's drag panel
        /// <summary>
        /// Next unscaled time at which KeepOnScreen may run again, which limits it to four checks a
        /// second.
        /// </summary>
        private static float _nextKeep;
        /// <summary>
        /// Holder that _pivotShift belongs to; when a search yields a different holder, the
        /// accumulated shift starts again from zero.
        /// </summary>
        private static RectTransform _shiftRoot;
        private static RectTransform _root;
        private static RectTransform _frame;
        /// <summary>
        /// True once Apply has moved the holder's pivot; cleared on every new search so a new
        /// holder gets its own pivot correction.
        /// </summary>
        private static bool _pivotSet;
        private static bool _dragging;
        /// <summary>
        /// Scale and cursor distance captured on grip mouse-down; the live scale is the start scale
        /// times the ratio of current to start distance.
        /// </summary>
        private static float _dragStartScale;
        private static float _dragStartDist;
        /// <summary>
        /// Throttles: fonts are rescanned at most every 0.3 s, and a missing holder is searched for
        /// at most every 3 s.
        /// </summary>
        private static float _nextFont, _nextFind;

        public static bool Dragging => _dragging;

        /// <summary>
        /// Falls back to 1 when the setting is not bound; a stored 2.5 is used as 2 and 0.4 as 0.6.
        /// </summary>
        private static float Wanted => Mathf.Clamp(Plugin.ChatScale != null ? Plugin.ChatScale.Value : 1f, 0.6f, 2f);

        private static RectTransform FindRoot(UIManager ui, RectTransform frame)
        {
            // The small holder is the common ancestor of the framed message
            // panel, the chat text and the input row. The search stops when
            // it leaves a root canvas.
            var needs = new List<Transform>() { frame };
            try
            {
                if (ui.TextContentGlobalTransform != null) needs.Add(ui.TextContentGlobalTransform);
            }
            catch { }
            try
            {
                if (ui.MessageInput != null) needs.Add(ui.MessageInput.transform);
            }
            catch { }
            // With only the frame in the list, every ancestor would match at once, so without the
            // text or input row a small holder cannot be told from the canvas.
            if (needs.Count < 2) return null;
            // Walks upward from the frame's parent and returns the first, and so lowest, ancestor
            // that holds every needed transform; an ancestor that is not a RectTransform gives
            // null through the cast.
            for (var c = frame.parent; c != null; c = c.parent)
            {
                var all = true;
                foreach (var n in needs)
                {
                    if (!n.IsChildOf(c))
                    {
                        all = false;
                        break;
                    }
                }
                if (all) return c as RectTransform;
                // Leaving the canvas through its own root: no holder.
                if (c.GetComponent<Canvas>() != null && c.parent == null) break;
            }
            return null;
        }

        public static void Tick()
        {
            var ui = Game.UI;
            if (ui == null || F_Frame == null)
            {
                // Clearing _root stops the grip and the scaling while the UI is gone; _frame is
                // kept, so a returning frame is compared against it.
                _root = null;
                return;
            }
            RectTransform frame = null;
            try
            {
                frame = F_Frame.GetValue(ui) as RectTransform;
            }
            catch { }
            if (frame == null)
            {
                _root = null;
                return;
            }
            // A recreated frame is searched again at once; a missing holder
            // is retried every few seconds.
            if (frame != _frame || (_root == null && Time.unscaledTime >= _nextFind))
            {
                // The 3 s window restarts at each search, so a failed search waits before trying
                // again.
                _nextFind = Time.unscaledTime + 3f;
                _frame = frame;
                _root = FindRoot(ui, frame);
                _pivotSet = false;
                // Texts are set back to their base sizes and the table is cleared, so font bases
                // are read again, unscaled, after the new search.
                RestoreFonts();
                FontBase.Clear();
                if (_root != _shiftRoot)
                {
                    _shiftRoot = _root;
                    _pivotShift = Vector2.zero;
                }
                // Never scale a whole canvas.
                if (_root != null && _root.GetComponent<Canvas>() != null) _root = null;
                // Only small holders may carry the grip: a broken ancestor
                // search must never end up scaling the whole game UI.
                // Give up and stay off.
                if (_root != null && (_root.rect.width > frame.rect.width * 3f || _root.rect.height > frame.rect.height * 3f))
                {
                    // A frame 300 wide whose found holder is 1000 wide is rejected here. Setting
                    // _nextFind to MaxValue stops the timed retries, but a new frame object still
                    // triggers a fresh search.
                    Plugin.Log.LogInfo("Chat size: no small holder found (" + _root.name + "), the grip stays off.");
                    _root = null;
                    _nextFind = float.MaxValue;
                }
                if (_root != null) Plugin.Log.LogInfo("Chat size: scaling '" + _root.name + "'.");
            }
            var expanded = false;
            try
            {
                if (F_Expanded != null) expanded = (bool)F_Expanded.GetValue(ui);
            }
            catch { }
            if (_root != null && !_dragging)
            {
                // While the game's expanded chat view is on, the holder goes back to scale 1; the
                // configured scale returns when the view closes.
                var target = expanded ? 1f : Wanted;
                // Compares only the x scale, since Apply always sets x and y alike; the 0.001
                // tolerance avoids writing the transform every frame.
                if (Mathf.Abs(_root.localScale.x - target) > 0.001f) Apply(target);
            }
            // Runs after scaling, so the on-screen check sees this tick's size.
            KeepOnScreen(ui);
            if (Time.unscaledTime < _nextFont) return;
            _nextFont = Time.unscaledTime + 0.3f;
            var ts = Mathf.Clamp(Plugin.ChatTextScale != null ? Plugin.ChatTextScale.Value : 1f, 0.6f, 2f);
            // Scans both text containers, including inactive children, so texts that appear later
            // are picked up on a later 0.3 s pass.
            foreach (var first in new[] { ui.TextContentGlobalTransform, ui.TextContentLocalTransform })
            {
                if (first == null) continue;
                foreach (var t in first.GetComponentsInChildren<TMP_Text>(true))
                {
                    ApplyFont(t, ts);
                }
            }
        }

        private static void Apply(float scale)
        {
            if (_root == null || _frame == null) return;
            // The pivot is moved only once per holder and only when the scale differs from 1, so a
            // holder left at 1 keeps the game's pivot.
            if (!_pivotSet && Mathf.Abs(scale - 1f) > 0.001f)
            {
                // Measure at local scale 1 so the pre-existing transform scale
                // of the panel chain does not leak into the corners.
                var savedRoot = _root.localScale;
                _root.localScale = Vector3.one;
                var corners = new Vector3[4];
                _frame.GetWorldCorners(corners);
                // Bottom-left corner of the frame (corners[0]) expressed in the holder's local
                // space.
                var lo = (Vector2)_root.InverseTransformPoint(corners[0]);
                var r = _root.rect;
                if (r.width > 1f && r.height > 1f)
                {
                    // Pivot as a 0-1 fraction of the holder rect: holder xMin -100, width 400,
                    // yMin -50, height 200 and a frame corner at (0, -50) give pivot (0.25, 0).
                    var pivot = new Vector2((lo.x - r.xMin) / r.width, (lo.y - r.yMin) / r.height);
                    // Moving the pivot moves where the rect sits, so anchoredPosition is shifted
                    // by the same local amount to keep the holder in place. From pivot (0.5, 0.5)
                    // to (0.25, 0) the shift is (-100, -100), and scaling then grows from the
                    // frame's bottom-left corner.
                    var shift = Vector2.Scale(pivot - _root.pivot, r.size);
                    _root.pivot = pivot;
                    _root.anchoredPosition += shift;
                    // The game's drag panel also carries its own drag clamp
                    // (_messageLimit*), computed for the old pivot; shift it
                    // like the rect so drags stay within the screen.
                    if (IsGamePanel(_root))
                    {
                        // Accumulated so OnGameBeginDrag can add the same total to the upper
                        // limits; the lower limits receive it at once.
                        _pivotShift += shift;
                        AddField(F_MinX, shift.x);
                        AddField(F_MinY, shift.y);
                    }
                }
                // Restores the scale that was set aside for measuring, before the new one is
                // written below.
                _root.localScale = savedRoot;
                _pivotSet = true;
            }
            _root.localScale = new Vector3(scale, scale, 1f);
        }

        private static bool IsGamePanel(RectTransform rt)
        {
            try
            {
                var ui = Game.UI;
                // Reference comparison: true only when the holder is the exact object the game
                // drags as its message panel.
                return ui != null && F_Parent != null && ReferenceEquals(F_Parent.GetValue(ui), rt);
            }
            catch { return false; }
        }

        private static void AddField(FieldInfo f, float d)
        {
            try
            {
                var ui = Game.UI;
                // Adds d to a float field in place; a missing field, a null UI or a wrong type
                // leaves the value as it was.
                if (ui != null && f != null) f.SetValue(ui, (float)f.GetValue(ui) + d);
            }
            catch { }
        }

        // The game clamps the chat drag to _messageLimit*, which it computed
        // for its own panel size and pivot: after its drag start, shift the
        // upper limits by the pivot correction and the scaled height that
        // sits below the pivot.
        public static void OnGameBeginDrag(UIManager ui)
        {
            try
            {
                // Acts only after a pivot correction has been made on the game's own panel.
                if (_root == null || !_pivotSet || !IsGamePanel(_root)) return;
                var s = _root.localScale.y;
                // Extra height that scaling adds on the part of the rect above the pivot. With
                // scale 1.5, height 200 and pivot y 0 this is 0.5 × 200 × 1 = 100, so the upper Y
                // limit drops by 100 plus the pivot shift.
                var down = Mathf.Max(0f, (s - 1f) * _root.rect.height * (1f - _root.pivot.y));
                AddField(F_MaxX, _pivotShift.x);
                AddField(F_MaxY, _pivotShift.y - down);
            }
            catch { }
        }

        // The holder can be dragged nearly off screen and the chat then
        // cannot be grabbed back. Move it just enough that part of the frame
        // stays inside the screen.
        private static void KeepOnScreen(UIManager ui)
        {
            // Skipped during a grip drag, and runs at most every 0.25 s.
            if (_frame == null || _dragging || Time.unscaledTime < _nextKeep) return;
            _nextKeep = Time.unscaledTime + 0.25f;
            try
            {
                // While the game itself drags the panel it is left alone, so the correction does
                // not fight the cursor.
                if (F_GameDrag != null && (bool)F_GameDrag.GetValue(ui)) return;
                var dragRoot = F_Parent != null ? F_Parent.GetValue(ui) as RectTransform : null;
                // Falls back to the scaled holder when the game's drag panel is absent.
                if ((object)dragRoot == null) dragRoot = _root;
                var clamp = dragRoot;
                if (clamp == null || !_frame.gameObject.activeInHierarchy) return;
                Rect fr;
                if (!FrameRect(out fr)) return;
                // Keeps up to 140 px of the frame on screen horizontally, or half its width if
                // narrower: a 300 px frame whose right edge sits at x 100 is moved 40 px right.
                var keepX = Mathf.Min(140f, fr.width * 0.5f);
                var dx = 0f;
                var dy = 0f;
                if (fr.xMax < keepX) dx = keepX - fr.xMax;
                else if (fr.xMin > Screen.width - keepX) dx = Screen.width - keepX - fr.xMin;
                // fr uses top-left coordinates: a negative yMin means the top edge is above the
                // screen, and a top edge within 60 px of the bottom is pulled up.
                if (fr.yMin < 0f) dy = -fr.yMin;
                else if (fr.yMin > Screen.height - 60f) dy = Screen.height - 60f - fr.yMin;
                // Sub-pixel differences are ignored so the panel does not jitter.
                if (Mathf.Abs(dx) < 0.5f && Mathf.Abs(dy) < 0.5f) return;
                var canvas = _frame.GetComponentInParent<Canvas>();
                // Root canvas scale factor, with 1 as the fallback when the canvas is missing or
                // its factor is near zero.
                var unit = canvas != null && canvas.rootCanvas.scaleFactor > 0.01f ? canvas.rootCanvas.scaleFactor : 1f;
                var parentScale = clamp.parent != null ? clamp.parent.lossyScale.x : 1f;
                // ScreenSpaceOverlay: convert screen pixels through the
                // parent's world scale, otherwise through the canvas scale.
                var inv = canvas != null && canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay && parentScale > 0.0001f
                    ? 1f / parentScale : 1f / unit;
                // Screen pixels become local units through the scale: at a scale of 2, a 20 px
                // move is 10 units. dy is negated because anchored Y grows upward while fr's Y
                // grows downward.
                clamp.anchoredPosition += new Vector2(dx * inv, -dy * inv);
            }
            catch { }
        }

        private static void ApplyFont(TMP_Text t, float scale)
        {
            if (t == null) return;
            // Instance ids key the base sizes, so the same text keeps its first recorded size
            // across passes.
            var id = t.GetInstanceID();
            float b;
            if (!FontBase.TryGetValue(id, out b))
            {
                // Clearing the whole table past 4000 entries bounds its size; texts are first set
                // back to their base sizes, so entries read again are unscaled.
                if (FontBase.Count >= 4000)
                {
                    RestoreFonts();
                    FontBase.Clear();
                }
                b = t.fontSize;
                FontBase[id] = b;
            }
            var want = b * scale;
            // The 0.05 tolerance avoids assigning fontSize, and so re-layouting text, on every
            // pass.
            if (Mathf.Abs(t.fontSize - want) > 0.05f) t.fontSize = want;
        }

        private static void RestoreFonts()
        {
            var ui = Game.UI;
            if (ui == null) return;
            foreach (var first in new[] { ui.TextContentGlobalTransform, ui.TextContentLocalTransform })
            {
                if (first == null) continue;
                foreach (var t in first.GetComponentsInChildren<TMP_Text>(true))
                {
                    float b;
                    if (t != null && FontBase.TryGetValue(t.GetInstanceID(), out b)) t.fontSize = b;
                }
            }
        }

        public static void Reset()
        {
            // Only resets the setting; Tick applies it on its next pass because the holder's scale
            // no longer matches.
            if (Plugin.ChatScale != null) Plugin.ChatScale.Value = 1f;
        }

        /// <summary>
        /// Frame bounds in IMGUI screen coordinates. Returns false when the frame is missing,
        /// inactive, outside a canvas, under 20 px wide on screen, or on any error.
        /// </summary>
        public static bool FrameRect(out Rect r)
        {
            r = new Rect();
            try
            {
                var ui = Game.UI;
                var frame = ui != null && F_Frame != null ? F_Frame.GetValue(ui) as RectTransform : null;
                if (frame == null || !frame.gameObject.activeInHierarchy) return false;
                var canvas = frame.GetComponentInParent<Canvas>();
                if (canvas == null) return false;
                var root = canvas.rootCanvas;
                // Overlay canvases project without a camera; others use the root canvas's world
                // camera.
                var cam = root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
                var corners = new Vector3[4];
                frame.GetWorldCorners(corners);
                var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                if (tr.x - bl.x < 20f) return false;
                // Rect in IMGUI top-left screen coordinates (Y flipped).
                r = Rect.MinMaxRect(bl.x, Screen.height - tr.y, tr.x, Screen.height - bl.y);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// IMGUI handler, so it runs for each GUI event. It draws nothing, and ends any drag, when
        /// resizing is off, screenshot mode is active, no holder exists, or the chat is hidden,
        /// expanded or inactive.
        /// </summary>
        public static void DrawGrip()
        {
            if (Plugin.ChatResize == null || !Plugin.ChatResize.Value || ScreenshotFeature.Active || _root == null || _frame == null)
            {
                _dragging = false;
                return;
            }
            var ui = Game.UI;
            var hidden = false;
            var expanded = false;
            try { hidden = ui == null || ui.IsMessagePanelHidden; } catch { }
            try { if (F_Expanded != null && ui != null) expanded = (bool)F_Expanded.GetValue(ui); } catch { }
            if (hidden || expanded || !_frame.gameObject.activeInHierarchy)
            {
                _dragging = false;
                return;
            }
            var canvas = _frame.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var root = canvas.rootCanvas;
            var cam = root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            var corners = new Vector3[4];
            _frame.GetWorldCorners(corners);
            var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // 22 px grip box over the frame's top-right corner, with Y flipped into IMGUI
            // coordinates.
            var rect = new Rect(tr.x - 13.200001f, Screen.height - tr.y - 8.8f, 22f, 22f);
            var ev = Event.current;
            var mouse = (Vector2)Input.mousePosition;
            // Area around the frame, widened by 30 px per side and checked against the cursor
            // flipped to top-left coordinates; the grip shows only here or during a drag.
            var near = new Rect(bl.x - 30f, Screen.height - tr.y - 30f, tr.x - bl.x + 60f, tr.y - bl.y + 60f)
                .Contains(new Vector2(mouse.x, Screen.height - mouse.y));
            if (!near && !_dragging) return;
            // A left press inside the grip starts the drag and is consumed so other GUI does not
            // react to it.
            if (ev.type == EventType.MouseDown && ev.button == 0 && rect.Contains(ev.mousePosition))
            {
                _dragging = true;
                _dragStartScale = _root.localScale.x;
                // mouse and bl are both bottom-left screen pixels, so one space is used; the 20 px
                // floor keeps the ratio from jumping when the press lands near the corner.
                _dragStartDist = Mathf.Max(20f, Vector2.Distance(bl, mouse));
                ev.Use();
            }
            if (_dragging)
            {
                UiBlock.Hover = true;
                // Pure cursor ratio: the distance from the bottom-left corner
                // sets the scale.
                var s = Mathf.Clamp(_dragStartScale * Vector2.Distance(bl, mouse) / _dragStartDist, 0.6f, 2f);
                Apply(s);
                // The drag also ends when the button is found up outside a MouseUp event, so a
                // release that IMGUI missed still ends it.
                if (ev.type == EventType.MouseUp || !Input.GetMouseButton(0))
                {
                    _dragging = false;
                    // Stored rounded to two decimals, so 1.4963 becomes 1.5; Tick keeps that scale
                    // once _dragging is false.
                    Plugin.ChatScale.Value = Mathf.Round(s * 100f) / 100f;
                }
            }
            // Hover is set throughout a drag and whenever the cursor is over the grip.
            if (rect.Contains(ev.mousePosition)) UiBlock.Hover = true;
            var fill = _dragging ? GameSkin.Green : new Color(0.96f, 0.93f, 0.88f, 0.95f);
            GameSkin.Box(rect, fill, 6, 2, 0);
            GUI.Label(rect, "⤢", GameSkin.Text(14, GameSkin.Line, true, TextAnchor.MiddleCenter, false, false));
        }
    }

    [HarmonyPatch(typeof(UIManager), "BeginDragMessage")]
    internal static class ChatBeginDragPatch
    {
        /// <summary>
        /// Runs after the game's BeginDragMessage, so the limits it shifts are the ones the game
        /// has just set up.
        /// </summary>
        private static void Postfix(UIManager __instance)
        {
            ChatSize.OnGameBeginDrag(__instance);
        }
    }
}
