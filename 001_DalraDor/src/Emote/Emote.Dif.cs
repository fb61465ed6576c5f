/*
 * Parses a tag-based text description, read through ETLib, into the settings of an emote model and
 * answers lookups on them. The settings cover its position and scale, default variable values,
 * numbered places holding named variable patterns, chains, blink and lip-sync tables, variable
 * groups, shift patterns, and waiting and clipper settings. LoadFromFile or LoadFromMemory hands
 * the parsed text to ReadInfo, which rebuilds every collection and then runs the Read methods in a
 * fixed order. The Get and Is methods only read what that pass stored. Place, blink and lip column
 * numbers are 1-based in the text and stored 0-based, while attribute numbers are stored as
 * written. The ProtoBuf attributes let the result be serialized, but tblBlink, tblLipTable,
 * tblLipFlow and each place's pattern dictionary are not members.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Diagnostics;
using System.Globalization;
using ProtoBuf;

namespace DalraDor.Emote
{
	[ProtoBuf.ProtoContract]
	public class DifInfo
	{
		[ProtoBuf.ProtoContract]
		public class AttPt{
			[ProtoBuf.ProtoMember(1)]
			public int x;
			[ProtoBuf.ProtoMember(2)]
			public int y;
			[ProtoBuf.ProtoMember(3)]
			public int z;
		}
		[ProtoBuf.ProtoContract]
		public class DifPattern{
			[ProtoBuf.ProtoMember(1)]
			public string name;
			[ProtoBuf.ProtoMember(2)]
			public List<DifVarSet>	ds = new List<DifVarSet>();
			[ProtoBuf.ProtoMember(3)]
			public List<DifVarSet>	shift = new List<DifVarSet>();
			[ProtoBuf.ProtoMember(4)]
			public bool def;
		}
		[ProtoBuf.ProtoContract]
		public class DifPlace{
			[ProtoBuf.ProtoMember(1)]
			public bool enable;
			[ProtoBuf.ProtoMember(2)]
			public string name;
			[ProtoBuf.ProtoMember(3)]
			public int patternidx;
			[ProtoBuf.ProtoMember(4)]
			public Chain chain = new Chain();
			/// <summary>
			/// Keyed by the pattern id from the switch line; it is not a ProtoMember, so it is
			/// filled only by ReadPattern.
			/// </summary>
			public Dictionary<string, DifInfo.DifPattern> pattern = new Dictionary<string, DifInfo.DifPattern>();
		}
		
		[ProtoBuf.ProtoContract]
		public class DefVal{
			[ProtoBuf.ProtoMember(1)]
			public string name;
			[ProtoBuf.ProtoMember(2)]
			public float v;
			[ProtoBuf.ProtoMember(3)]
			public bool nodef;
		}
		[ProtoBuf.ProtoContract]
		public class Blink{
			[ProtoBuf.ProtoMember(1)]
			public string dif;
			[ProtoBuf.ProtoMember(2)]
			public float start;
			[ProtoBuf.ProtoMember(3)]
			public float end;
			[ProtoBuf.ProtoMember(4)]
			public int speed;
			[ProtoBuf.ProtoMember(5)]
			public int min;
			[ProtoBuf.ProtoMember(6)]
			public int max;
		}
		[ProtoBuf.ProtoContract]
		public class LipFlow{
			[ProtoBuf.ProtoMember(1)]
			public int pattern;
			[ProtoBuf.ProtoMember(2)]
			public float frame;
			[ProtoBuf.ProtoMember(3)]
			public bool check;
		}
		[ProtoBuf.ProtoContract]
		public class LipTable{
			[ProtoBuf.ProtoMember(1)]
			public string dif;
			[ProtoBuf.ProtoMember(2)]
			public string exvar;
			[ProtoBuf.ProtoMember(3)]
			public Chain.INTER inter;
			[ProtoBuf.ProtoMember(4)]
			public int lv_min;
			[ProtoBuf.ProtoMember(5)]
			public int lv_max;
			[ProtoBuf.ProtoMember(6)]
			public List<float> pattern = new List<float>();
			[ProtoBuf.ProtoMember(7)]
			public List<LipFlow> flow = new List<LipFlow>();
		}

		[ProtoBuf.ProtoMember(1)]
		public int	nPosX;
		[ProtoBuf.ProtoMember(2)]
		public int	nPosY;
		[ProtoBuf.ProtoMember(3)]
		public float	fScaleX;
		[ProtoBuf.ProtoMember(4)]
		public float	fScaleY;
		[ProtoBuf.ProtoMember(5)]
		public List<DefVal>		defVal;
		[ProtoBuf.ProtoMember(6)]
		public Dictionary<int, DifInfo.DifPlace>		difPlace;
		[ProtoBuf.ProtoMember(7)]
		public Inertia			lpIner;
		[ProtoBuf.ProtoMember(8)]
		public Same Same;
		[ProtoBuf.ProtoMember(9)]
		public Start Start;
		[ProtoBuf.ProtoMember(10)]
		public HashSet<string>	Smooth;
		[ProtoBuf.ProtoMember(11)]
		public Dictionary<int, AttPt>	Attribute;
		[ProtoBuf.ProtoMember(12)]
		public int	tblBlinkIndex;
		[ProtoBuf.ProtoMember(13)]
		public int	tblLipTableIndex;
		[ProtoBuf.ProtoMember(14)]
		public int	tblLipFlowIndex;
		[ProtoBuf.ProtoMember(15)]
		public HashSet<string>	VarList;
		[ProtoBuf.ProtoMember(16)]
		public int	EnumVarIt = -1;
		[ProtoBuf.ProtoMember(17)]
		public Dictionary<string, int> 	GroupMap;
		[ProtoBuf.ProtoMember(18)]
		public List<string> GroupInertia;
		[ProtoBuf.ProtoMember(19)]
		public Waiting lpWaiting;
		[ProtoBuf.ProtoMember(20)]
		public Clipper lpClipper;
		[ProtoBuf.ProtoMember(21)]
		public int dbtRangeMin;
		[ProtoBuf.ProtoMember(22)]
		public int dbtRangeMax;

		/// <summary>
		/// Keyed by 0-based column and filled only by ReadInfo; IsExistBlinkInfo, GetBlinkInfo and
		/// the lip lookups need it to be set.
		/// </summary>
		public Dictionary<int, List<Blink>>		tblBlink;
		public Dictionary<int, List<LipTable>>	tblLipTable;
		public Dictionary<int, List<LipFlow>>	tblLipFlow;

		// コンストラクタ
		public DifInfo()
		{
			nPosX = 0;
			nPosY = 0;
			fScaleX = 1.0f;
			fScaleY = 1.0f;
		}
		// デストラクタ
		~DifInfo()
		{
		}

		// ファイルから読み込みを行う
		public bool LoadFromFile(string name)
		{
			ETLib et = new ETLib();
			et.LoadFromFile(name);
			// ReadInfo returns true whenever it finishes, so errors reach the caller as exceptions
			// from the parse calls rather than as false.
			bool ret = ReadInfo(et);
			return ret;
		}
		// メモリから読み込みを行う
		public bool LoadFromMemory(string buff)
		{
			ETLib et = new ETLib();
			et.LoadFromMemory(buff);
			bool ret = ReadInfo(et);
			return ret;
		}

		// 差分情報を取得する
		public void GetDifNameArray(List<int> no, List<string> name)
		{
			no.Clear();
			name.Clear();
			// Fills two parallel lists in dictionary order; disabled places are included, and
			// their name is null because no dif line set it.
			foreach(KeyValuePair<int, DifInfo.DifPlace> kvp in difPlace){
				no.Add(kvp.Key);
				name.Add(kvp.Value.name);
			}
		}

		// 差分情報を取得する
		public void GetDifNoArray(List<int> no)
		{
			no.Clear();
			foreach(KeyValuePair<int, DifInfo.DifPlace> kvp in difPlace){
				no.Add(kvp.Key);
			}
		}

		// パターン情報を取得する
		public void GetPatternArray(int dif, List<string> id, List<string> name)
		{
			id.Clear();
			name.Clear();
			// Only enabled places are searched; for an unknown or disabled place both lists stay
			// empty.
			DifPlace place = SearchPlace(dif);
			if(place != null) {
				foreach (KeyValuePair<string, DifPattern> kvp in place.pattern) {
					id.Add(kvp.Key);
					name.Add(kvp.Value.name);
				}
			}
		}
		
		// パターン情報を取得する
		public void GetDefaultDif(List<string> dif)
		{
			dif.Clear();
			if(difPlace == null) {
				return;
			}

			// One entry per place, disabled ones included, in the order difPlace enumerates them.
			foreach(KeyValuePair<int, DifInfo.DifPlace> kvp in difPlace){
				bool def = false;
				if(kvp.Value.pattern != null){
					foreach(KeyValuePair<string, DifInfo.DifPattern> kvp2 in kvp.Value.pattern) {
						if(kvp2.Value.def) {
							dif.Add(kvp2.Key);
							def = true;
							break;
						}
					}
				}
				// Without a default pattern the first key the dictionary enumerates is used, and
				// "$" stands in when the place has no patterns.
				if(!def){
					if(kvp.Value.pattern != null){
						if(kvp.Value.pattern.Count == 0) {
							dif.Add("$");
						}
						else {
							IEnumerator<string> keys = kvp.Value.pattern.Keys.GetEnumerator();
							keys.MoveNext();
							dif.Add(keys.Current);
						}
					}
					else {
						dif.Add("$");
					}
				}
			}
		}

		// 連鎖情報を取得する
		public Chain GetChain(int dif)
		{
			DifPlace place = SearchPlace(dif);
			if(place == null){
				return null;
			}
			return place.chain;
		}

		// パターンを取得する
		public List<DifVarSet> GetSet(int dif, string name)
		{
			if(name == null){
				return null;
			}

			DifPlace place = SearchPlace(dif);
			if(place == null){
				return null;
			}
			if(place.pattern == null){
				return null;
			}
			if(!place.pattern.ContainsKey(name)){
				return null;
			}
			// Returns the pattern's own ds list, so changes made through it alter the loaded data.
			return place.pattern[name].ds;
		}

		// 位置を取得する
		public void GetPosition(out int x, out int y)
		{
			// Converts nPosX/nPosY to screen units: (n + s/m) * m - s equals n * m, e.g.
			// resolution 1280x720 and ScreenMag 2 give size 640, nSize 320, and nPosX 10 gives
			// (330*2)-640 = 20; the int cast truncates toward zero.
			Vector2 size = SingletonClass<SystemData>.Instance.ScreenResolution / 2.0f;
			Vector2 nSize = size / ViewInfo.ScreenMag;

			// ニュートラル座標に変換
			float fWX = (nPosX + nSize.x);
			float fWY = (nPosY + nSize.y);

			// 画面サイズに変換
			fWX = fWX * ViewInfo.ScreenMag;
			fWY = fWY * ViewInfo.ScreenMag;

			// 基準を(0.0)にする
			fWX = fWX - size.x;
			fWY = fWY - size.y;

			x = (int)(fWX);
			y = (int)(fWY);
		}
		// スケールを取得する
		public void GetScale(out float x, out float y)
		{
			x = fScaleX;
			y = fScaleY;
		}

		// デフォルト値を取得する
		public bool GetDefVal(int no, out string name, out float v, out bool nodef)
		{
			if(defVal == null){
				name = "";
				v = 0;
				nodef = false;
				return false;
			}
			// Out-of-range indexes return false with an empty name, 0 and nodef false; the entries
			// keep the order of the defval lines.
			if(no >= defVal.Count){				
				name = "";
				v = 0;
				nodef = false;
				return false;
			}

			name = defVal[no].name;
			v = defVal[no].v;
			nodef = defVal[no].nodef;
			return true;
		}
		// 慣性動作情報を取得する
		public Inertia GetInertiaInfo()
		{
			return lpIner;
		}
		// 同値情報を取得する
		public Same GetSame()
		{
			return Same;
		}
        public Start GetStart()
        {
            return Start;
        }

		// 加算差分を考慮するか
		public bool IsSmooth(string var)
		{
			if(Smooth == null){
				return false;
			}else{
				return Smooth.Contains(var);
			}
		}
	
		// アトリビュート情報を取得する
		public AttPt GetAttribute(int no)
		{
			// A missing table or number yields (0,0,0) rather than null.
			AttPt pt = new AttPt();
			pt.x = 0;
			pt.y = 0;
			pt.z = 0;

			if(Attribute == null){
				return pt;
			}
			if(!Attribute.ContainsKey(no)){
				return pt;
			}

			// x and y are scaled and truncated, e.g. x 15 with fScaleX 1.5 gives 22; z is not
			// scaled.
			pt.x = (int)(Attribute[no].x * fScaleX);
			pt.y = (int)(Attribute[no].y * fScaleY);
			pt.z = Attribute[no].z;

			return pt;
		}

		// まばたき情報が存在するか
		public bool IsExistBlinkInfo(int col)
		{
			return tblBlink.ContainsKey(col);
		}
		// まばたき情報を取得する
		public bool GetBlinkInfo(int col, int no, out string dif, out float start, out float end, out int speed, out int min, out int max)
		{
			dif = "";
			start = 0;
			end = 0;
			speed = 0;
			min = 0;
			max = 0;

			// no indexes the blink lines of that column in file order; a missing column or index
			// leaves every output at its zero value and returns false.
			if(!tblBlink.ContainsKey(col)){
				return false;
			}
			List<Blink> list = tblBlink[col];
			if(list.Count <= no){
				return false;
			}

			dif = list[no].dif;
			start = list[no].start;
			end = list[no].end;
			speed = list[no].speed;
			min = list[no].min;
			max = list[no].max;
			return true;
		}

		// リップシンク情報が存在するか
		public bool IsExistLipInfo(int col)
		{
			return tblLipTable.ContainsKey(col);
		}
		public bool GetLipInfo(int col, int no, out string dif, out float start, out float end, out int speed_min, out int speed_max, out int min, out int max, out float area_min, out float area_max, out Chain.INTER inter)
		{
			// Every output is set to a zero value and the result is false.
			dif = "";
			start = 0;
			end = 0;
			speed_min = 0;
			speed_max = 0;
			min = 0;
			max = 0;
			area_min = 0;
			area_max = 0;
			inter = Chain.INTER.FIX;

			return false;
		}
		public LipTable GetLipTable(int col, int no)
		{
			// Returns null past the end, which ReadLip relies on to stop walking a column.
			if(!tblLipTable.ContainsKey(col)){
				return null;
			}
			List<LipTable> list = tblLipTable[col];
			if(list.Count <= no){
				return null;
			}

			return list[no];
		}

		// 外部変数をイテレートする
		public void InitEnumVar()
		{
			EnumVarIt = 0;
		}
		/// <summary>
		/// Walks the set from the start up to position EnumVarIt, returns that element and advances
		/// the cursor, so each call is linear in the set size and the order is the set's
		/// enumeration order.
		/// </summary>
		public bool EnumVar(out string v)
		{
			v = "";
			if(VarList == null){
				return false;
			}
			
			// 範囲内か
			if(EnumVarIt < 0){
				return false;
			}
			if(EnumVarIt >= VarList.Count){
				return false;
			}

			// 該当までさがす
			int count = 0;
			foreach(string it in VarList){
				if(count == EnumVarIt){
					v = it;
					EnumVarIt++;
					break;
				}
				count++;
			}
			return true;
		}

		// 同じグループの変数か
		public bool IsGroup(string s1, string s2)
		{
			if(GroupMap == null){
				return false;
			}
			if(!GroupMap.ContainsKey(s1)){
				return false;
			}
			if(!GroupMap.ContainsKey(s2)){
				return false;
			}

			// Names are in the same group when they were read from the same line of a group block.
			return GroupMap[s1] == GroupMap[s2];
		}

		public List<string> GetGroupInertia()
		{
			return GroupInertia;
		}

		// シフトパターンを取得する
		public bool GetShift(int no, int dif, string name, out string var, out float shift, out Chain.INTER inter, out int frame)
		{
			var = "";
			shift = 0;
			inter = Chain.INTER.FIX;
			frame = 0;

			if(name == null){
				return false;
			}

			// Like GetSet, the place must be enabled and the pattern id must exist; no selects an
			// entry in the order ReadPatternShift added them.
			DifPlace place = SearchPlace(dif);
			if(place == null){
				return false;
			}
			if(place.pattern == null){
				return false;
			}
			if(!place.pattern.ContainsKey(name)){
				return false;
			}

			DifInfo.DifPattern pattern = place.pattern[name];

			// まだシフトパターンを作成していない
			if(pattern.shift == null){
				return false;
			}

			// 非存在
			if(pattern.shift.Count <= no){
				return false;
			}

			// 補間方法を取得
			inter = pattern.shift[no].GetInter(out frame);

			// 外部変数名とシフトを取得する
			return pattern.shift[no].Get(0, out var, out shift);
		}

		public Waiting GetWaitingInfo()
		{
			return lpWaiting;
		}

		public Clipper GetClipperInfo()
		{
			return lpClipper;
		}

		void DebugTime(Stopwatch stopwatch, string func)
		{
			// Logs the ticks elapsed since the stopwatch last started and restarts it, so
			// successive calls each time one step.
			UnityEngine.Debug.Log(string.Format("{0} : {1}", func, stopwatch.Elapsed.Ticks));

			stopwatch.Reset();
			stopwatch.Start();
		}

		bool ReadInfo(ETLib et)
		{
			// The order matters. Places must exist before patterns, chains and attributes refer to
			// them, and patterns must exist before pattern_shift attaches to them. Any parse
			// failure throws instead of returning false. The readers fill these, so they start empty.
			defVal = new List<DefVal>();
			difPlace = new Dictionary<int, DifPlace>();
			VarList = new HashSet<string>();
			lpIner = new Inertia();
			Same = new Same { sameMap = new Dictionary<string, List<float>>() };
			Start = new Start { startMap = new Dictionary<string, List<Start.Prm>>() };
			Smooth = new HashSet<string>();
			Attribute = new Dictionary<int, AttPt>();
			tblBlink = new Dictionary<int, List<Blink>>();
			tblLipTable = new Dictionary<int, List<LipTable>>();
			tblLipFlow = new Dictionary<int, List<LipFlow>>();
			GroupMap = new Dictionary<string, int>();
			GroupInertia = new List<string>();
			lpWaiting = new Waiting();
			lpClipper = new Clipper();
			// Because every collection is replaced above, loading again on the same instance
			// discards earlier data instead of merging.
			ReadPos(et);
			ReadDefVal(et);
			ReadDifPlace(et);
			ReadPattern(et);
			ReadChain(et);
			ReadIner(et);
			ReadSame(et);
			ReadStart(et);
			ReadSmooth(et);
			ReadAttribute(et);
			ReadBlink(et);
			ReadLip(et);
			ReadGroup(et);
			ReadPatternShift(et);
			ReadWaiting(et);
			ReadClipper(et);
			ReadDbtRange(et);

			return true;
		}	

		void ReadPos(ETLib et)
		{
			// 基準座標
			int it;
			int count = 0;
			// Each pass asks for the count-th block with the tag until SearchTag returns -1, and
			// the node after the tag is the block's first line; a later valid position replaces an
			// earlier one.
			while( (it = et.SearchTag("position", count)) != -1 ){
				it++;
				string[] strs;
				et.GetNodeArray(it, out strs);
				if(strs.Length >= 2)
				{
					nPosX = int.Parse(strs[0]);
					nPosY = int.Parse(strs[1]);
				}
				count++;
			}
			// 拡大率
			count = 0;
			// As with position, the last scale line with two fields wins; values use the invariant
			// culture, so the decimal mark is always '.'.
			while( (it = et.SearchTag("scale", count)) != -1 ){
				it++;
				string[] strs;
				et.GetNodeArray(it, out strs);
				if(strs.Length >= 2)
				{
					fScaleX = float.Parse(strs[0], CultureInfo.InvariantCulture);
					fScaleY = float.Parse(strs[1], CultureInfo.InvariantCulture);
				}
				count++;
			}
		}

		void ReadDefVal(ETLib et)
		{
			int it;

			// 全て読む
			int count = 0;
			while( (it = et.SearchTag("defval", count)) != -1 ){
				it++;
				// Each line of the block is read until IsBlockEnd, and every named variable is
				// also recorded in VarList for EnumVar.
				while(!et.IsBlockEnd(it)){
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 1)
					{
						DefVal val = new DefVal();
						val.name = strs[0];
						if(strs.Length >= 2){
							val.v = float.Parse(strs[1], CultureInfo.InvariantCulture);
							val.nodef = false;
						}
						else{
							// 姿勢の仮変数は自分で作る
							val.v = 0.0f;
							val.nodef = true;
						}
						defVal.Add(val);
						ApendVarList(strs[0]);
					}
					it++;
				}
				count++;
			}
		}

		void ReadDifPlace(ETLib et)
		{
			// 今回読み込める差分数を調べる
			int it;
			int num = 0;
			int count = 0;
			string[] strs;
			// The first pass finds the highest place number, e.g. lines "1 eyes" and "3 mouth"
			// give num 3, creating places 0, 1 and 2.
			while((it = et.SearchTag("dif", count)) != -1){
				it++;
				while(!et.IsBlockEnd(it)){
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 1)
					{
						num = Mathf.Max(int.Parse(strs[0]), num);
					}
					it++;
				}
				count++;
			}
			// 差分数から、格納領域を確保
			for(int i=0; i<num; i++){
				DifPlace place = new DifPlace();
				place.enable = false;
				difPlace.Add(i, place);
			}
			// 差分情報を退避
			count = 0;
			while((it = et.SearchTag("dif", count)) != -1){
				it++;
				while(!et.IsBlockEnd(it)){
					int no = -1;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 1)
					{
						// The second pass converts to 0-based and enables only places whose line
						// has a name, so in the example place 1 stays disabled.
						no = int.Parse(strs[0]);
						no--;
						if(no < difPlace.Count) {
							if (strs.Length >= 2 && no >= 0)
							{
								difPlace[no].name = strs[1];
								difPlace[no].enable = true;
							}
						}
					}
					it++;
				}
				count++;
			}
		}

		void ReadPattern(ETLib et)
		{
			int it;

			int count = 0;	// パターン切り替えタグの読みだし位置を指定する数
			while((it = et.SearchTag("pattern", count)) != -1){
				it++;

				DifPattern pattern = new DifPattern();

				DifPlace place = null;
				string strPatternID = "";

				while(!et.IsBlockEnd(it)){
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length == 0){
						it++;
						continue;
					}
					// パターン切り替えか
					if(et.IsPattern(strs[0])){
						// 前に取得していた差分情報を退避
						if(place != null){
							if(!place.pattern.ContainsKey(strPatternID)){
								place.pattern.Add(strPatternID, pattern);
							}
							place = null;
							pattern = new DifPattern();
						}
						if(strs.Length >= 3){
							// パターン番号を取出し
							string sNum = strs[0];
							int len = sNum.Length;
							// The place number follows the first character of the switch token and
							// is converted to 0-based, e.g. a token ending in "3" selects place 2.
							int dif = int.Parse(sNum.Substring(1, len-1)) - 1;
							// 差分を取得
							place = SearchPlace(dif);	// 検索に失敗する可能性がある
							// When the place is missing or disabled, place stays null, so the
							// collected pattern is not stored and keeps collecting lines.
							if(place != null){
								strPatternID = strs[1];
								pattern.name = strs[2];
								pattern.def = false;
								if(strs.Length >= 4){
									if(strs[3] == "default"){
										pattern.def = true;
									}
								}
							}
						}
					}

					// 差分情報を追加する
					else {
						// Setting lines need a variable and at least one value; their variable
						// names join VarList.
						if(strs.Length >= 2){
							DifVarSet ds = new DifVarSet();
							ds.Set(strs);							
							pattern.ds.Add(ds);
							if(strs.Length >= 1){
								ApendVarList(strs[0]);
							}
						}
					}

					it++;
				}

				// 残っている差分情報を退避
				if(place != null){
					if(!place.pattern.ContainsKey(strPatternID)){
						place.pattern.Add(strPatternID, pattern);
					}
					place = null;
				}
				count++;
			}
		}



		void ReadChain(ETLib et)
		{
			// 連鎖ノード
			int it;
			int count = 0;
			while((it = et.SearchTag("chain", count)) != -1){
				it++;
				while(!et.IsBlockEnd(it)){
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 2)
					{
						int dif = int.Parse(strs[0]) - 1;
						// ContainsKey is used rather than SearchPlace, so disabled places also
						// receive chain data.
						if(difPlace.ContainsKey(dif))
						{
							DifInfo.DifPlace place = difPlace[dif];
							
							// A second field starting with '$' names chain info that Chain reads
							// from the parsed text; otherwise the second and third fields are
							// passed as a default.
							if(strs[1][0] == '$'){
								place.chain.ReadChainInfo(et, strs[1].Substring(1));
							}
							else {
								if(strs.Length >= 3){
									place.chain.SetDefault(strs[1], strs[2]);
								}
							}
						}
					}
					it++;
				}
				count++;
			}
		}

		void ReadIner(ETLib et)
		{
			// 慣性動作ノード
			lpIner.ReadInfo(et);
		}

		void ReadSame(ETLib et)
		{
			// 配置差分パターンリスト読みだし
			int it;
			int count = 0;
			while((it = et.SearchTag("same", count)) != -1){
				it++;
				string[] strs;
				while(!et.IsBlockEnd(it))
				{
					// その行にある全ての差分パターンを配置同値リストに格納する
					et.GetNodeArray(it, out strs);
					// Every value after the first field is a value of that variable, and each is
					// added as its own entry.
					for(int i=1; i<strs.Length; i++) {
						float value = float.Parse(strs[i], CultureInfo.InvariantCulture);
						Same.ApendSamePattern(strs[0], value);
					}
					it++;
				}
				count++;
			}
		}

        void ReadStart(ETLib et)
        {
			// 起動差分パターンリスト読みだし
			int it;
			int count = 0;
			while ((it = et.SearchTag("start", count)) != -1)
			{
				it++;
				for(; !et.IsBlockEnd(it); it++)
				{
					string[] strs;

					et.GetNodeArray(it, out strs);
					// Start lines need a name, a value and its replacement. Shorter lines are
					// skipped.
					if (strs.Length >= 3)
					{
						// Each line adds one value and its replacement under the name, so a name
						// may collect several pairs.
						float value = float.Parse(strs[1], CultureInfo.InvariantCulture);
						float replacement = float.Parse(strs[2], CultureInfo.InvariantCulture);
						Start.ApendStartPattern(strs[0], value, replacement);
					}
				}
				count++;
			}
        }

        void ReadSmooth(ETLib et)
		{
			int it;
			int count = 0;
			while ((it=et.SearchTag("smooth",count)) != -1) {
				it++;
				while( !et.IsBlockEnd(it) )
				{
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 1) {
						// Names listed here make IsSmooth return true.
						Smooth.Add(strs[0]);
					}
					it++;
				}
				count++;
			}
		}

		void ReadAttribute(ETLib et)
		{
			int it;
			int count = 0;
			while ((it=et.SearchTag("attribute",count)) != -1)
			{
				it++;
				while (!et.IsBlockEnd(it))
				{
					string[] strs;
					et.GetNodeArray(it, out strs);
					if (strs.Length >= 1)
					{
						// The number is stored as written, without the 1-based shift used
						// elsewhere; Dictionary.Add throws if a number repeats.
						int dif = int.Parse(strs[0]);
						AttPt att = new AttPt();
						att.x = att.y = att.z = 0;
						if(strs.Length >= 2){
							att.x = int.Parse(strs[1]);
						}
						if(strs.Length >= 3){
							att.y = int.Parse(strs[2]);
						}
						if(strs.Length >= 4){
							att.z = int.Parse(strs[3]);
						}
						Attribute.Add(dif, att);
					}
					it++;
				}
				count++;
			}
		}

		void ReadBlink(ETLib et)
		{
			// 詳細情報を読みだし
			int it;
			int count = 0;
			while ((it=et.SearchTag("blink",count)) != -1) {
				it++;
				while ( !et.IsBlockEnd(it) )
				{
					string[] strs;
					et.GetNodeArray(it, out strs);
					// Lines with fewer than seven fields are skipped; new columns get an empty
					// list first so Add below always has a target.
					if (strs.Length >= 7)
					{
						int col = int.Parse(strs[0]) - 1;
						Blink blink;
						if(!tblBlink.ContainsKey(col)) {
							List<Blink> list = new List<Blink>();
							tblBlink.Add(col, list);
						}
						blink = new Blink();
						blink.dif = strs[1];
						blink.start = float.Parse(strs[2], CultureInfo.InvariantCulture);
						blink.end = float.Parse(strs[3], CultureInfo.InvariantCulture);
						blink.speed = int.Parse(strs[4]);
						blink.min = int.Parse(strs[5]);
						blink.max = int.Parse(strs[6]);

						tblBlink[col].Add(blink);
					}
					it++;
				}
				count++;
			}
		}

		void ReadLip(ETLib et)
		{
			// テーブルノードを読みだし
			int it;
			int count = 0;
			while ((it=et.SearchTag("lip_table",count)) != -1) {
				it++;
				while (!et.IsBlockEnd(it))
				{
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 5)
					{
						// 配置情報
						LipTable table = new LipTable();
						int	col	= int.Parse(strs[0]) - 1;
						if(!tblLipTable.ContainsKey(col)) {
							List<LipTable> list = new List<LipTable>();
							tblLipTable.Add(col, list);
						}
						table.dif	= strs[1];
						// Example: "1 mouth fix 0 10 3 5" gives column 0, dif "mouth", FIX, level
						// range 0 to 10, and pattern [3, 5].
						if(strs[2] == "fix"){
							table.inter = Chain.INTER.FIX;
						}
						else{
							table.inter = Chain.INTER.LINEAR;
						}
						table.lv_min= int.Parse(strs[3]);
						table.lv_max= int.Parse(strs[4]);
						for(int i=0; i+5 < strs.Length; i++){
							float f = int.Parse(strs[i+5]);
							table.pattern.Add(f);
						}

						tblLipTable[col].Add(table);
					}
					it++;
				}
				count++;
			}

			// フローノードを読みだし
			count = 0;
			while ((it=et.SearchTag("lip_flow",count)) != -1) {
				it++;
				while (!et.IsBlockEnd(it))
				{
					string[] strs;

					et.GetNodeArray(it, out strs);

					if(strs.Length >= 5)
					{
						// 配置情報
						int	col	= int.Parse(strs[0]) - 1;
						// リップテーブルが存在したら
						if(tblLipTable.ContainsKey(col))
						{
							// 定義のある差分パターンを探す
							List<LipTable> table = tblLipTable[col];
							int i;
							// A flow row attaches to the first table in its column with the same
							// dif; rows whose column or dif has no table are skipped.
							for(i=0; i<table.Count; i++){
								if(strs[1] == table[i].dif){
									break;
								}
							}
							if(i == table.Count){
								// 該当テーブルがない
								it++;
								continue;
							}
							// A row reads col, dif, pattern index, frames, check (nonzero: may end there).
							table[i].flow.Add(new LipFlow { pattern = int.Parse(strs[2]), frame = float.Parse(strs[3], CultureInfo.InvariantCulture), check = int.Parse(strs[4]) != 0 });
						}
					}
					it++;
				}
				count++;
			}

			// 外部変数ノードを読みだし
			count = 0;
			while ((it=et.SearchTag("lip_variable",count)) != -1) {
				it++;
				while (!et.IsBlockEnd(it))
				{
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 3)
					{
						// 配置情報
						int	col	= int.Parse(strs[0]) - 1;

						LipTable pLip;
						int index = 0;
						// GetLipTable walks the column by index until it returns null, and the
						// first table with a matching dif gets the variable name.
						while( (pLip = GetLipTable(col, index)) != null){
							if(pLip.dif == strs[1]){
								pLip.exvar = strs[2];
								break;
							}
							index++;
						}
					}
					it++;
				}
				count++;
			}
		}

		void ReadGroup(ETLib et)
		{
			int it;

			// グループ情報を読みだし
			int groupIT = 0;
			int count = 0;
			string[] strs;
			while ((it=et.SearchTag("group",count)) != -1) {
				it++;
				// groupIT grows by one per line across all group blocks, e.g. lines "a b" and "c"
				// put a and b in group 0 and c in group 1; a name repeated anywhere makes
				// GroupMap.Add throw.
				for(; !et.IsBlockEnd(it); it++){
					et.GetNodeArray(it, out strs);
	
					for(int i=0; i<strs.Length; i++)
					{
						GroupMap.Add(strs[i], groupIT);
					}
					groupIT++;
				}
				count++;
			}

			// 慣性同時動作グループを読みだし
			count = 0;
			while ((it=et.SearchTag("group_inertia",count)) != -1) {
				it++;
				while( !et.IsBlockEnd(it) )
				{
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 1)
					{
						// Only the first field of each line is kept.
						GroupInertia.Add(strs[0]);
					}
					it++;
				}
				count++;
			}
		}

		void ReadPatternShift(ETLib et)
		{
			// まずはパターンの読みだし
			int it;
			int count=0;
			while( (it=et.SearchTag("pattern_shift", count)) != -1 ){

				it++;
				DifInfo.DifPattern	pPattern = null;
				DifPlace place = null;
				while( !et.IsBlockEnd(it) )
				{
					string[] strs;
					et.GetNodeArray(it, out strs);

					// A switch line selects the target pattern by 0-based place number and pattern
					// id; if either is missing, pPattern stays null and the following lines are
					// ignored until the next switch.
					if(et.IsPattern(it))
					{
						if(strs.Length < 2){
							// 該当するパターンなし
							it++;
							continue;
						}
						pPattern = null;
						int dif = int.Parse(strs[0].Substring(1)) - 1;
						place = SearchPlace(dif);
						if(place != null) {
							if (place.pattern.ContainsKey(strs[1]))
							{
								pPattern = place.pattern[strs[1]];
							}
						}
					}
					else
					{
						if(pPattern != null){
							DifVarSet pDifVarSet;
							pDifVarSet = new DifVarSet();
							// Shift entries attach to patterns ReadPattern already created, which
							// is why ReadInfo calls this after ReadPattern.
							pPattern.shift.Add(pDifVarSet);
							pDifVarSet.Set(strs);
						}
					}
					it++;
				}
				count++;
			}
		}

		DifPlace SearchPlace(int no)
		{
			// Disabled places count as absent, so callers never see the placeholders made for
			// unused numbers.
			if (difPlace.ContainsKey(no) && difPlace[no].enable) {
				return difPlace[no];
			}
			else
			{
				return null;
			}
		}

		void ApendVarList(string v)
		{
			if(!VarList.Contains(v)){
				VarList.Add(v);
			}
		}

		void ReadWaiting(ETLib et)
		{
			int it;
			int count = 0;

			while( (it=et.SearchTag("waiting", count)) != -1 ){
				it++;
				string[] strs;
				while( !et.IsBlockEnd(it) )
				{
					et.GetNodeArray(it, out strs);
					// Each line's first field is passed to Waiting as a setting string.
					if(strs.Length >= 1) {
						lpWaiting.LoadSetting(strs[0]);
					}
					it++;
				}
				count++;
			}
		}

		void ReadClipper(ETLib et)
		{
			int it;
			int count = 0;
			while( (it=et.SearchTag("clipper_default", count)) != -1 ){
				it++;
				while( !et.IsBlockEnd(it) ){
					string[] strs;
					et.GetNodeArray(it, out strs);
					// Default lines carry six level values, a latency and a smooth value; they are
					// read before the per-group clipper lines.
					if(strs.Length >= 8) {
						Clipper.Set set = new Clipper.Set();
						set.lv[0] = float.Parse(strs[0], CultureInfo.InvariantCulture);
						set.lv[1] = float.Parse(strs[1], CultureInfo.InvariantCulture);
						set.lv[2] = float.Parse(strs[2], CultureInfo.InvariantCulture);
						set.lv[3] = float.Parse(strs[3], CultureInfo.InvariantCulture);
						set.lv[4] = float.Parse(strs[4], CultureInfo.InvariantCulture);
						set.lv[5] = float.Parse(strs[5], CultureInfo.InvariantCulture);
						set.latency = int.Parse(strs[6]);
						set.smooth = int.Parse(strs[7]);
						lpClipper.SetDefault(set);
					}
					it++;
				}
				count++;				
			}

			count = 0;
			while( (it=et.SearchTag("clipper", count)) != -1 ){
				it++;
				while( !et.IsBlockEnd(it) ){
					string[] strs;
					et.GetNodeArray(it, out strs);
					// Group lines add a group number and dif in front of the same eight values.
					if(strs.Length >= 10) {
						Clipper.Set set = new Clipper.Set();
						int	group = int.Parse(strs[0]);
						string	dif = strs[1];
						set.lv[0] = float.Parse(strs[2], CultureInfo.InvariantCulture);
						set.lv[1] = float.Parse(strs[3], CultureInfo.InvariantCulture);
						set.lv[2] = float.Parse(strs[4], CultureInfo.InvariantCulture);
						set.lv[3] = float.Parse(strs[5], CultureInfo.InvariantCulture);
						set.lv[4] = float.Parse(strs[6], CultureInfo.InvariantCulture);
						set.lv[5] = float.Parse(strs[7], CultureInfo.InvariantCulture);
						set.latency = int.Parse(strs[8]);
						set.smooth = int.Parse(strs[9]);
						lpClipper.Add(group, dif, set);
					}
					it++;
				}
				count++;				
			}
		}
		void ReadDbtRange(ETLib et)
		{
			int	it;
			int		count = 0;
			while( (it=et.SearchTag("dbtrange", count)) != -1 ){
				it++;
				while( !et.IsBlockEnd(it) )
				{
					string[] strs;
					et.GetNodeArray(it, out strs);
					if(strs.Length >= 2) {
						// A later valid line overwrites an earlier one.
						dbtRangeMin = int.Parse(strs[0]);
						dbtRangeMax = int.Parse(strs[1]);
					}
					it++;
				}
				count++;
			}
		}
	}
}
