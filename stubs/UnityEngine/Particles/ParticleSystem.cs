// Stand-in for UnityEngine.ParticleSystem (not Unity's code): the modules as plain settings, and a small real
// simulation (emission by rate, lifetime, velocity, gravity) advanced on the simulated clock when read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Mesh mesh { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public float constant
            {
                get { return constantMax; }
                set { constantMax = value; }
            }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return curve != null ? curve.Evaluate(time) * curveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f;
                        float b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                    default:
                        return constantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public Color color
            {
                get { return colorMax; }
                set { colorMax = value; }
            }

            public Gradient gradient
            {
                get { return gradientMax; }
                set { gradientMax = value; }
            }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                        return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.RandomColor:
                        return gradientMax != null ? gradientMax.Evaluate(lerpFactor) : Color.white;
                    case ParticleSystemGradientMode.TwoGradients:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white;
                        Color b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                    default:
                        return colorMax;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct EmitParams
        {
            internal bool m_Pos;
            internal bool m_Vel;
            internal bool m_Size;
            internal bool m_Color;
            internal bool m_Life;
            Vector3 m_Position;
            Vector3 m_Velocity;
            float m_StartSize;
            Color32 m_StartColor;
            float m_Lifetime;

            public Vector3 position { get { return m_Position; } set { m_Position = value; m_Pos = true; } }
            public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; m_Vel = true; } }
            public float startSize { get { return m_StartSize; } set { m_StartSize = value; m_Size = true; } }
            public Color32 startColor { get { return m_StartColor; } set { m_StartColor = value; m_Color = true; } }
            public float startLifetime { get { return m_Lifetime; } set { m_Lifetime = value; m_Life = true; } }
        }

        // All settings of one system; the module structs below read and write it.
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public float simulationSpeed = 1f;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f;
            public float radius = 1f;
            public Vector3 scale = Vector3.one;
            public Vector3 shapePosition;
            public Vector3 shapeRotation;
            public bool colEnabled;
            public MinMaxGradient colColor = Color.white;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool velEnabled;
            public MinMaxCurve velX = 0f;
            public MinMaxCurve velY = 0f;
            public MinMaxCurve velZ = 0f;
            public ParticleSystemSimulationSpace velSpace;
            public bool rotEnabled;
            public MinMaxCurve rotZ = 0f;
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public MinMaxCurve noiseScrollSpeed = 0f;
            public bool collisionEnabled;
            public ParticleSystemCollisionType collisionType;
            public ParticleSystemCollisionMode collisionMode;
            public ParticleSystemCollisionQuality collisionQuality;
            public MinMaxCurve dampen = 0f;
            public MinMaxCurve bounce = 1f;
            public MinMaxCurve lifetimeLoss = 0f;
            public float radiusScale = 1f;
            public LayerMask collidesWith = -1;
            public bool enableDynamicColliders = true;
            public int maxCollisionShapes = 256;
            public float colliderForce;
            public bool sendCollisionMessages;
        }

        public struct MainModule
        {
            internal Settings s;
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
            public ParticleSystemCullingMode cullingMode { get { return s.cullingMode; } set { s.cullingMode = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scalingMode; } set { s.scalingMode = value; } }
            public float simulationSpeed { get { return s.simulationSpeed; } set { s.simulationSpeed = value; } }
        }

        public struct EmissionModule
        {
            internal Settings s;
            public bool enabled { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return s.rateOverDistance; } set { s.rateOverDistance = value; } }
        }

        public struct ShapeModule
        {
            internal Settings s;
            public bool enabled { get { return s.shapeEnabled; } set { s.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
            public float angle { get { return s.angle; } set { s.angle = value; } }
            public float radius { get { return s.radius; } set { s.radius = value; } }
            public Vector3 scale { get { return s.scale; } set { s.scale = value; } }
            public Vector3 position { get { return s.shapePosition; } set { s.shapePosition = value; } }
            public Vector3 rotation { get { return s.shapeRotation; } set { s.shapeRotation = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get { return s.colEnabled; } set { s.colEnabled = value; } }
            public MinMaxGradient color { get { return s.colColor; } set { s.colColor = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get { return s.sizeEnabled; } set { s.sizeEnabled = value; } }
            public MinMaxCurve size { get { return s.size; } set { s.size = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get { return s.velEnabled; } set { s.velEnabled = value; } }
            public MinMaxCurve x { get { return s.velX; } set { s.velX = value; } }
            public MinMaxCurve y { get { return s.velY; } set { s.velY = value; } }
            public MinMaxCurve z { get { return s.velZ; } set { s.velZ = value; } }
            public ParticleSystemSimulationSpace space { get { return s.velSpace; } set { s.velSpace = value; } }
        }

        public struct RotationOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get { return s.rotEnabled; } set { s.rotEnabled = value; } }
            public MinMaxCurve z { get { return s.rotZ; } set { s.rotZ = value; } }
        }

        public struct NoiseModule
        {
            internal Settings s;
            public bool enabled { get { return s.noiseEnabled; } set { s.noiseEnabled = value; } }
            public MinMaxCurve strength { get { return s.noiseStrength; } set { s.noiseStrength = value; } }
            public float frequency { get { return s.noiseFrequency; } set { s.noiseFrequency = value; } }
            public MinMaxCurve scrollSpeed { get { return s.noiseScrollSpeed; } set { s.noiseScrollSpeed = value; } }
        }

        public struct CollisionModule
        {
            internal Settings s;
            public bool enabled { get { return s.collisionEnabled; } set { s.collisionEnabled = value; } }
            public ParticleSystemCollisionType type { get { return s.collisionType; } set { s.collisionType = value; } }
            public ParticleSystemCollisionMode mode { get { return s.collisionMode; } set { s.collisionMode = value; } }
            public ParticleSystemCollisionQuality quality { get { return s.collisionQuality; } set { s.collisionQuality = value; } }
            public MinMaxCurve dampen { get { return s.dampen; } set { s.dampen = value; } }
            public MinMaxCurve bounce { get { return s.bounce; } set { s.bounce = value; } }
            public MinMaxCurve lifetimeLoss { get { return s.lifetimeLoss; } set { s.lifetimeLoss = value; } }
            public float radiusScale { get { return s.radiusScale; } set { s.radiusScale = value; } }
            public LayerMask collidesWith { get { return s.collidesWith; } set { s.collidesWith = value; } }
            public bool enableDynamicColliders { get { return s.enableDynamicColliders; } set { s.enableDynamicColliders = value; } }
            public int maxCollisionShapes { get { return s.maxCollisionShapes; } set { s.maxCollisionShapes = value; } }
            public float colliderForce { get { return s.colliderForce; } set { s.colliderForce = value; } }
            public bool sendCollisionMessages { get { return s.sendCollisionMessages; } set { s.sendCollisionMessages = value; } }
        }

        readonly Settings m_S = new Settings();
        readonly List<Particle> m_Particles = new List<Particle>();
        readonly System.Random m_Rng = new System.Random(1234);
        bool m_Playing;
        bool m_Emitting;
        float m_LastSim = -1f;
        float m_EmitDebt;
        float m_PlayTime;

        public MainModule main => new MainModule { s = m_S };
        public EmissionModule emission => new EmissionModule { s = m_S };
        public ShapeModule shape => new ShapeModule { s = m_S };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = m_S };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = m_S };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = m_S };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = m_S };
        public NoiseModule noise => new NoiseModule { s = m_S };
        public CollisionModule collision => new CollisionModule { s = m_S };

        public bool isPlaying
        {
            get { Simulate(); return m_Playing; }
        }

        public float time => m_PlayTime;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            Simulate();
            if (!m_Playing)
            {
                m_PlayTime = 0f;
            }
            m_Playing = true;
            m_Emitting = true;
            m_LastSim = Time.time;
            if (withChildren)
            {
                foreach (ParticleSystem c in GetComponentsInChildren<ParticleSystem>())
                {
                    if (c != this)
                    {
                        c.Play(false);
                    }
                }
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Simulate();
            m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_Particles.Clear();
                m_Playing = false;
            }
            if (withChildren)
            {
                foreach (ParticleSystem c in GetComponentsInChildren<ParticleSystem>())
                {
                    if (c != this)
                    {
                        c.Stop(false, stopBehavior);
                    }
                }
            }
        }

        public void Pause()
        {
            Simulate();
            m_Playing = false;
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren) => m_Particles.Clear();

        public void Emit(int count)
        {
            Simulate();
            for (int i = 0; i < count; i++)
            {
                Spawn(new EmitParams());
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            for (int i = 0; i < count; i++)
            {
                Spawn(emitParams);
            }
        }

        public int GetParticles(Particle[] particles)
        {
            Simulate();
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
            {
                if (particles[i].remainingLifetime > 0f)
                {
                    m_Particles.Add(particles[i]);
                }
            }
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        void Spawn(EmitParams p)
        {
            if (m_Particles.Count >= m_S.maxParticles)
            {
                return;
            }
            float r = (float)m_Rng.NextDouble();
            float life = p.m_Life ? p.startLifetime : m_S.startLifetime.Evaluate(0f, r);
            Vector3 dir = transform.rotation * Vector3.forward;
            if (m_S.shapeType == ParticleSystemShapeType.Cone)
            {
                float a = m_S.angle * Mathf.Deg2Rad * (float)m_Rng.NextDouble();
                float spin = (float)(m_Rng.NextDouble() * Math.PI * 2.0);
                Vector3 local = new Vector3((float)Math.Sin(a) * (float)Math.Cos(spin), (float)Math.Sin(a) * (float)Math.Sin(spin), (float)Math.Cos(a));
                dir = transform.rotation * local;
            }
            Particle q = new Particle
            {
                position = p.m_Pos ? p.position : (m_S.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero),
                velocity = p.m_Vel ? p.velocity : dir * m_S.startSpeed.Evaluate(0f, (float)m_Rng.NextDouble()),
                startLifetime = life,
                remainingLifetime = life,
                startSize = p.m_Size ? p.startSize : m_S.startSize.Evaluate(0f, (float)m_Rng.NextDouble()),
                startColor = p.m_Color ? p.startColor : (Color32)m_S.startColor.Evaluate(0f, (float)m_Rng.NextDouble()),
                rotation = m_S.startRotation.Evaluate(0f, (float)m_Rng.NextDouble()) * Mathf.Rad2Deg,
                randomSeed = (uint)m_Rng.Next()
            };
            m_Particles.Add(q);
        }

        // Advances the particles from the last read to now.
        void Simulate()
        {
            float now = Time.time;
            if (m_LastSim < 0f)
            {
                m_LastSim = now;
                return;
            }
            float dt = (now - m_LastSim) * m_S.simulationSpeed;
            m_LastSim = now;
            if (dt <= 0f)
            {
                return;
            }
            Vector3 g = Physics.gravity * m_S.gravityModifier.Evaluate(0f, 0.5f);
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    m_Particles.RemoveAt(i);
                    continue;
                }
                p.velocity += g * dt;
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
            if (!m_Playing)
            {
                return;
            }
            m_PlayTime += dt;
            if (m_Emitting && m_S.emissionEnabled && gameObject.activeInHierarchy)
            {
                m_EmitDebt += m_S.rateOverTime.Evaluate(m_PlayTime / Math.Max(0.001f, m_S.duration), 0.5f) * dt;
                while (m_EmitDebt >= 1f)
                {
                    m_EmitDebt -= 1f;
                    Spawn(new EmitParams());
                }
            }
            if (!m_S.loop && m_PlayTime >= m_S.duration)
            {
                m_Emitting = false;
            }
            if (!m_Emitting && m_Particles.Count == 0)
            {
                m_Playing = false;
            }
        }
    }
}
