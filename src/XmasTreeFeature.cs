/*
 * Shows a decorated Christmas tree with presents at one saved world position while the season
 * feature reports winter and the local player is within 140 units of it. The spot is set or
 * cleared by the /xmastree command and stored as "x;y;z" text in a config entry. The host sends
 * the spot to other players every 30 seconds and after each change, and non-hosts show the host's
 * spot instead of their own. Tick builds the tree once from an imported mesh when one is
 * available, otherwise procedurally, and tears it down whenever any condition fails. Between the
 * once-a-second checks it only animates the point-light intensities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TogetherPlus
{
    /// <summary>
    /// Winter: a lovingly modelled, glowing Christmas tree with a gift
    /// pile. One spot, chosen with /xmastree here, shown to everyone.
    /// </summary>
    internal sealed class XmasTreeFeature : Feature
    {
        public override string Id
        {
            get { return "XmasTree"; }
        }
        public override string Title
        {
            get { return "Christmas tree"; }
        }
        public override string Description
        {
            get { return "Winter: a decorated tree with presents at a spot you pick (/xmastree here). The host's spot is shared."; }
        }

        /// <summary>
        /// Saved spot as "x;y;z" with two decimals in invariant culture; an empty or malformed
        /// value means no local tree.
        /// </summary>
        public ConfigEntry<string> Pos;

        /// <summary>
        /// Root of the built tree. Every built part is parented under it, so destroying it removes
        /// the whole tree.
        /// </summary>
        private GameObject _tree;
        /// <summary>
        /// Position the current tree was built at. Tick compares it with the wanted spot to decide
        /// whether to rebuild.
        /// </summary>
        private Vector3 _built;
        /// <summary>
        /// True once a position from the host has arrived; cleared by a host message that has fewer
        /// than four parts.
        /// </summary>
        private bool _hasHost;
        private Vector3 _hostPos;
        /// <summary>
        /// Both timers are in unscaled time, so pausing or changing the time scale does not stall
        /// broadcasting or the visibility checks.
        /// </summary>
        private float _nextCast;
        private float _nextCheck;
        /// <summary>
        /// Point lights under the tree, kept for Flicker. Clear only empties the list because the
        /// lights die with _tree.
        /// </summary>
        private readonly List<Light> _lights = new List<Light>();
        /// <summary>
        /// Materials and meshes created for the model tree that are not in the tree hierarchy, so
        /// Clear must destroy them itself.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        /// <summary>
        /// Needle material shared by every build and every instance. It is not in _owned, so it
        /// outlives Clear.
        /// </summary>
        private static Material _needle;
        /// <summary>
        /// Dark green outline colour for the procedural parts and for the model tree's outline.
        /// </summary>
        private static readonly Color TreeLine = new Color(0.03f, 0.13f, 0.07f);

        protected override void BindSettings(ConfigFile cfg)
        {
            Pos = Bind(cfg, "Position", "", "Saved spot (x;y;z). Set it in the game with /xmastree here.");
        }

        public override void OnDisabled()
        {
            // Disabling the feature removes the tree at once. Pos is kept, so enabling it again
            // rebuilds the tree at the same place.
            Clear();
        }

        private void Clear()
        {
            // _tree is set to null straight away so that the next Tick sees no tree and builds a
            // fresh one, whether or not the destroy has finished yet.
            if (_tree != null) Object.Destroy(_tree);
            _tree = null;
            _lights.Clear();
            foreach (Object o in _owned) if (o != null) Object.Destroy(o);
            _owned.Clear();
        }

        public void SetHost(Vector3 p)
        {
            _hasHost = true;
            _hostPos = p;
        }

        private bool Current(out Vector3 p)
        {
            // A non-host that has heard from the host uses the host's spot and ignores its own
            // saved one. The host, or a client that has heard nothing, falls back to Pos.
            if (_hasHost && !GtNet.IsHost)
            {
                p = _hostPos;
                return true;
            }
            return TryParse(Pos.Value, out p);
        }

        // The saved spot as PlaceHere writes it: "x;y;z".
        private static bool TryParse(string s, out Vector3 p)
        {
            p = Vector3.zero;
            // A null value is treated as empty. Splitting "" gives a single element, so an empty
            // Pos fails the length check.
            string[] v = (s ?? "").Split(';');
            float x, y, z;
            // Exactly three parts are required, and invariant culture is used so that "1.50"
            // parses the same in comma-decimal locales. On failure p stays zero.
            if (v.Length != 3
                || !float.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(v[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            p = new Vector3(x, y, z);
            return true;
        }

        public void PlaceHere()
        {
            Transform self = Game.SelfTransform();
            if (self == null) return;
            // The tree goes 2.5 units in front of the player. If the player's transform is not
            // available yet, nothing is saved.
            Vector3 spot = self.position + self.forward * 2.5f;
            RaycastHit hit;
            // Casts down from 4 units above the spot over 12 units, which finds ground from 4
            // above to 8 below. The mask ~4 leaves out layer 2, which the tree's parts are put on,
            // so an old tree cannot be hit. On a miss the unsnapped spot is kept.
            if (Physics.Raycast(spot + Vector3.up * 4f, Vector3.down, out hit, 12f, ~4,
                QueryTriggerInteraction.Ignore))
            {
                spot = hit.point;
            }
            // Written in the same "0.00" invariant format that TryParse reads back.
            Pos.Value = spot.x.ToString("0.00", CultureInfo.InvariantCulture) + ";" + spot.y.ToString("0.00", CultureInfo.InvariantCulture)
                        + ";" + spot.z.ToString("0.00", CultureInfo.InvariantCulture);
            // Forces a rebuild at the new spot on the next visibility check. The host also sends
            // the spot at once instead of waiting up to 30 seconds.
            Clear();
            if (GtNet.IsHost) Broadcast();
            Game.Say("Christmas tree placed. It shows in winter. (/xmastree remove to delete it)", 3.2f);
        }

        public void Remove()
        {
            // An empty Pos makes TryParse fail, so the local tree stays gone.
            Pos.Value = "";
            Clear();
            // The host sends a bare "X" with no coordinates. Because it has fewer than four parts,
            // OnRemote on the receiving side clears the host spot, and those players fall back to
            // their own saved spot.
            if (GtNet.IsHost) GtNet.Send("X");
            Game.Say("Christmas tree removed.", 3.2f);
        }

        private void Broadcast()
        {
            Vector3 p;
            // Sends nothing while the host has no valid spot. In that case clients keep whatever
            // host spot they last received.
            if (!TryParse(Pos.Value, out p)) return;
            // Message layout is "X|x|y|z", which OnRemote reads from parts 1 to 3.
            GtNet.Send("X|" + p.x.ToString("0.00", CultureInfo.InvariantCulture) + "|" + p.y.ToString("0.00", CultureInfo.InvariantCulture)
                              + "|" + p.z.ToString("0.00", CultureInfo.InvariantCulture));
        }

        public void OnRemote(string[] parts)
        {
            // Fewer than four parts, as in Remove's bare "X", clears the host spot. A message with
            // unparsable coordinates leaves the previous host spot unchanged.
            if (parts.Length < 4) { _hasHost = false; return; }
            float x, y, z;
            if (float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(parts[3], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                SetHost(new Vector3(x, y, z));
            }
        }

        public override void Tick()
        {
            if (Time.unscaledTime >= _nextCast)
            {
                // The host re-sends its spot every 30 seconds, so players who join later still get
                // it. Tick runs this even when the tree is hidden.
                _nextCast = Time.unscaledTime + 30f;
                if (GtNet.IsHost) Broadcast();
            }

            // The full visibility and build check runs at most once per second. On the frames in
            // between only the lights are animated.
            if (Time.unscaledTime < _nextCheck)
            {
                Flicker();
                return;
            }
            _nextCheck = Time.unscaledTime + 1f;

            SeasonFeature season = Plugin.Get<SeasonFeature>();
            Vector3 p;
            // Winter, an enabled season feature and a valid spot are all required. Any failure
            // tears the tree down.
            bool show = season != null && season.Enabled.Value && season.CurrentName == "winter"
                        && Current(out p);
            if (!show)
            {
                Clear();
                return;
            }
            // Called again because p is not definitely assigned after the short-circuited &&
            // above. When show is true this call returns the same spot.
            Current(out p);

            Transform self = Game.SelfTransform();
            if (self == null) return;
            // Compared as squared distance: 140 × 140 = 19600, so a player farther than 140 units
            // away has no tree built.
            bool near = (self.position - p).sqrMagnitude < 140f * 140f;
            if (!near)
            {
                Clear();
                return;
            }
            // A spot that moved more than 0.1 units (squared 0.01) since the build, such as a new
            // host spot, causes a rebuild.
            if (_tree != null && (_built - p).sqrMagnitude > 0.01f)
            {
                Clear();
            }
            if (_tree == null)
            {
                // _built is set only after a successful build. If the build fails, the partial
                // tree is removed and the next check, one second later, tries again.
                try { Build(p); _built = p; }
                catch (Exception ex) { Plugin.Log.LogWarning("Tree build failed: " + ex.Message); Clear(); }
            }
        }

        private void Flicker()
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                if (_lights[i] != null)
                {
                    // Perlin noise of roughly 0 to 1 gives an intensity of about 0.8 to 1.05. The
                    // second coordinate, i × 7.3, gives each light its own noise track so they do
                    // not pulse together.
                    _lights[i].intensity = 0.8f + 0.25f * Mathf.PerlinNoise(Time.time * 1.6f, i * 7.3f);
                }
            }
        }

        private void Build(Vector3 p)
        {
            // An imported mesh, when present, takes priority over the procedural tree below.
            Mesh model = Models.Get("m_xmas");
            if (model != null)
            {
                BuildModel(p, model);
                return;
            }
            _tree = new GameObject("TP_XmasTree");
            _tree.transform.position = p;
            Transform root = _tree.transform;
            // The fixed seed 77 places snow, baubles and gifts the same way on every build and on
            // every machine. rr returns a value from a up to b.
            System.Random rnd = new System.Random(77);
            Func<float, float, float> rr = delegate(float a, float b)
            {
                return a + (float)rnd.NextDouble() * (b - a);
            };

            // Tapered trunk of a real pine
            MB trunk = new MB(1);
            // A tube 1.3 units tall that narrows from radius 0.36 at the base to 0.24 at the top.
            trunk.Tube(0, Vector3.zero, new Vector3(0f, 1.3f, 0f), 0.36f, 0.24f, 12, true);
            Art.Obj("Trunk", root, Vector3.zero, Quaternion.identity, trunk.ToMesh("tree_trunk", false),
                new Color(0.16f, 0.08f, 0.04f), 0.03f, new Material[] { Gfx.Lit(new Color(0.45f, 0.28f, 0.16f), 0.03f) });

            // Branch whorls: alternating four and five armed, thinning and rising
            MB whorls = new MB(2);
            List<Vector2[]> profs = new List<Vector2[]>();
            // Five whorls, indexed together: wy is each whorl's base height, wF its outer radius
            // and wh its height. For example, whorl 0 starts at 0.75, reaches radius 2.45 and ends
            // in a point at 0.75 + 1.75 = 2.5.
            float[] wy = { 0.75f, 1.95f, 3.05f, 4.05f, 4.95f };
            float[] wF = { 2.45f, 2.0f, 1.58f, 1.15f, 0.72f };
            float[] wh = { 1.75f, 1.65f, 1.5f, 1.35f, 1.5f };
            for (int w = 0; w < wy.Length; w++)
            {
                float y0 = wy[w], f = wF[w], h = wh[w];
                // Nine-point outline from the trunk out to the rim and back up to the tip. Index 3
                // is the rim at full radius f, and indices 3 to 8 slope up and inward. It is
                // lathed around the Y axis.
                Vector2[] prof =
                {
                    new Vector2(0.06f, y0 + 0.05f), new Vector2(f * 0.5f, y0 - 0.05f), new Vector2(f * 0.92f, y0 - 0.02f),
                    new Vector2(f, y0 + 0.10f), new Vector2(f * 0.88f, y0 + h * 0.28f), new Vector2(f * 0.66f, y0 + h * 0.50f),
                    new Vector2(f * 0.42f, y0 + h * 0.72f), new Vector2(f * 0.20f, y0 + h * 0.90f), new Vector2(0.02f, y0 + h)
                };
                // w % 2 alternates between submesh 0 and submesh 1, which get the two green
                // materials below.
                whorls.Lathe(w % 2, Vector3.zero, prof, 30);
                profs.Add(prof);
            }
            // profR gives the widest pre-ruffle canopy radius at height y over every whorl segment
            // that spans y, and never less than 0.05. Example: at y = 1.0 whorl 0's segment from
            // (2.45, 0.85) to (2.156, 1.24) gives t ≈ 0.385, so the radius is about 2.34.
            Func<float, float> profR = delegate(float y)
            {
                float best = 0.05f;
                foreach (Vector2[] pr in profs)
                {
                    for (int i = 0; i + 1 < pr.Length; i++)
                    {
                        float a = pr[i].y, b = pr[i + 1].y;
                        // Skips segments that do not cover y, and nearly flat segments, to avoid
                        // dividing by almost zero.
                        if (y < Mathf.Min(a, b) || y > Mathf.Max(a, b) || Mathf.Abs(b - a) < 0.0001f) continue;
                        best = Mathf.Max(best, Mathf.Lerp(pr[i].x, pr[i + 1].x, (y - a) / (b - a)));
                    }
                }
                return best;
            };
            Mesh fir = whorls.ToMesh("tree_fir", false);
            // Soften the flat cut ends with a touch of sideways droop
            Vector3[] fv = fir.vertices;
            for (int i = 0; i < fv.Length; i++)
            {
                float ang = Mathf.Atan2(fv[i].z, fv[i].x);
                // A nine-lobed wave around the trunk scales the radius by up to ±9%. It is
                // weighted by distance / 2.2, so vertices near the axis barely move and those
                // beyond 2.2 get the full effect.
                float ruffle = 1f + 0.09f * Mathf.Cos(ang * 9f + fv[i].y * 1.7f) * Mathf.Clamp01(fv[i].magnitude / 2.2f);
                fv[i].x *= ruffle;
                fv[i].z *= ruffle;
                // Lowers the vertex by up to 0.12 only where the same wave is positive, which
                // makes the lobes droop.
                fv[i].y += -0.12f * Mathf.Clamp01(Mathf.Cos(ang * 9f + fv[i].y * 1.7f)) * Mathf.Clamp01(fv[i].magnitude / 2.4f);
            }
            fir.vertices = fv;
            fir.RecalculateNormals();
            fir.RecalculateBounds();
            Art.Obj("Branches", root, Vector3.zero, Quaternion.identity, fir, TreeLine, 0.045f,
                new Material[] { Gfx.Lit(new Color(0.16f, 0.46f, 0.22f), 0.08f), Gfx.Lit(new Color(0.12f, 0.38f, 0.19f), 0.08f) });

            // Applies the same displacement as the vertex loop above to any point. Decorations
            // placed from profR or from the profiles then stay on the ruffled branch surface
            // instead of floating or sinking.
            Func<Vector3, Vector3> ruffle2 = delegate(Vector3 v)
            {
                float ang = Mathf.Atan2(v.z, v.x);
                float d = v.magnitude;
                float ruf = 1f + 0.09f * Mathf.Cos(ang * 9f + v.y * 1.7f) * Mathf.Clamp01(d / 2.2f);
                float rup = -0.12f * Mathf.Clamp01(Mathf.Cos(ang * 9f + v.y * 1.7f)) * Mathf.Clamp01(d / 2.4f);
                return new Vector3(v.x * ruf, v.y + rup, v.z * ruf);
            };

            // Snow that settles on top of the branches, not a hat on the tip
            MB snow = new MB(1);
            for (int s = 0; s < 34; s++)
            {
                // Snow patches take the five profiles in turn.
                Vector2[] prof = profs[s % profs.Count];
                // seg is 3 + a whole number from 0 to 3, so segments 3 to 6 are used. These are
                // the upper slope from the rim toward the tip, and seg + 1 never passes the last
                // of the nine points.
                int seg = 3 + (int)rr(0f, prof.Length - 5.01f);
                float k = rr(0.1f, 0.9f);
                float a = rr(0f, 6.28f);
                float rad = Mathf.Lerp(prof[seg].x, prof[seg + 1].x, k);
                float y = Mathf.Lerp(prof[seg].y, prof[seg + 1].y, k);
                // Pulled in to 0.97 of the radius so each flat patch sits into the needles. It is
                // turned by its angle around the trunk.
                snow.Ellipsoid(0, ruffle2(new Vector3(Mathf.Cos(a) * rad * 0.97f, y + 0.02f, Mathf.Sin(a) * rad * 0.97f)),
                    new Vector3(rr(0.22f, 0.36f), rr(0.05f, 0.08f), rr(0.2f, 0.3f)), Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f),
                    10, 6, 0.1f, s);
            }
            Gfx.Obj("Snow", root, Vector3.zero, Quaternion.identity, snow.ToMesh("tree_snow", false),
                new Material[] { Gfx.Lit(new Color(0.97f, 0.98f, 1f), 0.1f) });

            // A tinsel chain, winding the whole cone from the star to the skirt
            MB garland = new MB(1);
            Vector3 pg = Vector3.zero;
            bool hasPg = false;
            // 91 samples give 90 tube segments. The chain rises from y = 1 to 6 over 5.5 turns and
            // stays 0.02 outside 99% of the canopy radius.
            for (int g = 0; g <= 90; g++)
            {
                float c = g / 90f;
                float y = 1f + c * 5f;
                float ang = c * Mathf.PI * 2f * 5.5f;
                float rad = profR(y) * 0.99f + 0.02f;
                Vector3 pt = ruffle2(new Vector3(Mathf.Cos(ang) * rad, y, Mathf.Sin(ang) * rad));
                // The first sample only records a start point, because a segment needs two ends.
                if (hasPg) garland.Tube(0, pg, pt, 0.05f, 0.05f, 5, false);
                pg = pt;
                hasPg = true;
            }
            Gfx.Obj("Garland", root, Vector3.zero, Quaternion.identity, garland.ToMesh("tree_garland", false),
                new Material[] { Gfx.Glowing(new Color(1f, 0.82f, 0.34f), 0.7f) });

            // Baubles wired onto the branch tips
            Color[] baubleCols = { new Color(0.86f, 0.12f, 0.16f), new Color(1f, 0.78f, 0.28f), new Color(0.22f, 0.45f, 0.92f), new Color(0.92f, 0.92f, 0.95f) };
            MB bulbs = new MB(baubleCols.Length);
            for (int b = 0; b < 46; b++)
            {
                // Baubles go to the five whorls in turn, hang within 0.5 above each whorl's base,
                // and take the four colours in turn through submesh b % 4.
                int band = b % wy.Length;
                float ang = rr(0f, 6.28f);
                float y = wy[band] + rr(0f, 0.5f);
                float rad = profR(y) * 0.99f;
                Vector3 at = ruffle2(new Vector3(Mathf.Cos(ang) * rad, y, Mathf.Sin(ang) * rad));
                bulbs.Ellipsoid(b % baubleCols.Length, at, new Vector3(0.14f, 0.15f, 0.14f), Quaternion.identity, 12, 9, 0f, 0);
                // The short hanger wire goes into submesh 1, so it uses the second bauble colour.
                bulbs.Tube(1, at + new Vector3(0f, 0.14f, 0f), at + new Vector3(0f, 0.20f, 0f), 0.02f, 0.02f, 5, false);
            }
            List<Material> bmats = new List<Material>();
            foreach (Color bc in baubleCols) bmats.Add(Gfx.Glowing(bc, 0.35f));
            Art.Obj("Baubles", root, Vector3.zero, Quaternion.identity, bulbs.ToMesh("tree_baubles", false),
                new Color(0.12f, 0.05f, 0.05f), 0.012f, bmats.ToArray());

            // Star with a real point count, glowing at the very top
            MB star = new MB(1);
            Vector3 center = new Vector3(0f, 6.6f, 0f);
            Vector3 front = center + new Vector3(0f, 0f, 0.16f);
            Vector3 back = center - new Vector3(0f, 0f, 0.16f);
            for (int i = 0; i < 10; i++)
            {
                // Ten triangles around a centre at 6.6. Even steps run from an outer point (0.46)
                // to an inner notch (0.19) and odd steps run back, which makes five points. The
                // +90° start makes the first point face straight up.
                float a0 = i * 36f * Mathf.Deg2Rad + Mathf.PI / 2f;
                float a1 = (i + 1) * 36f * Mathf.Deg2Rad + Mathf.PI / 2f;
                float r0 = i % 2 == 0 ? 0.46f : 0.19f;
                float r1 = i % 2 == 0 ? 0.19f : 0.46f;
                Vector3 e0 = center + new Vector3(Mathf.Cos(a0) * r0, Mathf.Sin(a0) * r0, 0f);
                Vector3 e1 = center + new Vector3(Mathf.Cos(a1) * r1, Mathf.Sin(a1) * r1, 0f);
                // Each rim edge is fanned to a front and a back apex 0.16 off the centre. The back
                // triangle has its winding reversed so both faces point outward.
                star.Tri(0, front, e0, e1, Vector2.zero, Vector2.zero, Vector2.zero);
                star.Tri(0, back, e1, e0, Vector2.zero, Vector2.zero, Vector2.zero);
            }
            Art.Obj("Star", root, Vector3.zero, Quaternion.identity, star.ToMesh("tree_star", false),
                new Color(0.6f, 0.4f, 0.05f), 0.02f, new Material[] { Gfx.Glowing(new Color(1f, 0.9f, 0.45f), 2f) });
            Gfx.GlowSprite(root, new Vector3(0f, 6.6f, 0f), 2.6f, new Color(1f, 0.85f, 0.4f, 0.4f), 0.15f);

            // Fairy lights: glowing beads tracking the cone, wired by a pair
            // of dark wire strands the bulbs hang from, with a few point lights.
            Color[] fairyCols = { new Color(1f, 0.85f, 0.50f), new Color(1f, 0.50f, 0.45f), new Color(0.6f, 0.85f, 1f) };
            MB[] fairy = new MB[fairyCols.Length];
            for (int i = 0; i < fairy.Length; i++) fairy[i] = new MB(1);
            MB wire = new MB(1);
            // Two strands of lights, indexed together: the number of turns, the start angle in
            // radians, and the lowest and highest height.
            float[] fairyT = { 5.2f, 6.4f };
            float[] fairyHead = { 0f, 2.4f };
            float[] fairyLow = { 0.95f, 1.15f };
            float[] fairyHigh = { 6.05f, 5.85f };
            int bn = 0;
            for (int row = 0; row < 2; row++)
            {
                // About 44 samples per turn: (int)(5.2 × 44) = 228 for the first row and (int)(6.4
                // × 44) = 281 for the second.
                int strands = (int)(fairyT[row] * 44);
                Vector3 prevAt = Vector3.zero;
                bool hasPrev = false;
                for (int s = 0; s <= strands; s++)
                {
                    float f = s / (float)strands;
                    float y = Mathf.Lerp(fairyLow[row], fairyHigh[row], f);
                    float head = fairyHead[row] + f * fairyT[row] * Mathf.PI * 2f;
                    // A sawtooth of f × turns × 7 drives a half sine, so the wire sags up to 0.11
                    // seven times per turn between the points where it hangs.
                    float drop = Mathf.Sin(f * fairyT[row] * 7f % 1f * Mathf.PI) * 0.11f;
                    float ey = y - drop;
                    float rad = profR(ey) * 0.995f + 0.035f;
                    Vector3 at = ruffle2(new Vector3(Mathf.Cos(head) * rad, ey, Mathf.Sin(head) * rad));
                    if (hasPrev) wire.Tube(0, prevAt, at, 0.012f, 0.012f, 4, false);
                    prevAt = at;
                    hasPrev = true;
                    // Every sample adds wire, but only every third sample (s % 3 == 1) gets a
                    // bead. That is 76 beads on the first row and 94 on the second.
                    if (s % 3 != 1) continue;
                    // bn counts beads over both rows, so colours run on without restarting at the
                    // second row.
                    int color = bn % fairyCols.Length;
                    ++bn;
                    fairy[color].Ellipsoid(0, at - new Vector3(0f, 0.04f, 0f), new Vector3(0.055f, 0.075f, 0.055f), Quaternion.identity, 8, 6, 0f, 0);
                    // A soft glow under some beads only, to keep the tree readable.
                    if (bn % 2 == 0)
                    {
                        // Pushed 2% outward from the trunk and down 0.04 so that the glow sits in
                        // front of the bead.
                        Vector3 gv = at * 1.02f - new Vector3(0f, 0.04f, 0f);
                        Gfx.GlowSprite(root, gv, 0.5f, new Color(fairyCols[color].r, fairyCols[color].g, fairyCols[color].b, 0.4f), 0.1f);
                    }
                }
            }
            Gfx.Obj("LightWire", root, Vector3.zero, Quaternion.identity, wire.ToMesh("tree_wire", false),
                new Material[] { Gfx.Lit(new Color(0.07f, 0.16f, 0.08f), 0.02f) });
            for (int i = 0; i < fairy.Length; i++)
            {
                // Each colour is a separate object with its own blink component and phase, so the
                // three colours twinkle out of step.
                GameObject fg = Gfx.Obj("Fairy" + i, root, Vector3.zero, Quaternion.identity, fairy[i].ToMesh("tree_fairy" + i, false),
                    new Material[] { Gfx.Glowing(fairyCols[i], 1.6f) });
                FairyBlink tw = fg.AddComponent<FairyBlink>();
                tw.Color = fairyCols[i];
                tw.Phase = i * 2.1f;
                // Beads cast no shadows, and neither do the lights below.
                fg.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            for (int i = 0; i < 10; i++)
            {
                GameObject lgo = new GameObject("Light");
                lgo.transform.SetParent(root, false);
                // Ten lights spiral with a step of 2.1 rad at radius 1.4, rising from 1.3 to 1.3 +
                // 9 × 0.52 = 5.98. The three lowest reach 7 units and the rest reach 5.
                lgo.transform.localPosition = new Vector3(Mathf.Cos(i * 2.1f) * 1.4f, 1.3f + i * 0.52f, Mathf.Sin(i * 2.1f) * 1.4f);
                Light li = lgo.AddComponent<Light>();
                li.type = LightType.Point;
                li.color = fairyCols[i % 3];
                li.range = i < 3 ? 7f : 5f;
                li.intensity = 0.95f;
                li.shadows = LightShadows.None;
                _lights.Add(li);
            }

            // Gifts, with proper lids, bows, and collers so the joins darken.
            Color[] paper = { new Color(0.8f, 0.14f, 0.17f), new Color(0.18f, 0.48f, 0.82f), new Color(0.22f, 0.64f, 0.34f), new Color(0.9f, 0.74f, 0.22f), new Color(0.6f, 0.3f, 0.7f), new Color(0.94f, 0.94f, 0.92f) };
            MB pkg = new MB(paper.Length + 1);
            // The ribbon submesh comes after the six paper colours. It uses the extra gold
            // material added to pm below.
            int ribbon = paper.Length;
            for (int i = 0; i < 9; i++)
            {
                // Nine gifts are spaced evenly around the trunk with ±0.2 rad of jitter, 1.75 to
                // 2.75 units out. Setting y to half the height puts each box on the ground.
                float ang = i / 9f * 6.28f + rr(-0.2f, 0.2f);
                float dist = rr(1.75f, 2.75f);
                Vector3 size = new Vector3(rr(0.45f, 0.8f), rr(0.35f, 0.62f), rr(0.45f, 0.8f));
                Vector3 pos = new Vector3(Mathf.Cos(ang) * dist, size.y / 2f, Mathf.Sin(ang) * dist);
                Quaternion rot = Quaternion.Euler(0f, rr(0f, 90f), 0f);
                pkg.Box(i % paper.Length, pos, size, rot);
                // a ribboned collar right where the join sits, shadowing it
                pkg.Box(ribbon, pos + new Vector3(0f, 0.003f, 0f), new Vector3(size.x * 1.04f, size.y * 1.02f, size.z * 0.15f), rot);
                pkg.Box(ribbon, pos + new Vector3(0f, 0.003f, 0f), new Vector3(size.x * 0.15f, size.y * 1.02f, size.z * 1.04f), rot);
                // a two-loop bow
                Vector3 bowAt = pos + new Vector3(0f, size.y / 2f + 0.06f, 0f);
                // Two bow loops either side of the top, tilted ±25° and turned with the box.
                pkg.Ellipsoid(ribbon, bowAt + rot * new Vector3(0.1f, 0f, 0f), new Vector3(0.11f, 0.06f, 0.06f), rot * Quaternion.Euler(0f, 0f, 25f), 8, 6, 0f, 0);
                pkg.Ellipsoid(ribbon, bowAt + rot * new Vector3(-0.1f, 0f, 0f), new Vector3(0.11f, 0.06f, 0.06f), rot * Quaternion.Euler(0f, 0f, -25f), 8, 6, 0f, 0);
                GameObject col = new GameObject("PresentBody");
                col.transform.SetParent(root, false);
                BoxCollider bc = col.AddComponent<BoxCollider>();
                bc.center = pos;
                // A collider slightly smaller than the box, on layer 2, so players bump into gifts
                // but the placement raycast skips them.
                bc.size = size * 0.95f;
                col.layer = 2;
            }
            List<Material> pm = new List<Material>();
            foreach (Color pp in paper) pm.Add(Gfx.Lit(pp, 0.2f));
            pm.Add(Gfx.Lit(new Color(1f, 0.88f, 0.5f), 0.3f));
            Art.Obj("Presents", root, Vector3.zero, Quaternion.identity, pkg.ToMesh("tree_presents", false),
                new Color(0.1f, 0.06f, 0.05f), 0.012f, pm.ToArray());

            GameObject box = new GameObject("Solid");
            box.transform.SetParent(root, false);
            Gfx.Cylinder(box, new Vector3(0f, 0.8f, 0f), 0.6f, 1.6f, 12);
            box.layer = 2;
            // Moves the whole tree hierarchy onto layer 2. PlaceHere's ~4 mask then ignores it.
            Gfx.SetLayer(_tree, 2);
        }

        private void BuildModel(Vector3 p, Mesh mesh)
        {
            _tree = new GameObject("TP_XmasTree");
            _tree.transform.position = p;
            Transform root = _tree.transform;
            Texture2D bark = Models.Tex("t_xmas.jpg");
            // Uses the bark texture when it loads, otherwise a plain green material.
            Material bodyMat = bark != null
                ? Gfx.Lit(Color.white, 0.08f, bark)
                : Gfx.Lit(new Color(0.2f, 0.45f, 0.22f), 0.08f);
            Texture2D glow = Models.Tex("t_xmas_glow.jpg");
            // Emission is added only when a glow texture exists and the shader has an emission
            // map. The material is cloned first so the base material is left unchanged. The clone
            // goes in _owned so Clear destroys it.
            if (glow != null && bodyMat != null && bodyMat.HasProperty("_EmissionMap"))
            {
                Material bm = new Material(bodyMat);
                bm.hideFlags = HideFlags.HideAndDontSave;
                _owned.Add(bm);
                bodyMat = bm;
                bodyMat.EnableKeyword("_EMISSION");
                bodyMat.SetTexture("_EmissionMap", glow);
                // Components above 1 make the glow map brighter than its stored colours.
                bodyMat.SetColor("_EmissionColor", new Color(1.3f, 1.1f, 0.8f));
                bodyMat.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.None;
            }

            GameObject obj = Gfx.Obj("Tree", root, Vector3.zero, Quaternion.identity,
                mesh, new Material[] { bodyMat, NeedleMat() });
            // The outline mesh copies only submesh 0, so the outline follows the trunk and body
            // and not the needle cards. It is owned so Clear destroys it.
            Mesh solid = new Mesh();
            solid.name = "TP_xmas_solid";
            _owned.Add(solid);
            solid.indexFormat = mesh.indexFormat;
            solid.vertices = mesh.vertices;
            solid.normals = mesh.normals;
            solid.SetTriangles(mesh.GetTriangles(0), 0);
            Art.AddOutline(obj, Art.GrowMesh(solid, 0.02f), TreeLine);

            Color[] fairyCols = { new Color(1f, 0.85f, 0.50f), new Color(1f, 0.50f, 0.45f), new Color(0.6f, 0.85f, 1f) };
            for (int i = 0; i < 6; i++)
            {
                // Six lights at 60° steps with a 0.4 rad offset. i % 3 picks three tiers: height
                // 1.2, 2.5, 3.8 at radius 2.3, 1.65, 1.0, so the higher lights sit closer to the
                // narrower top.
                float a = i * Mathf.PI * 2f / 6f + 0.4f;
                float h = 1.2f + (i % 3) * 1.3f;
                float rad = 2.3f - (i % 3) * 0.65f;
                GameObject fg = new GameObject("Light");
                fg.transform.SetParent(root, false);
                fg.transform.localPosition = new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad);
                Light li = fg.AddComponent<Light>();
                li.type = LightType.Point;
                li.color = fairyCols[i % 3];
                li.range = i < 3 ? 7f : 5f;
                li.intensity = 0.95f;
                li.shadows = LightShadows.None;
                _lights.Add(li);
            }
            Gfx.GlowSprite(root, new Vector3(0f, 5.75f, 0f), 1.2f, new Color(1f, 0.9f, 0.6f, 0.45f), 0.15f);

            GameObject box = new GameObject("Solid");
            box.transform.SetParent(root, false);
            Gfx.Cylinder(box, new Vector3(0f, 0.8f, 0f), 0.6f, 1.6f, 12);
            box.layer = 2;
        }

        private static Material NeedleMat()
        {
            // Built once and cached. When the texture does not load, a plain green material is
            // returned and is not cached, so later calls make another one.
            if (_needle != null) return _needle;
            Texture2D tex = Models.Tex("t_xmas_branch.png");
            Material m = tex != null ? Gfx.Lit(Color.white, 0.05f, tex) : null;
            if (m == null) return Gfx.Lit(new Color(0.18f, 0.42f, 0.2f), 0.05f);
            // Cloned so the cut-out settings do not change the material Gfx.Lit returned.
            Material nm = new Material(m);
            nm.hideFlags = HideFlags.HideAndDontSave;
            m = nm;
            // Each property is set only if the shader has it. The settings are alpha clipping at
            // 0.45 and no culling, so needle cards show from both sides.
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.45f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetOverrideTag("RenderType", "TransparentCutout");
            // 2450 is Unity's alpha-test render queue, so the cut-out needles draw after opaque
            // geometry.
            m.renderQueue = 2450;
            _needle = m;
            return m;
        }

        public static void RegisterCommands()
        {
            Commands.Add(new Command
            {
                Name = "xmastree",
                Usage = "/xmastree here | remove",
                Description = "Winter: put the Christmas tree in front of you (host's spot is shared with everyone).",
                Complete = delegate(string[] a)
                {
                    // Offers both options whatever has been typed so far.
                    return new string[] { "here", "remove" };
                },
                Run = delegate(string[] a)
                {
                    XmasTreeFeature f = Plugin.Get<XmasTreeFeature>();
                    if (f == null) return;
                    // Only "remove", in any case, deletes the tree. No argument, or any other
                    // argument, places it in front of the player.
                    if (a.Length > 0 && a[0].ToLowerInvariant() == "remove") f.Remove();
                    else f.PlaceHere();
                }
            });
        }
    }
}
