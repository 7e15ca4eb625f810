// Stand-in for UnityEngine's audio (not Unity's code): AudioClip holding its samples, AudioSource printing
// "[sound] <clip>" when it plays and tracking play time on the simulated clock.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0)
            {
                throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_Data.Length - start);
            if (n <= 0)
            {
                return false;
            }
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float m_StartedAt = -1f;
        float m_Offset;
        bool m_Playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }

        float Elapsed => (Time.time - m_StartedAt) * Math.Abs(pitch) + m_Offset;

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null || !isActiveAndEnabled)
                {
                    return false;
                }
                if (!loop && Elapsed >= clip.length)
                {
                    m_Playing = false;
                    m_Offset = 0f;
                }
                return m_Playing;
            }
        }

        // Playback position in seconds.
        public float time
        {
            get
            {
                if (!m_Playing || clip == null || clip.length <= 0f)
                {
                    return m_Offset;
                }
                float e = Elapsed;
                return loop ? e % clip.length : Math.Min(e, clip.length);
            }
            set
            {
                m_Offset = Math.Max(0f, value);
                m_StartedAt = Time.time;
            }
        }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled)
            {
                return;
            }
            if (m_Playing)
            {
                m_Offset = 0f;
            }
            m_StartedAt = Time.time;
            m_Playing = true;
            StandIn.Engine.Print("[sound] " + clip.name);
        }

        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);

        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c != null && isActiveAndEnabled)
            {
                StandIn.Engine.Print("[sound] " + c.name);
            }
        }

        public void Stop()
        {
            m_Playing = false;
            m_Offset = 0f;
        }

        public void Pause()
        {
            if (m_Playing)
            {
                m_Offset = time;
                m_Playing = false;
            }
        }
    }
}

namespace UnityEngine
{
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
