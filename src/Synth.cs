/*
 * Builds each ambient clip procedurally. Every method that uses randomness seeds its own Rnd with
 * a constant, so it returns identical samples on each call. Each fills a float buffer from
 * oscillators or filtered noise, shaped sample by sample with Dsp filters and drifts, and many run
 * Dsp.Reverb over the whole buffer. Looping clips close end to start in one of three ways:
 * Dsp.Loop's crossfade, adding a rendered tail onto the opening samples, or, for Pad, wrapping
 * writes modulo the length. Every method ends in Dsp.Clip's normalisation. Guitar, Campfire and
 * Pad render at 22050 Hz, Chime at 44100 Hz and the rest at Dsp.Rate.
 */
using System;
using UnityEngine;

namespace TogetherPlus
{
    // Ambient sound generators. Everything here is synthesised from seeded
    // PRNGs, so no audio assets are needed.
    internal static class Synth
    {
        const int R = Dsp.Rate;

        // ----- Karplus–Strong plucked string ---------------------------------
        static float Hz(int semitonesFromA2) { return 110f * Mathf.Pow(2f, semitonesFromA2 / 12f); }

        // Add one pluck into the buffer at the given sample offset. The filter
        // average in the loop is the whole Karplus–Strong trick.
        static void Pluck(float[] buf, int start, float freq, float amp, float seconds,
            int rate, int seed, bool wrap)
        {
            // Each pluck draws from its own Rnd, so its seed alone fixes its noise and brightness.
            var rnd = new Dsp.Rnd(seed);
            int n = buf.Length;
            // The delay line holds one period of the pitch, with a minimum of 4 samples. At 22050
            // Hz, 220 Hz rounds 100.2 down to 100 samples.
            int period = Mathf.Max(4, Mathf.RoundToInt(rate / freq));
            int len = (int)(seconds * rate);
            var line = new float[period];
            var lead = Dsp.Biquad.Low(rnd.Range(2200f, 3600f), 0.7f, rate);   // pluck brightness
            for (int i = 0; i < period; i++) line[i] = lead.Process(rnd.Signed());
            // Feedback per pass falls from 0.9965 at low pitch to 0.9925 at 700 Hz and above.
            float decay = 0.9965f - 0.004f * Mathf.Clamp01(freq / 700f);      // high strings ring less
            float prevOut = 0f;
            int idx = 0;
            for (int i = 0; i < len; i++)
            {
                // Each step outputs the oldest sample, writes back the decayed average of it and
                // its neighbour, then advances. Averaging adjacent samples strips a little more
                // treble on each trip round the line.
                int j = (idx + 1) % period;
                float cur = line[idx];
                float avg = 0.5f * (line[idx] + line[j]);
                line[idx] = avg * decay;
                idx = j;
                // a little output lowpass softens the raw first few cycles
                float outp = prevOut + (cur - prevOut) * 0.6f;
                prevOut = outp;
                // A linear rise over 24 samples keeps the pluck from starting with a jump. The
                // exponential term reaches e^-2, about 0.135, at the end of the given length.
                float env = Mathf.Min(1f, i / 24f) * Mathf.Exp(-i / (rate * seconds * 0.5f));
                int p = start + i;
                // With wrap set, writes past the end fold to the start, so late plucks ring into
                // the loop's opening; without it, the pluck is cut at the buffer end.
                if (p >= n) { if (!wrap) break; p %= n; }
                buf[p] += outp * amp * env;
            }
        }

        // warm the plucks: low lifts around A2 and its octave, then a gentle top cut
        static void Body(float[] buf, int rate)
        {
            // New filters are made on each call, so no state carries over. The chain is +6 dB at
            // 105 Hz, then +4 dB at 210 Hz, then a 5200 Hz lowpass.
            var lowEQ = Dsp.Biquad.Peak(105f, 1.4f, 6f, rate);
            var lowMid = Dsp.Biquad.Peak(210f, 1.8f, 4f, rate);
            var shelf = Dsp.Biquad.Low(5200f, 0.6f, rate);
            for (int i = 0; i < buf.Length; i++)
                buf[i] = shelf.Process(lowMid.Process(lowEQ.Process(buf[i])));
        }

