using System;
using System.Collections.Generic;

namespace DalraDor.Emote
{
    /// <summary>
    /// Deduplicating store for per-key lists of blink, lip-table and lip-flow entries. Each Add
    /// method returns the position of an equal table already held, or appends the new one and
    /// returns its position, so equal inputs share one list slot.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class BlinkLipTable
    {
        [ProtoBuf.ProtoContract]
        public class TblBlink
        {
            /// <summary>
            /// Keyed by an int; each key holds a list whose order matters to IsSameBlink.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public Dictionary<int,List<DifInfo.Blink>> tblBlink = new Dictionary<int, List<DifInfo.Blink>>();
        }
        [ProtoBuf.ProtoContract]
        public class TblLipTable
        {
            [ProtoBuf.ProtoMember(1)]
            public Dictionary<int, List<DifInfo.LipTable>> tblLipTable = new Dictionary<int, List<DifInfo.LipTable>>();
        }
        [ProtoBuf.ProtoContract]
        public class TblLipFlow
        {
            [ProtoBuf.ProtoMember(1)]
            public Dictionary<int, List<DifInfo.LipFlow>> tblLipFlow = new Dictionary<int, List<DifInfo.LipFlow>>();
        }
        /// <summary>
        /// Positions in these three lists are the values returned by AddBlink, AddLipTable and
        /// AddLipFlow, so entries must not be removed or reordered once handed out.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public List<TblBlink> tblBlinkList = new List<TblBlink>();
        [ProtoBuf.ProtoMember(2)]
        public List<TblLipTable> tblLipTableList = new List<TblLipTable>();
        [ProtoBuf.ProtoMember(3)]
        public List<TblLipFlow> tblLipFlowList = new List<TblLipFlow>();

        /// <summary>
        /// Returns an existing index when SearchBlink finds an equal table, so adding the same
        /// content twice yields the same number. The table keeps the caller's dictionary itself,
        /// not a copy, so later changes to it alter the stored entry.
        /// </summary>
        public int AddBlink(Dictionary<int, List<DifInfo.Blink>> blink)
        {
            int ret = SearchBlink(blink);
            if (ret >= 0)
            {
                return ret;
            }

            TblBlink t = new TblBlink();
            t.tblBlink = blink;
            tblBlinkList.Add(t);

            // The new entry was just appended, so its index is Count-1; for example the third
            // distinct table gets 2.
            return tblBlinkList.Count-1;
        }

        /// <summary>
        /// Linear scan in insertion order; the first equal table wins and -1 means none matched.
        /// </summary>
        public int SearchBlink(Dictionary<int, List<DifInfo.Blink>> blink)
        {
            for(int i=0;i<tblBlinkList.Count;i++)
            {
                if(IsSameBlink(tblBlinkList[i].tblBlink,blink))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Equal means the same key set and, per key, lists of the same length whose elements match
        /// field by field in the same order. A null argument is not checked here and would throw on
        /// the Count access.
        /// </summary>
        public bool IsSameBlink(Dictionary<int, List<DifInfo.Blink>> b1,Dictionary<int, List<DifInfo.Blink>> b2)
        {
            // With equal counts, finding every key of b1 in b2 is enough to prove the key sets are
            // identical.
            if(b1.Count!=b2.Count)
            {
                return false;
            }

            foreach(KeyValuePair<int, List<DifInfo.Blink>> kvp in b1)
            {
                List<DifInfo.Blink> v;

                if(b2.TryGetValue(kvp.Key,out v)==false)
                {
                    return false;
                }

                if(kvp.Value.Count!=v.Count)
                {
                    return false;
                }

                // Elements are compared by position, so the same entries in a different order
                // count as different.
                for(int i=0;i<kvp.Value.Count;i++)
                {
                    if(kvp.Value[i].dif!=v[i].dif)
                    {
                        return false;
                    }
                    if(kvp.Value[i].start!=v[i].start)
                    {
                        return false;
                    }
                    if(kvp.Value[i].end!=v[i].end)
                    {
                        return false;
                    }
                    if(kvp.Value[i].speed!=v[i].speed)
                    {
                        return false;
                    }
                    if(kvp.Value[i].min!=v[i].min)
                    {
                        return false;
                    }
                    if(kvp.Value[i].max!=v[i].max)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same lookup-or-append scheme as AddBlink, returning an index into tblLipTableList.
        /// </summary>
        public int AddLipTable(Dictionary<int, List<DifInfo.LipTable>> lip)
        {
            int ret = SearchLipTable(lip);
            if (ret >= 0)
            {
                return ret;
            }

            TblLipTable t = new TblLipTable();
            t.tblLipTable = lip;
            tblLipTableList.Add(t);
            
            return tblLipTableList.Count-1;
        }

        public int SearchLipTable(Dictionary<int, List<DifInfo.LipTable>> lip)
        {
            for (int i = 0; i < tblLipTableList.Count; i++)
            {
                if (IsSameLipTable(tblLipTableList[i].tblLipTable, lip))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Besides the scalar fields, each element's pattern must have the same length and equal
        /// items in the same order.
        /// </summary>
        public bool IsSameLipTable(Dictionary<int, List<DifInfo.LipTable>> b1, Dictionary<int, List<DifInfo.LipTable>> b2)
        {
            if (b1.Count != b2.Count)
            {
                return false;
            }

            foreach (KeyValuePair<int, List<DifInfo.LipTable>> kvp in b1)
            {
                List<DifInfo.LipTable> v;

                if (b2.TryGetValue(kvp.Key, out v) == false)
                {
                    return false;
                }

                if (kvp.Value.Count != v.Count)
                {
                    return false;
                }

                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    if (kvp.Value[i].dif != v[i].dif)
                    {
                        return false;
                    }
                    if (kvp.Value[i].exvar != v[i].exvar)
                    {
                        return false;
                    }
                    if (kvp.Value[i].inter != v[i].inter)
                    {
                        return false;
                    }
                    if (kvp.Value[i].lv_min != v[i].lv_min)
                    {
                        return false;
                    }
                    if (kvp.Value[i].lv_max != v[i].lv_max)
                    {
                        return false;
                    }
                    // A length check first keeps the index loop below from running past the end of
                    // the shorter pattern.
                    if (kvp.Value[i].pattern.Count != v[i].pattern.Count)
                    {
                        return false;
                    }
                    for (int j=0;j<kvp.Value[i].pattern.Count;j++)
                    {
                        if(kvp.Value[i].pattern[j]!=v[i].pattern[j])
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same lookup-or-append scheme as the other Add methods, returning an index into
        /// tblLipFlowList.
        /// </summary>
        public int AddLipFlow(Dictionary<int, List<DifInfo.LipFlow>> lip)
        {
            // Recreates the list when it has been set to null so that the search and append below
            // can run.
            if(tblLipFlowList==null)
            {
                tblLipFlowList = new List<TblLipFlow>();
            }

            int ret = SearchLipFlow(lip);
            if (ret >= 0)
            {
                return ret;
            }

            TblLipFlow t = new TblLipFlow();
            t.tblLipFlow = lip;
            tblLipFlowList.Add(t);

            return tblLipFlowList.Count-1;
        }

        public int SearchLipFlow(Dictionary<int, List<DifInfo.LipFlow>> lip)
        {
            for (int i = 0; i < tblLipFlowList.Count; i++)
            {
                if (IsSameLipFlow(tblLipFlowList[i].tblLipFlow, lip))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Unlike the other comparers this one accepts null; if either side is null the result is
        /// false, so even two null tables never match and each AddLipFlow(null) appends a fresh
        /// entry.
        /// </summary>
        public bool IsSameLipFlow(Dictionary<int, List<DifInfo.LipFlow>> b1, Dictionary<int, List<DifInfo.LipFlow>> b2)
        {
            if(b1==null||b2==null)
            {
                return false;
            }

            if (b1.Count != b2.Count)
            {
                return false;
            }

            foreach (KeyValuePair<int, List<DifInfo.LipFlow>> kvp in b1)
            {
                List<DifInfo.LipFlow> v;

                if (b2.TryGetValue(kvp.Key, out v) == false)
                {
                    return false;
                }

                if (kvp.Value.Count != v.Count)
                {
                    return false;
                }

                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    // Each flow element matches only if its pattern, frame and check fields all
                    // compare equal.
                    if (kvp.Value[i].pattern != v[i].pattern)
                    {
                        return false;
                    }
                    if (kvp.Value[i].frame != v[i].frame)
                    {
                        return false;
                    }
                    if (kvp.Value[i].check != v[i].check)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Transition rules between named states: explicit nodes, name sets forced to fix or fade, and
    /// default interpolation and frame values. ChainArr, Fix and Fade have no ProtoMember, so
    /// protobuf-net writes only the defaults and the three index fields.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Chain
    {
        /// <summary>
        /// Interpolation kinds; ConvInter maps the lower-case words linear, sin_fs, sin_sf, sin_ss,
        /// fade, fix and nomove onto them.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public enum INTER
        {
            FIX,
            LINEAR,
            SIN_FS,
            SIN_SF,
            SIN_SS,
            FADE,
            NOMOVE
        }
        /// <summary>
        /// One explicit transition: from and to names, how to interpolate, a frame count, and
        /// intermediate names visited in order.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class Node
        {
            [ProtoBuf.ProtoMember(1)]
            public string from;
            [ProtoBuf.ProtoMember(2)]
            public string to;
            [ProtoBuf.ProtoMember(3)]
            public INTER inter;
            [ProtoBuf.ProtoMember(4)]
            public int frame;
            [ProtoBuf.ProtoMember(5)]
            public List<string> pass = new List<string>();
        }
        [ProtoBuf.ProtoMember(1)]
        public INTER interDefault;
        [ProtoBuf.ProtoMember(2)]
        public int frameDefault;
        public List<Node> ChainArr = new List<Node>();
        public HashSet<string> Fix = new HashSet<string>();
        public HashSet<string> Fade = new HashSet<string>();
        [ProtoBuf.ProtoMember(3)]
        public int ChainArrIndex;
        [ProtoBuf.ProtoMember(4)]
        public int FixIndex;
        [ProtoBuf.ProtoMember(5)]
        public int FadeIndex;

        /// <summary>
        /// Sets both defaults used by GetChain when no node matches.
        /// </summary>
        public void SetDefault(INTER inter, int frame)
        {
            interDefault = inter;
            frameDefault = frame;
        }

        /// <summary>
        /// Text form of SetDefault; an unknown interpolation word becomes FIX, and int.Parse throws
        /// if frame is not a whole number.
        /// </summary>
        public void SetDefault(string inter,string frame)
        {
            interDefault = ConvInter(inter);
            frameDefault = int.Parse(frame);
        }

        /// <summary>
        /// Reads every block tagged tag, numbered 0, 1, 2 and so on, until SearchChain returns -1.
        /// Each line's tokens are a default or frame setting, a fade or fix name list, or otherwise
        /// a transition node. Results accumulate on top of whatever the object already holds.
        /// </summary>
        public void ReadChainInfo(ETLib et,string tag)
        {
            int TAG = 0;
            for(;;)
            {
                // TAG counts successive blocks with the same tag, so all of them are read, not
                // only the first.
                int iChain = et.SearchChain(tag, TAG);
                if (iChain == -1)
                {
                    break;
                }
                // Steps past the block header to its first content line; lines are then read until
                // IsBlockEnd.
                iChain++;
                for (; et.IsBlockEnd(iChain) == false; iChain++)
                {
                    string[] arr;
                    et.GetNodeArray(iChain, out arr);
                    // Blank lines yield no tokens and are skipped.
                    if (arr.Length == 0)
                    {
                        continue;
                    }
                    if (arr[0] == "default")
                    {
                        // A bare default line with no argument resets the default interpolation to
                        // FIX.
                        INTER i = INTER.FIX;
                        if(arr.Length>=2)
                        {
                            i = ConvInter(arr[1]);
                        }

                        interDefault = i;
                    }
                    else if(arr[0]=="frame")
                    {
                        // A bare frame line sets the default frame to 0; a non-numeric argument
                        // makes int.Parse throw.
                        int f = 0;
                        if(arr.Length>=2)
                        {
                            f = int.Parse(arr[1]);
                        }
                        frameDefault = f;
                    }
                    else if(arr[0]=="fade")
                    {
                        for(int i=1;i<arr.Length;i++)
                        {
                            if(Fade.Contains(arr[i])==false)
                            {
                                Fade.Add(arr[i]);
                            }
                        }
                    }
                    else if(arr[0]=="fix")
                    {
                        for (int i = 1; i < arr.Length; i++)
                        {
                            if (Fix.Contains(arr[i]) == false)
                            {
                                Fix.Add(arr[i]);
                            }
                        }
                    }
                    else
                    {
                        // Tokens are from, to, interpolation, frame, then any number of
                        // pass-through names. For example, a b linear 10 c d gives from a, to b,
                        // LINEAR, frame 10, pass [c, d]; missing tokens leave FIX and 0.
                        Node c = new Node();
                        c.inter = INTER.FIX;
                        c.frame = 0;
                        if (arr.Length >= 1)
                        {
                            c.from = arr[0]; 
                        }
                        if (arr.Length >= 2)
                        {
                            c.to = arr[1];
                        }
                        if (arr.Length >= 3)
                        {
                            c.inter = ConvInter(arr[2]);
                        }
                        if (arr.Length >= 4)
                        {
                            c.frame = int.Parse(arr[3]);
                        }
                        for(int i=4;i<arr.Length;i++)
                        {
                            c.pass.Add(arr[i]);
                        }

                        ChainArr.Add(c);
                    }
                }
                TAG++;
            }
        }

        /// <summary>
        /// Fills inter and frame for moving from one name to another and appends the route to pass,
        /// which the caller supplies and which is not cleared. An exact from-to node is tried
        /// first, then a reverse node, then the defaults.
        /// </summary>
        public void GetChain(string from, string to, out INTER inter, out int frame, List<string> pass)
        {
            // Set first because out parameters must be assigned on every path; they are replaced
            // before any return.
            inter = INTER.FIX;
            frame = 0;
            if(ChainArr!=null)
            {
                for (int i = 0; i < ChainArr.Count; i++)
                {
                    if (ChainArr[i].from == from && ChainArr[i].to == to)
                    {
                        inter = ChainArr[i].inter;
                        frame = ChainArr[i].frame;
                        // The route is from, the node's pass names in order, then to; for node a
                        // to b with pass [x, y] it becomes a, x, y, b.
                        pass.Add(from);

                        if(ChainArr[i].pass!=null)
                        {
                            for (int j = 0; j < ChainArr[i].pass.Count; j++)
                            {
                                pass.Add(ChainArr[i].pass[j]);
                            }
                        }

                        pass.Add(to);
                        return;
                    }
                }
                // A node written the other way round also serves, unless it is NOMOVE, so a NOMOVE
                // node applies only in its own direction.
                for (int i = 0; i < ChainArr.Count; i++)
                {
                    if (ChainArr[i].from == to && ChainArr[i].to == from && 
                        ChainArr[i].inter!=INTER.NOMOVE)
                    {
                        inter = ChainArr[i].inter;
                        frame = ChainArr[i].frame;

                        pass.Add(from);

                        if (ChainArr[i].pass != null)
                        {
                            // Walks pass backwards so the route is mirrored: node a to b with pass
                            // [x, y], asked for b to a, yields b, y, x, a.
                            int n = 0;
                            int j = ChainArr[i].pass.Count-1;
                            while(n<ChainArr[i].pass.Count)
                            {
                                pass.Add(ChainArr[i].pass[j]);
                                n++;
                                j--;
                            }
                        }

                        pass.Add(to);
                        return;
                    }
                }

            }

            // No node matched, so the default interpolation is used unless either end is listed in
            // Fade, which takes precedence, or else in Fix.
            inter = interDefault;
            if(Fade!=null)
            {
                if(Fade.Contains(from)==true||Fade.Contains(to)==true)
                {
                    inter = INTER.FADE;
                }
                else if(Fix.Contains(from)==true||Fix.Contains(to)==true)
                {
                    inter = INTER.FIX;
                }
            }
            // The default frame is used even when Fade or Fix overrides the interpolation.
            frame = frameDefault;

            // Without a node the route is just the two ends, with no intermediate names.
            pass.Add(from);
            pass.Add(to);
        }

        /// <summary>
        /// True when s is in Fade; otherwise any node naming s as from or to makes it false; only
        /// names used by no node fall back to whether the default interpolation is FADE.
        /// </summary>
        public bool IsFade(string s)
        {
            if(Fade.Contains(s)==true)
            {
                return true;
            }

            for(int i=0;i<ChainArr.Count;i++)
            {
                if(ChainArr[i].from==s||ChainArr[i].to==s)
                {
                    return false;
                }
            }

            if(interDefault==INTER.FADE)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same decision as IsFade, against the Fix set and a FIX default.
        /// </summary>
        public bool IsFix(string s)
        {
            if (Fix.Contains(s) == true)
            {
                return true;
            }

            for (int i = 0; i < ChainArr.Count; i++)
            {
                if (ChainArr[i].from == s || ChainArr[i].to == s)
                {
                    return false;
                }
            }

            if (interDefault == INTER.FIX)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any unrecognised word, including null, yields FIX.
        /// </summary>
        private INTER ConvInter(string s)
        {
            INTER inter = INTER.FIX;

            if (s == "linear")
            {
                inter = INTER.LINEAR;
            }
            else if (s == "sin_fs")
            {
                inter = INTER.SIN_FS;
            }
            else if (s == "sin_sf")
            {
                inter = INTER.SIN_SF;
            }
            else if (s == "sin_ss")
            {
                inter = INTER.SIN_SS;
            }
            else if (s == "fade")
            {
                inter = INTER.FADE;
            }
            else if (s == "fix")
            {
                inter = INTER.FIX;
            }
            else if (s == "nomove")
            {
                inter = INTER.NOMOVE;
            }

            return inter;
        }
    }

    /// <summary>
    /// Deduplicating store for node lists and fix and fade name sets. Each Add method returns the
    /// index of an equal stored entry or appends and returns the new last index.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class ChainTable
    {
        [ProtoBuf.ProtoMember(1)]
        public List<TblChain> tblChainList = new List<TblChain>();
        [ProtoBuf.ProtoMember(2)]
        public List<TblFix> tblFixList = new List<TblFix>();
        [ProtoBuf.ProtoMember(3)]
        public List<TblFade> tblFadeList = new List<TblFade>();

        [ProtoBuf.ProtoContract]
        public class TblChain
        {
            [ProtoBuf.ProtoMember(1)]
            public List<Chain.Node> ChainArr = new List<Chain.Node>();
        }
        [ProtoBuf.ProtoContract]
        public class TblFix
        {
            [ProtoBuf.ProtoMember(1)]
            public HashSet<string> Fix = new HashSet<string>();
        }
        [ProtoBuf.ProtoContract]
        public class TblFade
        {
            [ProtoBuf.ProtoMember(1)]
            public HashSet<string> Fade = new HashSet<string>();
        }

        /// <summary>
        /// Returns the existing index when SearchChain finds an equal list; otherwise the caller's
        /// list itself is stored, not a copy.
        /// </summary>
        public int AddChain(List<Chain.Node> chain)
        {
            int ret = SearchChain(chain);
            if(ret>=0)
            {
                return ret;
            }

            TblChain t = new TblChain();
            t.ChainArr = chain;
            tblChainList.Add(t);

            return tblChainList.Count-1;
        }

        public int SearchChain(List<Chain.Node> chain)
        {
            for (int i = 0; i < tblChainList.Count; i++)
            {
                if (IsSameChain(tblChainList[i].ChainArr,chain))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Node lists are equal only when they have the same length and nodes match position by
        /// position on from, to, inter, frame and every pass name in order.
        /// </summary>
        public bool IsSameChain(List<Chain.Node> dl1,List<Chain.Node> dl2)
        {
            if (dl1.Count != dl2.Count)
            {
                return false;
            }

            for (int i = 0; i < dl1.Count; i++)
            {
                if (dl1[i].from != dl2[i].from)
                {
                    return false;
                }
                if (dl1[i].to != dl2[i].to)
                {
                    return false;
                }
                if (dl1[i].inter != dl2[i].inter)
                {
                    return false;
                }
                if (dl1[i].frame != dl2[i].frame)
                {
                    return false;
                }
                // Pass lengths are compared before the loop so the shorter list is never indexed
                // past its end.
                if(dl1[i].pass.Count!=dl2[i].pass.Count)
                {
                    return false;
                }
                for (int j = 0; j < dl1[i].pass.Count; j++)
                {
                    if (dl1[i].pass[j] != dl2[i].pass[j])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same lookup-or-append scheme for fade sets, returning an index into tblFadeList.
        /// </summary>
        public int AddFade(HashSet<string> fade)
        {
            int ret = SearchFade(fade);
            if(ret>=0)
            {
                return ret;
            }

            TblFade t = new TblFade();
            t.Fade = fade;
            tblFadeList.Add(t);

            return tblFadeList.Count-1;
        }

        public int SearchFade(HashSet<string> fade)
        {
            for (int i = 0; i < tblFadeList.Count; i++)
            {
                if (IsSameFade(tblFadeList[i].Fade, fade))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Set equality without regard to order: same size and every member of dl1 found in dl2, so
        /// {a, b} equals {b, a}. SearchFix uses it as well, since the rule does not depend on which
        /// kind of set is compared.
        /// </summary>
        public bool IsSameFade(HashSet<string> dl1, HashSet<string> dl2)
        {
            if (dl1.Count != dl2.Count)
            {
                return false;
            }

            foreach(string s in dl1)
            {
                if(dl2.Contains(s)==false)
                {
                    return false;
                }
            }
           
            return true;
        }

        /// <summary>
        /// Same lookup-or-append scheme for fix sets, returning an index into tblFixList.
        /// </summary>
        public int AddFix(HashSet<string> fix)
        {
            int ret = SearchFix(fix);
            if(ret>=0)
            {
                return ret;
            }

            TblFix t = new TblFix();
            t.Fix = fix;
            tblFixList.Add(t);

            return tblFixList.Count - 1;
        }

        public int SearchFix(HashSet<string> fix)
        {
            for (int i = 0; i < tblFixList.Count; i++)
            {
                if (IsSameFade(tblFixList[i].Fix, fix))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// Holds a default Set and optional overrides keyed by a column number and a name; Get returns
    /// the override when one exists and the default otherwise.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Clipper
    {
        [ProtoBuf.ProtoContract]
        public class Set
        {
            /// <summary>
            /// OverwriteList makes protobuf-net replace the six-element array rather than append
            /// the stored values after its six initial zeros.
            /// </summary>
            [ProtoBuf.ProtoMember(1, OverwriteList = true)]
            public float[] lv = new float[6];
            [ProtoBuf.ProtoMember(2)]
            public int latency;
            [ProtoBuf.ProtoMember(3)]
            public int smooth;
        }
        /// <summary>
        /// Key for an override entry. It does not override Equals or GetHashCode, so dictionary
        /// lookups would compare instances; Search therefore scans entries and compares col and
        /// name itself.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class Index
        {
            [ProtoBuf.ProtoMember(1)]
            public int col;
            [ProtoBuf.ProtoMember(2)]
            public string name;

            /// <summary>
            /// Orders by col first, then by name with string.Compare; for example (1, "b") sorts
            /// before (2, "a"), and (1, "a") before (1, "b").
            /// </summary>
            public static int Compare(Index a, Index b)
            {
                if (a.col < b.col)
                {
                    return -1;
                }
                else if (a.col > b.col)
                {
                    return 1;
                }

                return string.Compare(a.name, b.name);
            }
        }

        [ProtoBuf.ProtoMember(1)]
        public Set Default;
        /// <summary>
        /// Created lazily by Add, so it stays null until the first non-null Set is added.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public Dictionary<Index, Set> List;

        /// <summary>
        /// A null argument is ignored and keeps the current default.
        /// </summary>
        public void SetDefault(Set s)
        {
            if(s==null)
            {
                return;
            }
            Default = s;
        }
        /// <summary>
        /// Ignores a null Set; when an entry with the same col and name already exists the new one
        /// is dropped, so the first Add wins.
        /// </summary>
        public void Add(int col,string name, Set s)
        {
            if(s==null)
            {
                return;
            }

            if(List==null)
            {
                List = new Dictionary<Index, Set>();
            }

            Index i = new Index();
            i.col = col;
            i.name = name;
            // Search checks col and name, so a fresh Index with equal values still finds the
            // earlier entry.
            if (Search(i) == null)
            {
                List.Add(i, s);
            }
        }

        /// <summary>
        /// Returns the override for col and dif when present; otherwise Default, which is null if
        /// SetDefault was never given a value.
        /// </summary>
        public Set Get(int col,string dif)
        {
            if(List!=null)
            {
                Index i = new Index();
                i.col = col;
                i.name = dif;

                Set s = Search(i);
                if(s!=null)
                {
                    return s;
                }
            }
           
            return Default;
        }

        /// <summary>
        /// Linear scan comparing col and name; returns null when nothing matches. It reads List
        /// directly, so callers check for null first.
        /// </summary>
        private Set Search(Index i)
        {
            foreach(KeyValuePair<Index,Set> p in List)
            {
                if(p.Key.col==i.col && p.Key.name==i.name)
                {
                    return p.Value;
                }
            }
            return null;
        }
    }
}
