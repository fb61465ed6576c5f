using System;
using System.IO;
using UnityEngine;

namespace DalraDor.Save
{
    /// <summary>The game's save storage, under the persistent data path.</summary>
    public class SaveIO : IDisposable
    {
        public enum AccessMode
        {
            Read,
            ReadWrite,
        }

        private readonly string root;
        private readonly AccessMode mode;

        private SaveIO(string root, AccessMode mode)
        {
            this.root = root;
            this.mode = mode;
        }

        /// <summary>folder: a folder under the persistent data path, or null for the path itself.</summary>
        public static SaveIO Create(string folder, AccessMode mode)
        {
            string root = folder == null ? Application.persistentDataPath : Path.Combine(Application.persistentDataPath, folder);
            return new SaveIO(root, mode);
        }

        /// <summary>The text of a file, or null when it is missing. relative: path is under the save root.</summary>
        public string ReadString(string path, bool relative)
        {
            string full = relative ? Path.Combine(root, path) : path;
            return System.IO.File.Exists(full) ? System.IO.File.ReadAllText(full) : null;
        }

        /// <summary>Writes the text, making its folder; false when the storage is read-only.</summary>
        public bool WriteString(string path, string text, bool relative)
        {
            if (mode != AccessMode.ReadWrite)
                return false;
            string full = relative ? Path.Combine(root, path) : path;
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return true;
        }

        public void Dispose()
        {
        }
    }
}
