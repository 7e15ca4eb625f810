/*
 * Supplies the building blocks the sound generators share: a seeded xorshift generator, biquad
 * filters that keep their history between samples, a smoothed random control signal, a small
 * in-place reverb, a crossfade that makes a render loop, and a peak normalise into a Unity
 * AudioClip. Generators draw noise or phases from Rnd and shape them one sample at a time with
 * Biquad and Drift. They may run Reverb over the whole buffer, then pass the result through Loop
 * and Clip, in that order. Filters and drifts carry per-instance state, so each instance serves
 * one signal stream in sample order.
 */
using System;
using UnityEngine;

namespace TogetherPlus
{
    // Foundation: deterministic PRNG, DSP filters, smoothed drift and a
    // comb+allpass reverb used by the sound generators.
    internal static class Dsp
    {
        /// <summary>
        /// Default sample rate; generators that use it size their buffers as seconds times 32000.
        /// </summary>
        public const int Rate = 32000;

        // Deterministic xorshift PRNG: the same seed gives the same sound on
        // every machine.
        public sealed class Rnd
        {
            private uint _s;
            /// <summary>
            /// The seed is multiplied in 64-bit arithmetic and truncated to 32 bits. A zero state
            /// is replaced by 1 because xorshift maps zero to zero forever.
            /// </summary>
            public Rnd(int seed) { _s = (uint)(seed * 2654435761L + 12345); if (_s == 0) _s = 1; }
            public float Next()
            {
                _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
                // Keeps the low 24 bits and divides by 2^24, so results lie in [0, 1). Signed maps
                // this to [-1, 1) and Range to [a, b).
                return (_s & 0x00FFFFFF) / 16777216f;
            }
            public float Signed() { return Next() * 2f - 1f; }
            public float Range(float a, float b) { return a + (b - a) * Next(); }
            /// <summary>
            /// Truncation keeps the result in [a, b - 1] when b &gt; a, so Int(0, 4) yields 0 to 3.
            /// </summary>
            public int Int(int a, int b) { return a + (int)(Next() * (b - a)); }
        }

        // RBJ biquad: lowpass / highpass / bandpass / peaking.
        public sealed class Biquad
        {
            /// <summary>
            /// Coefficients are already divided by a0. x1, x2, y1 and y2 hold the last two inputs
            /// and outputs, so an instance filters a single stream in order.
            /// </summary>
            private float b0, b1, b2, a1, a2, x1, x2, y1, y2;
            public static Biquad Low(float f, float q, int rate) { var b = new Biquad(); b.Set(0, f, q, rate); return b; }
            public static Biquad High(float f, float q, int rate) { var b = new Biquad(); b.Set(1, f, q, rate); return b; }
            public static Biquad Band(float f, float q, int rate) { var b = new Biquad(); b.Set(2, f, q, rate); return b; }
            public static Biquad Peak(float f, float q, float gainDb, int rate)
            { var b = new Biquad(); b.Set(3, f, q, rate, gainDb); return b; }
            /// <summary>
            /// Type 0 is lowpass, 1 highpass, 2 bandpass, and anything else peaking EQ using
            /// gainDb. History is not cleared, so calling Set mid-stream retunes a running filter,
            /// as Wind does every 64 samples.
            /// </summary>
            public void Set(int type, float f, float q, int rate, float gainDb = 0f)
            {
                // Keeps f between 20 Hz and 45% of the rate, below Nyquist. Q is floored at 0.05,
                // which keeps alpha finite.
                f = Mathf.Clamp(f, 20f, rate * 0.45f);
                float w = 2f * (float)Math.PI * f / rate;
                float cw = Mathf.Cos(w), sw = Mathf.Sin(w);
                float alpha = sw / (2f * Mathf.Max(0.05f, q));
                // Amplitude factor from decibels; 6 dB gives 10^(6/40), about 1.41. Only the
                // peaking case uses it.
                float A = Mathf.Pow(10f, gainDb / 40f);
                float a0;
                switch (type)
                {
                    case 0: b0 = (1 - cw) / 2; b1 = 1 - cw; b2 = (1 - cw) / 2; a0 = 1 + alpha; a1 = -2 * cw; a2 = 1 - alpha; break;
                    case 1: b0 = (1 + cw) / 2; b1 = -(1 + cw); b2 = (1 + cw) / 2; a0 = 1 + alpha; a1 = -2 * cw; a2 = 1 - alpha; break;
                    case 2: b0 = alpha; b1 = 0; b2 = -alpha; a0 = 1 + alpha; a1 = -2 * cw; a2 = 1 - alpha; break;
                    default: b0 = 1 + alpha * A; b1 = -2 * cw; b2 = 1 - alpha * A; a0 = 1 + alpha / A; a1 = -2 * cw; a2 = 1 - alpha / A; break;
                }
                b0 /= a0; b1 /= a0; b2 /= a0; a1 /= a0; a2 /= a0;
            }
            public float Process(float x)
            {
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }

