/*
 * Parses an emote script, read through ETLib, into lists and label maps of inertia settings for
 * VarInertia.Regist to copy into its runtime state. ReadInfo handles eight block kinds in a fixed
 * order: three material blocks, two single-target lists, two label-grouped maps and one list of
 * linked pairs. For each kind it finds every block with that tag in turn and reads rows from the
 * line after the tag until the block ends. Rows that are too short are skipped.
 */
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;

namespace DalraDor.Emote
{
    /// <summary>
    /// Only the integer index fields carry ProtoMember attributes, so protobuf-net serializes those
    /// and leaves out the list and dictionary fields; ReadInfo is what fills the lists.
    /// </summary>
    [ProtoContract]
	public class Inertia
	{
		[ProtoContract]
		public class Material
		{
			[ProtoMember(1)]
			public string var;

			[ProtoMember(2)]
			public float mass;

			[ProtoMember(3)]
			public float k;

			[ProtoMember(4)]
			public float reg;

			[ProtoMember(5)]
			public float dt;

			[ProtoMember(6)]
			public float r;

			[ProtoMember(7)]
			public bool rev;

			[ProtoMember(8)]
			public float scale;

			[ProtoMember(9)]
			public float shift;
		}

		/// <summary>
		/// A row of an inertia_lr or inertia_ud block; only the row's first column is kept.
		/// </summary>
		[ProtoContract]
		public class Iner
		{
			[ProtoMember(1)]
			public string target;
		}

        /// <summary>
        /// A row of an inertia_dif block: the target and src names, then pow and max.
        /// VarInertia.Regist stores the reciprocal of max.
        /// </summary>
        [ProtoContract]
        public class InerDif
        {
            [ProtoMember(1)]
            public string target;

            [ProtoMember(2)]
            public string src;

            [ProtoMember(3)]
            public float pow;

            [ProtoMember(4)]
            public float max;
        }

        [ProtoMember(1)]
		public int materialMidIndex;

		[ProtoMember(2)]
		public int materialMinIndex;

		[ProtoMember(3)]
		public int materialMaxIndex;

		[ProtoMember(4)]
		public int inerLRIndex;

		[ProtoMember(5)]
		public int inerUDIndex;

        [ProtoMember(6)]
        public int inerDifIndex;

        [ProtoMember(7)]
		public int inerLVIndex;

		[ProtoMember(8)]
		public int inerEnableIndex;

		public List<Material> materialMid = new List<Material>();

		public List<Material> materialMin = new List<Material>();

		public List<Material> materialMax = new List<Material>();

        public List<InerDif> inerDif = new List<InerDif>();

        public List<Iner> inerLR = new List<Iner>();

		public List<Iner> inerUD = new List<Iner>();

		/// <summary>
		/// Each key is a pattern line's first token without its first character, and each value
		/// holds the first tokens of the lines that follow it in the block.
		/// </summary>
		public Dictionary<string, List<string>> inerLV = new Dictionary<string, List<string>>();

		public Dictionary<string, List<string>> inerEnable = new Dictionary<string, List<string>>();

