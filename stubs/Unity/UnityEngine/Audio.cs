// Stands in for Unity's audio: sources and clips hold what is set; nothing is heard.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        double _endsAt = double.MaxValue;
        bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        /// <summary>
        /// Playback never advances time here, unlike Unity's playback position.
        /// </summary>
        public float time { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }

        /// <summary>True from Play until Stop, or until a non-looping clip has run its length.</summary>
        public bool isPlaying => _playing && (loop || Time.realTime < _endsAt);

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            _playing = true;
            _endsAt = clip == null ? double.MaxValue : Time.realTime + delay + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) - time;
        }

        public void Stop() => _playing = false;

        /// <summary>
        /// Does nothing here, and isPlaying is unchanged; Unity plays the clip once at volumeScale
        /// without changing the source's clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public struct AudioConfiguration
    {
        public int dspBufferSize;
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static AudioConfiguration GetConfiguration() => new AudioConfiguration { dspBufferSize = 1024 };
    }
}