        // The campfire/title guitar arpeggio: an Am–F–C–D loop of mellow plucks.
        public static AudioClip Guitar()
        {
            var rnd = new Dsp.Rnd(41);
            // Each note lasts half a beat, 0.26 s, so 8 bars of 8 notes span about 16.64 s.
            float beat = 0.52f;
            int bars = 8, perBar = 8;
            // length: plucks can ring past the end of their bar, so give room
            int notes = bars * perBar;
            // The buffer holds the loop length plus 3 s of room for notes that ring past the end.
            int len = (int)(notes * beat * 22050f * 0.5f) + 22050 * 3;
            var buf = new float[len];

            // Chord voicings in semitones from A2: Am, F, C and D.
            int[][] arp = { new[] {0, 7, 12, 15, 19}, new[] {-4, 3, 8, 12, 15}, new[] {-9, -2, 3, 7, 10}, new[] {-7, 0, 5, 9, 12} };
            // Order in which voicing indices are played within each bar, starting on the lowest
            // note.
            int[] up = { 0, 3, 2, 4, 1, 3, 2, 4 };
            float t = 0f;
            for (int bar = 0; bar < bars; bar++)
            {
                // Integer division holds each chord for two bars: bars 0–1 Am, 2–3 F, 4–5 C and
                // 6–7 D.
                var chord = arp[(bar / 2) % arp.Length];
                for (int i = 0; i < perBar; i++)
                {
                    // Onsets shift by up to 12 ms either way. The Max(0) below clamps the first
                    // note's possibly negative start.
                    float jitter = t + rnd.Range(-0.012f, 0.012f);
                    int n = chord[up[i]];
                    // Downbeats sound at 0.6, other even steps at 0.42 and odd steps at 0.34, each
                    // scaled by 0.85 to 1.1.
                    float amp = (i == 0 ? 0.6f : i % 2 == 0 ? 0.42f : 0.34f) * rnd.Range(0.85f, 1.1f);
                    // The seed bar*17 + i*5 + 1 is different for all 64 notes, so no two plucks
                    // share the same noise.
                    Pluck(buf, Mathf.Max(0, (int)(jitter * 22050)), Hz(n), amp, 2.6f, 22050, bar * 17 + i * 5 + 1, true);
                    if (i == 0)      // doubled bass note an octave down on downbeats
                        Pluck(buf, Mathf.Max(0, (int)(jitter * 22050)), Hz(chord[0] - 12), 0.5f, 3.4f, 22050, bar * 7 + 3, true);
                    t += beat * 0.5f;
                }
            }
            // Body and reverb run over the full buffer, tail included, before the fold, so the
            // tail of late notes also lands on the opening.
            Body(buf, 22050);
            Dsp.Reverb(buf, 0.28f, 1f, 22050);
            // fold the ringing tail back into the start for a seamless loop
            int loopLen = (int)(notes * beat * 0.5f * 22050);
            var outBuf = new float[loopLen];
            Array.Copy(buf, outBuf, loopLen);
            // Adds the samples after loopLen onto the start. The two bounds keep the index inside
            // both the tail and outBuf.
            for (int i = 0; i < len - loopLen && i < loopLen; i++) outBuf[i] += buf[loopLen + i];
            return Dsp.Clip("TP_Guitar", outBuf, 0.8f, 22050);
        }

