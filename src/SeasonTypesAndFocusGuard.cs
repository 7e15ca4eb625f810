/*
 * Declares helper types for the season effects and a feature that keeps mod focus markers from
 * holding on to the player's focus state. MB collects vertices, UVs and one triangle list per
 * submesh, adds ellipsoids and open tubes, and bakes them into one Mesh. TintSet changes every
 * colour property of a material through a callback and remembers the originals, so RestoreAll can
 * put them back. FocusGuardFeature reaches the player's focus controller by reflection each tick
 * and, four times a second, drops mod marker entries the player has left and clears current and
 * active references to them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TogetherPlus
{
    internal sealed partial class SeasonFeature : Feature
    {
        // mesh builder: one mesh, many materials (submeshes)
        sealed partial class MB
        {
            /// <summary>
            /// V and UV stay the same length because every shape appends to both at once, so one
            /// vertex index is valid in both lists.
            /// </summary>
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            /// <summary>
            /// subs fixes the number of submeshes; each gets its own index list, and a shape's sub
            /// argument picks the list.
            /// </summary>
            public MB(int subs) { T = new List<int>[subs]; for (int i = 0; i < subs; i++) T[i] = new List<int>(); }
            public void Ellipsoid(int sub, Vector3 c, Vector3 r, Quaternion rot, int lon, int lat)
            {
                // b is the first new vertex, so the indices below are offset past any shapes
                // already added.
                int b = V.Count;
                for (int i = 0; i <= lat; i++)
                {
                    // f runs from 0 to PI and cf = -cos f runs from -1 to 1, so ring 0 is the
                    // bottom pole and ring lat is the top.
                    float f = Mathf.PI * i / lat, sf = Mathf.Sin(f), cf = -Mathf.Cos(f);
                    // Each ring has lon+1 vertices; the last repeats the first position with U=1,
                    // so the texture wraps fully. For lon 8 and lat 4 that gives 45 vertices and
                    // 64 triangles.
                    for (int j = 0; j <= lon; j++)
                    {
                        float o = Mathf.PI * 2 * j / lon;
                        // Radii scale each axis before rot and the centre offset, so r=(1,2,1)
                        // makes a shape twice as tall as wide in its local frame.
                        V.Add(c + rot * new Vector3(Mathf.Cos(o) * sf * r.x, cf * r.y, Mathf.Sin(o) * sf * r.z));
                        UV.Add(new Vector2(j / (float)lon, i / (float)lat));
                    }
                }
                for (int i = 0; i < lat; i++) for (int j = 0; j < lon; j++)
                    {
                        int a = b + i * (lon + 1) + j, c2 = a + lon + 1;
                        // Two triangles per grid quad between ring i (from a) and ring i+1 (from
                        // c2), sharing the a+1 to c2 edge.
                        T[sub].Add(a); T[sub].Add(c2); T[sub].Add(a + 1); T[sub].Add(a + 1); T[sub].Add(c2); T[sub].Add(c2 + 1);
                    }
            }
            public void Tube(int sub, Vector3 from, Vector3 to, float r0, float r1, int sides)
            {
                // Turns local up onto the from-to direction, so the rings lie across the tube's
                // axis.
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);
                int b = V.Count;
                // Two rings of sides+1 vertices, at from with radius r0 and at to with r1,
                // tapering when the radii differ; no end caps are added.
                for (int k = 0; k < 2; k++) for (int j = 0; j <= sides; j++)
                    {
                        float o = Mathf.PI * 2 * j / sides, rr = k == 0 ? r0 : r1;
                        V.Add((k == 0 ? from : to) + rot * new Vector3(Mathf.Cos(o) * rr, 0, Mathf.Sin(o) * rr));
                        UV.Add(new Vector2(j / (float)sides, k));
                    }
                // For 6 sides this gives 14 vertices and 12 triangles.
                for (int j = 0; j < sides; j++)
                {
                    int a = b + j, c = a + sides + 1;
                    T[sub].Add(a); T[sub].Add(c); T[sub].Add(a + 1); T[sub].Add(a + 1); T[sub].Add(c); T[sub].Add(c + 1);
                }
            }
            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(V); m.SetUVs(0, UV);
                // The submesh count is set before SetTriangles, which rejects a submesh index at
                // or above it.
                m.subMeshCount = T.Length;
                for (int i = 0; i < T.Length; i++) m.SetTriangles(T[i], i);
                m.RecalculateNormals(); m.RecalculateBounds();
                return m;
            }
        }

        // one bee/butterfly
        sealed class Fly { public Transform Root; public Transform WingL, WingR; public Vector3 Target; public float Speed, Phase, Lift; public Material Mat; }

        // rain puddle
        sealed class Puddle { public Vector3 Pos, N; public float Size, Born, Phase; }

        // footprint
        class Print { public Vector3 Pos, Fwd, Normal; public float Born; public int Side; }

        // a snow mesh chunk
        sealed class SnowChunk
        {
            public GameObject Go;
            public Mesh Mesh;
            public Vector3[] Verts;
            public float[] Top;
            public float Retry, Y0;
            public bool Valid;
        }

        sealed class Foot { public GameObject Go; public float Born; }

        // breath puff emitter
        sealed class BreathEmitter { public GameObject Go; public ParticleSystem Ps; public float Next; }

        // colour properties tinted per material, restorable
        sealed class TintSet
        {
            /// <summary>
            /// Mats and Saved share instance-id keys; Saved holds each colour property with its
            /// value from before tinting.
            /// </summary>
            public readonly Dictionary<int, Material> Mats = new Dictionary<int, Material>();
            public readonly Dictionary<int, List<KeyValuePair<string, Color>>> Saved = new Dictionary<int, List<KeyValuePair<string, Color>>>();
            /// <summary>
            /// Static, so each shader's property list is logged once across all TintSets.
            /// </summary>
            static readonly System.Collections.Generic.HashSet<string> LoggedShaders = new System.Collections.Generic.HashSet<string>();
            /// <summary>
            /// Returns true at once for a material already in this set, so f is never applied twice
            /// to a shared material; otherwise true only if the shader had at least one colour
            /// property.
            /// </summary>
            public bool Apply(Material m, Func<string, Color, Color> f)
            {
                if (m == null) return false;
                int id = m.GetInstanceID();
                if (Saved.ContainsKey(id)) return true;           // already tinted, shared material counted once
                Shader sh = m.shader; if (sh == null) return false;
                var s = new List<KeyValuePair<string, Color>>();
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    ShaderPropertyType t = sh.GetPropertyType(i);
                    string nm = sh.GetPropertyName(i);
                    sb.Append(nm).Append(t == ShaderPropertyType.Color ? "(c) " : " ");
                    if (t != ShaderPropertyType.Color) continue;
                    // The original value is saved before f receives the name and old colour and
                    // returns the new one.
                    Color col = m.GetColor(nm);
                    s.Add(new KeyValuePair<string, Color>(nm, col));
                    m.SetColor(nm, f(nm, col));
                }
                if (LoggedShaders.Add(sh.name)) Plugin.Log.LogInfo("Shader properties of " + sh.name + ": " + sb);
                // A material without colour properties is recorded too, so later calls return true
                // for it at once.
                Saved[id] = s; Mats[id] = m;
                return s.Count > 0;
            }
            public void RestoreAll()
            {
                // Writes saved colours back, skipping materials destroyed since; clearing
                // afterwards lets the same materials be tinted again.
                foreach (var kv in Saved)
                {
                    Material m; if (!Mats.TryGetValue(kv.Key, out m) || m == null) continue;
                    foreach (var p in kv.Value) m.SetColor(p.Key, p.Value);
                }
                Saved.Clear(); Mats.Clear();
            }
        }

        // a lit window with its light
        sealed class WinGlow { public GameObject Go; public Light L; }
    }
    // keeps the mod's focus markers from blocking the game's focus spots
    internal sealed class FocusGuardFeature : Feature
    {
        public override string Id { get { return "FocusGuard"; } }
        public override string Title { get { return "Focus guard"; } }
        public override string Description { get { return "Makes sure mod seats never block the game's focus spots (repairs stale entries)."; } }
        protected override bool DefaultEnabled { get { return true; } }

        /// <summary>
        /// Reflection handles into the game's focus controller; any may be null if the member is
        /// not found, and each use checks for that.
        /// </summary>
        static readonly FieldInfo F_Pfc = AccessTools.Field(typeof(PlayerMovementController), "_playerFocusController");
        static readonly FieldInfo F_Cur = AccessTools.Field(typeof(PlayerFocusController), "<CurrentFocusAreaController>k__BackingField");
        static readonly FieldInfo F_Active = AccessTools.Field(typeof(PlayerFocusController), "_activeFocusAreaController");
        static readonly PropertyInfo P_Sel = typeof(PlayerFocusController).GetProperty("IsSelectorOpened");
        /// <summary>
        /// _next paces cleanup to every 0.25 s and _nextLog limits the focus key log to once a
        /// second, both on unscaled time so a time scale of 0 does not stop them.
        /// </summary>
        float _next;
        float _nextLog;

        public override void Tick()
        {
            TextChannelManager tcm = Game.Chat;
            PlayerMovementController pmc = tcm != null ? tcm.MainMovementController : null;
            PlayerFocusController pf = pmc != null && F_Pfc != null ? F_Pfc.GetValue(pmc) as PlayerFocusController : null;
            // Nothing happens until the chat manager, movement controller and focus controller all
            // exist.
            if (pf == null) return;

            bool down = false;
            // Reading input is guarded, so a failing input manager leaves down false.
            try { down = MonoSingleton<InputManager>.I.IsFocusKeyDown; } catch { }
            if (down && Time.unscaledTime >= _nextLog)
            {
                _nextLog = Time.unscaledTime + 1f;
                try
                {
                    FocusAreaController cur = F_Cur != null ? F_Cur.GetValue(pf) as FocusAreaController : null;
                    // One diagnostic line: focus state, selector state, current area and each
                    // non-null area in reach, with mod markers flagged "(mod)".
                    Plugin.Log.LogInfo("Focus key: IsFocus=" + pf.IsFocus + ", selector=" + (P_Sel != null && (bool)P_Sel.GetValue(pf, null)) + ", current=" + (cur != null ? cur.name : "none") + ", areas in reach=[" + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(pf.FocusAreaControllers, (FocusAreaController a) => a != null), (FocusAreaController a) => a.name + (a.GetComponent<TpFocusMarker>() != null ? "(mod)" : "")))) + "]");
                }
                catch { }
            }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            Vector3 me = pmc.transform.position;
            // Null entries are dropped, and entries without TpFocusMarker are otherwise kept. A
            // mod marker is dropped only while the player is not focused, and then when it has no
            // BoxCollider or the player stands outside its box grown by 0.6 in size, 0.3 per side;
            // for a 1 m cube the player stays in reach up to 0.8 m from its centre on each axis.
            pf.FocusAreaControllers.RemoveAll((FocusAreaController a) =>
            {
                if (a == null) return true;
                if (a.GetComponent<TpFocusMarker>() == null || pf.IsFocus) return false;
                var c = a.GetComponent<BoxCollider>();
                if (c == null) return true;
                Bounds b = c.bounds; b.Expand(0.6f);
                return !b.Contains(me);
            });

            if (!pf.IsFocus)
            {
                FocusAreaController cur = F_Cur != null ? F_Cur.GetValue(pf) as FocusAreaController : null;
                bool selected = P_Sel != null && (bool)P_Sel.GetValue(pf, null);
                // With no focus and the selector closed, a current area that is a mod marker no
                // longer in the list is cleared, so it does not stay selected after the player
                // walks away.
                if (!selected && cur != null && cur.GetComponent<TpFocusMarker>() != null && !pf.FocusAreaControllers.Contains(cur))
                {
                    try { F_Cur.SetValue(pf, null); } catch { }
                }
                // Same rule for the active area, using the selector state read above.
                FocusAreaController act = F_Active != null ? F_Active.GetValue(pf) as FocusAreaController : null;
                if (act != null && act.GetComponent<TpFocusMarker>() != null && !selected && !pf.FocusAreaControllers.Contains(act))
                {
                    try { F_Active.SetValue(pf, null); } catch { }
                }
            }
        }
    }
}
