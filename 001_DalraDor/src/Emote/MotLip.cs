/*
 * Builds a per-frame mouth-opening level table from whichever container loads and reads it back by
 * frame. Load parses the buffers, MakeArr turns container data into lpArr (optionally smoothed),
 * and each Decode maps a frame onto that table; LPB data wins when both load. Setters that change
 * how the table is built raise bUpdate so the next Decode calls MakeArr again, while fMin/fMax,
 * dwPassTime and latency are applied at read time. Cleanup drops the data but keeps every setting.
 */
using UnityEngine;
namespace DalraDor.Emote
{
	public class MotLip
	{
		public MotLip()
		{
			this.lpLPBContainer = null;
			this.lpDBTContainer = null;
			this.fMin = 0f;
			this.fMax = 50f;
			this.lpArr = null;
			this.lpTmp = null;
			this.dwArrCount = 0;
			this.bUpdate = true;
			// fLvScale[0] is the floor for DBT levels; entries are also indexed by each LPB
			// frame's vtype, so vtype values must stay within 0..5.
			this.fLvScale[0] = 0f;
			this.fLvScale[1] = 1f;
			this.fLvScale[2] = 0.4f;
			this.fLvScale[3] = 0.2f;
			this.fLvScale[4] = 0.8f;
			this.fLvScale[5] = 0.6f;
			this.dwLatency = 0;
			this.dwPassTime = 0;
			this.currentTime = 0;
			this.nFadeTime = 1;
		}

		~MotLip()
		{
			this.Cleanup();
		}

		public bool Load(byte[] lpb_buff, byte[] dbt_buff)
		{
			// Each buffer loads on its own and a failed parse just drops that container; false
			// only when neither survives.
			this.Cleanup();
			if (lpb_buff != null)
			{
				this.lpLPBContainer = new LPBContainer();
				if (!this.lpLPBContainer.Load(lpb_buff))
				{
					this.lpLPBContainer = null;
				}
			}
			if (dbt_buff != null)
			{
				this.lpDBTContainer = new DBTContainer();
				if (!this.lpDBTContainer.Load(dbt_buff))
				{
					this.lpDBTContainer = null;
				}
			}
			if (this.lpLPBContainer == null && this.lpDBTContainer == null)
			{
				this.Cleanup();
				return false;
			}
			this.MakeArr();
			this.bUpdate = false;
			return true;
		}

		/// <summary>
		/// No rebuild is needed because the output range is applied in Decode, not stored in lpArr.
		/// </summary>
		public void SetArea(float min, float max)
		{
			this.fMin = min;
			this.fMax = max;
		}

		public void SetDbtRange(float min, float max)
		{
			this.fDbtMin = min;
			this.fDbtMax = max;
			this.bUpdate = true;
		}

		/// <summary>
		/// LPB path: the index is frame - dwLatency + dwPassTime, so latency 3, pass 10, frame 5
		/// reads lpArr[12], and the level maps into fMin..fMax (0.8 with 0..50 gives 40); out of
		/// range gives fMin with end true. Other path: frame indexes directly, the level is floored
		/// at fLvScale[0], and end turns true once no later entry exceeds that floor, even while a
		/// value is still returned.
		/// </summary>
		public float Decode(int frame, out bool end)
		{
			// Both paths rebuild the levels first when a setting has changed.
			if (this.bUpdate)
			{
				this.MakeArr();
				this.bUpdate = false;
			}
			if (this.lpLPBContainer != null)
			{
				end = true;
				this.currentTime = frame + this.dwPassTime;
				if (this.lpArr == null)
				{
					return this.fMin;
				}
				if (frame < this.dwLatency)
				{
					return this.fMin;
				}
				frame -= this.dwLatency;
				frame += this.dwPassTime;
				if (frame >= this.dwArrCount)
				{
					return this.fMin;
				}
				end = false;
				return this.lpArr[frame] * (this.fMax - this.fMin) + this.fMin;
			}
			else
			{
				end = true;
				this.currentTime = frame;
				if (frame >= this.dwArrCount)
				{
					return 0f;
				}
				end = false;
				int i = frame;
				int length = this.lpArr.Length;
				for (i = frame; i < length; i++)
				{
					if (this.lpArr[i] > this.fLvScale[0])
					{
						break;
					}
				}
				if (i == this.lpArr.Length)
				{
					end = true;
				}
				float level = this.lpArr[frame];
				if (level < this.fLvScale[0])
				{
					level = this.fLvScale[0];
				}
				return level;
			}
		}

		/// <summary>
		/// cnt is the slot count wanted on entry and the count filled on return; levels are
		/// truncated to int, the index is frame - dwLatency without dwPassTime, and slots past the
		/// table's end are zeroed. Early returns leave arr untouched with cnt 0.
		/// </summary>
		public void Decode(int frame, int[] arr, ref int cnt)
		{
			if (this.bUpdate)
			{
				this.MakeArr();
				this.bUpdate = false;
			}
			int requested = cnt;
			cnt = 0;
			this.currentTime = frame + this.dwPassTime;
			if (this.lpArr == null)
			{
				return;
			}
			if (frame < this.dwLatency)
			{
				return;
			}
			frame -= this.dwLatency;
			if (frame >= this.dwArrCount)
			{
				return;
			}
			int i;
			for (i = 0; i < requested; i++)
			{
				if (i + frame >= this.dwArrCount)
				{
					break;
				}
				arr[i] = (int)this.lpArr[i + frame];
				cnt++;
			}
			while (i < requested)
			{
				arr[i] = 0;
				i++;
			}
		}

