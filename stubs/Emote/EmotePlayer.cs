// Stand-in for the E-mote player plug-in (see the README). A renderer is not rebuilt: the player
// keeps what the game gives it (model data, variables, timelines, display settings) so that its
// results can be read back.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Emote.Core
{
    /// <summary>A model file image and its textures, as handed to EmotePlayer.LoadData.</summary>
    public class EmoteAsset
    {
        public byte[] rawFileImage;
        public List<Texture2D> textures;
    }

    /// <summary>The plug-in's device; the stand-in has nothing to open.</summary>
    public class EmoteDeviceManager
    {
        public void Load()
        {
        }

        public void Unload()
        {
        }
    }

    public class EmotePlayer : MonoBehaviour
    {
        public enum TransformAlignment
        {
            Center,
            TopLeft,
        }

        public class Variable
        {
            public string label;
        }

        private readonly Dictionary<string, float> values = new Dictionary<string, float>();
        private readonly HashSet<string> playing = new HashSet<string>();

        public EmoteAsset asset { get; private set; }
        public List<Variable> variableList { get; } = new List<Variable>();

        public Vector2 coord;
        public float scale = 1f;
        public float rot;
        public float grayscale;
        public Color vertexColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public Color mainColor = Color.white;
        public int texWidth;
        public int texHeight;
        public bool mapToRenderTexture;
        public TransformAlignment transformAlignment;

        public void LoadData(EmoteAsset emoteAsset, Action onLoaded)
        {
            UnloadData();
            asset = emoteAsset;
            onLoaded?.Invoke();
        }

        public void UnloadData()
        {
            asset = null;
            values.Clear();
            variableList.Clear();
            playing.Clear();
        }

        /// <summary>Applies at once; the time and easing of a transition are not animated.</summary>
        public void SetVariable(string label, float value, float time = 0f, float easing = 0f)
        {
            if (!values.ContainsKey(label))
                variableList.Add(new Variable { label = label });
            values[label] = value;
        }

        public float GetVariable(string label)
        {
            return values.TryGetValue(label, out float value) ? value : 0f;
        }

        /// <summary>Plays until StopTimeline; flags are kept by the renderer only.</summary>
        public void PlayTimeline(string label, int flags)
        {
            playing.Add(label);
        }

        /// <summary>"" stops every timeline.</summary>
        public void StopTimeline(string label)
        {
            if (string.IsNullOrEmpty(label))
                playing.Clear();
            else
                playing.Remove(label);
        }

        public bool IsTimelinePlaying(string label)
        {
            return string.IsNullOrEmpty(label) ? playing.Count > 0 : playing.Contains(label);
        }
    }
}

namespace Mtwo.EmotePlayer
{
    /// <summary>The plug-in's second namespace, which the game imports without calling into.</summary>
    public static class PluginInfo
    {
        public const string Name = "E-mote player stand-in";
    }
}