        // ----- campfire: sine-bank pad + wandering melody --------------------
        public static AudioClip Campfire()
        {
            var rnd = new Dsp.Rnd(77);
            // A 32 s loop plus 4 s of tail, which is later folded onto the start.
            int loopLen = 22050 * 32;
            int tail = 22050 * 4;
            var buf = new float[loopLen + tail];
            // pad: slow swells over a 32 s loop, one chord layer every 8 s
            int[][] flame = { new[] {0, 7, 15}, new[] {-4, 3, 12}, new[] {3, 10, 15}, new[] {-2, 5, 14} };
            for (int layer = 0; layer < 4; layer++) foreach (int n in flame[layer]) for (int dup = 0; dup < 2; dup++)
                {
                    // The sine sits one octave above the voicing, with copies at 0.998 and 1.002
                    // times the pitch so they beat slowly.
                    float f = Hz(n + 12) * (1f + (dup - 0.5f) * 0.004f);      // detuned twice
                    // Each sine gets a random start phase, so the copies don't begin aligned.
                    float ph = rnd.Next() * 6.28f;
                    // Layers start at 0, 8, 16 and 24 s and each lasts 10 s. Neighbours overlap by
                    // 2 s, and the last layer runs 2 s into the tail.
                    int start = (int)(layer * 2 * 4f * 22050);
                    int span = 22050 * 10;
                    for (int i = 0; i < span; i++)
                    {
                        float t = i / 22050f;
                        // A smoothstep rise over 1.6 s multiplied by a smoothstep fall over the
                        // final 2 s of the span.
                        float env = Mathf.SmoothStep(0f, 1f, t / 1.6f) * Mathf.SmoothStep(0f, 1f, (span / 22050f - t) / 2f);
                        float s = ph + 2 * Mathf.PI * f * t;
                        buf[(start + i) % buf.Length] += (Mathf.Sin(s) + 0.18f * Mathf.Sin(2f * s)) * env * 0.045f;
                    }
                }
            // melody: ringing notes that wander through a pentatonic scale
            int[] semis = { 12, 15, 17, 19, 22, 24, 27 };
            // cur indexes semis; starting at 3 selects 19 semitones, about 329.6 Hz.
            int cur = 3; float t2 = 0f;
            // Notes start before 31.5 s, so a last note's 3 s ring ends by 34.5 s, inside the 36 s
            // buffer.
            while (t2 < 31.5f)
            {
                float god = rnd.Next();
                // About 18% of steps are rests: time still advances but no note sounds.
                if (god > 0.18f)
                {
                    float f = Hz(semis[cur]);
                    int s = (int)(t2 * 22050);
                    float amp = 0.5f + 0.25f * rnd.Next();
                    // 66150 samples is 3 s per note, and writes wrap modulo the buffer length.
                    for (int i = 0; i < 66150; i++)
                    {
                        float t = i / 22050f;
                        // The attack is near-instant, with rate 400 per second, and the decay is
                        // e^-2.4 per second, about 9% after one second.
                        float env = (1 - Mathf.Exp(-t * 400f)) * Mathf.Exp(-t * 2.4f);
                        // A brief partial at 5.4 times the pitch, fading at 16 per second, adds a
                        // struck edge.
                        float attack = Mathf.Sin(2f * Mathf.PI * f * 5.4f * t) * Mathf.Exp(-t * 16f) * 0.22f;
                        float v = (Mathf.Sin(2f * Mathf.PI * f * t) + 0.12f * Mathf.Sin(4f * Mathf.PI * f * t) + attack) * env * amp * 0.11f;
                        buf[(s + i) % buf.Length] += v;
                    }
                }
                float m = rnd.Next();
                // The step is 1 scale degree with 65% chance, 0 with 20% and 2 with 15%, with a
                // random sign, clamped to the scale's seven entries.
                cur = Mathf.Clamp(cur + (m < 0.3f ? -1 : m < 0.5f ? 0 : m < 0.85f ? 1 : 2) * (rnd.Next() < 0.5f ? 1 : -1), 0, semis.Length - 1);
                // The gap to the next step is 1 s with chance 0.35, 1.5 s with chance 0.39 and
                // otherwise 2 s, chance 0.26.
                t2 += rnd.Next() < 0.35f ? 1f : rnd.Next() < 0.6f ? 1.5f : 2f;
            }
            var lowF = Dsp.Biquad.Low(3200f, 0.6f, 22050);
            for (int i = 0; i < loopLen + tail; i++) buf[i] = lowF.Process(buf[i]);
            Dsp.Reverb(buf, 0.42f, 1.5f, 22050);
            var outBuf = new float[loopLen];
            Array.Copy(buf, outBuf, loopLen);
            // Folds the filtered, reverberated tail onto the first 4 s so the ringing notes
            // continue across the loop point.
            for (int i = 0; i < tail && i < loopLen; i++) outBuf[i] += buf[loopLen + i];
            return Dsp.Clip("TP_Campfire", outBuf, 0.75f, 22050);
        }

