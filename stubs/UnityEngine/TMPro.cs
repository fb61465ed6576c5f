// Stand-in for TextMesh Pro (see the README): font assets made from a font file, and texts that
// keep their font, materials and settings; no glyph is rendered.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121,
        SMOOTH = 4117,
        RASTER_HINTED = 4122,
        RASTER = 4118,
        SDF = 4134,
        SDF8 = 8230,
        SDF16 = 16422,
        SDF32 = 32806,
        SDFAA_HINTED = 4169,
        SDFAA = 4165,
    }
}

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        Center = 514,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
        public Texture2D atlasTexture { get; private set; }
        public int atlasPadding { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }

        /// <summary>
        /// A font asset with an empty atlas and a distance-field material over it; null when the
        /// font's file can't be read as a TrueType or OpenType font, as the font engine answers.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            // This stub reads font.name as a file path and checks only its first four bytes, while
            // TextMesh Pro loads the face from the Font's own data. The stub also ignores
            // samplingPointSize and renderMode, which TextMesh Pro uses to size and render glyphs.
            if (font == null || !IsFontFile(font.name))
            {
                Debug.LogError("Unable to load font face for [" + (font != null ? font.name : "null") + "].");
                return null;
            }

            TMP_FontAsset asset = new TMP_FontAsset();
            asset.atlasPadding = atlasPadding;
            asset.atlasPopulationMode = atlasPopulationMode;
            asset.isMultiAtlasTexturesEnabled = enableMultiAtlasSupport;
            asset.atlasTexture = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false);
            Material material = new Material(Shader.DistanceField);
            material.SetTexture("_MainTex", asset.atlasTexture);
            material.SetFloat("_TextureWidth", atlasWidth);
            material.SetFloat("_TextureHeight", atlasHeight);
            material.SetFloat("_GradientScale", atlasPadding + 1);
            material.SetFloat("_WeightNormal", 0f);
            material.SetFloat("_WeightBold", 0.75f);
            asset.material = material;
            return asset;
        }

        private static bool IsFontFile(string path)
        {
            if (!File.Exists(path))
                return false;
            byte[] head = new byte[4];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Read(head, 0, 4) < 4)
                    return false;
            }
            string tag = System.Text.Encoding.ASCII.GetString(head);
            return (head[0] == 0 && head[1] == 1 && head[2] == 0 && head[3] == 0) || tag == "OTTO" || tag == "true" || tag == "ttcf";
        }
    }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private TMP_FontAsset fontAsset;
        private Material sharedMaterial;
        private Material instanceMaterial;

        public string text { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        public TMP_FontAsset font
        {
            get { return fontAsset; }
            set
            {
                fontAsset = value;
                fontSharedMaterial = value != null ? value.material : null;
                instanceMaterial = null;
            }
        }

        public virtual Material fontSharedMaterial
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        /// <summary>The text's own material: a copy of the shared one, made on first use.</summary>
        public Material fontMaterial
        {
            get
            {
                if (instanceMaterial == null && sharedMaterial != null)
                {
                    instanceMaterial = new Material(sharedMaterial);
                    fontSharedMaterial = instanceMaterial;
                }
                return instanceMaterial;
            }
            set
            {
                instanceMaterial = value;
                fontSharedMaterial = value;
            }
        }

        /// <summary>
        /// The body is empty in this stub, whereas TextMesh Pro recomputes the mesh padding from
        /// the material here.
        /// </summary>
        public void UpdateMeshPadding()
        {
        }

        /// <summary>
        /// The body is empty as well, whereas in TextMesh Pro this call rebuilds the text mesh at
        /// once.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public override Material fontSharedMaterial
        {
            get { return base.fontSharedMaterial; }
            set
            {
                base.fontSharedMaterial = value;
                GetComponent<Renderer>().sharedMaterial = value;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
