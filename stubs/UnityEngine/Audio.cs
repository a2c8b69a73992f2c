// Stand-in for the game engine (UnityEngine, UnityEngine.Audio): clips with samples, plain audio sources and mixer groups.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // lengthSamples counts sample frames (one value per channel each)
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length of created clip must be larger than 0, with at least one channel and a positive frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0 || offsetSamples * channels > data.Length)
                return false;
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0 || offsetSamples * channels > data.Length)
                return false;
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null && isActiveAndEnabled; }
    }
}