        // ----- field: a wide pad of sustained sines --------------------------
        public static AudioClip Pad()
        {
            // 36 s at 22050 Hz. The loop closes by wrapping writes modulo this length, not by a
            // crossfade.
            int len = 22050 * 36;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(5);
            int[][] chords = { new[] {0, 7, 15, 19}, new[] {-4, 3, 8, 12}, new[] {-9, -2, 3, 7}, new[] {-7, 0, 5, 9} };
            for (int c = 0; c < 4; c++)
            {
                // Chords start every 9 s, at 0, 9, 18 and 27 s. Each note lasts 13 s, so chords
                // overlap by 4 s and the last chord's final 4 s wrap onto the start.
                int start = c * 9 * 22050;
                foreach (int n in chords[c])
                {
                    for (int dup = 0; dup < 3; dup++)
                    {
                        // Three copies at 0.9965, 1 and 1.0035 times the pitch, one octave above
                        // the voicing.
                        float f = Hz(n + 12) * (1f + (dup - 1) * 0.0035f);
                        float ph = rnd.Next() * 6.28f;
                        for (int i = 0; i < 22050 * 13; i++)
                        {
                            float t = i / 22050f;
                            // Rises over 4 s and falls over the final 4.5 s of the 13 s note.
                            float env = Mathf.SmoothStep(0f, 1f, t / 4f) * Mathf.SmoothStep(0f, 1f, (13f - t) / 4.5f);
                            float s = ph + 2 * Mathf.PI * f * t;
                            // Partials at 1, 0.35 and 0.12 of the level, at one, two and three
                            // times the pitch.
                            buf[(start + i) % len] += (Mathf.Sin(s) + 0.35f * Mathf.Sin(2f * s) + 0.12f * Mathf.Sin(3f * s)) * env * 0.05f;
                        }
                    }
                }
            }
            // A dark 1800 Hz lowpass comes before a large reverb.
            var tone = Dsp.Biquad.Low(1800f, 0.5f, 22050);
            for (int i = 0; i < len; i++) buf[i] = tone.Process(buf[i]);
            Dsp.Reverb(buf, 0.4f, 1.6f, 22050);
            return Dsp.Clip("TP_Pad", buf, 0.65f, 22050);
        }

        // ----- neighborhood: filtered noise with gusts -----------------------
        public static AudioClip Wind()
        {
            int len = 32000 * 17;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(3);
            var body = Dsp.Biquad.Band(400f, 0.7f, Dsp.Rate);
            var air = Dsp.Biquad.Low(900f, 0.6f, Dsp.Rate);
            var whistle = Dsp.Biquad.Band(720f, 9f, Dsp.Rate);
            var gust = new Dsp.Drift(1, 2.6f, Dsp.Rate);
            var gust2 = new Dsp.Drift(2, 4.1f, Dsp.Rate);
            var vary = new Dsp.Drift(3, 6f, Dsp.Rate);
            for (int i = 0; i < len; i++)
            {
                // gust and gust2 each lie in [-1, 1), so the raw value spans -0.15 to 1.15 before
                // clamping to [0, 1].
                float g = Mathf.Clamp01(0.5f + 0.5f * gust.Next() * 0.8f + 0.25f * gust2.Next());
                // Gust strength moves the body band centre from 260 Hz to 740 Hz.
                float f = 260f + 480f * g;
                // (i & 63) == 0 holds on every 64th sample, so the filters are retuned at that
                // interval. Set keeps their history, so the sweep stays continuous.
                if ((i & 63) == 0) { body.Set(2, f, 0.6f, Dsp.Rate); whistle.Set(2, 640f + 220f * vary.Next(), 10f, Dsp.Rate); }
                float n = rnd.Signed();
                // One noise sample feeds all three filters. Body grows louder with gusts, air
                // stays constant, and whistle grows with g squared, so it stands out only in
                // strong gusts.
                float v = body.Process(n) * (0.25f + g * 1.1f) + air.Process(n) * 0.25f + whistle.Process(n) * 0.05f * g * g;
                buf[i] = v;
            }
            // The 1.2 s crossfade leaves a 15.8 s loop.
            return Dsp.Clip("TP_Wind", Dsp.Loop(buf, 1.2f, Dsp.Rate), 0.6f, Dsp.Rate);
        }

