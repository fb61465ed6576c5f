using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DalraDor.File
{
    /// <summary>
    /// The game's packages: each sub-folder of &lt;dataPath&gt;/Packages is one package, mounted in
    /// name order when the manager is created. Paths inside a package match regardless of case, as
    /// on the Windows file system the game was made for.
    /// </summary>
    public class PackageManager : SingletonClass<PackageManager>
    {
        private readonly List<string> packages = new List<string>();

        public PackageManager()
        {
            string root = Path.Combine(Application.dataPath, "Packages");
            if (!Directory.Exists(root))
                return;
            string[] folders = Directory.GetDirectories(root);
            Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
            packages.AddRange(folders);
        }

        /// <summary>
        /// The file at a package-relative path, or null. With newestFirst the packages are searched
        /// from the last mounted back, so a patch package overrides the game's; without it the first
        /// package that has the file wins.
        /// </summary>
        public File SearchFile(string path, bool newestFirst)
        {
            for (int i = 0; i < packages.Count; i++)
            {
                string found = Locate(packages[newestFirst ? packages.Count - 1 - i : i], path);
                if (found != null)
                    return new File(found);
            }
            return null;
        }

        /// <summary>The names of a folder's files across the packages, each once (regardless of case).</summary>
        public List<string> GetFileNames(string folder)
        {
            List<string> names = new List<string>();
            foreach (string package in packages)
            {
                string found = Locate(package, folder, true);
                if (found == null)
                    continue;
                foreach (string file in Directory.GetFiles(found))
                {
                    string name = Path.GetFileName(file);
                    if (!names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                        names.Add(name);
                }
            }
            return names;
        }

        private static string Locate(string root, string relativePath, bool folder = false)
        {
            string current = root;
            string[] parts = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string match = null;
                IEnumerable<string> entries = i == parts.Length - 1 && !folder ? Directory.EnumerateFiles(current) : Directory.EnumerateDirectories(current);
                foreach (string entry in entries)
                {
                    if (string.Equals(Path.GetFileName(entry), parts[i], StringComparison.OrdinalIgnoreCase))
                    {
                        match = entry;
                        break;
                    }
                }
                if (match == null)
                    return null;
                current = match;
            }
            return current;
        }
    }
}
