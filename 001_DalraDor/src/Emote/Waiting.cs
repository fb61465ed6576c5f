/*
 * Reads a tagged settings file into named sets of variables whose m, p and time values are drawn
 * at random from lists of ranges, and hands each draw out as a Node. LoadSetting parses each tag's
 * body with LoadSet, GetArea and GetMM. It then gives every distinct range list an id through
 * SearchArea, plus a SyncParam that caches one draw and counts how many variables share it. Select
 * builds a Node for each variable of a tag, or redraws one named variable; it takes the cached
 * draw for each range and redraws only after every sharing variable has used it, so variables with
 * identical ranges get the same values. ResetSync restarts those counters, and waitList, with its
 * ids and counters, is marked for protobuf saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DalraDor.Emote
{
    [ProtoBuf.ProtoContract]
    public class Waiting
    {
        //============================================================================
        // [protected] クラス定義
        //============================================================================
        //------------------------------------------------
        // 範囲
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class MM
        {
            /// <summary>
            /// Lower end of the range, set by GetMM from the text before the '-'.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public float min;
            /// <summary>
            /// Upper end; it equals min when the text has no '-', which gives a fixed value.
            /// </summary>
            [ProtoBuf.ProtoMember(2)]
            public float max;
        };
        //------------------------------------------------
        // エリア
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class Area
        {
            /// <summary>
            /// Ranges in text order, one per comma-separated item; SelectArea picks among them with
            /// equal chance.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public List<MM> m = new List<MM>();
            /// <summary>
            /// Stays 0 until LoadSetting gives it a group id starting at 1; 0 is also what
            /// SearchArea returns for no match.
            /// </summary>
            [ProtoBuf.ProtoMember(2)]
            public int _id;

            /// <summary>
            /// Orders by the number of ranges, then by each range's min and max: -1 when a comes
            /// first, +1 when b does. Equal ranges give 0.
            /// </summary>
            public static int Compare(Area a, Area b)
            {
                if (a.m.Count != b.m.Count)
                {
                    return a.m.Count < b.m.Count ? -1 : +1;
                }
                for (int i = 0; i < a.m.Count; i++)
                {
                    if (a.m[i].min != b.m[i].min)
                    {
                        return a.m[i].min < b.m[i].min ? -1 : +1;
                    }
                    if (a.m[i].max != b.m[i].max)
                    {
                        return a.m[i].max < b.m[i].max ? -1 : +1;
                    }
                }
                return 0;
            }
        };
        //------------------------------------------------
        // 対象変数
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class VarSet
        {
            /// <summary>
            /// Variable name from the first field of a %set row; it becomes the key of its Node in
            /// Select.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public string var;
            /// <summary>
            /// Read from the second field as an integer and cast, so 0, 1 and 2 give ARG_SIN,
            /// ARG_COS1 and ARG_COS2.
            /// </summary>
            [ProtoBuf.ProtoMember(2)]
            public ARG arg;
            /// <summary>
            /// Ranges drawn for Node.m.
            /// </summary>
            [ProtoBuf.ProtoMember(3)]
            public Area m;
            /// <summary>
            /// Ranges drawn for Node.p.
            /// </summary>
            [ProtoBuf.ProtoMember(4)]
            public Area p;
            /// <summary>
            /// Picks Node.sr: true gives 0, false gives PI.
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            public bool dir;
            /// <summary>
            /// Fraction taken from a percentage field; 0.5 unless the row gives one.
            /// </summary>
            [ProtoBuf.ProtoMember(6)]
            public float mt;
            /// <summary>
            /// Ranges drawn for Node.frame; rows without their own interval share the block's %time
            /// Area object.
            /// </summary>
            [ProtoBuf.ProtoMember(7)]
            public Area time;
        };
        //------------------------------------------------
        // 管理
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class SyncParam
        {
            /// <summary>
            /// How many sharers have taken the cached draw since the last redraw.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public int now;
            /// <summary>
            /// Number of variables in the set whose ranges matched this id in LoadSetting.
            /// </summary>
            [ProtoBuf.ProtoMember(2)]
            public int max;
            /// <summary>
            /// The cached draw, handed to each sharer until now reaches max.
            /// </summary>
            [ProtoBuf.ProtoMember(3)]
            public float p;
        }
        //------------------------------------------------
        // ワード設定
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class Set
        {
            [ProtoBuf.ProtoMember(1)]
            public List<VarSet> varset = new List<VarSet>();
            [ProtoBuf.ProtoMember(2)]
            public List<Area> _area_m = new List<Area>();
            [ProtoBuf.ProtoMember(3)]
            public List<Area> _area_p = new List<Area>();
            [ProtoBuf.ProtoMember(4)]
            public List<Area> _area_time = new List<Area>();
            /// <summary>
            /// Keyed by Area._id. Ids come from counters that run across all tags, so no id names
            /// two groups.
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            public Dictionary<int, SyncParam> _id_m = new Dictionary<int, SyncParam>();
            [ProtoBuf.ProtoMember(6)]
            public Dictionary<int, SyncParam> _id_p = new Dictionary<int, SyncParam>();
            [ProtoBuf.ProtoMember(7)]
            public Dictionary<int, SyncParam> _id_time = new Dictionary<int, SyncParam>();
        };
        //------------------------------------------------
        // 動作関数の種類
        //------------------------------------------------
        public enum ARG
        {
            ARG_SIN,
            ARG_COS1,
            ARG_COS2
        }
        //------------------------------------------------
        // 待機用ノード
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class Node
        {
            [ProtoBuf.ProtoMember(1)]
            public ARG arg;
            [ProtoBuf.ProtoMember(2)]
            public float m;
            [ProtoBuf.ProtoMember(3)]
            public float p;
            [ProtoBuf.ProtoMember(4)]
            public bool dir;
            /// <summary>
            /// 0 or PI, chosen from dir.
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            public float sr;
            [ProtoBuf.ProtoMember(6)]
            public float mt;
            [ProtoBuf.ProtoMember(7)]
            public float delay;
            /// <summary>
            /// The time draw truncated toward zero.
            /// </summary>
            [ProtoBuf.ProtoMember(8)]
            public int frame;
        }

        //============================================================================
        // [protected] 変数定義
        //============================================================================
        //------------------------------------------------
        // パターン設定値
        //------------------------------------------------
        // (保存項目)
        [ProtoBuf.ProtoMember(1)]
        public Dictionary<string, Set> waitList = new Dictionary<string, Set>();
        
        //============================================================================
        // [public] 設定を読み込む
        //============================================================================
        public void LoadSetting(string filename)
        {
            // A file that fails to load returns at once and leaves waitList as it was; a
            // successful load adds to waitList without clearing earlier tags.
            var et = new ETLib();
            if (!et.LoadFromFile(filename))
            {
                return;
            }
            int line = 0;
            // Lines that are not tags, before the first tag or between bodies, are stepped over
            // one at a time.
            while (!et.IsEnd(line))
            {
                // タグを取得する
                if (et.IsTag(line))
                {
                    string[] tag;
                    et.GetNodeArray(line, out tag);
                    if (tag.Length == 0)
                    {
                        line++;
                        continue;
                    }
                    // The tag name is the first field without its first character.
                    string tagName = tag[0].Substring(1);
                    var set = new Set();
                    line += 1;
                    // エリア指定の場合
                    int block = LoadSet(et, line, set);
                    // A block of 0 lines means no body followed the tag, so the tag is skipped and the
                    // next line is read as it is.
                    if (block > 0)
                    {
                        // line moves past the whole body LoadSet read, to the next tag or the end;
                        // Dictionary.Add throws on a tag name already in waitList, so each tag may
                        // appear only once.
                        line += block;
                        waitList.Add(tagName, set);
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    line++;
                }
            }
            // The three counters start at 1 and are not reset per set, so ids are unique across
            // the file and 0 can stand for no match.
            int idm = 1;
            int idp = 1;
            int idt = 1;
            foreach (var v in waitList.Values)
            {
                for (int j = 0; j < v.varset.Count; j++)
                {
                    // Each of the m, p and time branches below that adds an id adds a SyncParam of
                    // its own.
                    var sp = new SyncParam();
                    // Example: two variables in one set with m ranges 0-1. The first finds no
                    // match and takes id 1 with a SyncParam of max 1; the second finds id 1 and
                    // raises max to 2.
                    var id = SearchArea(v._area_m, v.varset[j].m);
                    if (id != 0)
                    {
                        // The Area takes the existing id so that Select reaches the shared
                        // SyncParam through it.
                        v.varset[j].m._id = id;
                        if (v._id_m.ContainsKey(id))
                        {
                            v._id_m[id].max++;
                        }
                    }
                    else
                    {
                        v.varset[j].m._id = idm;
                        v._area_m.Add(v.varset[j].m);
                        sp.now = 0;
                        sp.max = 1;
                        // The first draw is made here, so the very first Select already has a
                        // value to hand out.
                        sp.p = SelectArea(v.varset[j].m);
                        v._id_m.Add(idm, sp);
                        idm++;
                    }
                    // The same grouping for p, with its own list, dictionary and counter.
                    id = SearchArea(v._area_p, v.varset[j].p);
                    if (id != 0)
                    {
                        v.varset[j].p._id = id;
                        if (v._id_p.ContainsKey(id))
                        {
                            v._id_p[id].max++;
                        }
                    }
                    else
                    {
                        v.varset[j].p._id = idp;
                        v._area_p.Add(v.varset[j].p);
                        sp = new SyncParam();
                        sp.now = 0;
                        sp.max = 1;
                        sp.p = SelectArea(v.varset[j].p);
                        v._id_p.Add(idp, sp);
                        idp++;
                    }
                    // Variables without their own interval all hold the same baseArea object, so
                    // once the first one adds it, the rest find it here and only raise max.
                    id = SearchArea(v._area_time, v.varset[j].time);
                    if (id != 0)
                    {
                        v.varset[j].time._id = id;
                        if (v._id_time.ContainsKey(id))
                        {
                            v._id_time[id].max++;
                        }
                    }
                    else
                    {
                        v.varset[j].time._id = idt;
                        v._area_time.Add(v.varset[j].time);
                        sp = new SyncParam();
                        sp.now = 0;
                        sp.max = 1;
                        sp.p = SelectArea(v.varset[j].time);
                        v._id_time.Add(idt, sp);
                        idt++;
                    }
                }
            }
        }

        //============================================================================
        // [public] タグから選択する
        //============================================================================
        public bool Select(string tag, Dictionary<string, Node> n)
        {
            if (!waitList.ContainsKey(tag))
            {
                return false;
            }
            // n is cleared only after the tag is found, so an unknown tag returns false and leaves
            // n untouched; n.Add below throws if two variables in the set share a name.
            n.Clear();
            var set = waitList[tag];
            for (int j = 0; j < set.varset.Count; j++)
            {
                float resm, resp, rest;
                // Example with max 2: the first variable takes sp.p and now becomes 1. The second
                // takes the same sp.p and now reaches 2, so now returns to 0 and a new value is
                // drawn for the next call.
                if (set._id_m.ContainsKey(set.varset[j].m._id))
                {
                    var sp = set._id_m[set.varset[j].m._id];
                    resm = sp.p;
                    sp.now++;
                    if (sp.now >= sp.max)
                    {
                        sp.now = 0;
                        sp.p = SelectArea(set.varset[j].m);
                    }
                }
                else
                {
                    // An id missing from the dictionary gets a fresh draw on every call, with no
                    // sharing.
                    resm = SelectArea(set.varset[j].m);
                }
                if (set._id_p.ContainsKey(set.varset[j].p._id))
                {
                    var sp = set._id_p[set.varset[j].p._id];
                    resp = sp.p;
                    sp.now++;
                    if (sp.now >= sp.max)
                    {
                        sp.now = 0;
                        sp.p = SelectArea(set.varset[j].p);
                    }
                }
                else
                {
                    resp = SelectArea(set.varset[j].p);
                }
                if (set._id_time.ContainsKey(set.varset[j].time._id))
                {
                    var sp = set._id_time[set.varset[j].time._id];
                    rest = sp.p;
                    sp.now++;
                    if (sp.now >= sp.max)
                    {
                        sp.now = 0;
                        sp.p = SelectArea(set.varset[j].time);
                    }
                }
                else
                {
                    rest = SelectArea(set.varset[j].time);
                }
                var node = new Node();
                node.arg = set.varset[j].arg;
                // The cast truncates toward zero, so a draw of 12.7 gives frame 12.
                node.frame = (int)rest;
                node.m = resm;
                node.p = resp;
                node.dir = set.varset[j].dir;
                if (set.varset[j].dir)
                {
                    node.sr = 0.0f;
                }
                else
                {
                    node.sr = Mathf.PI;
                }
                node.mt = set.varset[j].mt;
                n.Add(set.varset[j].var, node);
            }
            return true;
        }

        //============================================================================
        // [public] 適用するワードを選択して取り直す
        //============================================================================
        public bool Select(string tag, Dictionary<string, Node> n, string s)
        {
            if (!waitList.ContainsKey(tag))
            {
                return false;
            }
            var set = waitList[tag];
            // Only a variable already present in n, for example from an earlier Select on this
            // tag, can be redrawn; otherwise the result is false.
            if (!n.ContainsKey(s))
            {
                return false;
            }
            var node = n[s];
            // Redrawing one variable still advances its groups' shared counters, so other
            // variables with the same ranges may get a new draw sooner.
            for (int j = 0; j < set.varset.Count; j++)
            {
                if (set.varset[j].var == s)
                {
                    float resm, resp, rest;
                    if (set._id_m.ContainsKey(set.varset[j].m._id))
                    {
                        var sp = set._id_m[set.varset[j].m._id];
                        resm = sp.p;
                        sp.now++;
                        if (sp.now >= sp.max)
                        {
                            sp.now = 0;
                            sp.p = SelectArea(set.varset[j].m);
                        }
                    }
                    else
                    {
                        resm = SelectArea(set.varset[j].m);
                    }
                    if (set._id_p.ContainsKey(set.varset[j].p._id))
                    {
                        var sp = set._id_p[set.varset[j].p._id];
                        resp = sp.p;
                        sp.now++;
                        if (sp.now >= sp.max)
                        {
                            sp.now = 0;
                            sp.p = SelectArea(set.varset[j].p);
                        }
                    }
                    else
                    {
                        resp = SelectArea(set.varset[j].p);
                    }
                    if (set._id_time.ContainsKey(set.varset[j].time._id))
                    {
                        var sp = set._id_time[set.varset[j].time._id];
                        rest = sp.p;
                        sp.now++;
                        if (sp.now >= sp.max)
                        {
                            sp.now = 0;
                            sp.p = SelectArea(set.varset[j].time);
                        }
                    }
                    else
                    {
                        rest = SelectArea(set.varset[j].time);
                    }

                    // node is the same object stored in n, so these writes show through n[s].
                    node.arg = set.varset[j].arg;
                    node.frame = (int)rest;
                    node.m = resm;
                    node.p = resp;
                    node.dir = set.varset[j].dir;
                    if (set.varset[j].dir)
                    {
                        node.sr = 0.0f;
                    }
                    else
                    {
                        node.sr = Mathf.PI;
                    }
                    node.mt = set.varset[j].mt;
                    return true;
                }
            }
            // No variable in the set is named s, so n is left unchanged.
            return false;
        }

        //============================================================================
        // [public] タグ配列を取得する
        //============================================================================
        public void GetTagArray(List<string> t)
        {
            // Tags are appended to t without clearing it first, in the dictionary's own order.
            foreach (var item in waitList.Keys)
            {
                t.Add(item);
            }
        }

        //============================================================================
        // [public] 同期リスト
        //============================================================================
        public void ResetSync()
        {
            // The m, p and time counters all start again.
            foreach (var v in waitList)
            {
                // The cached draws in p are kept, so the next Select still hands out the value
                // drawn before the reset, now counted as its first use.
                foreach (var m in v.Value._id_m)
                {
                    m.Value.now = 0;
                }
                foreach (var p in v.Value._id_p)
                {
                    p.Value.now = 0;
                }
                foreach (var t in v.Value._id_time)
                {
                    t.Value.now = 0;
                }
            }
        }

        //============================================================================
        // [protected] 範囲指定読み込み
        //============================================================================
        int LoadSet(ETLib et, int line, Set s)
        {
            // block counts the lines consumed from line onward and is returned so that LoadSetting
            // can skip past the body.
            int block = 0;
            // baseArea holds the %time ranges. Because the object itself is shared, a %time placed
            // after the %set still applies; with no %time it stays empty and those variables' time
            // draws are 0.
            var baseArea = new Area();
            // Reading stops at the file end or at the next tag line, which is left for
            // LoadSetting.
            while (!et.IsEnd(line + block) && !et.IsTag(line + block))
            {
                // Only pattern lines carry settings; other lines are counted and passed over.
                if (et.IsPattern(line + block))
                {
                    string[] pat;
                    // 基本エリア
                    et.GetNodeArray(line + block, out pat);
                    block++;
                    if (pat.Length == 0)
                    {
                        continue;
                    }
                    // %time takes the first field of the next line as the base ranges; for
                    // example, 30-60 draws an interval between 30 and 60.
                    if (pat[0] == "%time")
                    {
                        et.GetNodeArray(line + block, out pat);
                        block++;
                        if (pat.Length != 0)
                        {
                            GetArea(pat[0], baseArea);
                        }
                    }
                    else if (pat[0] == "%set")
                    {
                        // Each line up to the block end is a variable row: name, arg and range1,
                        // then optional range2, dir, percentage and interval; rows with fewer than
                        // three fields are skipped.
                        while (!et.IsBlockEnd(line + block))
                        {
                            et.GetNodeArray(line + block, out pat);
                            block++;
                            if (pat.Length != 0)
                            {
                                var v = new VarSet();
                                v.var = pat[0];
                                v.dir = false;
                                // Defaults when the row stops early: dir false and mt 0.5.
                                v.mt = 0.5f;
                                var area1 = new Area();
                                var area2 = new Area();
                                var areat = new Area();
                                if (pat.Length >= 3)
                                {
                                    // 変数
                                    v.arg = (ARG)Int32.Parse(pat[1]);
                                    // 範囲1
                                    GetArea(pat[2], area1);
                                    // 範囲2
                                    if (pat.Length >= 4)
                                    {
                                        GetArea(pat[3], area2);
                                    }
                                    else
                                    {
                                        // Without a range2, p takes the same ranges as m, in an
                                        // Area of its own so that each keeps its _id.
                                        GetArea(pat[2], area2);
                                    }
                                    v.m = area1;
                                    v.p = area2;
                                    // 向き
                                    if (pat.Length >= 5)
                                    {
                                        // Any non-zero integer means true.
                                        v.dir = (Int32.Parse(pat[4]) != 0);
                                    }
                                    // 動作割合
                                    if (pat.Length >= 6)
                                    {
                                        int i = Int32.Parse(pat[5]);
                                        // Turns a percentage into a fraction: 75 becomes 0.75.
                                        v.mt = i / 100.0f;
                                    }
                                    // 間隔
                                    if (pat.Length >= 7)
                                    {
                                        GetArea(pat[6], areat);
                                        v.time = areat;
                                    }
                                    else
                                    {
                                        v.time = baseArea;
                                    }
                                    s.varset.Add(v);
                                }
                            }
                        }
                    }
                }
                else
                {
                    block++;
                }
            }
            return block;
        }
        //============================================================================
        // [protected] エリア情報を設定する
        //============================================================================
        void GetArea(string n, Area a)
        {
            // Each comma-separated item becomes one MM appended to a.m, and existing ranges are
            // kept. Example: 0.2-0.8,1 gives [0.2, 0.8] and [1, 1].
            var ns = n.Split(',');
            for (int i = 0; i < ns.Length; i++)
            {
                var mm = new MM();
                GetMM(ns[i], mm);
                a.m.Add(mm);
            }
            // The id is reset so that LoadSetting assigns the group id later.
            a._id = 0;
        }
        //============================================================================
        // [protected] 範囲情報を設定する
        //============================================================================
        void GetMM(string n, MM m)
        {
            m.min = m.max = 0.0f;
            var ns = n.Split('-');
            if (ns.Length == 0)
            {
                return;
            }
            // Parsed with the invariant culture, so the decimal separator is '.' whatever the
            // system settings.
            m.min = float.Parse(ns[0], CultureInfo.InvariantCulture);
            if (ns.Length > 1)
            {
                m.max = float.Parse(ns[1], CultureInfo.InvariantCulture);
            }
            else
            {
                m.max = m.min;
            }
        }

        //============================================================================
        // [protected] エリアからランダムで値を取得する
        //============================================================================
        float SelectArea(Area a)
        {
            // An empty area, such as baseArea with no %time, yields 0.
            int max = a.m.Count;
            if (max == 0)
            {
                return 0.0f;
            }
            // Random.Range over ints excludes max, so each range has equal chance, and the value
            // is then spread over the chosen range. Example: ranges [0,1] and [2,4], index 1 and
            // Random.value 0.5 give 2 + 0.5 × 2 = 3.
            int index = UnityEngine.Random.Range(0, max);
            float width = a.m[index].max - a.m[index].min;
            // ランダム選択
            return (UnityEngine.Random.value * width) + a.m[index].min;
        }

        //============================================================================
        // [protected] 範囲を検索する
        //============================================================================
        int SearchArea(List<Area> v, Area a)
        {
            // Areas match only with equal range counts and equal min and max at every position, in
            // order.
            for (int i = 0; i < v.Count; i++)
            {
                // An equal area's id is returned, or 0 when none is found.
                if (v[i].m.Count != a.m.Count) continue;
                bool mismatch = false;
                for (int j = 0; j < v[i].m.Count; j++)
                {
                    if (v[i].m[j].min != a.m[j].min) { mismatch = true; break; }
                    if (v[i].m[j].max != a.m[j].max) { mismatch = true; break; }
                }
                if (!mismatch)
                {
                    // List entries already carry their ids, because LoadSetting sets _id before
                    // adding them.
                    return v[i]._id;
                }
            }
            return 0;
        }
    }
}