		/// <summary>
		/// Copies exactly six entries, so lv needs at least six.
		/// </summary>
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

		public bool IsEnableLPB()
		{
			return this.lpLPBContainer != null;
		}

		public bool IsEnableDBT()
		{
			return this.lpDBTContainer != null;
		}

		/// <summary>
		/// Read only in Decode; GetPassTime returns the last frame plus this offset, not the value
		/// set here.
		/// </summary>
		public void SetPassTime(int pass)
		{
			this.dwPassTime = pass;
		}

		public int GetPassTime()
		{
			return this.currentTime;
		}

		public void MakeArr()
		{
			this.lpArr = null;
			this.lpTmp = null;
			if (this.lpLPBContainer == null && this.lpDBTContainer == null)
			{
				return;
			}
			if (this.lpLPBContainer != null)
			{
				this.dwArrCount = this.lpLPBContainer.GetCount();
				if (this.dwArrCount == 0)
				{
					return;
				}
				this.lpArr = new float[this.dwArrCount];
				this.lpTmp = new float[this.dwArrCount];
				for (int i = 0; i < this.dwArrCount; i++)
				{
					LPBContainer.LipData lipData = this.lpLPBContainer.Get(i);
					if (lipData == null)
					{
						this.lpArr[i] = 0f;
					}
					else
					{
						// -maxlv is clamped between 20 and -GetSltLv and inverted, so louder
						// frames give larger values; the result maps into 0.6..1.0 before the
						// vtype scale. The levels are negative (sltlv -256 when unused): with
						// GetSltLv -60, maxlv -20 gives 1.0, maxlv -40 gives 0.8 and maxlv -60
						// gives 0.6.
						float top = 20f;
						float bottom = -this.lpLPBContainer.GetSltLv();
						float level = Mathf.Max(top, Mathf.Min(bottom, -lipData.maxlv)) - top;
						level = bottom - top - level;
						this.lpArr[i] = (level / (bottom - top) * 0.4f + 0.6f) * this.fLvScale[lipData.vtype];
					}
				}
			}
			else if (this.lpDBTContainer != null)
			{
				this.dwArrCount = this.lpDBTContainer.GetCount();
				if (this.dwArrCount == 0)
				{
					return;
				}
				this.lpArr = new float[this.dwArrCount];
				this.lpTmp = new float[this.dwArrCount];
				float range = this.fDbtMax - this.fDbtMin;
				for (int j = 0; j < this.dwArrCount; j++)
				{
					int value = this.lpDBTContainer.Get(j);
					// Values are clamped to fDbtMin..fDbtMax and scaled to 0..5, so range 0..100
					// and value 40 give 2.
					this.lpArr[j] = (Mathf.Clamp(value, this.fDbtMin, this.fDbtMax) - this.fDbtMin) / range * 5f;
				}
			}
			// Entries nFadeTime..count-nFadeTime-1 become the mean of the 2n+1 raw values around
			// them, read from the lpTmp copy so earlier averages don't feed later ones; the first
			// and last n keep raw values. With n 1 and five frames, lpArr[1..3] become means of
			// tmp[0..2], [1..3] and [2..4].
			if (this.nFadeTime > 0)
			{
				for (int k = 0; k < this.dwArrCount; k++)
				{
					this.lpTmp[k] = this.lpArr[k];
				}
				int pos = this.nFadeTime;
				int start = 0;
				while (pos < this.dwArrCount - this.nFadeTime)
				{
					float sum = 0f;
					for (int l = 0; l < this.nFadeTime * 2 + 1; l++)
					{
						sum += this.lpTmp[start + l];
					}
					sum /= this.nFadeTime * 2 + 1;
					this.lpArr[pos] = sum;
					pos++;
					start++;
				}
			}
		}

		/// <summary>
		/// Area, levels, latency, smoothing and DBT range survive, so they apply to the next Load.
		/// </summary>
		public void Cleanup()
		{
			this.lpLPBContainer = null;
			this.lpDBTContainer = null;
			this.lpArr = null;
			this.lpTmp = null;
			this.dwArrCount = 0;
			this.dwPassTime = 0;
			this.currentTime = 0;
		}

		private LPBContainer lpLPBContainer;

		private DBTContainer lpDBTContainer;

		private float fMin;

		private float fMax;

		private float fDbtMin;

		private float fDbtMax;

		private int dwLatency;

		private int dwPassTime;

		private float[] lpArr;

		private float[] lpTmp;

		private int dwArrCount;

		private int nFadeTime;

		private float[] fLvScale = new float[6];

		private bool bUpdate;

		private int currentTime;
	}
}
