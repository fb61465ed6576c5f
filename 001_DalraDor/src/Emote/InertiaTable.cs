/*
 * Keeps eight append-only, deduplicated pools of inertia settings, so a caller can store a
 * settings list once and refer to it by index. Each Add method creates its pool on first use and
 * asks the matching Search for an equal entry. If one exists, Add returns its index; otherwise it
 * appends a wrapper around the caller's own list and returns the new last index. LR and UD share
 * IsSameIner, LV and Enable share IsSameEffect, and the three material pools share IsSameMaterial.
 * Nothing here removes or reorders entries, so returned indices stay valid.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DalraDor.Emote
{
    [ProtoContract]
    public class InertiaTable
    {
        [ProtoContract]
        public class InerDifList
        {
            [ProtoMember(1)]
            public List<Inertia.InerDif> inerDif = new List<Inertia.InerDif>();
        }

        [ProtoContract]
        public class InerList
        {
            [ProtoMember(1)]
            public List<Inertia.Iner> iner = new List<Inertia.Iner>();
        }

        [ProtoContract]
        public class InerEffectList
        {
            /// <summary>
            /// Maps a name to an ordered list of strings; under IsSameEffect, key order does not
            /// matter but list order does.
            /// </summary>
            [ProtoMember(1)]
            public Dictionary<string, List<string>> iner = new Dictionary<string, List<string>>();
        }

        [ProtoContract]
        public class InerMaterial
        {
            [ProtoMember(1)]
            public List<Inertia.Material> material = new List<Inertia.Material>();
        }

        /// <summary>
        /// Every pool starts null and is filled only through its Add method; each Search reads a
        /// null pool as empty.
        /// </summary>
        [ProtoMember(1)]
        public List<InerDifList> inerDifList;

        [ProtoMember(2)]
        public List<InerList> inerLRList;

        [ProtoMember(3)]
        public List<InerList> inerUDList;

        [ProtoMember(4)]
        public List<InerEffectList> inerLVList;

        [ProtoMember(5)]
        public List<InerEffectList> inerEnableList;

        [ProtoMember(6)]
        public List<InerMaterial> materialMidList;

        [ProtoMember(7)]
        public List<InerMaterial> materialMinList;

        [ProtoMember(8)]
        public List<InerMaterial> materialMaxList;

        /// <summary>
        /// Two calls with equal lists return the same index. With an empty pool the first call
        /// appends at 0, and the second finds that entry through SearchDif and returns 0 without
        /// adding.
        /// </summary>
        public int AddDif(List<Inertia.InerDif> diflist)
        {
            if (this.inerDifList == null)
            {
                this.inerDifList = new List<InerDifList>();
            }
            int index = SearchDif(diflist);
            if (index >= 0)
            {
                return index;
            }
            InerDifList inerDifList = new InerDifList();
            // The caller's list is stored by reference, not copied, so changing it afterwards
            // changes the pooled entry and what later searches compare against.
            inerDifList.inerDif = diflist;
            this.inerDifList.Add(inerDifList);
            return this.inerDifList.Count - 1;
        }

        /// <summary>
        /// Returns the lowest matching index, or -1 when there is no pool yet or no match.
        /// </summary>
        public int SearchDif(List<Inertia.InerDif> diflist)
        {
            if (inerDifList == null)
            {
                return -1;
            }
            // A linear scan, so each Add costs one comparison per stored entry.
            for (int i = 0; i < inerDifList.Count; i++)
            {
                if (IsSameDif(inerDifList[i].inerDif, diflist))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Compares position by position, so the same elements in another order count as different.
        /// Each pair must match on target, src, pow and max.
        /// </summary>
        public bool IsSameDif(List<Inertia.InerDif> dl1, List<Inertia.InerDif> dl2)
        {
            // Differing lengths end the check before any element is read; two empty lists are
            // equal.
            if (dl1.Count != dl2.Count)
            {
                return false;
            }
            for (int i = 0; i < dl1.Count; i++)
            {
                if (dl1[i].target != dl2[i].target)
                {
                    return false;
                }
                if (dl1[i].src != dl2[i].src)
                {
                    return false;
                }
                if (dl1[i].pow != dl2[i].pow)
                {
                    return false;
                }
                if (dl1[i].max != dl2[i].max)
                {
                    return false;
                }
            }
            return true;
        }

        public int AddLR(List<Inertia.Iner> diflist)
        {
            if (inerLRList == null)
            {
                inerLRList = new List<InerList>();
            }
            int index = SearchLR(diflist);
            if (index >= 0)
            {
                return index;
            }
            InerList inerList = new InerList();
            inerList.iner = diflist;
            this.inerLRList.Add(inerList);
            return this.inerLRList.Count - 1;
        }

        public int SearchLR(List<Inertia.Iner> diflist)
        {
            if (inerLRList == null)
            {
                return -1;
            }
            for (int i = 0; i < inerLRList.Count; i++)
            {
                if (IsSameIner(inerLRList[i].iner, diflist))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Only target is compared. Two lists whose targets match in order count as equal even if
        /// their other fields differ, and AddLR or AddUD then returns the earlier entry.
        /// </summary>
        public bool IsSameIner(List<Inertia.Iner> dl1, List<Inertia.Iner> dl2)
        {
            if (dl1.Count != dl2.Count)
            {
                return false;
            }
            for (int i = 0; i < dl1.Count; i++)
            {
                if (dl1[i].target != dl2[i].target)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Follows the same steps as AddLR but against its own pool, so one list can sit at
        /// different indices in the LR and UD pools.
        /// </summary>
        public int AddUD(List<Inertia.Iner> diflist)
        {
            if (inerUDList == null)
            {
                inerUDList = new List<InerList>();
            }
            int index = SearchUD(diflist);
            if (index >= 0)
            {
                return index;
            }
            InerList inerList = new InerList();
            inerList.iner = diflist;
            this.inerUDList.Add(inerList);
            return this.inerUDList.Count - 1;
        }

        public int SearchUD(List<Inertia.Iner> diflist)
        {
            if (inerUDList == null)
            {
                return -1;
            }
            for (int i = 0; i < inerUDList.Count; i++)
            {
                if (IsSameIner(inerUDList[i].iner, diflist))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Deduplicates maps by contents, not identity: a new dictionary with the same keys and
        /// lists returns the existing index.
        /// </summary>
        public int AddLV(Dictionary<string, List<string>> diflist)
        {
            if (inerLVList == null)
            {
                inerLVList = new List<InerEffectList>();
            }
            int index = SearchLV(diflist);
            if (index >= 0)
            {
                return index;
            }
            InerEffectList inerEffectList = new InerEffectList();
            inerEffectList.iner = diflist;
            this.inerLVList.Add(inerEffectList);
            return this.inerLVList.Count - 1;
        }

        /// <summary>
        /// Each comparison may look up every key of the candidate map, so the cost grows with both
        /// pool size and map size.
        /// </summary>
        public int SearchLV(Dictionary<string, List<string>> diflist)
        {
            if (inerLVList == null)
            {
                return -1;
            }
            for (int i = 0; i < inerLVList.Count; i++)
            {
                if (IsSameEffect(inerLVList[i].iner, diflist))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Equal counts, plus every key of dl1 being found in dl2, mean both hold the same keys.
        /// For example, {a:[x,y]} equals {a:[x,y]} but not {a:[y,x]}.
        /// </summary>
        public bool IsSameEffect(Dictionary<string, List<string>> dl1, Dictionary<string, List<string>> dl2)
        {
            if (dl1.Count != dl2.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, List<string>> item in dl1)
            {
                if (!dl2.TryGetValue(item.Key, out var value))
                {
                    return false;
                }
                // A shared key with lists of different lengths fails before any strings are
                // compared.
                if (item.Value.Count != value.Count)
                {
                    return false;
                }
                for (int i = 0; i < item.Value.Count; i++)
                {
                    // Strings compare by value and are case-sensitive.
                    if (item.Value[i] != value[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same map comparison as AddLV but over a separate pool, so LV and Enable indices
        /// are independent.
        /// </summary>
        public int AddEnable(Dictionary<string, List<string>> diflist)
        {
            if (inerEnableList == null)
            {
                inerEnableList = new List<InerEffectList>();
            }
            int index = SearchEnable(diflist);
            if (index >= 0)
            {
                return index;
            }
            InerEffectList inerEffectList = new InerEffectList();
            inerEffectList.iner = diflist;
            this.inerEnableList.Add(inerEffectList);
            return this.inerEnableList.Count - 1;
        }

        public int SearchEnable(Dictionary<string, List<string>> diflist)
        {
            if (inerEnableList == null)
            {
                return -1;
            }
            for (int i = 0; i < inerEnableList.Count; i++)
            {
                if (IsSameEffect(inerEnableList[i].iner, diflist))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Material lists are pooled three times, as Mid, Min and Max; each pool has its own
        /// indices but all use the same IsSameMaterial test.
        /// </summary>
        public int AddMatMid(List<Inertia.Material> material)
        {
            if (materialMidList == null)
            {
                materialMidList = new List<InerMaterial>();
            }
            int index = SearchMatMid(material);
            if (index >= 0)
            {
                return index;
            }
            InerMaterial inerMaterial = new InerMaterial();
            inerMaterial.material = material;
            this.materialMidList.Add(inerMaterial);
            return this.materialMidList.Count - 1;
        }

        /// <summary>
        /// A null pool and a pool with no match both give -1; AddMatMid counts only an index of 0
        /// or above as found.
        /// </summary>
        public int SearchMatMid(List<Inertia.Material> material)
        {
            if (materialMidList == null)
            {
                return -1;
            }
            for (int i = 0; i < materialMidList.Count; i++)
            {
                if (IsSameMaterial(materialMidList[i].material, material))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Elements must match pairwise and in order on all nine fields, from var through shift;
        /// the first mismatch returns false.
        /// </summary>
        public bool IsSameMaterial(List<Inertia.Material> dl1, List<Inertia.Material> dl2)
        {
            if (dl1.Count != dl2.Count)
            {
                return false;
            }
            for (int i = 0; i < dl1.Count; i++)
            {
                if (dl1[i].var != dl2[i].var)
                {
                    return false;
                }
                if (dl1[i].mass != dl2[i].mass)
                {
                    return false;
                }
                if (dl1[i].k != dl2[i].k)
                {
                    return false;
                }
                if (dl1[i].reg != dl2[i].reg)
                {
                    return false;
                }
                if (dl1[i].dt != dl2[i].dt)
                {
                    return false;
                }
                if (dl1[i].r != dl2[i].r)
                {
                    return false;
                }
                if (dl1[i].rev != dl2[i].rev)
                {
                    return false;
                }
                if (dl1[i].scale != dl2[i].scale)
                {
                    return false;
                }
                if (dl1[i].shift != dl2[i].shift)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The Min-pool counterpart of AddMatMid; an index from it refers only to materialMinList.
        /// </summary>
        public int AddMatMin(List<Inertia.Material> material)
        {
            if (materialMinList == null)
            {
                materialMinList = new List<InerMaterial>();
            }
            int index = SearchMatMin(material);
            if (index >= 0)
            {
                return index;
            }
            InerMaterial inerMaterial = new InerMaterial();
            inerMaterial.material = material;
            this.materialMinList.Add(inerMaterial);
            return this.materialMinList.Count - 1;
        }

        public int SearchMatMin(List<Inertia.Material> material)
        {
            if (materialMinList == null)
            {
                return -1;
            }
            for (int i = 0; i < materialMinList.Count; i++)
            {
                if (IsSameMaterial(materialMinList[i].material, material))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The Max-pool counterpart of AddMatMid; an index from it refers only to materialMaxList.
        /// </summary>
        public int AddMatMax(List<Inertia.Material> material)
        {
            if (materialMaxList == null)
            {
                materialMaxList = new List<InerMaterial>();
            }
            int index = SearchMatMax(material);
            if (index >= 0)
            {
                return index;
            }
            InerMaterial inerMaterial = new InerMaterial();
            inerMaterial.material = material;
            this.materialMaxList.Add(inerMaterial);
            return this.materialMaxList.Count - 1;
        }

        /// <summary>
        /// Returns -1 when the pool is null or holds nothing equal, which AddMatMax takes as the
        /// signal to append.
        /// </summary>
        public int SearchMatMax(List<Inertia.Material> material)
        {
            if (materialMaxList == null)
            {
                return -1;
            }
            for (int i = 0; i < materialMaxList.Count; i++)
            {
                if (IsSameMaterial(materialMaxList[i].material, material))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
