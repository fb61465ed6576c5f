using System;
using System.Collections.Generic;

namespace DalraDor.File
{
    /// <summary>
    /// A text held as lines, for the config readers. FixText cleans it for them: "//" starts a
    /// comment, spaces and tabs around a line are dropped, and so are empty lines.
    /// </summary>
    public class EditText
    {
        private readonly List<string> lines = new List<string>();

        public void DeleteAllLine()
        {
            lines.Clear();
        }

        public void InsertLines(string text)
        {
            lines.AddRange(text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
        }

        public void FixText()
        {
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                string line = lines[i];
                int comment = line.IndexOf("//", StringComparison.Ordinal);
                if (comment >= 0)
                    line = line.Substring(0, comment);
                line = line.Trim(' ', '\t');
                if (line.Length == 0)
                    lines.RemoveAt(i);
                else
                    lines[i] = line;
            }
        }

        /// <summary>The line, or null past the end.</summary>
        public string GetString(int line)
        {
            return line >= 0 && line < lines.Count ? lines[line] : null;
        }

        public int GetLineCnt()
        {
            return lines.Count;
        }

        public void InsertEditText(int line, EditText other)
        {
            lines.InsertRange(line, other.lines);
        }
    }
}
