// Stand-in for UnityEngine's Gradient and AnimationCurve (not Unity's code): keyed colours and values evaluated by
// interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_Colors.Clone(); }
            set { SetKeys(value, m_Alphas); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_Alphas.Clone(); }
            set { SetKeys(m_Colors, value); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_Colors = (GradientColorKey[])colorKeys.Clone();
            m_Alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_Colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_Alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float t)
        {
            Color c = EvalColor(t);
            c.a = EvalAlpha(t);
            return c;
        }

        Color EvalColor(float t)
        {
            if (m_Colors.Length == 0)
            {
                return Color.white;
            }
            if (t <= m_Colors[0].time)
            {
                return m_Colors[0].color;
            }
            for (int i = 1; i < m_Colors.Length; i++)
            {
                if (t <= m_Colors[i].time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return m_Colors[i].color;
                    }
                    float span = m_Colors[i].time - m_Colors[i - 1].time;
                    float k = span > 0f ? (t - m_Colors[i - 1].time) / span : 1f;
                    return Color.Lerp(m_Colors[i - 1].color, m_Colors[i].color, k);
                }
            }
            return m_Colors[m_Colors.Length - 1].color;
        }

        float EvalAlpha(float t)
        {
            if (m_Alphas.Length == 0)
            {
                return 1f;
            }
            if (t <= m_Alphas[0].time)
            {
                return m_Alphas[0].alpha;
            }
            for (int i = 1; i < m_Alphas.Length; i++)
            {
                if (t <= m_Alphas[i].time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return m_Alphas[i].alpha;
                    }
                    float span = m_Alphas[i].time - m_Alphas[i - 1].time;
                    float k = span > 0f ? (t - m_Alphas[i - 1].time) / span : 1f;
                    return Mathf.Lerp(m_Alphas[i - 1].alpha, m_Alphas[i].alpha, k);
                }
            }
            return m_Alphas[m_Alphas.Length - 1].alpha;
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null)
            {
                m_Keys.AddRange(keys);
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set { m_Keys = new List<Keyframe>(value); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        }

        public int length => m_Keys.Count;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }

        // Cubic Hermite between neighbouring keys, using their tangents.
        public float Evaluate(float t)
        {
            if (m_Keys.Count == 0)
            {
                return 0f;
            }
            if (t <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            Keyframe last = m_Keys[m_Keys.Count - 1];
            if (t >= last.time)
            {
                return last.value;
            }
            for (int i = 1; i < m_Keys.Count; i++)
            {
                Keyframe a = m_Keys[i - 1];
                Keyframe b = m_Keys[i];
                if (t <= b.time)
                {
                    float dt = b.time - a.time;
                    if (dt <= 0f)
                    {
                        return b.value;
                    }
                    float s = (t - a.time) / dt;
                    float s2 = s * s;
                    float s3 = s2 * s;
                    float h00 = 2f * s3 - 3f * s2 + 1f;
                    float h10 = s3 - 2f * s2 + s;
                    float h01 = -2f * s3 + 3f * s2;
                    float h11 = s3 - s2;
                    return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
                }
            }
            return last.value;
        }
    }
}
