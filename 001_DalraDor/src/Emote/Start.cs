/*
 * Replaces a variable's value with a registered substitute when the value matches exactly.
 * ApendStartPattern appends a (v, s) pair to the variable's list, creating the list on first use,
 * and needs startMap to exist. SearchValue returns the s of the first pair whose v equals the
 * given value, or else the value itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalraDor.Emote
{
	//********************************************************************
	// モーションスタート変数変化管理クラス
	//********************************************************************
	[ProtoBuf.ProtoContract]
	public class Start
	{
		//============================================================================
		// [protected] クラス定義
		//============================================================================
		// 0.8f = 0.0f
		[ProtoBuf.ProtoContract]
		public class Prm
		{
			/// <summary>
			/// Value matched with == in SearchValue.
			/// </summary>
			[ProtoBuf.ProtoMember(1)]
			public float v;
			/// <summary>
			/// Value returned in place of v.
			/// </summary>
			[ProtoBuf.ProtoMember(2)]
			public float s;
		}

		//============================================================================
		// [protected] 変数定義
		//============================================================================
		// (保存項目)
		[ProtoBuf.ProtoMember(1)]
		public Dictionary<string, List<Prm>> startMap;

		//============================================================================
		// [public] 登録
		//============================================================================
		public void ApendStartPattern(string var, float v, float s)
		{
			if (startMap.ContainsKey(var))
			{
				var prm = new Prm();
				prm.v = v;
				prm.s = s;
				startMap[var].Add(prm);
			}
			else
			{
				var l = new List<Prm>();
				var prm = new Prm();
				prm.v = v;
				prm.s = s;
				l.Add(prm);
				startMap.Add(var, l);
			}
		}

		//============================================================================
		// [public] 置換え
		//============================================================================
		public float SearchValue(string var, float v)
		{
			if (startMap == null)
			{
				return v;
			}	
			// 登録してあれば置き換え
			if (startMap.ContainsKey(var))
			{
				var p = startMap[var];
				// Pairs are tried in the order they were added, so the earliest pair for a
				// repeated v wins; for example, pairs (0.8, 0) and (0.8, 1) turn 0.8 into 0.
				for (int i = 0; i < p.Count; i++)
				{
					if (p[i].v == v)
					{
						return p[i].s;
					}
				}
			}
			return v;
		}
	}
}
