using System.Text;
using UnityEngine;

namespace DalraDor.File
{
    /// <summary>
    /// Reads the game's files by tag: a tag is a folder of that name inside the packages, so
    /// ReadBytes("M2CONFIG", "ViewInfo.dat") reads M2CONFIG/ViewInfo.dat of the last package that
    /// has it. A missing file gives null.
    /// </summary>
    public class FileManager : SingletonClass<FileManager>
    {
        public byte[] ReadBytes(string tag, string name)
        {
            using (File file = PackageManager.Instance.SearchFile(tag + "/" + name, true))
            {
                return file != null ? file.ReadBytes() : null;
            }
        }

        /// <summary>UTF-8 text, without a byte order mark.</summary>
        public string ReadString(string tag, string name)
        {
            byte[] bytes = ReadBytes(tag, name);
            if (bytes == null)
                return null;
            string text = Encoding.UTF8.GetString(bytes);
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        /// <summary>A texture from an image file; null when it is missing or can't be read.</summary>
        public Texture2D ReadTexture2D(string tag, string path, bool mipChain)
        {
            byte[] bytes = ReadBytes(tag, path);
            if (bytes == null)
                return null;
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain);
            if (!texture.LoadImage(bytes))
            {
                Object.Destroy(texture);
                return null;
            }
            texture.name = path;
            return texture;
        }
    }
}
