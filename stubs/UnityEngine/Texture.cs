// Stand-in for the Unity engine (see the README): textures hold the bytes they are given.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private byte[] data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            data = new byte[width * height * BytesPerPixel];
        }

        public TextureFormat format { get; private set; }

        private int BytesPerPixel
        {
            get { return format == TextureFormat.Alpha8 ? 1 : format == TextureFormat.RGB24 ? 3 : 4; }
        }

        /// <summary>Copies the pixels in; as in Unity, data shorter than the texture is refused.</summary>
        public void LoadRawTextureData(byte[] rawData)
        {
            if (rawData == null || rawData.Length < width * height * BytesPerPixel)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            data = (byte[])rawData.Clone();
        }

        public byte[] GetRawTextureData()
        {
            return (byte[])data.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>
        /// Takes a PNG file: its size is read from the header and its bytes are kept as given (no
        /// pixels are decoded). Anything else is refused.
        /// </summary>
        public bool LoadImage(byte[] image)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (image == null || image.Length < 24 || !image.AsSpan(0, 8).SequenceEqual(signature))
                return false;
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16, 4));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20, 4));
            data = (byte[])image.Clone();
            return true;
        }
    }
}
