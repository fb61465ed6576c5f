using System;
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;
using UnityEngine;

namespace DalraDor.Emote
{
    /// <summary>
    /// Named curves read from a tagged text file. Each curve maps an input x to an output through
    /// per-segment cubic coefficients.
    /// </summary>
    [ProtoContract]
    public class InerSpline
    {
        [ProtoContract]
        public class SPoint
        {
            [ProtoMember(1)]
            public float x;

            [ProtoMember(2)]
            public float y;

            [ProtoMember(3)]
            public float b;

            [ProtoMember(4)]
            public float c;

            [ProtoMember(5)]
            public float d;
        }

        [ProtoContract]
        public class SplineInfo
        {
            [ProtoMember(1)]
            public List<SPoint> sp = new List<SPoint>();
        }

        [ProtoContract]
        public class SplineData
        {
            [ProtoMember(1)]
            public bool loop;

            [ProtoMember(2)]
            public Dictionary<string, SplineInfo> info = new Dictionary<string, SplineInfo>();
        }

        [ProtoMember(1)]
        public Dictionary<string, SplineData> splineData = new Dictionary<string, SplineData>();

        [ProtoMember(2)]
        public string sInfoFile;

        public void Clear()
        {
            splineData.Clear();
        }

        public void ReloadInfo()
        {
            Clear();
            ReadInfo(sInfoFile);
        }

        /// <summary>
        /// Keeps the first definition of a duplicate tag or variable name; later ones are ignored,
        /// along with the rows under an ignored tag. A file that fails to load leaves existing data
        /// and sInfoFile unchanged.
        /// </summary>
        public void ReadInfo(string inf)
        {
            ETLib eTLib = new ETLib();
            if (!eTLib.LoadFromFile(inf))
            {
                return;
            }
            sInfoFile = inf;
            int i = 0;
            Dictionary<string, SplineInfo> dictionary = null;
            bool flag = false;
            while (!eTLib.IsEnd(i))
            {
                if (eTLib.IsTag(i))
                {
                    // The loop flag and the rows' curves apply only to the tag that set them.
                    flag = false;
                    dictionary = null;
                    SplineData splineData = new SplineData();
                    eTLib.GetNodeArray(i, out string[] node);
                    if (node.Length >= 1)
                    {
                        string key = node[0].Substring(1);
                        if (!this.splineData.ContainsKey(key))
                        {
                            splineData.loop = false;
                            for (int j = 1; j < node.Length; j++)
                            {
                                if (node[j] == "loop")
                                {
                                    splineData.loop = true;
                                    flag = true;
                                }
                            }
                            this.splineData.Add(key, splineData);
                            // Variable rows are only collected after a tag was accepted. Rows
                            // before the first tag, or under a duplicate tag, are skipped.
                            dictionary = splineData.info;
                        }
                    }
                }
                else if (dictionary != null)
                {
                    eTLib.GetNodeArray(i, out string[] node);
                    if (node.Length >= 1)
                    {
                        SplineInfo splineInfo = new SplineInfo();
                        if (!dictionary.ContainsKey(node[0]))
                        {
                            float num = 0f;
                            for (int k = 1; k < node.Length; k++)
                            {
                                SPoint sPoint = new SPoint();
                                sPoint.x = 0f;
                                sPoint.y = 0f;
                                sPoint.b = (sPoint.c = (sPoint.d = 0f));
                                string[] array = node[k].Split(',');
                                if (array.Length >= 1)
                                {
                                    // Each point token is "y,x", with the output first. A token
                                    // with no comma leaves x at 0.
                                    sPoint.y = float.Parse(array[0], CultureInfo.InvariantCulture);
                                }
                                if (array.Length >= 2)
                                {
                                    sPoint.x = float.Parse(array[1], CultureInfo.InvariantCulture);
                                    num = sPoint.x;
                                }
                                splineInfo.sp.Add(sPoint);
                            }
                            // For a looping curve the points are copied once more, shifted by the
                            // last x. With x 0,10,20, the appended points are 30,40: the copy of a
                            // first point at 0 would fall on the seam (20) and is left out, so GetPos
                            // can wrap inside one full period without a seam.
                            if (flag)
                            {
                                int count = splineInfo.sp.Count;
                                num = splineInfo.sp[count - 1].x;
                                for (int l = splineInfo.sp[0].x == 0f ? 1 : 0; l < count; l++)
                                {
                                    SPoint sPoint2 = new SPoint();
                                    float num2 = (sPoint2.x = splineInfo.sp[l].x + num);
                                    sPoint2.y = splineInfo.sp[l].y;
                                    sPoint2.b = (sPoint2.c = (sPoint2.d = 0f));
                                    splineInfo.sp.Add(sPoint2);
                                }
                            }
                            dictionary.Add(node[0], splineInfo);
                        }
                    }
                }
                i++;
            }
            // Coefficients must be rebuilt after every read, because GetPos evaluates only the
            // stored b, c and d.
            CalcBCD();
        }

        public int GetVarCount(string name)
        {
            if (!splineData.ContainsKey(name))
            {
                return 0;
            }
            return splineData[name].info.Count;
        }

