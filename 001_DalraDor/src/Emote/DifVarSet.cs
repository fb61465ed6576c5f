/*
 * Holds at most one named value p, with an interpolation mode and a frame count, all parsed from a
 * string array. Get, GetCount and IsExist answer as if this were a list of zero or one entries,
 * depending on isSet.
 */
using ProtoBuf;
using System.Globalization;

namespace DalraDor.Emote
{
    [ProtoContract]
	public class DifVarSet
	{
		[ProtoMember(1)]
		public bool isSet;

		[ProtoMember(2)]
		public string var;

		[ProtoMember(3)]
		public float p;

		[ProtoMember(4)]
		public Chain.INTER inter;

		[ProtoMember(5)]
		public int frame;

		/// <summary>
		/// Needs at least two elements, or nothing changes. A third element picks the mode, and an
		/// unrecognised word leaves FIX. A fourth is parsed as the frame count with the current
		/// culture.
		/// </summary>
		public void Set(string[] arr)
		{
			if (arr.Length >= 2)
			{
				var = arr[0];
				p = float.Parse(arr[1], CultureInfo.InvariantCulture);
				isSet = true;
                inter = Chain.INTER.FIX;
                frame = 0;
				if (arr.Length >= 3)
				{
					if (arr[2] == "fix")
					{
						inter = Chain.INTER.FIX;
					}
					else if (arr[2] == "linear")
					{
						inter = Chain.INTER.LINEAR;
					}
					else if (arr[2] == "sin_fs")
					{
						inter = Chain.INTER.SIN_FS;
					}
					else if (arr[2] == "sin_sf")
					{
						inter = Chain.INTER.SIN_SF;
					}
					else if (arr[2] == "sin_ss")
					{
						inter = Chain.INTER.SIN_SS;
					}
					else if (arr[2] == "nomove")
					{
						inter = Chain.INTER.NOMOVE;
					}
				}
				if (arr.Length >= 4) {
					frame = int.Parse(arr[3]);
				}
			}
		}

		public bool Get(int n, out string var, out float p)
		{
			var = null;
			p = 0f;
			if (!isSet)
			{
				return false;
			}
			// Any index below 1, negative ones included, returns the single entry.
			if (n >= 1)
			{
				return false;
			}
			var = this.var;
			p = this.p;
			return true;
		}

		public bool Get(string var, out float p)
		{
			p = 0f;
			if (!isSet)
			{
				return false;
			}
			if (var != this.var)
			{
				return false;
			}
			p = this.p;
			return true;
		}

		public int GetCount()
		{
			if (isSet)
			{
				return 1;
			}
			return 0;
		}

		public bool IsExist(string var)
		{
			if (!isSet)
			{
				return false;
			}
			if (var != this.var)
			{
				return false;
			}
			return true;
		}

        public Chain.INTER GetInter(out int frame)
        {
            frame = this.frame;
            return inter;
        }
    }
}
