// Stand-in for Unity's audio: clips keep their samples; a source prints what it plays
// ("[Audio] play NAME (LEN s)") instead of making sound.
using System;
using System.Globalization;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        /// <summary>
        /// Stays true after Play until Stop is called, since nothing here tracks the clip's end;
        /// Unity clears it when a non-looping clip finishes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (!clip) return;
            isPlaying = true;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] play {0} ({1:0.00} s)", clip.name, clip.length));
        }
        public void Stop()
        {
            if (!isPlaying) return;
            isPlaying = false;
            Console.WriteLine("[Audio] stop " + (clip ? clip.name : ""));
        }
    }
}