        /// <summary>
        /// The no argument counts from 1 and names the no-th variable in dictionary order. It
        /// returns false for 0 or for a count past the end.
        /// </summary>
        public bool GetPos(string name, int no, out string varname, float y, out float _out)
        {
            varname = "";
            _out = 0f;
            if (!splineData.ContainsKey(name))
            {
                return false;
            }
            Dictionary<string, SplineInfo> info = splineData[name].info;
            if (info == null)
            {
                return false;
            }
            KeyValuePair<string, SplineInfo> keyValuePair = default(KeyValuePair<string, SplineInfo>);
            int num = 0;
            foreach (KeyValuePair<string, SplineInfo> item in info)
            {
                if (num >= no)
                {
                    break;
                }
                keyValuePair = item;
                num = num + 1;
            }
            if (num != no || num == 0)
            {
                return false;
            }
            varname = keyValuePair.Key;
            List<SPoint> sp = keyValuePair.Value.sp;
            int count = sp.Count;
            num = 0;
            if (splineData[name].loop)
            {
                // Looping input is cut to whole units before wrapping. With a doubled period of 20
                // (last original x is 20, sp[count-2].x is 30), y = 47 becomes 47 % 20 + 20 = 27,
                // which lands in the second copy.
                int num2 = (int)y;
                int num3 = (int)sp[count - 2].x;
                if (num2 >= num3)
                {
                    num2 %= (int)sp[(count - 1) / 2].x;
                    num2 += (int)sp[(count - 1) / 2].x;
                }
                y = num2;
                num = 0;
                for (; num < count && !(y < sp[num].x); num++)
                {
                }
                if (num >= count)
                {
                    num = count;
                    y = sp[count - 1].x;
                }
                if (num > 0)
                {
                    num--;
                }
            }
            else
            {
                num = 0;
                for (; num < count && !(y < sp[num].x); num++)
                {
                }
                // Input past the last point clamps to the end value instead of extrapolating.
                if (num >= count)
                {
                    num = count;
                    y = sp[count - 1].x;
                }
                if (num > 0)
                {
                    num--;
                }
            }
            // Horner-free cubic y + b·t + c·t² + d·t³, where t is the offset from the segment
            // start.
            float num4 = y - sp[num].x;
            float num5 = num4 * num4;
            float num6 = num4 * num4 * num4;
            _out = sp[num].y + sp[num].b * num4 + sp[num].c * num5 + sp[num].d * num6;
            return true;
        }

        public void GetTagArray(List<string> v)
        {
            v.Clear();
            v.AddRange(splineData.Keys);
        }

        /// <summary>
        /// Builds natural-style cubic spline coefficients. It solves a tridiagonal system for the
        /// curvature terms in c, then turns them into per-segment b, c and d. Curves with fewer
        /// than 3 points keep all-zero coefficients and evaluate as steps. Equal adjacent x values
        /// divide by zero.
        /// </summary>
        private void CalcBCD()
        {
            foreach (KeyValuePair<string, SplineData> item in splineData)
            {
                if (item.Value == null || item.Value.info == null)
                {
                    continue;
                }
                foreach (KeyValuePair<string, SplineInfo> item2 in item.Value.info)
                {
                    SplineInfo value = item2.Value;
                    int num = value.sp.Count - 1;
                    int num2 = num - 1;
                    if (num < 2)
                    {
                        continue;
                    }
                    List<SPoint> sp = value.sp;
                    sp[0].d = sp[1].x - sp[0].x;
                    sp[1].c = (sp[1].y - sp[0].y) / sp[0].d;
                    for (int i = 1; i <= num2; i++)
                    {
                        sp[i].d = sp[i + 1].x - sp[i].x;
                        sp[i].b = 2f * (sp[i - 1].d + sp[i].d);
                        sp[i + 1].c = (sp[i + 1].y - sp[i].y) / sp[i].d;
                        sp[i].c = sp[i + 1].c - sp[i].c;
                    }
                    // End rows come from third-difference end conditions when there are at least 4
                    // points. With exactly 3 points the curvature at the ends is forced to zero.
                    sp[0].b = 0f - sp[0].d;
                    sp[num].b = 0f - sp[num - 1].d;
                    if (num == 2)
                    {
                        sp[0].c = 0f;
                        sp[num].c = 0f;
                    }
                    else
                    {
                        sp[0].c = sp[2].c / (sp[3].x - sp[1].x) - sp[1].c / (sp[2].x - sp[0].x);
                        sp[num].c = sp[num - 1].c / (sp[num].x - sp[num - 2].x) - sp[num - 2].c / (sp[num - 1].x - sp[num - 3].x);
                        sp[0].c = sp[0].c * Mathf.Pow(sp[0].d, 2f) / (sp[3].x - sp[1].x);
                        sp[num].c = (0f - sp[num].c) * Mathf.Pow(sp[num - 1].d, 2f) / (sp[num].x - sp[num - 3].x);
                    }
                    // Forward elimination, then back substitution. The order matters because each
                    // row uses the row before it.
                    for (int j = 1; j <= num; j++)
                    {
                        float num3 = sp[j - 1].d / sp[j - 1].b;
                        sp[j].b -= num3 * sp[j - 1].d;
                        sp[j].c -= num3 * sp[j - 1].c;
                    }
                    sp[num].c /= sp[num].b;
                    for (int num4 = num - 1; num4 >= 0; num4--)
                    {
                        sp[num4].c = (sp[num4].c - sp[num4].d * sp[num4 + 1].c) / sp[num4].b;
                    }
                    // The last point gets a slope so that evaluating past it continues smoothly.
                    sp[num].b = (sp[num].y - sp[num2].y) / sp[num2].d + sp[num2].d * (sp[num2].c + 2f * sp[num].c);
                    for (int k = 0; k <= num2; k++)
                    {
                        sp[k].b = (sp[k + 1].y - sp[k].y) / sp[k].d - sp[k].d * (sp[k + 1].c + 2f * sp[k].c);
                        sp[k].d = (sp[k + 1].c - sp[k].c) / sp[k].d;
                        sp[k].c = 3f * sp[k].c;
                    }
                    sp[num].c = sp[num].c;
                    sp[num].d = sp[num - 1].d;
                }
            }
        }
    }
}