        // Smoothed random drift between two control values (for wind gusts).
        public sealed class Drift
        {
            private readonly Rnd _r;
            /// <summary>
            /// _a and _b are the current and next random targets in [-1, 1). _t counts calls within
            /// a segment of _len calls.
            /// </summary>
            private float _a, _b, _t, _len;
            public Drift(int seed, float seconds, int rate)
            { _r = new Rnd(seed); _len = seconds * rate; _a = _r.Signed(); _b = _r.Signed(); }
            public float Next()
            {
                _t++;
                // At the end of a segment the old target becomes the start and a new target is
                // drawn, so the output never jumps. For example, 2.6 s at 32000 gives segments of
                // 83200 calls.
                if (_t >= _len) { _t = 0; _a = _b; _b = _r.Signed(); }
                float u = _t / _len;
                // Smoothstep easing gives zero slope at both ends of each segment, so the joins
                // have no corners.
                u = u * u * (3f - 2f * u);
                return Mathf.Lerp(_a, _b, u);
            }
        }

        // Small mono reverb: four damped combs then two allpasses.
        public static void Reverb(float[] buf, float mix, float size, int rate)
        {
            int[] combs = { 1116, 1188, 1277, 1356 };
            int[] aps = { 225, 556 };
            // Delay lengths scale by rate / 44100 times size; at 22050 Hz with size 1, the 1116
            // comb becomes 558 samples.
            float scale = rate / 44100f * size;
            var outBuf = new float[buf.Length];
            foreach (int d in combs)
            {
                int n = Mathf.Max(8, (int)(d * scale));
                var line = new float[n];
                int idx = 0; float lp = 0f;
                for (int i = 0; i < buf.Length; i++)
                {
                    float delayed = line[idx];
                    lp += (delayed - lp) * 0.35f;               // damping
                    // The lowpassed echo is fed back at 0.8, so each repeat is quieter and duller
                    // than the last.
                    line[idx] = buf[i] + lp * 0.8f;
                    idx = (idx + 1) % n;
                    // The four parallel combs each add a quarter of their output into outBuf.
                    outBuf[i] += delayed * 0.25f;
                }
            }
            foreach (int d in aps)
            {
                int n = Mathf.Max(4, (int)(d * scale));
                var line = new float[n];
                int idx = 0;
                const float g = 0.5f;
                for (int i = 0; i < buf.Length; i++)
                {
                    float delayed = line[idx];
                    // Each allpass runs in series over the summed comb output with gain 0.5,
                    // feeding the delayed sample forward and back.
                    float v = outBuf[i] + delayed * g;
                    line[idx] = v;
                    idx = (idx + 1) % n;
                    outBuf[i] = delayed - v * g;
                }
            }
            // The wet signal spans only the input length, so any reverb tail past the end is
            // dropped. Dry is reduced by 0.4 of mix; mix 0.3 keeps 0.88 of it.
            for (int i = 0; i < buf.Length; i++)
                buf[i] = buf[i] * (1f - mix * 0.4f) + outBuf[i] * mix;
        }

        // Fold the tail of a longer render back into its start so the clip
        // loops without audible seams.
        public static float[] Loop(float[] raw, float fadeSeconds, int rate)
        {
            int fade = (int)(fadeSeconds * rate);
            // The kept clip is raw.Length minus fade samples. For example, 17 s at 32000 with a
            // 1.2 s fade keeps 505600 of 544000 samples.
            int len = raw.Length - fade;
            var outBuf = new float[len];
            Array.Copy(raw, outBuf, len);
            for (int i = 0; i < fade; i++)
            {
                float w = i / (float)fade;                 // linear crossfade
                // At i = 0 the weight is 0, so outBuf[0] equals raw[len], the sample that follows
                // outBuf[len - 1]. Playback therefore continues the render across the loop point
                // and blends back into the clip's own start.
                outBuf[i] = outBuf[i] * w + raw[len + i] * (1f - w);
            }
            return outBuf;
        }

        // Normalise to a peak and wrap into a mono AudioClip.
        public static AudioClip Clip(string name, float[] buf, float peak, int rate)
        {
            // The 0.0001 floor avoids dividing by zero on silence. buf is scaled in place, so the
            // caller's array changes.
            float m = 0.0001f;
            for (int i = 0; i < buf.Length; i++) m = Mathf.Max(m, Mathf.Abs(buf[i]));
            float k = peak / m;
            for (int i = 0; i < buf.Length; i++) buf[i] *= k;
            // Creates a mono, non-streamed clip and uploads the whole buffer at offset 0.
            var clip = AudioClip.Create(name, buf.Length, 1, rate, false);
            clip.SetData(buf, 0);
            return clip;
        }
    }
}
