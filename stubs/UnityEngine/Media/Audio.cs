// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioListener, AudioReverbZone) and UnityEngine.Audio's mixer: settings kept, nothing heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        bool m_playing;
        float m_tStart;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool bypassReverbZones { get; set; }
        public float maxDistance { get; set; } = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // A one-shot play ends when the clip's length has passed (it plays through its first frame).
        public bool isPlaying => m_playing && clip != null && (loop || Time.time - m_tStart <= clip.length);
        public void Play() { m_playing = true; m_tStart = Time.time; }
        public void Stop() => m_playing = false;
        public void UnPause() { }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public class AudioReverbZone : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixerSnapshot : Object
    {
        /// <summary>
        /// No effect here; Unity moves the mixer to the snapshot over timeToReach.
        /// </summary>
        public void TransitionTo(float timeToReach) { }
    }

    // Any group or snapshot asked for exists (one object per name); exposed parameters start at 0.
    public class AudioMixer : Object
    {
        readonly Dictionary<string, AudioMixerGroup> m_groups = new Dictionary<string, AudioMixerGroup>();
        readonly Dictionary<string, AudioMixerSnapshot> m_snapshots = new Dictionary<string, AudioMixerSnapshot>();
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (!m_groups.TryGetValue(subPath, out var g)) m_groups[subPath] = g = new AudioMixerGroup { name = subPath };
            return new[] { g };
        }
        public AudioMixerSnapshot FindSnapshot(string name)
        {
            if (!m_snapshots.TryGetValue(name, out var s)) m_snapshots[name] = s = new AudioMixerSnapshot { name = name };
            return s;
        }
        public bool SetFloat(string name, float value) { m_floats[name] = value; return true; }
        /// <summary>
        /// Always true, where Unity gives false for a name that is not exposed.
        /// </summary>
        public bool GetFloat(string name, out float value) { m_floats.TryGetValue(name, out value); return true; }
    }
}
