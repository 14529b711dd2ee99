// Stand-in for UnityEngine audio: clips keep their samples, a source records what it plays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            data = new float[lengthSamples * channels]
        };

        public bool SetData(float[] values, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (values == null || at < 0 || at >= data.Length) return false;
            Array.Copy(values, 0, data, at, Math.Min(values.Length, data.Length - at));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (values == null || at < 0 || at >= data.Length) return false;
            Array.Copy(data, at, values, 0, Math.Min(values.Length, data.Length - at));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend, volume = 1f;
        public List<AudioClip> OneShots { get; } = new();

        /// <summary>
        /// Nothing is heard in this stub, and Unity's overload taking a volume scale is missing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { if (clip != null) OneShots.Add(clip); }
    }
}