        // ----- coast: long swells with a foam tail ---------------------------
        public static AudioClip Waves()
        {
            int len = 32000 * 26;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(5);
            var env = new float[len];
            // Swells start at 1.5 s, then every 6.5 to 9.5 s while below 25 s.
            for (float t = 1.5f; t < 25f; t += rnd.Range(6.5f, 9.5f))
            {
                float dur = rnd.Range(2.6f, 4.2f), decay = rnd.Range(4f, 6.5f), amp = rnd.Range(0.55f, 1f);
                for (int i = 0; i < (dur + decay) * 32000; i++)
                {
                    int p = (int)(t * 32000) + i;
                    if (p >= len) break;
                    float u = i / 32000f;
                    // The rise follows (u/dur)^2.2, slow at first then steep; after the peak the
                    // level falls as e^-0.9 per second.
                    float e = u < dur ? Mathf.Pow(u / dur, 2.2f) : Mathf.Exp(-(u - dur) * 0.9f);
                    // Overlapping swells combine by maximum rather than sum, so the envelope never
                    // exceeds the largest amp, at most 1.
                    env[p] = Mathf.Max(env[p], e * amp);
                }
            }
            var low = Dsp.Biquad.Low(500f, 0.7f, Dsp.Rate);
            var mid = Dsp.Biquad.Band(1400f, 0.5f, Dsp.Rate);
            var high = Dsp.Biquad.High(3000f, 0.7f, Dsp.Rate);
            float e2 = 0f;
            // One-pole smoothing with coefficient 0.0006, a time constant of about 1670 samples or
            // 52 ms, rounds each peak's corner.
            for (int i = 0; i < len; i++) { e2 += (env[i] - e2) * 0.0006f; env[i] = e2; }
            for (int i = 0; i < len; i++)
            {
                float e = env[i], n = rnd.Signed();
                // Foam follows e^1.7, so hiss appears mainly near crests: at e = 0.5 the foam
                // level is about 0.31.
                float foam = Mathf.Pow(e, 1.7f);
                // All three bands filter the same noise sample, and the low band keeps a 0.15
                // floor between swells.
                buf[i] = low.Process(n) * (0.15f + e * 1.2f) + mid.Process(n) * e * 0.5f + high.Process(n) * foam * 0.45f;
            }
            // The 2 s crossfade leaves a 24 s loop.
            return Dsp.Clip("TP_Waves", Dsp.Loop(buf, 2f, Dsp.Rate), 0.6f, Dsp.Rate);
        }

