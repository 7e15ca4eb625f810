/*
 * Builds short notification sounds on first use and plays them through one hidden, persistent 2D
 * audio source. Play maps a kind to a cache key and a tone recipe, and Clip returns the cached
 * clip or has Synth.Chime make it. Each sound is therefore generated once unless its clip is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TogetherPlus
{
    /// <summary>
    /// Short synthesized sounds for the notifications (join, leave, friend,
    /// mention, ping). Generated in code, so no audio files have to be shipped.
    /// Played on its own AudioSource, never on the game's mixer groups.
    /// </summary>
    internal static class Sfx
    {
        private static AudioSource _src;
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        private static AudioSource Source
        {
            get
            {
                // Unity's null check is also true for a destroyed object, so the source is rebuilt
                // if it was removed; DontDestroyOnLoad keeps it across scene loads.
                if (_src == null)
                {
                    var go = new GameObject("TogetherPlus.Audio");
                    go.hideFlags = HideFlags.HideAndDontSave;
                    Object.DontDestroyOnLoad(go);
                    _src = go.AddComponent<AudioSource>();
                    _src.spatialBlend = 0f;
                    _src.playOnAwake = false;
                }
                return _src;
            }
        }

        private static AudioClip Clip(string key, System.Func<AudioClip> make)
        {
            AudioClip c;
            // A clip Unity has destroyed compares equal to null, so it is rebuilt and replaces the
            // cache entry.
            if (Clips.TryGetValue(key, out c) && c != null) return c;
            c = make();
            Clips[key] = c;
            return c;
        }

        /// <summary>kind: join, leave, friend, mention; anything else plays the ping.</summary>
        public static void Play(string kind, float volume)
        {
            // Checked before any clip is built, so a muted call never synthesizes anything.
            if (volume <= 0f || DndFeature.Active) return;
            AudioClip clip;
            switch (kind)
            {
                case "join": clip = Clip("gt_join", () => Synth.Chime("gt_join", new[] { 659.3f, 880f }, 0.11f, 0.55f, 1.0f)); break;
                case "leave": clip = Clip("gt_leave", () => Synth.Chime("gt_leave", new[] { 659.3f, 493.9f }, 0.12f, 0.50f, 0.70f)); break;
                case "friend": clip = Clip("gt_friend", () => Synth.Chime("gt_friend", new[] { 659.3f, 830.6f, 1108.7f }, 0.09f, 0.70f, 1.0f)); break;
                case "mention": clip = Clip("gt_mention", () => Synth.Chime("gt_mention", new[] { 987.8f, 1318.5f }, 0.07f, 0.45f, 1.1f)); break;
                default: clip = Clip("gt_ping", () => Synth.Chime("gt_ping", new[] { 784f }, 0.10f, 0.50f, 0.9f)); break;
            }
            // PlayOneShot lets overlapping notices mix; volume is clamped, so 2.5 plays at 1.
            Source.PlayOneShot(clip, Mathf.Clamp01(volume));
        }
    }
}
