/*
 * Maps a variable name to a list of registered values and, on request, replaces one of those
 * values with the registered value closest to a target. ApendSamePattern appends to the list,
 * creating it on first use, and needs sameMap to exist already. SearchValue returns the value
 * unchanged unless that value is itself registered.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalraDor.Emote
{
	//********************************************************************
	// 多重値管理クラス
	//********************************************************************
	[ProtoBuf.ProtoContract]
	public class Same
	{
		//============================================================================
		// [protected] 変数定義
		//============================================================================
		// 値 / 登録値配列(1/2/4/8/16...)
		// (保存項目)
		[ProtoBuf.ProtoMember(1)]
		public Dictionary<string, List<float>> sameMap;

		//============================================================================
		// [public] 多重値登録
		//============================================================================
		public void ApendSamePattern(string var, float v)
		{
			if (sameMap.ContainsKey(var))
			{
				sameMap[var].Add(v);
			}
			else
			{
				var l = new List<float> { v };
				sameMap.Add(var, l);
			}
		}

		//============================================================================
		// [public] 多重値再生
		//============================================================================
		public float SearchValue(string var, float v, float target)
		{
			if (sameMap == null)
			{
				return v;
			}
			if (!sameMap.ContainsKey(var))
			{
				return v;
			}
			// 登録してあれば有効
			var haveValue = false;
			// Uses exact float equality, so v must be one of the stored values, not merely close
			// to one.
			for (int i = 0; i < sameMap[var].Count; i++)
			{
				if (sameMap[var][i] == v)
				{
					haveValue = true;
					break;
				}
			}
			if (!haveValue)
			{
				return v;
			}
			// 一番近い値に置き換わる
			var result = v;
			var last_diff = Mathf.Abs(target - v);
			// Example: registered 0, 0.5 and 1, v 0.5, target 0.8. The search starts at 0.5 with
			// distance 0.3; 0 is farther, 1 is 0.2 away, so 1 is returned. On equal distances the
			// smaller value is kept.
			for (int i = 0; i < sameMap[var].Count; i++)
			{
				var candidate = sameMap[var][i];
				var diff = Mathf.Abs(target - candidate);
				if (diff < last_diff)
				{
					result = candidate;
					last_diff = diff;
				}
				else if (diff == last_diff && candidate < result)
				{
					result = candidate;
					last_diff = diff;
				}
			}
			return result;
		}
	}
}
