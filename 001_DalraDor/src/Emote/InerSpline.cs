/*
 * Loads named groups of curves from a tagged text file and evaluates them as piecewise cubic
 * polynomials. ReadInfo turns each tag line into a SplineData and each following row into a list
 * of points, appends a shifted copy of the points for tags marked loop, and then has CalcBCD fill
 * every point's coefficients. GetPos picks a curve by tag and 1-based position, wraps the input
 * for looping tags, finds the segment holding it and evaluates the cubic there. ReadInfo adds to
 * what is already loaded, while ReloadInfo clears first and rereads the remembered file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;
using UnityEngine;

namespace DalraDor.Emote
{
    [ProtoContract]
    public class InerSpline
    {
        /// <summary>
        /// One knot: x is the input position and y the value there. After CalcBCD, b, c and d are
        /// the t, t² and t³ coefficients of the cubic that starts at this knot, where t is the
        /// input minus x.
        /// </summary>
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

            /// <summary>
            /// The curves of one tag, keyed by the first field of each row.
            /// </summary>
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
        /// If the file cannot be loaded, returns with nothing changed, sInfoFile included. A
        /// repeated tag is ignored together with every row under it, and a repeated curve name
        /// within a tag keeps only its first row.
        /// </summary>
        public void ReadInfo(string inf)
        {
            ETLib et = new ETLib();
            if (!et.LoadFromFile(inf))
            {
                return;
            }
            sInfoFile = inf;
            int i = 0;
            // Stays null until a new tag is accepted, so rows before the first tag or under a
            // repeated tag are dropped.
            Dictionary<string, SplineInfo> curves = null;
            bool loop = false;
            while (!et.IsEnd(i))
            {
                if (et.IsTag(i))
                {
                    // The loop flag and the rows' curves apply only to the tag that set them.
                    loop = false;
                    curves = null;
                    SplineData splineData = new SplineData();
                    et.GetNodeArray(i, out string[] node);
                    if (node.Length >= 1)
                    {
                        string key = node[0].Substring(1);
                        if (!this.splineData.ContainsKey(key))
                        {
                            splineData.loop = false;
                            // Any later field equal to loop marks the tag as looping; other fields
                            // are ignored.
                            for (int j = 1; j < node.Length; j++)
                            {
                                if (node[j] == "loop")
                                {
                                    splineData.loop = true;
                                    loop = true;
                                }
                            }
                            this.splineData.Add(key, splineData);
                            curves = splineData.info;
                        }
                    }
                }
                else if (curves != null)
                {
                    et.GetNodeArray(i, out string[] node);
                    if (node.Length >= 1)
                    {
                        SplineInfo splineInfo = new SplineInfo();
                        if (!curves.ContainsKey(node[0]))
                        {
                            float period = 0f;
                            for (int k = 1; k < node.Length; k++)
                            {
                                SPoint sPoint = new SPoint();
                                sPoint.x = 0f;
                                sPoint.y = 0f;
                                sPoint.b = sPoint.c = sPoint.d = 0f;
                                // Each field gives y first, then x, so "3,10" means y 3 at x 10. A
                                // field with a single number leaves x at 0.
                                string[] fields = node[k].Split(',');
                                if (fields.Length >= 1)
                                {
                                    sPoint.y = float.Parse(fields[0], CultureInfo.InvariantCulture);
                                }
                                if (fields.Length >= 2)
                                {
                                    sPoint.x = float.Parse(fields[1], CultureInfo.InvariantCulture);
                                    period = sPoint.x;
                                }
                                splineInfo.sp.Add(sPoint);
                            }
                            // For a looping curve the points are copied once more, shifted by the
                            // last x. With x 0,10,20, the appended points are 30,40: the copy of a
                            // first point at 0 would fall on the seam (20) and is left out, so GetPos
                            // can wrap inside one full period without a seam.
                            if (loop)
                            {
                                int count = splineInfo.sp.Count;
                                period = splineInfo.sp[count - 1].x;
                                for (int l = splineInfo.sp[0].x == 0f ? 1 : 0; l < count; l++)
                                {
                                    SPoint copy = new SPoint();
                                    copy.x = splineInfo.sp[l].x + period;
                                    copy.y = splineInfo.sp[l].y;
                                    copy.b = copy.c = copy.d = 0f;
                                    splineInfo.sp.Add(copy);
                                }
                            }
                            curves.Add(node[0], splineInfo);
                        }
                    }
                }
                i++;
            }
            // Recomputes coefficients for every curve loaded so far, not only those read from this
            // file.
            CalcBCD();
        }

        /// <summary>
        /// Counts the curves under a tag, or returns 0 for an unknown one; GetPos accepts positions
        /// from 1 to this count.
        /// </summary>
        public int GetVarCount(string name)
        {
            if (!splineData.ContainsKey(name))
            {
                return 0;
            }
            return splineData[name].info.Count;
        }

        /// <summary>
        /// no is 1-based over the tag's curves in the dictionary's enumeration order; 0, a negative
        /// value or one above the count returns false with varname empty. The input is y and the
        /// curve's value comes back in _out.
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
            KeyValuePair<string, SplineInfo> curve = default(KeyValuePair<string, SplineInfo>);
            int seg = 0;
            foreach (KeyValuePair<string, SplineInfo> item in info)
            {
                if (seg >= no)
                {
                    break;
                }
                curve = item;
                seg++;
            }
            if (seg != no || seg == 0)
            {
                return false;
            }
            varname = curve.Key;
            List<SPoint> sp = curve.Value.sp;
            int count = sp.Count;
            seg = 0;
            if (splineData[name].loop)
            {
                // The looping input is truncated to a whole number before wrapping, so 12.7 is
                // evaluated as 12.
                int whole = (int)y;
                // sp[(count-1)/2] is the last original point, whose x is the period, whether or
                // not the copy of a 0 point was skipped. With x 0,10,20 extended to 0..40, wrapAt
                // is 30, and y 45 becomes 45 % 20 + 20 = 25, which keeps the input inside the
                // appended second period.
                int wrapAt = (int)sp[count - 2].x;
                if (whole >= wrapAt)
                {
                    whole %= (int)sp[(count - 1) / 2].x;
                    whole += (int)sp[(count - 1) / 2].x;
                }
                y = whole;
                seg = 0;
                // Stops at the first knot whose x exceeds y; stepping back one then gives the
                // segment that starts at or below y.
                for (; seg < count && !(y < sp[seg].x); seg++)
                {
                }
                // Past the last knot the input is clamped to that knot's x, so t is 0 and the
                // output is its y.
                if (seg >= count)
                {
                    seg = count;
                    y = sp[count - 1].x;
                }
                // Below the first knot seg stays 0 and t is negative, so the first segment's cubic
                // is extended backwards.
                if (seg > 0)
                {
                    seg--;
                }
            }
            else
            {
                // The same search without wrapping. With x 0,10,20 and y 15 it stops at 2 and
                // steps back to 1, so t becomes 5.
                seg = 0;
                for (; seg < count && !(y < sp[seg].x); seg++)
                {
                }
                if (seg >= count)
                {
                    seg = count;
                    y = sp[count - 1].x;
                }
                if (seg > 0)
                {
                    seg--;
                }
            }
            float t = y - sp[seg].x;
            float t2 = t * t;
            float t3 = t * t * t;
            // Curves with fewer than three knots keep b, c and d at 0, so they return the y of the
            // segment's start, giving a step.
            _out = sp[seg].y + sp[seg].b * t + sp[seg].c * t2 + sp[seg].d * t3;
            return true;
        }

        public void GetTagArray(List<string> v)
        {
            v.Clear();
            v.AddRange(splineData.Keys);
        }

        /// <summary>
        /// Fits a cubic spline through each curve's knots, using b, c and d as scratch space: d
        /// holds interval widths, b the diagonal and c the right-hand side of a tridiagonal system
        /// for each knot's curvature term. Elimination and back substitution leave those terms in
        /// c, and the final loop turns them into the coefficients GetPos uses. The divisions by d
        /// assume each x is greater than the one before it.
        /// </summary>
        private void CalcBCD()
        {
            foreach (KeyValuePair<string, SplineData> item in splineData)
            {
                if (item.Value == null || item.Value.info == null)
                {
                    continue;
                }
                foreach (KeyValuePair<string, SplineInfo> curve in item.Value.info)
                {
                    SplineInfo value = curve.Value;
                    int last = value.sp.Count - 1;
                    int beforeLast = last - 1;
                    // Fewer than three knots cannot form the system, so their coefficients stay at
                    // the 0 that ReadInfo set.
                    if (last < 2)
                    {
                        continue;
                    }
                    List<SPoint> sp = value.sp;
                    sp[0].d = sp[1].x - sp[0].x;
                    sp[1].c = (sp[1].y - sp[0].y) / sp[0].d;
                    for (int i = 1; i <= beforeLast; i++)
                    {
                        sp[i].d = sp[i + 1].x - sp[i].x;
                        sp[i].b = 2f * (sp[i - 1].d + sp[i].d);
                        sp[i + 1].c = (sp[i + 1].y - sp[i].y) / sp[i].d;
                        sp[i].c = sp[i + 1].c - sp[i].c;
                    }
                    sp[0].b = -sp[0].d;
                    sp[last].b = -sp[last - 1].d;
                    // The end conditions come from third divided differences of the four outermost
                    // knots; with only three knots these do not exist, and the end terms are set
                    // to 0.
                    if (last == 2)
                    {
                        sp[0].c = 0f;
                        sp[last].c = 0f;
                    }
                    else
                    {
                        sp[0].c = sp[2].c / (sp[3].x - sp[1].x) - sp[1].c / (sp[2].x - sp[0].x);
                        sp[last].c = sp[last - 1].c / (sp[last].x - sp[last - 2].x) - sp[last - 2].c / (sp[last - 1].x - sp[last - 3].x);
                        sp[0].c = sp[0].c * Mathf.Pow(sp[0].d, 2f) / (sp[3].x - sp[1].x);
                        sp[last].c = -sp[last].c * Mathf.Pow(sp[last - 1].d, 2f) / (sp[last].x - sp[last - 3].x);
                    }
                    // Forward elimination down the system, with d as the off-diagonal.
                    for (int j = 1; j <= last; j++)
                    {
                        float factor = sp[j - 1].d / sp[j - 1].b;
                        sp[j].b -= factor * sp[j - 1].d;
                        sp[j].c -= factor * sp[j - 1].c;
                    }
                    sp[last].c /= sp[last].b;
                    // Back substitution; afterwards c holds the solved curvature term of each
                    // knot.
                    for (int row = last - 1; row >= 0; row--)
                    {
                        sp[row].c = (sp[row].c - sp[row].d * sp[row + 1].c) / sp[row].b;
                    }
                    sp[last].b = (sp[last].y - sp[beforeLast].y) / sp[beforeLast].d + sp[beforeLast].d * (sp[beforeLast].c + 2f * sp[last].c);
                    // Turns the solution into coefficients around each knot: b becomes the slope,
                    // c three times the term, and d the term's change over the width.
                    for (int k = 0; k <= beforeLast; k++)
                    {
                        sp[k].b = (sp[k + 1].y - sp[k].y) / sp[k].d - sp[k].d * (sp[k + 1].c + 2f * sp[k].c);
                        sp[k].d = (sp[k + 1].c - sp[k].c) / sp[k].d;
                        sp[k].c = 3f * sp[k].c;
                    }
                    sp[last].d = sp[last - 1].d;
                }
            }
        }
    }
}
