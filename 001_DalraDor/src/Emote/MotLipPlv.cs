/*
 * Loads a table of 16-bit lip levels after a 16-byte header and copies a run of them out by time.
 * Load reads size, count and tick from offsets 4, 8 and 12 with BitConverter, then every following
 * pair of bytes; GetLevelArr turns a time into a table index and fills the caller's array.
 */
using System;
using UnityEngine;

namespace DalraDor.Emote
{
	public class MotLipPlv
	{
		public MotLipPlv()
		{
		}

		~MotLipPlv()
		{
			this.Cleanup();
		}

		public bool Load(byte[] buff)
		{
			this.Cleanup();
			if (buff.Length < 16)
			{
				return false;
			}
			this.stream_size = (int)BitConverter.ToUInt32(buff, 4);
			this.stream_cnt = (int)BitConverter.ToUInt32(buff, 8);
			this.stream_tick = (int)BitConverter.ToUInt32(buff, 12);
			int count = (buff.Length - 16) / 2;
			this.lvTable = new ushort[count];
			for (int i = 0; i < count; i++)
			{
				this.lvTable[i] = BitConverter.ToUInt16(buff, 16 + i * 2);
			}
			this.bUpdate = false;
			return true;
		}

		public void SetArea(float min, float max)
		{
			this.fMin = min;
			this.fMax = max;
		}

		public int GetLevelArr(uint time, int[] arr)
		{
			if (arr == null)
			{
				return 80;
			}
			for (int i = 0; i < arr.Length; i++)
			{
				arr[i] = 0;
			}
			if (this.lvTable == null)
			{
				return 0;
			}
			// The index is whole ticks since start_time, so start 1000, time 1250, tick 50 give 5;
			// the array fills from there until stream_cnt or the array runs out, the rest stays 0,
			// and the count filled is returned.
			time -= this.start_time;
			uint index = time / (uint)this.stream_tick;
			if (index >= this.stream_cnt)
			{
				return 0;
			}
			int j;
			for (j = 0; j < arr.Length; j++)
			{
				if (index >= this.stream_cnt)
				{
					break;
				}
				arr[j] = this.lvTable[index];
				index += 1U;
			}
			this.passTime = time;
			return j;
		}

		public void SetLevels(float[] lv)
		{
			for (int i = 0; i < 6; i++)
			{
				this.fLvScale[i] = lv[i];
			}
			this.bUpdate = true;
		}

		public void SetLatency(int t)
		{
			this.dwLatency = t;
			this.bUpdate = true;
		}

		public void SetSmooth(int s)
		{
			this.nFadeTime = s;
			this.bUpdate = true;
		}

		public void SetStartTime(uint time)
		{
			this.start_time = time;
		}

		public uint GetPassTime()
		{
			return this.passTime;
		}

		private void Cleanup()
		{
			this.lvTable = null;
		}

		private float[] fLvScale = new float[6];

		private float fMin;

		private float fMax;

		private int dwLatency;

		private int nFadeTime;

		private bool bUpdate;

		private int stream_size;

		private int stream_cnt;

		private int stream_tick;

		private uint start_time;

		private ushort[] lvTable;

		private uint passTime;
	}
}