        // ----- night insects -------------------------------------------------
        public static AudioClip Crickets()
        {
            int len = 32000 * 11;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(9);
            for (int cricket = 0; cricket < 6; cricket++)
            {
                float f = rnd.Range(4300f, 5200f);
                // rate is chirps per second; u below is the position within the current chirp
                // cycle.
                float rate = rnd.Range(1.6f, 3.1f);
                float burst = rnd.Range(3f, 5f);
                float phase = rnd.Range(0f, 1f);
                float gap = rnd.Range(0.05f, 0.11f);
                float pulses = rnd.Range(26f, 34f);
                float ph = 0; float ph2 = 0;
                var jit = new Dsp.Drift(40 + cricket, 3f, Dsp.Rate);
                for (int i = 0; i < len; i++)
                {
                    float t = i / 32000f;
                    float u = Mathf.Repeat(t * rate + phase, 1f);
                    // Fraction of each cycle that sounds. With burst 4, pulses 30 and rate 2, it
                    // is 0.267 of a 0.5 s cycle, 0.133 s, which holds four pulses, so burst is the
                    // pulse count per chirp.
                    float burstU = burst / pulses * rate;
                    // Skipping the silent part of the cycle also freezes both oscillator phases
                    // until the next chirp.
                    if (u > burstU) continue;
                    float bu = u / rate;
                    // each pulse is a rounded sine bump
                    float q = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Repeat(bu * pulses, 1f))), 1.5f);
                    // Loudness swells from 0.5 to 1 and back across each chirp.
                    float v = Mathf.Sin(Mathf.PI * Mathf.Clamp01(u / burstU)) * 0.5f + 0.5f;
                    // The drift bends pitch by up to 1%, while ph2 runs at 2.02 times the pitch as
                    // a faint overtone.
                    ph += 2 * Mathf.PI * f * (1 + 0.01f * jit.Next()) / Dsp.Rate;
                    ph2 += 2 * Mathf.PI * f * 2.02f / Dsp.Rate;
                    // gap scales this cricket's whole level, 0.05 to 0.11.
                    buf[i] += (Mathf.Sin(ph) + 0.18f * Mathf.Sin(ph2)) * q * v * gap;
                }
            }

            // A 2500 Hz highpass removes low content before light reverb and a 1 s loop crossfade.
            var air = Dsp.Biquad.High(2500f, 0.7f, Dsp.Rate);
            for (int i = 0; i < len; i++) buf[i] = air.Process(buf[i]);
            Dsp.Reverb(buf, 0.12f, 1f, Dsp.Rate);
            return Dsp.Clip("TP_Crickets", Dsp.Loop(buf, 1f, Dsp.Rate), 0.5f, Dsp.Rate);
        }

        // One warbled tweet: a frequency sweep with smoothstep easing, a vibrato,
        // an octave overtone, and a bell envelope so each note rises and dies away.
        static void Tweet(float[] buf, int start, float f0, float f1, float seconds, float amp, float vibrato, int rate)
        {
            int n = (int)(seconds * rate);
            float ph = 0, ph2 = 0;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                float s = Mathf.Lerp(f0, f1, u * u * (3f - 2f * u));       // smoothstep
                // sin(70u) gives about 11 vibrato cycles per note whatever its length; vibrato
                // sets the depth as a fraction of the pitch.
                float f = s * (1f + vibrato * Mathf.Sin(u * 70f));
                // Phases accumulate per sample, which keeps the waveform continuous while f
                // changes.
                ph += 2 * Mathf.PI * f / rate;
                ph2 += 2 * Mathf.PI * f * 2f / rate;
                // The envelope is zero at both ends and peaks where u^0.7 = 0.5, about u = 0.37,
                // so the note swells early and tails off.
                float env = Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.7f)); env *= env;
                int p = start + i;
                // Notes that run past the buffer are cut, not wrapped.
                if (p >= buf.Length) break;
                buf[p] += (Mathf.Sin(ph) + 0.22f * Mathf.Sin(ph2)) * env * amp;
            }
        }

        public static AudioClip Birds()
        {
            int len = 32000 * 22;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(11);
            // patterns: rising chirp, falling call, trill, two-note
            for (float t = 0.6f; t < 21f - 2f; t += rnd.Range(1.6f, 4.2f))
            {
                int s = (int)(t * 32000);
                // Int(0, 4) picks one of four patterns, 0 to 3.
                int kind = rnd.Int(0, 4);
                float amp = rnd.Range(0.1f, 0.2f);
                // Scales every pitch in the call by 0.8 to 1.25.
                float hi = rnd.Range(0.8f, 1.25f);
                switch (kind)
                {
                    // Two to four rising chirps of 0.09 s each, 0.16 s apart.
                    case 0: for (int k = 0, n = rnd.Int(2, 5); k < n; k++) Tweet(buf, s + (int)(k * 0.16f * 32000), 3100 * hi, 4300 * hi, 0.09f, amp, 0.01f, Dsp.Rate); break;
                    // Two falling notes; the second starts 0.34 s later and is slightly quieter.
                    case 1: Tweet(buf, s, 3600 * hi, 2500 * hi, 0.26f, amp, 0f, Dsp.Rate);
                        Tweet(buf, s + (int)(0.34f * 32000), 3300 * hi, 2200 * hi, 0.34f, amp * 0.9f, 0f, Dsp.Rate); break;
                    // Nine 0.06 s notes, 0.075 s apart, with random start and end pitches.
                    case 2: for (int k = 0; k < 9; k++) Tweet(buf, s + (int)(k * 0.075f * 32000), rnd.Range(2400, 4200) * hi, rnd.Range(2400, 4200) * hi, 0.06f, amp * 0.8f, 0.02f, Dsp.Rate); break;
                    // Two rising notes 0.2 s apart.
                    default: Tweet(buf, s, 2300 * hi, 3900 * hi, 0.14f, amp, 0f, Dsp.Rate);
                        Tweet(buf, s + (int)(0.2f * 32000), 2600 * hi, 4300 * hi, 0.14f, amp, 0f, Dsp.Rate); break;
                }
            }
            var air = Dsp.Biquad.Low(6500f, 0.6f, Dsp.Rate);
            for (int i = 0; i < len; i++) buf[i] = air.Process(buf[i]);
            Dsp.Reverb(buf, 0.3f, 1.4f, Dsp.Rate);
            return Dsp.Clip("TP_Birds", buf, 0.5f, Dsp.Rate);
        }

        // ----- rain: a wet hiss with thunder-free soft drops -----------------
        public static AudioClip Rain()
        {
            int len = 32000 * 13;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(21);
            var body = Dsp.Biquad.High(220f, 0.6f, Dsp.Rate);
            var wet = Dsp.Biquad.Low(3600f, 0.5f, Dsp.Rate);
            var rumble = Dsp.Biquad.Low(1200f, 0.6f, Dsp.Rate);
            var gust = new Dsp.Drift(9, 2.5f, Dsp.Rate);
            for (int i = 0; i < len; i++)
            {
                float n = rnd.Signed();
                // Hiss is noise banded by a 220 Hz highpass and a 3600 Hz lowpass, at level 0.42 ±
                // 0.08 under the drift. A second noise draw through a 1200 Hz lowpass adds body.
                buf[i] = wet.Process(body.Process(n)) * (0.42f + 0.08f * gust.Next()) + rumble.Process(rnd.Signed()) * 0.18f;
            }
            // soft droplets that ring into each other
            var ring = Dsp.Biquad.Low(2600f, 0.5f, Dsp.Rate);
            // All 2640 drops share the ring filter, so each drop starts from the filter state the
            // previous drop left behind.
            for (int i = 0; i < 2640; i++)
            {
                // Starts stop 300 samples before the end and drops are under 140 samples long, so
                // s + k stays inside the buffer.
                int s = rnd.Int(0, len - 300);
                float amp = rnd.Range(0.015f, 0.06f);
                int dl = rnd.Int(30, 140);
                for (int k = 0; k < dl; k++)
                    buf[s + k] += ring.Process(rnd.Signed()) * Mathf.Exp(-k / (dl * 0.3f)) * amp;
            }
            // The 1 s crossfade leaves a 12 s loop.
            return Dsp.Clip("TP_Rain", Dsp.Loop(buf, 1f, Dsp.Rate), 0.5f, Dsp.Rate);
        }

        // ----- fireplace: a rumbling bed with band-passed noise pops ---------
        public static AudioClip Crackle()
        {
            int len = 32000 * 5;
            var buf = new float[len];
            var rnd = new Dsp.Rnd(7);

            // 1. THE BED. Low-passed rumble plus a faint air band, breathing
            //    under a slow drift.
            var rumble = Dsp.Biquad.Low(420f, 0.7f, Dsp.Rate);
            // A drift with 0.8 s segments moves the rumble level between 0.24 and 0.60.
            var hold = new Dsp.Drift(6, 0.8f, Dsp.Rate);
            var air = Dsp.Biquad.Band(3200f, 0.6f, Dsp.Rate);
            for (int i = 0; i < len; i++)
            {
                float n = rnd.Signed();
                buf[i] = rumble.Process(n) * (0.42f + 0.18f * hold.Next()) + air.Process(n) * 0.025f;
            }

            // 2. THE POPS. Short noise bursts through a random band-pass, with
            //    an occasional louder snap.
            for (int i = 0; i < 60; i++)
            {
                // Starts stop 2500 samples before the end and pops are under 900 samples long, so
                // writes stay in bounds.
                int s = rnd.Int(0, len - 2500);
                // About 12% of pops are boosted 1.8 times into snaps.
                float amp = rnd.Range(0.1f, 0.55f) * (rnd.Next() < 0.12f ? 1.8f : 1f);
                int dl = rnd.Int(40, 900);
                float f = rnd.Range(900f, 3400f);
                // Each pop gets a new bandpass centred at 900 to 3400 Hz, so pops differ in colour
                // and no filter state carries over.
                var pop = Dsp.Biquad.Band(f, rnd.Range(0.7f, 2.4f), Dsp.Rate);
                for (int k = 0; k < dl; k++)
                    buf[s + k] += pop.Process(rnd.Signed()) * Mathf.Exp(-k / (dl * 0.16f)) * amp;
            }
            // The 0.6 s crossfade leaves a 4.4 s loop; pops in the last 0.6 s fade into the
            // opening.
            return Dsp.Clip("TP_Crackle", Dsp.Loop(buf, 0.6f, Dsp.Rate), 0.7f, Dsp.Rate);
        }

        // ----- chime: a short run of struck bell notes -----------------------
        public static AudioClip Chime(string name, float[] freqs, float gap, float decay, float brightness)
        {
            // Chimes render at 44100 Hz, separate from Dsp.Rate.
            const int rate = 44100;
            int step = (int)(gap * rate);
            // Leaves room for every onset plus 1.6 times decay seconds for the last note. Three
            // notes with gap 0.15 and decay 1 give 13230 + 70560 = 83790 samples.
            int len = (int)(step * (freqs.Length - 1) + decay * 1.6f * rate);
            var buf = new float[len];
            for (int k = 0; k < freqs.Length; k++)
            {
                int start = k * step;
                float f = freqs[k];
                float accent = k == freqs.Length - 1 ? 1f : 0.8f;     // last note rings out loudest
                float[] ratios = { 1f, 2.01f, 2.76f, 4.07f };         // inharmonic bell partials
                // brightness scales only the overtones; the fundamental stays at 1.
                float[] gains = { 1f, 0.38f * brightness, 0.16f * brightness, 0.07f * brightness };
                // Relative decay times, so higher partials fade sooner.
                float[] decays = { 1f, 0.7f, 0.45f, 0.25f };
                for (int h = 0; h < 4; h++)
                {
                    float w = 2f * Mathf.PI * f * ratios[h] / rate;
                    // Runs to the buffer end but stops early once past the 90-sample attack and
                    // below 0.0005, which bounds the work per partial.
                    for (int i = 0; start + i < len; i++)
                    {
                        float t = i / (float)rate;
                        // A 90-sample linear attack, about 2 ms, then a time constant of decay ×
                        // decays[h] × 0.45 s: 0.45 s for the fundamental when decay is 1.
                        float env = Mathf.Min(1f, i / 90f) * Mathf.Exp(-t / (decay * decays[h] * 0.45f));
                        if (i >= 90 && env < 0.0005f) break;
                        // Phase comes from the sample index, so every partial starts at zero phase
                        // at its note's onset.
                        buf[start + i] += Mathf.Sin(w * i) * gains[h] * env * accent * 0.3f;
                    }
                }
            }
            // Light reverb only; the chime is a one-shot and gets no loop crossfade.
            Dsp.Reverb(buf, 0.22f, 0.8f, rate);
            return Dsp.Clip(name, buf, 0.5f, rate);
        }
    }
}
