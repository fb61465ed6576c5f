/*
 * Loads a line-based text, appends the text of any files named under "#include" blocks, and
 * indexes the result so callers can jump to blocks by name. Lines starting with '#' are tags and
 * lines starting with '$' are chains; both are indexed by the text after that first character.
 * Lines starting with '%' are patterns, and together with the tag, chain and end checks they let
 * callers walk the lines of one block. Loading runs in a fixed order: the text is filled, then
 * Include appends included files, then MakeTagList builds the index. The index stores line numbers
 * into the shared editText, so it matches the text only as it stood when it was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DalraDor.File;

namespace DalraDor.Emote
{
    public class ETLib
    {
        /// <summary>
        /// Returns false when the file manager yields null for this name under "M2CONFIG";
        /// otherwise returns the result of LoadFromMemory.
        /// </summary>
        public bool LoadFromFile(string name)
        {
            string buff = SingletonClass<FileManager>.Instance.ReadString("M2CONFIG", name);
            if (buff == null)
            {
                return false;
            }

            return LoadFromMemory(buff);
        }

        public bool LoadFromMemory(string buff)
        {
            // Earlier contents are cleared first, so the same instance can be reloaded.
            editText.DeleteAllLine();
            editText.InsertLines(buff);
            editText.FixText();
            
            // Include must run before MakeTagList: included text is appended at the end, and its
            // tags need line numbers in the index too.
            Include();
            MakeTagList();

            return true;
        }

        void MakeTagList()
        {
            // Both indexes are rebuilt from scratch, so stale line numbers from an earlier load
            // cannot survive.
            tagList.Clear();
            chainList.Clear();

            for (int i = 0; ; i++)
            {
                string record = editText.GetString(i);
                if (record == null) break;

                if (IsTag(record))
                {
                    string nexttag = record[1..];
                    List<int> list = null;
                    if (tagList.ContainsKey(nexttag))
                    {
                        list = tagList[nexttag];
                    }
                    else
                    {
                        list = new List<int>();
                        tagList.Add(nexttag, list);
                    }

                    list.Add(i);
                }
                else if (IsChain(record))
                {
                    string nexttag = record[1..];
                    List<int> list = null;
                    if (chainList.ContainsKey(nexttag))
                    {
                        list = chainList[nexttag];
                    }
                    else
                    {
                        list = new List<int>();
                        chainList.Add(nexttag, list);
                    }

                    list.Add(i);
                }
            }
        }

        /// <summary>
        /// 指定行がタグかどうかを調べる
        /// </summary>
        public bool IsTag(int line)
        {
            string record = editText.GetString(line);
            if (string.IsNullOrEmpty(record))
            {
                return false;
            }

            if (record[0] == '#')
            {
                return true;
            }

            return false;
        }

        public bool IsTag(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            if (str[0] == '#')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 指定行がチェインかどうかを調べる
        /// </summary>
        public bool IsChain(int line)
        {
            string record = editText.GetString(line);
            if (string.IsNullOrEmpty(record))
            {
                return false;
            }

            if (record[0] == '$')
            {
                return true;
            }

            return false;
        }

        public bool IsChain(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            if (str[0] == '$')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 指定行がパターンかどうかを調べる
        /// </summary>
        public bool IsPattern(int line)
        {
            string record = editText.GetString(line);
            if (string.IsNullOrEmpty(record))
            {
                return false;
            }

            if (record[0] == '%')
            {
                return true;
            }

            return false;
        }

        public bool IsPattern(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            if (str[0] == '%')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 指定行が終端かどうか
        /// </summary>
        public bool IsEnd(int line)
        {
            // Any index at or past the line count counts as the end, so a block that runs to the
            // last line stops there.
            if (editText.GetLineCnt() <= line)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 指定行がブロックの終わりかどうか
        /// </summary>
        public bool IsBlockEnd(int line)
        {
            // A block runs until the next tag, chain or end of text. Pattern lines do not end it,
            // so a caller that must stop at patterns checks IsPattern itself, as Include does.
            if (IsTag(line))
            {
                return true;
            }
            if (IsChain(line))
            {
                return true;
            }
            if (IsEnd(line))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// タグ検索:再帰でやっちゃだめなやつ
        /// </summary>
        int SearchTagFrom(string tag, int line)
        {
            // Linear scan of the live text that includes the starting line. It returns the first
            // tag line whose name matches, or -1 once GetString returns null. It does not use
            // tagList, which is why Include can call it before MakeTagList has run.
            for (; ; line++)
            {
                string record = editText.GetString(line);
                if (record == null) break;

                if (IsTag(line))
                {
                    if (record[1..] == tag)
                    {
                        return line;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// タグ検索
        /// </summary>
        public int SearchTag(string tag, int no)
        {
            // no counts occurrences from zero: with tagList["main"] = [3, 20], no 1 returns 20 and
            // no 2 returns -1.
            if (!tagList.ContainsKey(tag)) return -1;

            var list = tagList[tag];

            if (list.Count <= no)
            {
                return -1;
            }

            return list[no];
        }

        /// <summary>
        /// チェイン検索
        /// </summary>
        public int SearchChain(string tag, int no)
        {
            if (!chainList.ContainsKey(tag)) return -1;

            var list = chainList[tag];

            if (list.Count <= no)
            {
                return -1;
            }

            return list[no];
        }

        /// <summary>
        /// ブロック内のパラメーターを配列にする
        /// </summary>
        public void GetNodeArray(int line, out string[] arr)
        {
            // A line past the end gives an empty array.
            string rec = editText.GetString(line);
            if (rec == null)
            {
                arr = new string[0];
                return;
            }
            // Splits on single spaces and drops empty pieces, so "a  b" gives {"a", "b"}.
            arr = rec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// インクルード
        /// </summary>
        private void Include()
        {
            int tag_no = 0;
            // Included text is appended after this end. Its own include tags were expanded when it
            // was loaded, so only the tags before the end are followed.
            int end = editText.GetLineCnt();

            while ((tag_no = SearchTagFrom("include", tag_no)) != -1 && tag_no < end)
            {
                // Steps past the tag line itself to the first line of its block.
                tag_no++;

                // Each block line names a file by its first token. Blank lines give no tokens and
                // are skipped. The loop stops at the next tag, chain, pattern or end of text.
                for (; ; tag_no++)
                {
                    if (IsBlockEnd(tag_no)) break;
                    if (IsPattern(tag_no)) break;

                    string[] param;
                    GetNodeArray(tag_no, out param);
                    if (param.Length > 0)
                    {
                        // Each file is loaded by a fresh instance, so its own includes are
                        // expanded by the same method before its lines are appended after
                        // everything already present.
                        ETLib etlib = new ETLib();
                        if (etlib.LoadFromFile(param[0]))
                        {
                            int advcnt = editText.GetLineCnt();
                            editText.InsertEditText(advcnt, etlib.editText);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds all lines, including those appended by Include.
        /// </summary>
        EditText editText = new EditText();
        /// <summary>
        /// Tag name to line numbers; it is built only by MakeTagList and read by SearchTag.
        /// chainList does the same for chains.
        /// </summary>
        Dictionary<string, List<int>> tagList = new Dictionary<string, List<int>>();
        Dictionary<string, List<int>> chainList = new Dictionary<string, List<int>>();
    }
}
