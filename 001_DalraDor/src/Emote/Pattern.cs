/*
 * Keeps a table of distinct difference-pattern dictionaries and hands out each one's position as a
 * number. Add first runs Search, which walks the table and compares each stored dictionary by
 * value through IsSame, IsSamePtn, IsSameSetList and IsSameSet in turn. A match returns the
 * existing index; otherwise the dictionary is appended. The table is the only state, and the shown
 * code only appends to it, so an index once returned keeps pointing at the same entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mtwo.EmotePlayer;

namespace DalraDor.Emote
{
	//********************************************************************
	// 差分パターンリスト担当クラス
	//********************************************************************
	[ProtoBuf.ProtoContract]
	public class Pattern
	{
		//============================================================================
		// [protected] クラス定義
		//============================================================================
		[ProtoBuf.ProtoContract]
		public class DifPattern
		{
			/// <summary>
			/// Wraps the dictionary so the table can hold it as a protobuf member; entries are
			/// matched by content through IsSame, not by reference.
			/// </summary>
			[ProtoBuf.ProtoMember(1)]
			public Dictionary<string, DifInfo.DifPattern> pattern;
		}

		//============================================================================
		// [protected] 変数定義
		//============================================================================
		// (保存項目)
		[ProtoBuf.ProtoMember(1)]
		public List<DifPattern> table = new List<DifPattern>();

		//============================================================================
		// [public] パターンを登録する
		//============================================================================
		public int Add(Dictionary<string, DifInfo.DifPattern> pattern)
		{
			int no;
			// Example: with two stored entries and no match, Search gives -1, the new entry lands
			// at index 2 and 2 is returned; adding an equal dictionary again returns 2 without
			// growing the table.
			no = Search(pattern);
			if (no == -1)
			{
				var p = new DifPattern();
				// The caller's dictionary is stored by reference, so changing it later also
				// changes the stored entry and what it matches.
				p.pattern = pattern;
				table.Add(p);
				no = table.Count - 1;
			}
			return no;
		}

		//============================================================================
		// [public] 同じパターンがあるか検索する
		//============================================================================
		public int Search(Dictionary<string, DifInfo.DifPattern> pattern)
		{
			// Linear scan in which the first equal entry wins; -1 means nothing matched.
			for (int i = 0; i < table.Count; i++)
			{
				var p = table[i];
				if (IsSame(p.pattern, pattern))
				{
					return i;
				}
			}
			return -1;
		}

		//============================================================================
		// [protected] DictionaryのDifPatternとパターン
		//============================================================================
		bool IsSame(Dictionary<string, DifInfo.DifPattern> p1, Dictionary<string, DifInfo.DifPattern> p2)
		{
			// Equal counts plus every key of p1 being found in p2 means the key sets are the same,
			// so checking one direction is enough.
			if (p1.Count != p2.Count)
			{
				return false;
			}
			foreach (var kp1 in p1)
			{
				if (!p2.ContainsKey(kp1.Key))
				{
					return false;
				}
				if (!IsSamePtn(kp1.Value, p2[kp1.Key]))
				{
					return false;
				}
			}
			return true;
		}

		//============================================================================
		// [protected] DifPattern同士の比較
		//============================================================================
		bool IsSamePtn(DifInfo.DifPattern p1, DifInfo.DifPattern p2)
		{
			if (p1.name != p2.name)
			{
				return false;
			}
			if (p1.def != p2.def)
			{
				return false;
			}
			// ds and shift are compared element by element in order, so the same entries in
			// another order count as different.
			if (!IsSameSetList(p1.ds, p2.ds))
			{
				return false;
			}
			if (!IsSameSetList(p1.shift, p2.shift))
			{
				return false;
			}
			return true;
		}

		//============================================================================
		// [protected] リスト同士の比較
		//============================================================================
		bool IsSameSetList(List<DifVarSet> p1, List<DifVarSet> p2)
		{
			// Two null lists also return false, so a pattern whose ds or shift is null never
			// equals a stored one, and Add appends it each time.
			if (p1 == null || p2 == null)
			{
				return false;
			}
			if (p1.Count != p2.Count)
			{
				return false;
			}
			for (int i = 0; i < p1.Count; i++)
			{
				if (!IsSameSet(p1[i], p2[i]))
				{
					return false;
				}
			}
			return true;
		}

		//============================================================================
		// [protected] DifVarSet同士の比較
		//============================================================================
		bool IsSameSet(DifVarSet p1, DifVarSet p2)
		{
			// All four fields must be equal under !=, and the first difference ends the check.
			if (p1.var != p2.var)
			{
				return false;
			}
			if (p1.p != p2.p)
			{
				return false;
			}
			if (p1.inter != p2.inter)
			{
				return false;
			}
			if (p1.frame != p2.frame)
			{
				return false;
			}
			return true;
		}
	}
}
