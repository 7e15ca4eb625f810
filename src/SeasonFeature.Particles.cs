/*
 * Builds camera-following weather particles for a local seasonal look, lays a snow mesh over the
 * ground around the player, and registers the /season and /timeofday chat commands.
 * UpdateParticles calls Build to recreate every particle system whenever the season, time of day,
 * weather or Intensity changes, then moves the emitter root onto the camera and clears particles
 * near the player while indoors. ChunkTick scans at most one chunk per call, no more than once
 * every 0.04 s of unscaled time: ScanChunk casts a Column ray per grid vertex and the chunk Build
 * overload turns those heights into a mesh. SnowTop reads the same cached heights back. IsDynamic
 * and GrassSurface cache their verdicts per collider instance id, and ChunkClear drops the chunks
 * and the dynamic cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using PurrNet;
using PurrNet.Transports;

namespace TogetherPlus
{
    // =====================================================================
    //  SEASON : purely visual, on your own screen only
    //  /season owns off | auto | spring | summer | autumn | winter
    // =====================================================================
    internal sealed partial class SeasonFeature : Feature
    {
        /// <summary>
        /// Creates one looping particle system under _root. Particles spawn in a 44 by boxHeight by
        /// 44 box whose centre sits spawnHeight above the root. startSpeed and gravity are both
        /// zero, so all motion comes from velocity over lifetime. For snow (fallSpeed 2.2, sway
        /// 0.5), each particle falls at a random 1.87 to 2.53 units per second and drifts up to 0.5
        /// sideways. The emission rate is the given rate times Intensity, so snow at Intensity 0.5
        /// emits 210 per second.
        /// </summary>
        private ParticleSystem NewSystem(string name, Texture2D tex, float rate, float life, float sizeMin, float sizeMax,
            float fallSpeed, float sway, Gradient color, float spin, bool stretch, float spawnHeight,
            bool collide = true, float boxHeight = 36f, bool fade = false)
        {
            GameObject go = new GameObject("GT_" + name);
            go.transform.SetParent(_root.transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Clears anything the new component may already have emitted, so the settings below
            // apply before the first particle exists and playback starts only when Build calls
            // Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation space keeps particles that are already falling from being dragged
            // along when the root follows the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 6000;
            main.gravityModifier = 0f;
            // RandomColor mode gives each particle one colour sampled from the gradient instead of
            // animating through it.
            main.startColor = new ParticleSystem.MinMaxGradient(color) { mode = ParticleSystemGradientMode.RandomColor };

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = rate * Intensity.Value;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(44f, boxHeight, 44f);
            shape.position = new Vector3(0f, spawnHeight, 0f);

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-sway, sway);
            // The downward speed is randomised to within 15% either side of fallSpeed, so the
            // layers do not fall in lockstep.
            vel.y = new ParticleSystem.MinMaxCurve(-fallSpeed * 1.15f, -fallSpeed * 0.85f);
            vel.z = new ParticleSystem.MinMaxCurve(-sway, sway);

            // Noise is added only for visible sway; its strength scales with sway, so a pollen
            // sway of 0.45 gives a strength of 0.36.
            if (sway > 0.01f)
            {
                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                noise.strength = sway * 0.8f;
                noise.frequency = 0.35f;
                noise.scrollSpeed = 0.4f;
            }
            if (spin > 0f)
            {
                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-spin, spin);
            }

            // Collision with world geometry is on by default. The fireflies pass collide false so
            // they can hover through scenery.
            ParticleSystem.CollisionModule col = ps.collision;
            col.enabled = collide;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.lifetimeLoss = 1f;      // dies on landing
            col.bounce = 0f;
            col.dampen = 1f;
            col.radiusScale = 0.2f;
            // The mask sets every layer bit except bit 2, the same mask Column uses for its rays.
            col.collidesWith = ~(1 << 2); // everything but Ignore Raycast
            col.enableDynamicColliders = false;
            col.maxCollisionShapes = 256;
            col.quality = ParticleSystemCollisionQuality.Medium;
            col.colliderForce = 0f;
            col.sendCollisionMessages = false;

            // With fade on, alpha rises from 0 to 1 over the first quarter of a particle's life,
            // holds until 70%, then falls back to 0 by the end.
            if (fade)
            {
                ParticleSystem.ColorOverLifetimeModule col2 = ps.colorOverLifetime;
                col2.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(new[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
                }, new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f)
                });
                col2.color = g;
            }

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // Each system gets its own copy of the shared material so that its texture does not
            // overwrite the others'. When GetMat returns null, the renderer keeps whatever
            // material it already had.
            Material lit = GetMat();
            if (lit != null)
            {
                r.sharedMaterial = new Material(lit) { mainTexture = tex };
            }
            // Stretch mode draws particles as streaks along their velocity, which the rain uses;
            // lengthScale and velocityScale set how long each streak is.
            r.renderMode = stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (stretch)
            {
                r.lengthScale = 3f;
                r.velocityScale = 0.04f;
            }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Builds a gradient whose colour keys are spaced evenly from 0 to 1. Three colours land at
        /// 0, 0.5 and 1, and a single colour is keyed at 0 alone. Alpha comes only from the first
        /// and last colours, so at least one colour must be passed.
        /// </summary>
        private static Gradient Grad(params Color[] colors)
        {
            Gradient g = new Gradient();
            GradientColorKey[] keys = new GradientColorKey[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                keys[i] = new GradientColorKey(colors[i], colors.Length == 1 ? 0f : (float)i / (colors.Length - 1));
            }
            g.SetKeys(keys, new[] { new GradientAlphaKey(colors[0].a, 0f), new GradientAlphaKey(colors[colors.Length - 1].a, 1f) });
            return g;
        }

        /// <summary>
        /// Tears down the previous particle set and creates a new root that survives scene loads,
        /// with one system per active effect. The switch sends "none" to no effect, while "autumn"
        /// and any other unmatched season reach the default leaves branch.
        /// </summary>
        private void Build(string season, string tod, string wx)
        {
            DestroyParticles();
            _root = new GameObject("TogetherPlus_Season");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            // An empty child transform that UpdateParticles keeps at the player's floor height.
            GameObject pg = new GameObject("GT_Ground");
            pg.transform.SetParent(_root.transform, false);
            _plane = pg.transform;

            switch (season)
            {
                case "winter":
                    _systems.Add(NewSystem("snow", Soft, 420f, 9f, 0.07f, 0.16f, 2.2f, 0.5f,
                        Grad(Color.white, new Color(0.88f, 0.94f, 1f)), 0f, false, 12f));
                    break;
                case "spring":
                    _systems.Add(NewSystem("petals", Ellipse, 45f, 10f, 0.12f, 0.2f, 0.9f, 0.8f,
                        Grad(new Color(1f, 0.74f, 0.85f), new Color(1f, 0.88f, 0.92f), new Color(0.98f, 0.62f, 0.78f)),
                        2.5f, false, 10f));
                    // Spring adds its own rain only when the weather is off. Rain weather already
                    // adds a rain system below, so this keeps two rain systems from stacking.
                    if (SpringRain.Value && wx == "off")
                    {
                        _systems.Add(NewSystem("rain", Streak, 320f, 1.4f, 0.03f, 0.05f, 20f, 0.3f,
                            Grad(new Color(0.75f, 0.85f, 1f, 1f)), 0f, true, 14f));
                    }
                    break;
                case "summer":
                    _systems.Add(NewSystem("pollen", Soft, 70f, 9f, 0.04f, 0.09f, 0.12f, 0.45f,
                        Grad(new Color(1f, 0.93f, 0.55f), new Color(1f, 0.85f, 0.4f)), 0f, false, 4f));
                    break;
                case "none":
                    break;
                default: // autumn
                {
                    ParticleSystem leaves = NewSystem("leaves", Ellipse, 85f, 11f, 0.2f, 0.34f, 1.1f, 0.9f,
                        Grad(new Color(0.92f, 0.45f, 0.08f), new Color(0.78f, 0.2f, 0.08f), new Color(0.95f, 0.7f, 0.12f), new Color(0.55f, 0.3f, 0.1f)),
                        3.5f, false, 11f);
                    _systems.Add(leaves);
                    // The leaf system is also kept in _leaves so other members can reach it
                    // directly.
                    _leaves = leaves;
                    break;
                }
            }

            if (wx == "rain")
            {
                _systems.Add(NewSystem("rain", Streak, 320f, 1.4f, 0.03f, 0.05f, 20f, 0.3f,
                    Grad(new Color(0.75f, 0.85f, 1f, 1f)), 0f, true, 14f));
            }

            // Fireflies appear only at night in clear weather. They ignore collisions, use an 8
            // unit tall box centred 1.4 units above the root, and fade in and out.
            if (tod == "night" && wx == "off")
            {
                _systems.Add(NewSystem("fireflies", Soft, 22f, 9f, 0.09f, 0.16f, 0.05f, 0.9f,
                    Grad(new Color(0.85f, 1f, 0.45f), new Color(1f, 0.95f, 0.5f)), 0f, false, 1.4f, false, 4f, true));
            }

            foreach (ParticleSystem ps in _systems)
            {
                ps.Play();
            }

            AddFar();
            // The built-for key and intensity are recorded so that UpdateParticles can tell when a
            // rebuild is due.
            _builtFor = season + "|" + tod + "|" + wx;
            _builtIntensity = Intensity.Value;
        }

        /// <summary>
        /// Runs once per update with the current season, time of day and weather names. Build is
        /// called when no root exists, when the combined key differs from the last build, or when
        /// Intensity has moved by more than 0.001 since then.
        /// </summary>
        private void UpdateParticles(string season, string tod, string wx)
        {
            string key = season + "|" + tod + "|" + wx;
            if (_root == null || _builtFor != key || Mathf.Abs(_builtIntensity - Intensity.Value) > 0.001f)
            {
                Build(season, tod, wx);
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // The root follows the camera each call, so the spawn boxes always sit around the
            // viewer while the emitted particles stay in world space.
            _root.transform.position = new Vector3(cam.transform.position.x, cam.transform.position.y, cam.transform.position.z);

            Transform me = Game.SelfTransform();
            // The floor is 0.2 below the player's own transform, or 3 below the camera when there
            // is no player transform. Only its height follows; x and z stay at world zero.
            float floorY = me != null ? me.position.y - 0.2f : cam.transform.position.y - 3f;
            _plane.position = new Vector3(0f, floorY, 0f);
            _plane.rotation = Quaternion.identity;

            CullStep(cam.transform.position);

            // Inside a building the sky hides: nothing falls in a place it does not belong
            if (_indoorNow && me != null)
            {
                // Indoors, particles within 15 units horizontally of the player are ended every
                // call, whatever their height.
                KillNear(me.position, 15f);
            }
        }

        // Ends the particles within a horizontal radius of a point
        private void KillNear(Vector3 center, float radius)
        {
            float r2 = radius * radius;
            for (int s = 0; s < _systems.Count; s++)
            {
                ParticleSystem ps = _systems[s];
                if (ps == null)
                {
                    continue;
                }
                // GetParticles copies at most as many particles as _pbuf can hold, so any beyond
                // that count are not touched.
                int n = ps.GetParticles(_pbuf);
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = _pbuf[i].position;
                    float dx = p.x - center.x;
                    float dz = p.z - center.z;
                    // Particles already at or below 0.02 seconds of life are left alone. They are
                    // about to die anyway, and skipping them avoids rewriting a system whose only
                    // particles are already dying.
                    if (dx * dx + dz * dz < r2 && _pbuf[i].remainingLifetime > 0.02f)
                    {
                        _pbuf[i].remainingLifetime = 0.01f;
                        changed = true;
                    }
                }
                if (changed)
                {
                    ps.SetParticles(_pbuf, n);
                }
            }
        }

        // /season and /timeofday
        public static void RegisterCommands()
        {
            // Both commands turn the feature on even when called with no argument just to print
            // the current value. An unrecognised argument makes Parse or ParseTime return null,
            // which prints the usage text and leaves the setting unchanged.
            Commands.Add(new Command
            {
                Name = "season",
                Usage = "/season off|auto|spring|summer|autumn|winter",
                Description = "Seasonal look, only on your own screen.",
                Run = args =>
                {
                    SeasonFeature f = Plugin.Get<SeasonFeature>();
                    if (f == null)
                    {
                        return;
                    }
                    if (!f.Enabled.Value)
                    {
                        f.Enabled.Value = true;
                    }
                    if (args.Length == 0)
                    {
                        Game.Say("Season: " + f.Season.Value + " (now: " + f.CurrentName + "). Usage: /season off|auto|spring|summer|autumn|winter", 3.2f);
                        return;
                    }
                    string w = Parse(args[0]);
                    if (w == null)
                    {
                        Game.Say("Unknown season. Use: off, auto, spring, summer, autumn, winter.", 3.2f);
                        return;
                    }
                    f.Choose(w);
                    Game.Say("Season set to " + w + " (only on your screen).", 3.2f);
                },
                Complete = args => args.Length == 1 ? new[] { "off", "auto", "spring", "summer", "autumn", "winter" } : null
            });

            Commands.Add(new Command
            {
                Name = "timeofday",
                Aliases = new[] { "tod", "daytime" },
                Usage = "/timeofday off|auto|morning|evening|night",
                Description = "Morning / evening / night look, only on your own screen.",
                Run = args =>
                {
                    SeasonFeature f = Plugin.Get<SeasonFeature>();
                    if (f == null)
                    {
                        return;
                    }
                    if (!f.Enabled.Value)
                    {
                        f.Enabled.Value = true;
                    }
                    if (args.Length == 0)
                    {
                        Game.Say("Time of day: " + f.TimeOfDay.Value + " (now: " + f.TimeName + "). Usage: /timeofday off|auto|morning|evening|night", 3.2f);
                        return;
                    }
                    string w = ParseTime(args[0]);
                    if (w == null)
                    {
                        Game.Say("Unknown. Use: off, auto, morning, evening, night.", 3.2f);
                        return;
                    }
                    f.ChooseTime(w);
                    Game.Say("Time of day set to " + w + ".", 3.2f);
                },
                Complete = args => args.Length == 1 ? new[] { "off", "auto", "morning", "evening", "night" } : null
            });
        }

        // =====================================================================
        //  SEASON : GROUND
        //  Snow chunks built from downward raycast columns around the player.
        // =====================================================================

        private static long CKey(int cx, int cz)
        {
            // Packs two chunk coordinates into one dictionary key: cx goes in the high 32 bits and
            // cz in the low 32. Casting cz to uint keeps a negative cz from sign-extending over
            // cx, so (1, -1) gives 0x00000001FFFFFFFF.
            return ((long)cx << 32) ^ (uint)cz;
        }

        // Moving/attached things (players, networked obj, non-kinematic bodies) are unsafe to snow under.
        private bool IsDynamic(Collider c)
        {
            // Decides whether a collider belongs to something that moves and caches the answer by
            // instance id. Anything under a PlayerController counts as dynamic. Terrain never
            // does. Other colliders smaller than 8 units in both x and z count as dynamic when
            // they have a NetworkIdentity parent or a non-kinematic rigidbody. If any check
            // throws, the answer stays false.
            bool yes;
            int id = c.GetInstanceID();
            if (_dyn.TryGetValue(id, out yes))
            {
                return yes;
            }
            yes = false;
            try
            {
                yes = c.GetComponentInParent<PlayerController>() != null;
                if (!yes && !(c is TerrainCollider))
                {
                    // Wide colliders are scenery, never a character body.
                    if (c.bounds.size.x < 8f && c.bounds.size.z < 8f)
                    {
                        yes = c.GetComponentInParent<NetworkIdentity>() != null
                            || (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic);
                    }
                }
            }
            catch
            {
            }
            // The cache is emptied wholesale once it passes 20000 entries, which bounds memory and
            // forces everything to be reclassified.
            if (_dyn.Count > 20000)
            {
                _dyn.Clear();
            }
            _dyn[id] = yes;
            return yes;
        }

        /// <summary>
        /// Runs per update and creates the chunk root and the snow material on first use. _topY
        /// records the highest player height seen since the last ChunkClear; ScanChunk starts its
        /// rays 150 above it, so that ray origins sit above any ground the player has stood on.
        /// </summary>
        private void ChunkTick(string tod)
        {
            EnsureWorld();
            Transform me = Game.SelfTransform();
            if (me == null)
            {
                return;
            }
            if (_chunkRoot == null)
            {
                _chunkRoot = new GameObject("TP_SnowChunks");
                _chunkRoot.transform.SetParent(_world.transform, false);
            }
            if (_chunkMat == null)
            {
                _chunkMat = new Material(Gfx.Lit(new Color(0.76f, 0.8f, 0.9f), 0.02f, null)) { name = "TP_Snow" };
            }
            _topY = Mathf.Max(_topY, me.position.y);

            // One chunk per tick, at most every 0.04 s.
            if (UnityEngine.Time.unscaledTime < _nextChunk)
            {
                return;
            }
            _nextChunk = UnityEngine.Time.unscaledTime + 0.04f;

            // Pick the NEAREST chunk that is missing or due for a retry and build it.
            Vector3 p = me.position;
            int mx = Mathf.FloorToInt(p.x / ChunkSize);
            int mz = Mathf.FloorToInt(p.z / ChunkSize);
            // The reach is 11 chunks. Because d2 must not exceed 121, only chunks inside a circle
            // of that radius around the player's chunk are considered.
            int reach = Mathf.CeilToInt(10.3125f);
            float best = float.MaxValue;
            bool found = false;
            int pick = 0;
            int pickZ = 0;
            for (int dz = -reach; dz <= reach; dz++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    float d2 = dx * dx + dz * dz;
                    // Skipping d2 >= best keeps the first chunk found at the nearest distance, so
                    // among equal distances the lowest dz and then the lowest dx wins.
                    if (d2 >= best || d2 > reach * reach)
                    {
                        continue;
                    }
                    SnowChunk ex;
                    // A chunk is skipped once it is valid, or while it is invalid but its retry
                    // time has not yet come. Valid chunks are never rescanned here.
                    if (_chunks.TryGetValue(CKey(mx + dx, mz + dz), out ex) && (ex.Valid || UnityEngine.Time.unscaledTime < ex.Retry))
                    {
                        continue;
                    }
                    best = d2;
                    pick = mx + dx;
                    pickZ = mz + dz;
                    found = true;
                }
            }
            if (found)
            {
                ScanChunk(pick, pickZ);
            }
        }


        // One column: the lowest walkable ground under a ray from above; water and moving things are skipped.
        private float Column(float x, float z, float y0)
        {
            int n = Physics.RaycastNonAlloc(new Vector3(x, y0, z), Vector3.down, _ch, y0 + 500f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            if (n == 0)
            {
                _cs[0]++;
                return float.NaN;
            }
            // Compacts the usable hits to the front of _ch and insertion-sorts them by height,
            // highest first. h is copied before its slot can be overwritten, so writing into index
            // k, which is never past i, is safe.
            int live = 0;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _ch[i];
                if (h.collider == null || IsDynamic(h.collider))
                {
                    continue;
                }
                if (IsWater(h))
                {
                    _cs[3]++;
                    continue;
                }
                int k = live++;
                _ch[k] = h;
                while (k > 0 && _ch[k - 1].point.y < _ch[k].point.y)
                {
                    RaycastHit t = _ch[k - 1];
                    _ch[k - 1] = _ch[k];
                    _ch[k] = t;
                    k--;
                }
            }
            // live is zero when every hit was dynamic or water. The water hits have already been
            // counted in slot 3, but this case is still counted in slot 1.
            if (live == 0)
            {
                _cs[1]++;
                return float.NaN;
            }
            // Hits with normal.y below 0.55, slopes steeper than about 57 degrees, are ignored.
            // Because of the sort order, ground ends up as the highest walkable hit and top as the
            // lowest.
            int ground = -1;
            int top = -1;
            for (int i = 0; i < live; i++)
            {
                if (_ch[i].normal.y < 0.55f)
                {
                    continue;
                }
                if (ground < 0)
                {
                    ground = i;
                }
                top = i;
            }
            if (ground < 0)
            {
                _cs[2]++;
                return float.NaN;
            }
            // A wide non-terrain surface well above the lowest one counts as a roof
            bool wide = !(_ch[ground].collider is TerrainCollider) && (_ch[ground].collider.bounds.size.x > 4.5f || _ch[ground].collider.bounds.size.z > 4.5f);
            // The column counts as roofed when the highest walkable surface is a wide, non-terrain
            // collider more than 2.2 units above the lowest one. For example, a 6 unit wide floor
            // at y 5 over terrain at y 1 qualifies.
            bool roof = wide && ground != top && _ch[ground].point.y - _ch[top].point.y > 2.2f;
            // The whole visible surface near the lowest ground, not only the lowest hit
            float low = _ch[top].point.y;
            float pick = low;
            int at = top;
            for (int i = 0; i < live; i++)
            {
                if (_ch[i].normal.y < 0.55f || _ch[i].point.y - low > 0.35f)
                {
                    continue;
                }
                if (_ch[i].point.y > pick)
                {
                    pick = _ch[i].point.y;
                    at = i;
                }
            }
            bool grass = GrassSurface(_ch[at]);
            // A roofed column returns NaN unless the chosen surface passes GrassSurface. A
            // non-grass surface is still returned, but counted in slot 5.
            if (roof && !grass)
            {
                _cs[4]++;
                return float.NaN;
            }
            if (!grass)
            {
                _cs[5]++;
                // A survey: which surfaces refuse the cover (so rules can be extended deliberately)
                if (_csNames.Count < 12 && _csNames.Add(_ch[at].collider.name))
                {
                    Plugin.Log.LogInfo("Snow: other surface: " + _ch[at].collider.name);
                }
            }
            return pick;
        }

        // One chunk: ground height per vertex, then a mesh (quads where steps allow, falls around the rest)
        private void ScanChunk(int cx, int cz)
        {
            SnowChunk c;
            if (!_chunks.TryGetValue(CKey(cx, cz), out c))
            {
                c = new SnowChunk();
                _chunks[CKey(cx, cz)] = c;
            }
            float y0 = _topY + 150f;
            Array.Clear(_cs, 0, _cs.Length);
            Vector3[] v = new Vector3[1089];
            int valid = 0;
            for (int j = 0; j < ChunkN; j++)
            {
                for (int i = 0; i < ChunkN; i++)
                {
                    float x = cx * ChunkSize + i * 1f;
                    float z = cz * ChunkSize + j * 1f;
                    float y = Column(x, z, y0);
                    v[j * ChunkN + i] = new Vector3(x, y, z);
                    if (!float.IsNaN(y))
                    {
                        valid++;
                    }
                }
            }
            c.Verts = v;
            c.Y0 = y0;
            c.Valid = valid > 40;
            // Logs the first 10 scans and then every 40th scan.
            if (_scans++ < 10 || _scans % 40 == 0)
            {
                Plugin.Log.LogInfo("Snow chunk " + cx + "," + cz + ": " + valid + "/" + 1089 + " columns (no hit " + _cs[0] + ", moving " + _cs[1] + ", steep " + _cs[2] + ", water " + _cs[3] + ", roof " + _cs[4] + ", not grass " + _cs[5] + ")");
            }
            c.Retry = UnityEngine.Time.unscaledTime + 25f;
            // With no hits at all, an existing chunk object is hidden rather than destroyed, so a
            // later retry can reuse it.
            if (valid == 0)
            {
                if (c.Go != null)
                {
                    c.Go.SetActive(false);
                }
                return;
            }
            if (c.Go == null)
            {
                c.Go = new GameObject("TP_SnowChunk");
                c.Go.transform.SetParent(_chunkRoot.transform, false);
                // The mesh uses 16-bit indices, which is why the chunk Build overload leaves the
                // mesh empty when it would exceed 65000 vertices.
                c.Mesh = new Mesh { name = "TP_SnowChunk", indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
                c.Go.AddComponent<MeshFilter>().sharedMesh = c.Mesh;
                MeshRenderer mr = c.Go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _chunkMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
            }
            c.Go.SetActive(true);
            Build(c, cx, cz);
        }


        /// <summary>
        /// Turns the scanned heights into a mesh, one cell per grid square, and fills c.Top with
        /// the snow surface height at every grid point that gets a vertex. Vertices are created
        /// lazily, so points no cell uses stay NaN in Top. Points along edges that cross a gap are
        /// shared between neighbouring cells through the edges dictionary.
        /// </summary>
        private void Build(SnowChunk c, int cx, int cz)
        {
            int[] map = new int[1089];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = -1;
            }
            c.Top = new float[1089];
            for (int i = 0; i < c.Top.Length; i++)
            {
                c.Top[i] = float.NaN;
            }
            Dictionary<int, int> edges = new Dictionary<int, int>();
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            // Returns the mesh index for a grid point and creates it on first use. It lifts the
            // point by a Perlin-based snow depth of roughly 0.08 to 0.20, or by only 0.03 when any
            // of its eight neighbours is NaN.
            Func<int, int> vert = i =>
            {
                if (map[i] >= 0)
                {
                    return map[i];
                }
                Vector3 p = c.Verts[i];
                int li = i % ChunkN;
                int lj = i / ChunkN;
                float wx = cx * ChunkSize + li;
                float wz = cz * ChunkSize + lj;
                float h = 0.08f + 0.09f * Mathf.PerlinNoise(wx * 0.23f + 11f, wz * 0.23f + 5f) + 0.03f * Mathf.PerlinNoise(wx * 0.9f, wz * 0.9f);
                // A corner touching a gap hangs over it: that corner gets the thin no-fall amount
                for (int dj = -1; dj <= 1; dj++)
                {
                    for (int di = -1; di <= 1; di++)
                    {
                        int ni = li + di;
                        int nj = lj + dj;
                        if (ni < 0 || nj < 0 || ni >= ChunkN || nj >= ChunkN)
                        {
                            continue;
                        }
                        if (float.IsNaN(c.Verts[nj * ChunkN + ni].y))
                        {
                            h = 0.03f;
                            // Setting both counters to 2 ends the two neighbour loops at once
                            // after the first gap is found.
                            di = 2;
                            dj = 2;
                        }
                    }
                }
                c.Top[i] = p.y + h;
                map[i] = verts.Count;
                verts.Add(new Vector3(p.x, p.y + h, p.z));
                uvs.Add(new Vector2(p.x * 0.2f, p.z * 0.2f));
                return map[i];
            };

            // Finds where ground ends along a cell edge running from a live corner to a gap
            // corner. Four halving steps, each casting a new Column ray, keep the midpoint when it
            // hits within 0.6 of the live corner's height. This places the boundary within 1/16 of
            // a unit. The found point is raised 0.02 and cached under the edge key.
            Func<int, int, int, int> edge = (key, from, to) =>
            {
                int got;
                if (edges.TryGetValue(key, out got))
                {
                    return got;
                }
                Vector3 a = c.Verts[from];
                Vector3 b = c.Verts[to];
                Vector3 p = a;
                Vector3 q = b;
                for (int t = 0; t < 4; t++)
                {
                    float x = (p.x + q.x) * 0.5f;
                    float z = (p.z + q.z) * 0.5f;
                    float y = Column(x, z, c.Y0);
                    if (!float.IsNaN(y) && Mathf.Abs(y - a.y) <= 0.6f)
                    {
                        p = new Vector3(x, y, z);
                    }
                    else
                    {
                        q = new Vector3(x, q.y, z);
                    }
                }
                got = verts.Count;
                verts.Add(new Vector3(p.x, p.y + 0.02f, p.z));
                uvs.Add(new Vector2(p.x * 0.2f, p.z * 0.2f));
                edges[key] = got;
                return got;
            };
            List<int> poly = new List<int>(8);
            for (int j = 0; j < 32; j++)
            {
                for (int i = 0; i < 32; i++)
                {
                    int a00 = j * ChunkN + i;
                    int a10 = a00 + 1;
                    int a11 = a00 + ChunkN + 1;
                    int a01 = a00 + ChunkN;
                    int[] corner = { a00, a10, a11, a01 };
                    // Edge slots per cell (unique): 0 above, 1 right, 2 below, 3 left.
                    int[] slot = { a00 * 2, (a00 + 1) * 2 + 1, (a00 + ChunkN) * 2, a00 * 2 + 1 };
                    float low = 1e9f; float high = -1e9f; int hit = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        float y = c.Verts[corner[k]].y;
                        if (float.IsNaN(y)) { continue; }
                        hit++; low = Mathf.Min(low, y); high = Mathf.Max(high, y);
                    }
                    // Cells with no hit corner, or with more than 1 unit of height between their
                    // corners, are left open.
                    if (hit == 0 || high - low > 1f)
                    {
                        continue;
                    }
                    poly.Clear();
                    // Walks the four corners in order, adding each live corner and a boundary
                    // point wherever the walk crosses between live and gap. With a00 and a01 live
                    // and the other two in a gap, the polygon becomes a00, a point on the a00-a10
                    // edge, a point on the a11-a01 edge, then a01.
                    for (int k = 0; k < 4; k++)
                    {
                        int from = corner[k];
                        int to = corner[(k + 1) % 4];
                        bool a = !float.IsNaN(c.Verts[from].y);
                        bool b = !float.IsNaN(c.Verts[to].y);
                        if (a) { poly.Add(vert(from)); }
                        if (a != b)
                        {
                            int live = a ? from : to;
                            int gap = a ? to : from;
                            // A boundary point is skipped when its live corner sits more than 1
                            // above the cell's lowest corner. That corner has already been added,
                            // so only the boundary point is dropped.
                            if (Mathf.Abs(c.Verts[live].y - low) > 1f)
                            {
                                continue;
                            }
                            int vv = edge(slot[k], live, gap);
                            poly.Add(vv);
                        }
                    }
                    // The polygon is fanned from its first point, with each triangle's last two
                    // indices swapped relative to the walk order.
                    for (int k = 1; k + 1 < poly.Count; k++)
                    {
                        tris.Add(poly[0]);
                        tris.Add(poly[k + 1]);
                        tris.Add(poly[k]);
                    }
                }
            }
            c.Mesh.Clear();
            if (verts.Count > 65000)
            {
                return;
            }
            c.Mesh.SetVertices(verts);
            c.Mesh.SetUVs(0, uvs);
            c.Mesh.SetTriangles(tris, 0);
            c.Mesh.RecalculateNormals();
            c.Mesh.RecalculateBounds();
        }

        // Surface under the player from the cached grid (bilinear inside a full quad)
        public bool SnowTop(Vector3 p, out float y)
        {
            y = 0f;
            SnowChunk c;
            int cx = Mathf.FloorToInt(p.x / ChunkSize);
            int cz = Mathf.FloorToInt(p.z / ChunkSize);
            if (!_chunks.TryGetValue(CKey(cx, cz), out c) || c.Top == null || c.Go == null || !c.Go.activeSelf)
            {
                return false;
            }
            float fx = (p.x - cx * ChunkSize) / 1f;
            float fz = (p.z - cz * ChunkSize) / 1f;
            // The cell index is clamped to 0 to 31 so that a point exactly on the far chunk edge
            // still reads the last cell.
            int i = Mathf.Clamp(Mathf.FloorToInt(fx), 0, 31);
            int j = Mathf.Clamp(Mathf.FloorToInt(fz), 0, 31);
            float u = fx - i;
            float v = fz - j;
            float a = c.Top[j * ChunkN + i];
            float b = c.Top[j * ChunkN + i + 1];
            float e = c.Top[(j + 1) * ChunkN + i];
            float f = c.Top[(j + 1) * ChunkN + i + 1];
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(e) || float.IsNaN(f))
            {
                return false;
            }
            y = Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(e, f, u), v);
            return true;
        }


        /// <summary>
        /// Destroying the root removes every chunk object with it. Resetting _topY lets the next
        /// ChunkTick start from the current player height.
        /// </summary>
        private void ChunkClear()
        {
            if (_chunkRoot != null)
            {
                UnityEngine.Object.Destroy(_chunkRoot);
            }
            _chunkRoot = null;
            _chunks.Clear();
            _dyn.Clear();
            _topY = -1e9f;
        }

        // =====================================================================
        //  SEASON : PLAY SNOW (off by default)
        // =====================================================================

        private void BindPlay(ConfigFile cfg)
        {
            // Throwaway binds in a temp file: these options never reach the real config file.
            ConfigFile dead = new ConfigFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tp_unused.cfg"), false);
            SnowOnGrass = dead.Bind("x", "SnowBlanket", false, (ConfigDescription)null);
            SnowPlay = dead.Bind("x", "SnowPlay", false, (ConfigDescription)null);
            AngelKey = dead.Bind("x", "AngelKey", KeyCode.None, (ConfigDescription)null);
            Footprints = dead.Bind("x", "Footprints", false, (ConfigDescription)null);
        }

        /// <summary>
        /// Caches per collider whether its name, or any material name on its own renderer or a
        /// parent's, contains one of the words from the IceWords setting. The combined text is
        /// lowercased before matching, and any exception leaves the answer false.
        /// </summary>
        private bool GrassSurface(RaycastHit h)
        {
            Collider c = h.collider;
            if (c == null)
            {
                return false;
            }
            bool ok;
            int id = c.GetInstanceID();
            if (_grassC.TryGetValue(id, out ok))
            {
                return ok;
            }
            ok = false;
            try
            {
                string[] w = Words(IceWords.Value);
                Renderer r = c.GetComponent<Renderer>() ?? c.GetComponentInParent<Renderer>();
                StringBuilder sb = new StringBuilder(c.name);
                if (r != null)
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null)
                        {
                            sb.Append(' ').Append(m.name);
                        }
                    }
                }
                string all = sb.ToString().ToLowerInvariant();
                foreach (string s in w)
                {
                    if (all.Contains(s))
                    {
                        ok = true;
                        break;
                    }
                }
            }
            catch
            {
            }
            // Like the dynamic cache, this one is emptied wholesale past 20000 entries. Edits to
            // IceWords reach already cached colliders only after such a clear.
            if (_grassC.Count > 20000)
            {
                _grassC.Clear();
            }
            _grassC[id] = ok;
            return ok;
        }
    }
}
