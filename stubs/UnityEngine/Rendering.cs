// Stand-in for the Unity engine (see the README): colours, shaders, materials, renderers, fonts
// and cameras keep their settings; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f, 1f); }
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        public override string ToString()
        {
            return "RGBA(" + r.ToString("F3") + ", " + g.ToString("F3") + ", " + b.ToString("F3") + ", " + a.ToString("F3") + ")";
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The properties of TextMesh Pro's distance-field shader.</summary>
        internal static readonly string[] DistanceFieldProperties =
        {
            "_FaceTex", "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineTex", "_OutlineWidth", "_OutlineSoftness",
            "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness",
            "_GlowColor", "_GlowOffset", "_GlowInner", "_GlowOuter", "_GlowPower", "_WeightNormal", "_WeightBold",
            "_ShaderFlags", "_ScaleRatioA", "_ScaleRatioB", "_ScaleRatioC", "_MainTex", "_TextureWidth", "_TextureHeight",
            "_GradientScale", "_ScaleX", "_ScaleY", "_PerspectiveFilter", "_Sharpness", "_VertexOffsetX", "_VertexOffsetY",
            "_ClipRect", "_MaskSoftnessX", "_MaskSoftnessY", "_StencilComp", "_Stencil", "_StencilOp", "_CullMode", "_ColorMask",
        };

        internal readonly HashSet<string> properties;

        internal Shader(string name, IEnumerable<string> properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        internal static readonly Shader DistanceField = new Shader("TextMeshPro/Distance Field", DistanceFieldProperties);

        /// <summary>
        /// This stub finds only the distance-field shader by name and gives null for every other
        /// name, while Unity returns any shader of that name that it has loaded or included in the
        /// build.
        /// </summary>
        public static Shader Find(string name)
        {
            return name == DistanceField.name ? DistanceField : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.properties.Contains(propertyName);
        }

        public void SetFloat(string propertyName, float value)
        {
            values[propertyName] = value;
        }

        /// <summary>
        /// In this stub a property that was never set reads as 0, unlike Unity, where a new
        /// material starts from its shader's default values.
        /// </summary>
        public float GetFloat(string propertyName)
        {
            return values.TryGetValue(propertyName, out object value) && value is float f ? f : 0f;
        }

        public void SetColor(string propertyName, Color value)
        {
            values[propertyName] = value;
        }

        /// <summary>
        /// Likewise, an unset colour reads as transparent black here, not as the shader's default.
        /// </summary>
        public Color GetColor(string propertyName)
        {
            return values.TryGetValue(propertyName, out object value) && value is Color c ? c : new Color(0f, 0f, 0f, 0f);
        }

        public void SetTexture(string propertyName, Texture value)
        {
            values[propertyName] = value;
        }

        public Texture GetTexture(string propertyName)
        {
            return values.TryGetValue(propertyName, out object value) ? value as Texture : null;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Here aspect is a stored value, 16:9 until set, whereas Unity works it out from the
        /// camera's pixel rectangle or target texture until a script assigns it.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; private set; }
    }
}
