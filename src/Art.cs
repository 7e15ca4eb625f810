using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Shared art helpers: outline shells for props, and focus seats laid over
    /// additional benches.
    /// </summary>
    internal static class Art
    {
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        public static Material OutlineMat(Color c)
        {
            string key = "O" + c;
            Material hit;
            if (Cache.TryGetValue(key, out hit) && hit != null) return hit;

            // A copy of the lit material for this color, with its cull property set.
            Material src = Gfx.Lit(c, 0f, null);
            if (src == null) return null;
            var m = new Material(src) { hideFlags = HideFlags.HideAndDontSave };
            hit = m;
            if (hit.HasProperty("_Cull")) hit.SetFloat("_Cull", 1f);
            if (hit.HasProperty("_SpecColor")) hit.SetColor("_SpecColor", Color.black);
            Cache[key] = hit;
            return hit;
        }

        /// <summary>A shell mesh: outward-grown copy of the original.</summary>
        public static Mesh GrowMesh(Mesh src, float width)
        {
            Vector3[] verts = src.vertices;
            Vector3[] normals = src.normals;

            // Average the normal of every vertex that shares a position, so
            // creases and cube edges stay closed instead of splintering open.
            var byPos = new Dictionary<long, Vector3>();
            System.Func<Vector3, long> key = delegate (Vector3 v)
            {
                return Mathf.RoundToInt(v.x * 400f) * 73856093L
                     ^ Mathf.RoundToInt(v.y * 400f) * 19349663L
                     ^ Mathf.RoundToInt(v.z * 400f) * 83492791L;
            };
            for (int i = 0; i < verts.Length; i++)
            {
                long k = key(verts[i]);
                Vector3 acc;
                byPos.TryGetValue(k, out acc);
                byPos[k] = acc + normals[i];
            }

            var outVerts = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                long k = key(verts[i]);
                outVerts[i] = verts[i] + byPos[k].normalized * width;
            }

            var grown = new Mesh { name = src.name + "_outline", indexFormat = src.indexFormat };
            grown.vertices = outVerts;
            grown.uv = src.uv;
            var tris = new List<int>();
            for (int s = 0; s < src.subMeshCount; s++) tris.AddRange(src.GetTriangles(s));
            grown.SetTriangles(tris, 0);
            grown.RecalculateBounds();
            return grown;
        }

        /// <summary>
        /// Procedural prop with an outline shell.
        /// </summary>
        public static GameObject Obj(string name, Transform parent, Vector3 pos, Quaternion rot,
            Mesh mesh, Color outline, float width, params Material[] mats)
        {
            GameObject g = Gfx.Obj(name, parent, pos, rot, mesh, mats);
            Material osm = OutlineMat(outline);
            if (osm != null && width > 0f)
            {
                var sh = new GameObject(name + "_Outline");
                sh.layer = 2;
                sh.transform.SetParent(g.transform, false);
                sh.AddComponent<MeshFilter>().sharedMesh = GrowMesh(mesh, width);
                var mr = sh.AddComponent<MeshRenderer>();
                mr.sharedMaterial = osm;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            return g;
        }

        /// <summary>A shell child for an existing mesh GameObject, from a
        /// pre-grown copy of that mesh (one GrowMesh per mesh, shared).</summary>
        public static void AddOutline(GameObject g, Mesh grown, Color c)
        {
            Material osm = OutlineMat(c);
            if (osm == null || grown == null) return;
            var sh = new GameObject("Outline");
            sh.layer = g.layer;
            sh.transform.SetParent(g.transform, false);
            sh.AddComponent<MeshFilter>().sharedMesh = grown;
            var mr = sh.AddComponent<MeshRenderer>();
            mr.sharedMaterial = osm;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // ── bench-seat infrastructure ──
        // Focus seating: lay a real FocusAreaController over additional benches,
        // copying the settings and Id of in-game templates onto our own component.
        private static FocusAreaController _tplSettings; // supplies FocusAreaSettings
        private static FocusAreaController _tplId;       // supplies which spot it is
        private static float _nextTpl;
        private static readonly System.Reflection.FieldInfo F_Id =
            typeof(FocusAreaController).GetField("ID", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo F_Settings =
            typeof(FocusAreaController).GetField("_focusAreaSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo F_Point =
            typeof(FocusAreaController).GetField("_playerPoint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo F_Types =
            typeof(FocusAreaSettings).GetField("_focusTypes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo F_Lock =
            typeof(FocusAreaController).GetField("_isLockedPos", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo F_Layer =
            typeof(FocusAreaController).GetField("_isChangeLayerRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        public static float BenchSeatY = -1f; // sit point height above the template bench's base
        public static int SeatLayer = 0;      // layer of the settings template

        private static void FindTemplates()
        {
            if (_tplSettings != null && _tplId != null || Time.unscaledTime < _nextTpl) return;
            _nextTpl = Time.unscaledTime + 5f;
            int best = -1;
            FocusAreaController bestAny = null, bestYoga = null;
            foreach (FocusAreaController c in Object.FindObjectsOfType<FocusAreaController>())
            {
                if (c == null || c.GetComponent<TpFocusMarker>() != null) continue;
                bool yoga = false, classroom = false;
                try { yoga = c.IsYogaOrIsland; classroom = c.IsClassroom; } catch { }
                if (yoga && bestYoga == null) bestYoga = c;
                if (classroom || yoga) continue;
                int n = 0;
                try
                {
                    FocusAreaSettings s = F_Settings != null ? F_Settings.GetValue(c) as FocusAreaSettings : null;
                    System.Collections.IList types = s != null && F_Types != null ? F_Types.GetValue(s) as System.Collections.IList : null;
                    n = types != null ? types.Count : 0;
                }
                catch { }
                // Controllers on or under something named "bench" score higher.
                bool park = false;
                try
                {
                    var par = c.transform.parent;
                    string pname = par != null ? par.name.ToLowerInvariant() : "";
                    park = pname.Contains("bench") || c.name.ToLowerInvariant().Contains("bench");
                }
                catch { }
                if (park) n += 100;
                if (n > best) { best = n; bestAny = c; }
            }
            if (bestYoga == null) bestYoga = bestAny;
            _tplSettings = bestAny;
            _tplId = bestYoga;
            if (bestAny != null) SeatLayer = bestAny.gameObject.layer;
            // Measure how high above the template bench's lowest renderer the player sits.
            try
            {
                UnityEngine.Transform pt = bestAny != null && F_Point != null ? F_Point.GetValue(bestAny) as Transform : null;
                Transform root = bestAny != null ? (bestAny.transform.parent != null ? bestAny.transform.parent : bestAny.transform) : null;
                if (pt != null && root != null)
                {
                    float meshMin = float.MaxValue;
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
                        if (r != null && r.enabled) meshMin = Mathf.Min(meshMin, r.bounds.min.y);
                    if (meshMin < float.MaxValue)
                    {
                        BenchSeatY = pt.position.y - meshMin;
                        Plugin.Log.LogInfo("Focus seat: bench sit point is " + BenchSeatY.ToString("0.00") + " m above the bench base.");
                    }
                }
            }
            catch { }
            Plugin.Log.LogInfo("Focus seat templates: settings=" + (bestAny != null ? (bestAny.transform.parent != null ? bestAny.transform.parent.name + "/" : "") + bestAny.name + " (score " + best + ")" : "none") + ", id from=" + (bestYoga != null ? bestYoga.name : "none"));
        }

        public static void FindTemplatesPublic() { FindTemplates(); }

        /// <summary>
        /// Add a focus-seat area at a child-local pose of a prop. Returns false
        /// (logged) if no working template exists.
        /// </summary>
        public static bool AddFocusSeat(Transform parent, Vector3 localPos, Quaternion localRot,
            Vector3 triggerSize, Vector3 triggerCenter)
        {
            try
            {
                FindTemplates();
                if (_tplSettings == null || _tplId == null || F_Id == null || F_Settings == null || F_Point == null)
                {
                    Plugin.Log.LogWarning("Focus seat: no template (settings=" + (_tplSettings != null) + ", id=" + (_tplId != null) + ", fields=" + (F_Id != null && F_Settings != null && F_Point != null) + ").");
                    return false;
                }

                var go = new GameObject("TP_FocusSeat");
                go.layer = SeatLayer;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = localPos;
                go.transform.localRotation = localRot;
                var col = go.AddComponent<BoxCollider>();
                col.isTrigger = true;
                col.center = triggerCenter;
                col.size = triggerSize;
                go.AddComponent<TpFocusMarker>();

                FocusAreaController fc = go.AddComponent<FocusAreaController>();
                F_Id.SetValue(fc, F_Id.GetValue(_tplId));
                F_Settings.SetValue(fc, F_Settings.GetValue(_tplSettings));
                F_Point.SetValue(fc, go.transform);
                if (F_Lock != null) F_Lock.SetValue(fc, true);
                if (F_Layer != null && _tplSettings != null) F_Layer.SetValue(fc, F_Layer.GetValue(_tplSettings));
                Plugin.Log.LogInfo("Focus seat placed: layer " + SeatLayer + ", id " + F_Id.GetValue(fc));
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Focus seat failed: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Marks our own focus seats, so the template search skips them.
    /// </summary>
    internal sealed class TpFocusMarker : MonoBehaviour { }

    /// <summary>
    /// Flickers a flame: noisy scale stretch and a gentle sway.
    /// </summary>
    internal sealed class FlameWobble : MonoBehaviour
    {
        public float Phase;
        public float Speed = 1f;
        public float Amount = 0.1f;
        public float Sway = 5f;
        private Vector3 _baseScale;

        private void Awake()
        {
            _baseScale = transform.localScale;
            Phase += Random.value * 20f;
        }

        private void Update()
        {
            float t = Time.time * Speed + Phase;
            float noise = Mathf.PerlinNoise(t * 1.3f, Phase) * 0.6f
                        + Mathf.PerlinNoise(t * 3.1f, Phase + 4f) * 0.4f;
            float d = noise - 0.5f;
            transform.localScale = new Vector3(
                _baseScale.x * (1f + d * Amount),
                _baseScale.y * (1f + d * Amount * 2.4f),
                _baseScale.z * (1f + d * Amount));
            transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 2.1f) * Sway, 0f, Mathf.Sin(t * 1.7f + 1f) * Sway);
        }
    }

    /// <summary>
    /// Fireflies drifting and pulsing inside a jar.
    /// </summary>
    internal sealed class JarFireflies : MonoBehaviour
    {
        private const int PhasesPerFly = 7;

        public Vector3 Center = new Vector3(0f, 0.15f, 0f);
        public Vector3 Radius = new Vector3(0.09f, 0.1f, 0.09f);
        private Transform[] _flies;
        private Renderer[] _renderers;
        private float[] _phases;

        public void Init(Transform[] flies)
        {
            _flies = flies;
            _renderers = new Renderer[flies.Length];
            _phases = new float[flies.Length * PhasesPerFly];
            for (int i = 0; i < flies.Length; i++)
            {
                _renderers[i] = flies[i].GetComponent<Renderer>();
                for (int k = 0; k < PhasesPerFly; k++)
                    _phases[i * PhasesPerFly + k] = Random.Range(0f, 6.28f);
            }
        }

        private void Update()
        {
            if (_flies == null) return;
            float t = Time.time;
            for (int i = 0; i < _flies.Length; i++)
            {
                if (_flies[i] == null) continue;
                int p = i * PhasesPerFly;
                var offset = new Vector3(
                    Mathf.Sin(t * (0.5f + 0.07f * i) + _phases[p]) * Radius.x,
                    Mathf.Sin(t * (0.43f + 0.05f * i) + _phases[p + 1]) * Radius.y,
                    Mathf.Sin(t * (0.37f + 0.06f * i) + _phases[p + 2]) * Radius.z);
                _flies[i].localPosition = Center + offset;

                float pulse = 0.25f + 0.75f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(t * (0.9f + 0.13f * i) + _phases[p + 3]), 2f);
                GlowBillboard glow = _flies[i].GetComponent<GlowBillboard>();
                if (glow != null) glow.Base = new Color(0.85f, 1f, 0.45f, 0.9f * pulse);
                if (_renderers[i] != null) _renderers[i].material.color = new Color(0.85f, 1f, 0.45f, 0.9f * pulse);
            }
        }
    }

    /// <summary>
    /// Drops destroyed focus areas from the player's focus list before it updates.
    /// </summary>
    [HarmonyPatch(typeof(PlayerFocusController), "Update")]
    internal static class FocusListCleanPatch
    {
        private static void Prefix(PlayerFocusController __instance)
        {
            try
            {
                if (__instance.FocusAreaControllers != null)
                    __instance.FocusAreaControllers.RemoveAll(x => x == null);
            }
            catch { }
        }
    }
}
