// Stand-in for the Unity engine's audio (see the README): no sound is made. A clip has a length;
// a source's time advances with the stand-in's frames and it stops at the clip's end.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }

        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float startTime;
        private bool playing;

        public AudioClip clip { get; set; }

        public bool isPlaying
        {
            get { return playing && clip != null && Time.time - startTime < clip.length; }
        }

        /// <summary>Seconds played; it stays at 0 once stopped, as Unity's does.</summary>
        public float time
        {
            get { return isPlaying ? Time.time - startTime : 0f; }
        }

        public void Play()
        {
            startTime = Time.time;
            playing = true;
        }

    }
}
