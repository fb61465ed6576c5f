using System.Collections.Generic;
using System.Text;

namespace DalraDor.Script
{
    /// <summary>A running scene script, made from the scene's script text and held as its label blocks.</summary>
    public class ScriptTask
    {
        public LabelBlocks LabelBlocks { get; private set; }

        public ScriptTask(string scriptText)
        {
            LabelBlocks = new LabelBlocks(scriptText);
        }
    }

    /// <summary>
    /// A script split into blocks, each starting at a label line ("*name"); lines before the
    /// first label form a block of their own.
    /// </summary>
    public class LabelBlocks
    {
        private readonly List<List<string>> blocks = new List<List<string>>();

        public LabelBlocks(string scriptText)
        {
            foreach (string line in scriptText.Replace("\r\n", "\n").Split('\n'))
            {
                if (blocks.Count == 0 || line.StartsWith("*"))
                    blocks.Add(new List<string>());
                blocks[blocks.Count - 1].Add(line);
            }
        }

        /// <summary>The script text of all blocks, in UTF-8.</summary>
        public byte[] Save()
        {
            List<string> lines = new List<string>();
            foreach (List<string> block in blocks)
                lines.AddRange(block);
            return Encoding.UTF8.GetBytes(string.Join("\n", lines));
        }
    }
}
