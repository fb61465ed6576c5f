/*
 * Wraps one path found by the package search and reads that whole file as bytes; disposing it does
 * nothing.
 */
using System;

namespace DalraDor.File
{
    /// <summary>One file found in the packages.</summary>
    public class File : IDisposable
    {
        private readonly string path;

        public File(string path)
        {
            this.path = path;
        }

        public byte[] ReadBytes()
        {
            return System.IO.File.ReadAllBytes(path);
        }

        public void Dispose()
        {
        }
    }
}
