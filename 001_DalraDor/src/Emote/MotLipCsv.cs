/*
 * Reads per-frame lip levels from a CSV container: Load replaces its contents, and Decode looks
 * the frame up, caps the level at 1 and reports whether the frame had an entry.
 */
using UnityEngine;

namespace DalraDor.Emote
{
	public class MotLipCsv
	{
		public MotLipCsv()
		{
		}

		~MotLipCsv()
		{
			this.Cleanup();
		}

		public bool Load(string buff)
		{
			this.Cleanup();
			this.csvContainer.Load(buff);
			return true;
		}

		public bool Decode(uint frame, out float lv)
		{
			bool notFound = false;
			this.currentTime = frame;
			if (!this.csvContainer.TryGet(this.currentTime, out lv))
			{
				notFound = true;
			}
			lv = Mathf.Min(fMax, lv / fMax);
			return !notFound;
		}

		public void SetStartTime(uint time)
		{
			this.start_time = time;
		}

		public void SetPassTime(int pass)
		{
			this.passTime = (uint)pass;
		}

		/// <summary>
		/// Returns the frame last passed to Decode.
		/// </summary>
		public int GetPassTime()
		{
			return (int)this.currentTime;
		}

		private void Cleanup()
		{
			this.csvContainer.Clear();
			this.passTime = 0U;
			this.currentTime = 0U;
		}

		private CSVContainer csvContainer = new CSVContainer();

		private const float fMax = 1f;

		private uint start_time;

		private uint passTime;

		private uint currentTime;
	}
}
