using System.Collections.Generic;
using UnityEngine;

namespace DalraDor
{
    /// <summary>Plays the game's voices, each under an id, on an AudioSource of its own.</summary>
    public class AudioManager : SingletonMonoBehaviour<AudioManager>
    {
        private readonly Dictionary<int, AudioSource> sources = new Dictionary<int, AudioSource>();

        public void Play(int id, AudioClip clip)
        {
            if (!sources.TryGetValue(id, out AudioSource source))
                sources[id] = source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.Play();
        }

        public bool IsPlay(int id)
        {
            return sources.TryGetValue(id, out AudioSource source) && source.isPlaying;
        }

        /// <summary>
        /// Seconds played of the voice under the id: a voice no longer playing counts as played
        /// through; 0 when there is none.
        /// </summary>
        public float GetPlayedTime(int id)
        {
            if (!sources.TryGetValue(id, out AudioSource source) || source.clip == null)
                return 0f;
            return source.isPlaying ? source.time : source.clip.length;
        }
    }
}
