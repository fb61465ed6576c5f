using System.Collections.Generic;

namespace DalraDor.File
{
    /// <summary>
    /// One folder of the packages, tag/path (FileTag("CONFIG", "") is CONFIG), read like
    /// FileManager: a later package's file overrides an earlier one's, names match regardless of case.
    /// </summary>
    public class FileTag
    {
        private readonly string folder;

        public FileTag(string tag, string path)
        {
            folder = string.IsNullOrEmpty(path) ? tag : tag + "/" + path;
        }

        /// <summary>The file's UTF-8 text, or null when it is missing.</summary>
        public string ReadFile(string name)
        {
            return FileManager.Instance.ReadString(folder, name);
        }

        /// <summary>The names of the folder's files across the packages, each once.</summary>
        public List<string> GetFiles()
        {
            return PackageManager.Instance.GetFileNames(folder);
        }
    }
}
