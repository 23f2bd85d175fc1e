// Stand-in for Unity's audio (UnityEngine.AudioClip, AudioSource, AudioListener, AudioEchoFilter,
// UnityEngine.Audio.AudioMixer): plain, nothing is heard. Clips hold their samples; sources play
// them over simulated time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        // Interleaved samples, samples * channels long.
        private float[] buffer;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        /// <summary>
        /// The stream flag is ignored and every clip keeps all its samples in memory, unlike Unity,
        /// where a streamed clip streams its data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.buffer = new float[(long)lengthSamples * channels];
            return clip;
        }

        // Like Unity, data past the clip's end wraps around to its start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || buffer.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) buffer[(start + i) % buffer.Length] = data[i];
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        // Raised on Play (oneShot false) and PlayOneShot (true): what would be heard.
        public static event Action<AudioSource, AudioClip, bool> Played;

        private float position;
        private bool timeSet;
        private bool playing;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        /// <summary>
        /// Like the other settings here, volume is stored but has no effect because nothing is
        /// rendered; in Unity it scales the output.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }
        public bool isPlaying { get { return playing; } }

        public float time
        {
            get { return position; }
            set { position = Math.Max(0f, value); timeSet = true; }
        }

        // Play starts from a time set since the last Play/Stop, else from the start.
        public void Play()
        {
            if (!timeSet) position = 0f;
            timeSet = false;
            playing = clip != null;
            if (clip != null) Played?.Invoke(this, clip, false);
        }

        public void Stop()
        {
            playing = false;
            position = 0f;
            timeSet = false;
        }

        // Fire and forget: the source's clip and state are untouched.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            // volumeScale is ignored here, while Unity scales the one shot's volume by it.
            if (clip != null) Played?.Invoke(this, clip, true);
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null && !playing) Play();
        }

        // Audio runs on the real clock, so unscaled time (times the pitch).
        private void Update()
        {
            if (!playing) return;
            if (clip == null || clip.length <= 0f) { Stop(); return; }
            position += Time.unscaledDeltaTime * pitch;
            if (position < clip.length) return;
            if (loop) position %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        public List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        /// <summary>
        /// Unity has no such factory because mixers are editor assets; this one builds a mixer with
        /// one group per given name.
        /// </summary>
        public static AudioMixer Create(string name, params string[] groupNames)
        {
            var mixer = new AudioMixer();
            mixer.name = name;
            foreach (var g in groupNames) mixer.groups.Add(new AudioMixerGroup { name = g });
            return mixer;
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return groups.FindAll(g => g.name.Contains(subPath ?? "")).ToArray();
        }
    }
}