		/// <summary>
		/// Appends without clearing, so a second call on the same instance doubles the list entries
		/// and repeats names inside the label lists. Each loop asks SearchTag for the tagCount-th
		/// block with its tag and stops when it returns -1. Numbers parse with the invariant
		/// culture, so the decimal separator is always a point. A malformed number makes the Parse
		/// call throw, and the exception leaves ReadInfo with the lists only partly filled.
		/// </summary>
		public void ReadInfo(ETLib et)
		{
			int no;
			int tagCount = 0;
			string[] node;
			while ((no = et.SearchTag("material", tagCount)) != -1)
			{
				no++;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					// Rows with fewer than nine columns are skipped without error, and any columns
					// past the ninth are ignored.
					if (node.Length >= 9)
					{
						Material material = new Material();
						material.var = node[0];
						material.mass = float.Parse(node[1], CultureInfo.InvariantCulture);
						material.k = float.Parse(node[2], CultureInfo.InvariantCulture);
						material.reg = float.Parse(node[3], CultureInfo.InvariantCulture);
						material.dt = float.Parse(node[4], CultureInfo.InvariantCulture);
						material.r = float.Parse(node[5], CultureInfo.InvariantCulture);
						// The flag parses as an integer, and any non-zero value, such as 1 or -1,
						// means true.
						material.rev = int.Parse(node[6]) != 0;
						material.scale = float.Parse(node[7], CultureInfo.InvariantCulture);
						material.shift = float.Parse(node[8], CultureInfo.InvariantCulture);
						materialMid.Add(material);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("material_min", tagCount)) != -1)
			{
				no++;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					if (node.Length >= 9)
					{
						Material material = new Material();
						material.var = node[0];
						material.mass = float.Parse(node[1], CultureInfo.InvariantCulture);
						material.k = float.Parse(node[2], CultureInfo.InvariantCulture);
						material.reg = float.Parse(node[3], CultureInfo.InvariantCulture);
						material.dt = float.Parse(node[4], CultureInfo.InvariantCulture);
						material.r = float.Parse(node[5], CultureInfo.InvariantCulture);
						material.rev = int.Parse(node[6]) != 0;
						material.scale = float.Parse(node[7], CultureInfo.InvariantCulture);
						material.shift = float.Parse(node[8], CultureInfo.InvariantCulture);
						materialMin.Add(material);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("material_max", tagCount)) != -1)
			{
				no++;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					if (node.Length >= 9)
					{
						Material material = new Material();
						material.var = node[0];
						material.mass = float.Parse(node[1], CultureInfo.InvariantCulture);
						material.k = float.Parse(node[2], CultureInfo.InvariantCulture);
						material.reg = float.Parse(node[3], CultureInfo.InvariantCulture);
						material.dt = float.Parse(node[4], CultureInfo.InvariantCulture);
						material.r = float.Parse(node[5], CultureInfo.InvariantCulture);
						material.rev = int.Parse(node[6]) != 0;
						material.scale = float.Parse(node[7], CultureInfo.InvariantCulture);
						material.shift = float.Parse(node[8], CultureInfo.InvariantCulture);
						materialMax.Add(material);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("inertia_ud", tagCount)) != -1)
			{
				no++;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					if (node.Length >= 1)
					{
						Iner iner = new Iner();
						iner.target = node[0];
						inerUD.Add(iner);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("inertia_lr", tagCount)) != -1)
			{
				no++;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					if (node.Length >= 1)
					{
						Iner iner = new Iner();
						iner.target = node[0];
						inerLR.Add(iner);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("inertia_lv", tagCount)) != -1)
			{
				no++;
				// The list starts as null in every block, so lines before the block's first
				// pattern line have no group and are dropped.
				List<string> list = null;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					if (et.IsPattern(no))
					{
						list = null;
						// For a first token such as Xeyes the key is eyes. A key seen earlier, in
						// this block or in an earlier one, reuses its list, so the entries merge.
						string key = node[0].Substring(1);
						if (inerLV.ContainsKey(key))
						{
							list = inerLV[key];
						}
						else
						{
							list = new List<string>();
							inerLV.Add(key, list);
						}
					}
					else if (node.Length != 0 && list != null)
					{
						list.Add(node[0]);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("inertia_enable", tagCount)) != -1)
			{
				no++;
				List<string> list = null;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					if (et.IsPattern(no))
					{
						list = null;
						string key = node[0].Substring(1);
						if (inerEnable.ContainsKey(key))
						{
							list = inerEnable[key];
						}
						else
						{
							list = new List<string>();
							inerEnable.Add(key, list);
						}
					}
					else if (node.Length != 0 && list != null)
					{
						list.Add(node[0]);
					}
					no++;
				}
				tagCount++;
			}
			tagCount = 0;
			while ((no = et.SearchTag("inertia_dif", tagCount)) != -1)
			{
				no++;
				while (!et.IsBlockEnd(no))
				{
					et.GetNodeArray(no, out node);
					// Each row needs target, src, pow and max; shorter rows are skipped.
					if (node.Length >= 4)
					{
                        InerDif id = new InerDif();
						id.target = node[0];
						id.src = node[1];
						id.pow = float.Parse(node[2], CultureInfo.InvariantCulture);
                        id.max = float.Parse(node[3], CultureInfo.InvariantCulture);
						inerDif.Add(id);
					}
					no++;
				}
				tagCount++;
            }
		}
	}
}
