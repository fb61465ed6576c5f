/*
 * Drives emote variables with damped spring motion and spline curves, and sums both as offsets
 * stored in VarManage. VarInertia builds one spring state per material variable from an Inertia
 * script in Regist. Each Decode turns pointer movement and changes in linked variables into kicks
 * on a spring position, steps the springs once per elapsed frame, and adds pow times scale to the
 * variable through VarManage.Move. VarSpline adds curve values times the material scale into the
 * same offsets. VarManage keeps those offsets and defaults per name, and its Update writes them
 * onto the Variable object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalraDor.Emote
{
    /****************************************************************
     * VarInertiaクラス
     * @brief
     *	慣性による変数管理
     ****************************************************************/
	public class VarInertia
	{
		/****************************************************************
         * MATERIALクラス
         * @brief
         *	変数の慣性を動かすパラメータ
         ****************************************************************/
		public class MATERIAL
		{
			public float dt;
			public float k;
			public float mass;
			public float reg;
			public float r;
			public bool rev;
			public float scale;
			public float shift;
		};
		
		/****************************************************************
         * VARクラス
         * @brief
         *	変数ごとの慣性パラメータと変数
         ****************************************************************/
		private class VAR
		{
			public string var_sjis;
			public bool enable;
			public MATERIAL mid = new MATERIAL();
			public MATERIAL min = new MATERIAL();
			public MATERIAL max = new MATERIAL();
			
			public float dt;     // 計算間隔
			public float k;      // バネ定数
			public float mass;   // 質量
			public float reg;    // 抵抗
			public float r;      // 振幅
			public bool rev;     // 反転フラグ
			public float scale;  // 倍率値
			public float shift;  // 移動値
			public float pow;    // 現在の振幅値
			public float pos;    // 慣性移動値
			public float vel;    // 速度
			public bool pause;   // ポーズフラグ
		}
		
		/****************************************************************
         * Dir
         * @brief
         *	偏角の方向
         ****************************************************************/
		public enum Dir
		{
			DIR_LR,   // 横方向
			DIR_UD    // 縦方向
		}
		/// <summary>
		/// Keyed by variable name. This key set decides which LR, UD and linked entries have any
		/// effect and which names UpdateVar writes.
		/// </summary>
		private Dictionary< string , VAR > Material=new Dictionary<string, VAR>();   // 対象の変数
		
		/****************************************************************
         * INERクラス
         * @brief
         *	偏角を変化させて変える方法
         ****************************************************************/
		private class INER
		{
			public string var;
			public string var_sjis;
			public float  pos;
			public float  before;
		}
		private List< INER > ListLR=new List<INER>();   // 偏角の横方向
		private List< INER > ListUD=new List<INER>();   // 偏角の縦方向
		
		/// <summary>
		/// ListLV drives UpdateInertiaLevel and ListEnable drives UpdateInertiaEnable. Regist fills
		/// ListLV, while ListEnable is filled only through RegistInertiaEnable.
		/// </summary>
		private Dictionary<string , HashSet<string> > ListLV=new Dictionary<string, HashSet<string>>();   // ラベルによる慣性の強弱
		private Dictionary<string , HashSet<string> > ListEnable=new Dictionary<string, HashSet<string>>();   // ラベルによる慣性のオンオフ
		
		/****************************************************************
         * COOPERクラス
         * @brief
         *	変数xを動かすと変数yが変わる方法
         ****************************************************************/
		private class COOPER
		{
			public string target;
			public string src;
			public float  pow;
			public float  max;
			public float  r;
			public float  pos;
			public float  before;
			public bool   force;
		}
		private List< COOPER > Cooper=new List<COOPER>();   // 連動慣性
		
		/// <summary>
		/// Last clamped level per label, kept so that Regist can reapply it to materials registered
		/// later.
		/// </summary>
		private Dictionary< string , float > InertiaLv=new Dictionary<string, float>();
		
		private VarManage lpManage;
		
		/// <summary>
		/// Pointer coordinates of this Decode and the previous one; their difference is the kick
		/// given to LR and UD variables.
		/// </summary>
		private float fNowX;
		private float fNowY;
		private float fBeforeX;
		private float fBeforeY;
		private float fBeforeVX;
		private float fBeforeVY;
		/// <summary>
		/// When false, coordinates and linked values are pinned so that no kicks happen, and
		/// _Decode zeroes every spring.
		/// </summary>
		private bool  bEff;
		/// <summary>
		/// Frame of the last Decode. A value of 0 means there was none, so the next Decode runs
		/// exactly one step.
		/// </summary>
		private UInt32 dwBeforeFrame;

		private Inertia lpIner;
		/// <summary>
		/// Set by Decode when any _Decode step reported motion; callers read it through IsUpdateEff
		/// and clear it through ClearUpdateEff.
		/// </summary>
		private bool bUpdateEff;
		
		/****************************************************************
         * デストラクタ
         * @note
         *	VarInertiaクラス
         ****************************************************************/
		~VarInertia()
		{
		}
		
		/****************************************************************
         * コンストラクタ
         * @note
         *	VarInertiaクラス
         ****************************************************************/
		public VarInertia(VarManage manage)
		{
			lpManage = manage;
			bEff = true;
			dwBeforeFrame = 0;
			lpIner = null;
		}

        /****************************************************************
         * クリア処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public void Clear()
		{
			Material.Clear();
			ListLR.Clear();
			ListUD.Clear();
			ListLV.Clear();
			Cooper.Clear();
			InertiaLv.Clear();
			
			lpIner = null;
			
			dwBeforeFrame = 0;
		}

        /****************************************************************
         * 登録処理
         * @note
         *	VarInertiaクラス
         * @param[in]	mi	:	慣性用スクリプト
         ****************************************************************/
        public void Regist(Inertia mi)
		{
			if (mi == null) {
				return;
			}
			if (mi.materialMid == null) { // インスタンスが不正
				return;
			}
			if (lpIner == mi) {   // 登録済み
				return;
			}
			
			// マテリアル
			for (int i=0; i< mi.materialMid.Count; ++i) {
				if (Material.ContainsKey(mi.materialMid[i].var)) {   // 登録済み
					VAR v = Material[ mi.materialMid[i].var ];
					v.mid.dt = mi.materialMid[i].dt;
					v.mid.k  = mi.materialMid[i].k;
					v.mid.mass = mi.materialMid[i].mass;
					v.mid.reg = mi.materialMid[i].reg;
					v.mid.r = mi.materialMid[i].r;
					v.mid.rev = mi.materialMid[i].rev;
					v.mid.scale = mi.materialMid[i].scale;
					v.mid.shift = mi.materialMid[i].shift;
					
					// min and max start as copies of mid, so a variable without material_min or
					// material_max rows behaves as mid at every level.
					v.min.dt = v.mid.dt;
					v.min.k  = v.mid.k;
					v.min.mass = v.mid.mass;
					v.min.reg = v.mid.reg;
					v.min.r = v.mid.r;
					v.min.rev = v.mid.rev;
					v.min.scale = v.mid.scale;
					v.min.shift = v.mid.shift;
					
					v.max.dt = v.mid.dt;
					v.max.k  = v.mid.k;
					v.max.mass = v.mid.mass;
					v.max.reg = v.mid.reg;
					v.max.r = v.mid.r;
					v.max.rev = v.mid.rev;
					v.max.scale = v.mid.scale;
					v.max.shift = v.mid.shift;
					
					v.dt = v.mid.dt;
					v.k  = v.mid.k;
					v.mass = v.mid.mass;
					v.reg = v.mid.reg;
					v.r = v.mid.r;
					v.rev = v.mid.rev;
					v.scale = v.mid.scale;
					v.shift = v.mid.shift;
					
					v.pow = 0;
					v.pos = 0;
					v.vel = 0;
					v.pause = false;
					v.enable = true;
				}
				else {   // 新規
					VAR v = new VAR();
					v.var_sjis = mi.materialMid[i].var;
					v.mid.dt = mi.materialMid[i].dt;
					v.mid.k  = mi.materialMid[i].k;
					v.mid.mass = mi.materialMid[i].mass;
					v.mid.reg = mi.materialMid[i].reg;
					v.mid.r = mi.materialMid[i].r;
					v.mid.rev = mi.materialMid[i].rev;
					v.mid.scale = mi.materialMid[i].scale;
					v.mid.shift = mi.materialMid[i].shift;
					
					v.min.dt = v.mid.dt;
					v.min.k  = v.mid.k;
					v.min.mass = v.mid.mass;
					v.min.reg = v.mid.reg;
					v.min.r = v.mid.r;
					v.min.rev = v.mid.rev;
					v.min.scale = v.mid.scale;
					v.min.shift = v.mid.shift;
					
					v.max.dt = v.mid.dt;
					v.max.k  = v.mid.k;
					v.max.mass = v.mid.mass;
					v.max.reg = v.mid.reg;
					v.max.r = v.mid.r;
					v.max.rev = v.mid.rev;
					v.max.scale = v.mid.scale;
					v.max.shift = v.mid.shift;
					
					v.dt = v.mid.dt;
					v.k  = v.mid.k;
					v.mass = v.mid.mass;
					v.reg = v.mid.reg;
					v.r = v.mid.r;
					v.rev = v.mid.rev;
					v.scale = v.mid.scale;
					v.shift = v.mid.shift;
					
					v.pow = 0;
					v.pos = 0;
					v.vel = 0;
					v.pause = false;
					v.enable = true;
					
					Material.Add( mi.materialMid[i].var , v );
				}
			} // for
			
			// min and max rows only update variables already present, so a name missing from the
			// material block is ignored here.
			for (int i=0; i< mi.materialMin.Count; ++i) {
				if (Material.ContainsKey(mi.materialMin[i].var)) {   // 登録済み
					VAR v = Material[ mi.materialMin[i].var ];
					v.min.dt = mi.materialMin[i].dt;
					v.min.k  = mi.materialMin[i].k;
					v.min.mass = mi.materialMin[i].mass;
					v.min.reg = mi.materialMin[i].reg;
					v.min.r = mi.materialMin[i].r;
					v.min.rev = mi.materialMin[i].rev;
					v.min.scale = mi.materialMin[i].scale;
					v.min.shift = mi.materialMin[i].shift;
				}
			} // for
			
			for (int i=0; i< mi.materialMax.Count; ++i) {
				if (Material.ContainsKey(mi.materialMax[i].var)) {   // 登録済み
					VAR v = Material[ mi.materialMax[i].var ];
					v.max.dt =  mi.materialMax[i].dt;
					v.max.k  =  mi.materialMax[i].k;
					v.max.mass =  mi.materialMax[i].mass;
					v.max.reg =  mi.materialMax[i].reg;
					v.max.r = mi.materialMax[i].r;
					v.max.rev =  mi.materialMax[i].rev;
					v.max.scale =  mi.materialMax[i].scale;
					v.max.shift =  mi.materialMax[i].shift;
				}
			} // for
			
			// 偏角
			for (int i=0; i<mi.inerLR.Count; ++i) {
				// Targets are matched by name and duplicates are skipped. A target moves something
				// only if Material also has that name.
				if (!IsExistInerLR( mi.inerLR[i].target )) {   // 登録されていない
					INER iner = new INER();
					iner.var = mi.inerLR[i].target;
					iner.var_sjis =  mi.inerLR[i].target;
					
					if (lpManage != null) {
						iner.pos = iner.before = lpManage.GetWithOffset( mi.inerLR[i].target );
					}
					else {
						iner.pos = 0;
						iner.before = 0;
					}
					ListLR.Add( iner );
				}
			}
			for (int i=0; i<mi.inerUD.Count; ++i) {
				if (!IsExistInerUD( mi.inerUD[i].target )) {   // 登録されていない
					INER iner = new INER();
					iner.var = mi.inerUD[i].target;
					iner.var_sjis = mi.inerUD[i].target;
					if (lpManage != null) {
						iner.pos = iner.before = lpManage.GetWithOffset( mi.inerUD[i].target );
					}
					else {
						iner.pos = 0;
						iner.before = 0;
					}
					ListUD.Add( iner );
				}
			}
			
			// 慣性の強弱ラベル
			foreach (KeyValuePair<string , List<string>  > key in  mi.inerLV) {
				HashSet<string> list = new HashSet<string>();
				for (int i=0; i<key.Value.Count; ++i) {
					list.Add( key.Value[i] );
				}
				// Dictionary.Add throws if the label is already in ListLV, such as after a second
				// Regist with a different script, unless ClearInertiaLabel ran first.
				ListLV.Add( key.Key , list );
			}
			
			// 連動慣性
			for (int i=0; i<mi.inerDif.Count; ++i) {
				if (!IsExistCooper( mi.inerDif[i].target , mi.inerDif[i].src ) ) {   // 登録されていない
					COOPER c = new COOPER();
					c.target =  mi.inerDif[i].target;
					c.src =  mi.inerDif[i].src;
					c.pow =  mi.inerDif[i].pow;
					// The reciprocal is stored; for example, a script max of 4 gives 0.25, which
					// _DecodeCooper multiplies into each kick.
					c.max =  (1.0f) / mi.inerDif[i].max;
					c.r = 0;
					// 振幅最大値
					if (Material.ContainsKey( mi.inerDif[i].src )) {
						c.r = Material[ mi.inerDif[i].src ].r;
					}
					
					if (lpManage != null) {
						// Starting from the target's current value plus offset means the first
						// _DecodeCooper sees no change and gives no kick.
						c.pos = c.before = lpManage.GetWithOffset( c.target );
					}
					else {
						c.before = 0;
						c.pos = 0;
					}
					c.force = false;
					
					Cooper.Add( c );
				}
			}

			lpIner = mi;
			
			// 現在の慣性レベルを適応
			{
				// The keys are copied first because UpdateInertiaLevel writes InertiaLv[label]
				// during the loop, which would disturb a live enumeration of the dictionary.
				string[] key = new string[ InertiaLv.Count ];
				InertiaLv.Keys.CopyTo( key , 0 );
				foreach (string k in key) {
					UpdateInertiaLevel( k , InertiaLv[k] );
				}
			}
		}

        /****************************************************************
         * リセット処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public void Reset()
		{
			dwBeforeFrame = 0;
		}

        /****************************************************************
         * 計算用関数
         * @note
         *	VarInertiaクラス
         * @param[in]	frame	:	現在のフレーム
         * @param[in]	x	:	新しいX座標
         * @param[in]	y	:	新しいY座標
         ****************************************************************/
        public void Decode(UInt32 frame , float x , float y)
		{
			// 偏角の更新
			if (bEff) {
				fBeforeX = fNowX;
				fBeforeY = fNowY;
				
				fNowX = x;
				fNowY = y;
			}
			else {
				fBeforeX = fNowX = x;
				fBeforeY = fNowY = y;
			}
			
			// アップデートが来たか確認
			bUpdateEff = false;
			
			// リセット
			if (frame == 0) {   // 初回
				// Frame 0 is treated as 1 so that frame - 1 below cannot wrap below zero.
				frame = 1;
			}
			if (dwBeforeFrame == 0) {   // 初回
				// With no previous frame, the last frame is taken as the one just before, which
				// gives exactly one step.
				dwBeforeFrame = frame - 1;
			}
			
			// 偏角の設定
			// 座標変化による振り子の法則値
			for (int i=0; i < ListLR.Count; ++i) {
				_DecodeIner( frame , fBeforeX , fNowX , ListLR[i] );
			}
			for (int i=0; i < ListUD.Count; ++i) {
				_DecodeIner( frame , fBeforeY , fNowY , ListUD[i] );
			}
			
			// 連動変化による振り子の法則値
			_DecodeCooper();
			
			if (frame != dwBeforeFrame) {
				for (int i=0; i< (frame - dwBeforeFrame); ++i) {
					bUpdateEff |= _Decode();
				}
			}
			
			// 変数に適応
			UpdateVar();
			
			dwBeforeFrame = frame;
		}

        /****************************************************************
         * 偏角変更のオン/オフの設定処理
         * @note
         *	VarInertiaクラス
         * @param[in]	enable	:オン/オフ設定
         ****************************************************************/
        public void EnableEff( bool enable )
		{
			if (bEff != enable) {
				for (int i=0; i< ListLR.Count; ++i) {
					if (lpManage != null) {
						ListLR[i].before = ListLR[i].pos = lpManage.GetWithOffset( ListLR[i].var_sjis );
					}
					else {
						ListLR[i].pos = 0;
						ListLR[i].before = 0;
					}
				}
				for (int i=0; i< ListUD.Count; ++i) {
					if (lpManage != null) {
						ListUD[i].before = ListUD[i].pos = lpManage.GetWithOffset( ListUD[i].var_sjis );
					}
					else {
						ListUD[i].pos = 0;
						ListUD[i].before = 0;
					}
				}
				for (int i=0; i< Cooper.Count; ++i) {
					if (lpManage != null) {
						Cooper[i].before = Cooper[i].pos = lpManage.GetWithOffset( Cooper[i].target );
					}
					else {
						Cooper[i].pos = 0;
						Cooper[i].before = 0;
					}
				}
				fBeforeX = fNowX;
				fBeforeY = fNowY;
			}
			bEff = enable;
		}

        /****************************************************************
         * アップデート変数の取得処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public bool IsUpdateEff()
		{
			return bUpdateEff;
		}

        /****************************************************************
         * アップデート変数のクリア処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public void ClearUpdateEff()
		{
			bUpdateEff = false;
		}

        /****************************************************************
         * 慣性変数のポーズ処理
         * @note
         *	VarInertiaクラス
         * @param[in]	var	:	慣性変数
         * @param[in]	pause	:	ポーズ設定
         ****************************************************************/
        public void Pause( string var , bool pause )
		{
			if (Material.ContainsKey( var )) {   // 登録されている
				VAR m = Material[var];
				if (m.pause != pause) {   // 設定が違う
					m.pause=pause;
					m.pos=0;
					m.pow=0;
					m.vel=0;
				}
			}
		}

        /****************************************************************
         * 慣性変数のポーズをリセットする関数
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public void ResetPause()
		{
			foreach (VAR key in Material.Values) {
				if (key.pause) {
					key.pause=false;
					key.pos=0;
					key.pow=0;
					key.vel=0;
				}
			}
		}
		
        /****************************************************************
         * 慣性強弱ラベルを削除する処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public void ClearInertiaLabel()
		{
			ListLV.Clear();
		}

        /****************************************************************
         * 慣性の適応ラベルを削除する処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        public void ClearInertiaEnable()
		{
			ListEnable.Clear();
		}

        /****************************************************************
         * 慣性強弱ラベルを登録する処理
         * @note
         *	VarInertiaクラス
         * @param[in]	label	:	ラベル名
         * @param[in]	var	:	追加する慣性変数
         ****************************************************************/
        public void RegistInertiaLabel( string label , string var )
		{
			// ラベルが登録されているか
			if (!ListLV.ContainsKey( label )) {   // 無い
				HashSet<string> list = new HashSet<string>();
				list.Add( var );
				ListLV.Add( label , list );
			}
			else {
				HashSet<string> list = ListLV[ label ];
				if (!list.Contains( var ) ) {   // 属性が無い
					list.Add( var );
				}
			}
		}

        /****************************************************************
         * 慣性の適応ラベルを登録する処理
         * @note
         *	VarInertiaクラス
         * @param[in]	label	:	ラベル名
         * @param[in]	var	:	追加する慣性変数
         ****************************************************************/
        public void RegistInertiaEnable( string label , string var )
		{
			// ラベルが登録されているか
			if (!ListEnable.ContainsKey( label )) {   // 無い
				HashSet<string> list = new HashSet<string>();
				list.Add( var );
				ListEnable.Add( label , list );
			}
			else {
				HashSet<string> list = ListEnable[ label ];
				if (!list.Contains( var ) ) {   // 属性が無い
					list.Add( var );
				}
			}
		}

        /****************************************************************
         * 慣性レベルの更新処理
         * @note
         *	VarInertiaクラス
         * @param[in]	label	:	ラベル名
         * @param[in]	lv	:	慣性の強弱あたい
         ****************************************************************/
        public void UpdateInertiaLevel( string label , float lv )
		{
			lv = Mathf.Max( 0.0f , Mathf.Min( 2.0f , lv ) );
			
			
			// ラベルと一致するものを更新
			if (!ListLV.ContainsKey( label )) {   // 無い
				// An unknown label returns before the level is stored, so Regist will not reapply
				// it later.
				return;   // 失敗
			}
			
			HashSet<string> list = ListLV[ label ];
			foreach (string v in list) {   // データを動かす
				if (Material.ContainsKey(v)) {   // 登録されている
					VAR m = Material[v];

					if (lv == 1.0f) {
						MATERIAL mid = m.mid;
						m.dt = mid.dt;
						m.k  = mid.k;
						m.mass = mid.mass;
						m.reg  = mid.reg;
						m.r    = mid.r;
					}
					else if (lv < 1.0f) {
						MATERIAL mid = m.mid;
						MATERIAL min = m.min;
						
						m.dt   = (mid.dt - min.dt)*lv + min.dt;
						m.k    = (mid.k - min.k)*lv + min.k;
						m.mass = (mid.mass - min.mass)*lv + min.mass;
						m.reg  = (mid.reg - min.reg)*lv + min.reg;
						m.r    = (mid.r - min.r)*lv + min.r;
					}
					else {
						float add = lv - 1.0f;
						MATERIAL mid = m.mid;
						MATERIAL max = m.max;
						
						m.dt   = (max.dt - mid.dt)*add + mid.dt;
						m.k    = (max.k - mid.k)*add + mid.k;
						m.mass = (max.mass - mid.mass)*add + mid.mass;
						m.reg  = (max.reg - mid.reg)*add + mid.reg;
						m.r    = (max.r - mid.r)*add + mid.r;
					}
					
					m.pow = 0;
					m.pos = 0;
					m.vel = 0;
				}
			}
			
			// 偏角をリセット
			for (int i=0; i< ListLR.Count; ++i) {
				ListLR[i].pos =0;
				ListLR[i].before = 0;
			}
			for (int i=0; i< ListUD.Count; ++i) {
				ListUD[i].pos =0;
				ListUD[i].before = 0;
			}
			for (int i=0; i<Cooper.Count; ++i) {
				Cooper[i].before = 0;
				Cooper[i].pos = 0;
			}
			
			// The clamped value is stored; for example, a request of 3 is remembered as 2.
			if (InertiaLv.ContainsKey( label )) {
				InertiaLv[label] = lv;
			}
			else {
				InertiaLv.Add(label,lv);
			}
		}  // UpdateInertiaLevel

        /****************************************************************
         * 慣性オンオフの更新処理
         * @note
         *	VarInertiaクラス
         * @param[in]	label	:	ラベル名
         * @param[in]	enable	:	慣性の適応オンオフ値
         ****************************************************************/
        public void UpdateInertiaEnable( string label , bool enable )
		{
			// ラベルと一致するものを更新
			if (!ListEnable.ContainsKey( label )) {   // 無い
				return;   // 失敗
			}
			
			HashSet<string> list = ListEnable[ label ];
			foreach (string v in list) {   // データを動かす
				if (Material.ContainsKey(v)) {   // 登録されている
					VAR m = Material[v];
					m.enable = enable;
					m.pow = 0;
					m.pos = 0;
					m.vel = 0;
				}
			}
			
			//　偏角
			for (int i=0; i< ListLR.Count; ++i) {
				ListLR[i].pos =0;
				ListLR[i].before = 0;
			}
			for (int i=0; i< ListUD.Count; ++i) {
				ListUD[i].pos =0;
				ListUD[i].before = 0;
			}
			for (int i=0; i<Cooper.Count; ++i) {
				Cooper[i].before = 0;
				Cooper[i].pos = 0;
			}
		}  // UpdateInertiaEnable

        /****************************************************************
         * 慣性変数の強制動作処理
         * @note
         *	VarInertiaクラス
         * @param[in]	var	:	慣性実数
         ****************************************************************/
        public void ForceInertiaMotion( string var )
		{
			// 連動慣性
			for (int i=0; i<Cooper.Count; ++i) {
				if (Cooper[i].target == var)
				{
					Cooper[i].force = true;
				}
			}
		}

        /****************************************************************
         * 慣性マテリアルを取得する処理
         * @note
         *	VarInertiaクラス
         * @param[in]	var	:	慣性名(LR/UDでも可能)
         * @return
         *	慣性マテリアル
         ****************************************************************/
        public MATERIAL GetMaterial( string var )
		{
			if (!Material.ContainsKey( var )) {   // 登録されていない
				return null;
			}
			return Material[var].mid;
		}
		
        /****************************************************************
         * 座標変化を変数に結合させるための処理
         * @note
         *	VarInertiaクラス
         * @param[in]	frame	:	ステップ値
         * @param[in]	bp	:	以前の座標
         * @param[in]	np	:	現在の座標
         * @param[in]	inn	:	位置設定
         ****************************************************************/
        private void _DecodeIner( UInt32 frame , float bp , float np , INER inn )
		{
			// 変数チェック
			if ( Material.ContainsKey( inn.var_sjis ) ) {
				// With effects off, the entry just follows the coordinate and gives no kick.
				if (!bEff) {
					inn.before = np;
					inn.pos = np;
					return;
				}
				
				inn.before = bp;
				inn.pos = np;
				Material[ inn.var_sjis ].pos -= (inn.pos - inn.before);
			}
		}

        /****************************************************************
         * 連動慣性を計算に結合させる処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        private void _DecodeCooper()
		{
			// 目標値をコピー
			for (int i=0; i< Cooper.Count; ++i) {
				Cooper[i].before = Cooper[i].pos;
				if (!bEff) {
					Cooper[i].pos = Cooper[i].before;
				}
				else {
					Cooper[i].pos = lpManage.GetWithOffset( Cooper[i].target );
				}
			}
			
			// 設定を適応させる
			for (int i=0; i< Cooper.Count; ++i) {
				if (Material.ContainsKey( Cooper[i].src )) {   // このデータ以外存在しないときは無効
					VAR m = Material[ Cooper[i].src ];
					if (Cooper[i].force) {   // 強制
						Cooper[i].before = Cooper[i].pos;
						Cooper[i].force = false;
						
						// A forced kick ignores pow and the actual change; for example, max 0.25
						// and r 10 lower the source position by 2.5.
						float move = Cooper[i].max;
						move *= Cooper[i].r;
						m.pos -= move;
					}
					else
					{   // 非強制
						if (Cooper[i].before != Cooper[i].pos) {   // 位置が変わった
							
							// 動かした分だけ振り子を動かす
							float move = Cooper[i].pos - Cooper[i].before;
							move *= Cooper[i].max;
							move *= Cooper[i].r;
							move *= Cooper[i].pow;
							m.pos -= move;
						}
					}
				}
			}
		}
		
        /****************************************************************
         * 慣性動作処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        private bool _Decode()
		{
			if (lpManage == null) {
				return false;
			}
			
			bool bRet = false;
			if (bEff) {
				// 気持ちいい動き
				foreach (VAR key in Material.Values) {
					if (key.enable) {
						if (key.pause) {
							continue;
						}
						
						// Clamping before the step keeps built-up kicks within plus or minus r.
						// The step itself may carry pos slightly past that limit, so pow can
						// exceed 1 in magnitude.
						key.pos = Mathf.Max( -key.r , Mathf.Min( key.r , key.pos ) );
						
						// A damped spring step that updates velocity before position. For example,
						// with k 10, reg 1, mass 1, dt 0.1, pos -3 and vel 0, a is 30, vel becomes
						// 3 and pos becomes -2.7, so with r 10 pow is -0.27.
						float a = ((-key.k * key.pos)-(key.vel * key.reg))/key.mass;
						key.vel += a * key.dt;
						key.pos += key.vel * key.dt;
						key.pow = key.pos / key.r;
					}
					else {
						key.pos = 0;
						key.pow = 0;
						key.vel = 0;
					}
					
					bRet = true;
				}
			}
			else {
				foreach (VAR key in Material.Values) {
					key.pos = 0;
					key.pow = 0;
					key.vel = 0;
				}
				bRet = true;
			}
			
			return bRet;
		}
		
        /****************************************************************
         * 変数の更新処理
         * @note
         *	VarInertiaクラス
         ****************************************************************/
        private void UpdateVar()
		{
			foreach ( KeyValuePair<string , VAR> key in Material ) {
				float v = key.Value.pow * key.Value.scale;
				if (key.Value.rev) {
					v *= -1;
				}
				
				lpManage.Move( key.Key , v );
			}
		}
		
        /****************************************************************
         * 慣性変数関連の関数
         * @note
         *	VarInertiaクラス
         * @param[in]	t	:	比較する変数
         * @return
         *	既に慣性variに登録されているかどうか
         ****************************************************************/
        private bool IsExistInerLR( string t )
		{
			for (int i=0; i< ListLR.Count; ++i) {
				if (t == ListLR[i].var_sjis) {
					return true;
				}
			}
			
			return false;
		}

        /****************************************************************
         * 慣性変数関連の関数
         * @note
         *	VarInertiaクラス
         * @param[in]	t	:	比較する変数
         * @return
         *	既に慣性variに登録されているかどうか
         ****************************************************************/
        private bool IsExistInerUD( string t )
		{
			for (int i=0; i< ListUD.Count; ++i) {
				if (t == ListUD[i].var_sjis) {
					return true;
				}
			}
			
			return false;
		}

        /****************************************************************
         * 共振変数関連の関数
         * @note
         *	VarInertiaクラス
         * @param[in]	t	:	共振のターゲット
         * @param[in]	s	:	共振のソース
         * @return	結果
         ****************************************************************/
        private bool IsExistCooper( string t ,string s )
		{
			for (int i=0; i< Cooper.Count; ++i) {
				if (t == Cooper[i].target && s == Cooper[i].src) {
					return true;
				}
			}
			
			return false;
		}
	};  // class VarInertia
    /* *************************************************************
	 * VarInertiaクラス
	 * **************************************************************/


    /****************************************************************
     * VarManageクラス
     * @brief
     *	変数管理
     ****************************************************************/
	public class VarManage
	{
		/// <summary>
		/// May be null, in which case reads give 0 or the stored value alone, and Update does
		/// nothing.
		/// </summary>
		private Variable				lpVariable;
		
		/// <summary>
		/// Per-name values that Update writes out: added to the live value for names without a
		/// default, or written as they are for names with one.
		/// </summary>
		private Dictionary<string , float>		VarMap=new Dictionary<string, float>();
		/// <summary>
		/// Defaults that Reset restores. A name present here also makes Update write VarMap's value
		/// without adding the live one.
		/// </summary>
		private Dictionary<string , float>		DefMap=new Dictionary<string, float>();
		
		private bool bUpdate;
		
        /****************************************************************
         * デストラクタ
         * @note
         *	VarManageクラス
         ****************************************************************/
		~VarManage()
		{
		}
		
        /****************************************************************
         * コンストラクタ
         * @note
         *	VarManageクラス
         * @param[in]	v	:	変数クラス
         ****************************************************************/
		public VarManage(Variable v)
		{
			lpVariable = v;
			
			bUpdate = false;
		}

        /****************************************************************
         * クリア処理
         * @note
         *	VarManageクラス
         ****************************************************************/
        public void Clear()
		{
			DefMap.Clear();
			VarMap.Clear();
		}

        /****************************************************************
         * 初期値を設定する処理
         * @note
         *	VarManageクラス
         * @param[in]	var	:	変数
         * @param[in]	p	:	値
         ****************************************************************/
        public void SetDefault( string var , float p )
		{
			// 初期値設定
			if (!DefMap.ContainsKey( var )) {
				DefMap.Add( var , p );
			}
			else {
				DefMap[var] = p;
			}
			
			// 変数登録
			if (!VarMap.ContainsKey( var )) {
				float v = 0;
				if (lpVariable != null) {
					v = lpVariable.GetVariable( var );
				}
				VarMap.Add( var , v );
			}
		}

        /****************************************************************
         * 変数を登録する処理
         * @note
         *	VarManageクラス
         * @param[in]	var	:	変数
         ****************************************************************/
        public void Regist( string var )
		{
			// 変数登録
			if (!VarMap.ContainsKey( var )) {
				float v = 0;
				if (lpVariable != null) {
					v = lpVariable.GetVariable( var );
				}
				VarMap.Add( var , v );
			}
		}

        /****************************************************************
         * 変数値をセットする処理
         * @note
         *	VarManageクラス
         * @param[in]	var	:	変数
         * @param[in]	p	:	値
         ****************************************************************/
        public void Move( string var , float p )
		{
			if ( VarMap.ContainsKey(var) ) {
				VarMap[var] += p;
			}
		}

        /****************************************************************
         * 現在の値を取得する処理
         * @note
         *	VarManageクラス
         * @param[in]	var	:	変数
         * @return	変数の値
         ****************************************************************/
        public float Get( string var )
		{
			if (lpVariable == null) {
				return 0;
			}
			
			return lpVariable.GetVariable( var );
		}
		
        /****************************************************************
         * 加算値を取得する処理
         * @note
         *	VarManageクラス
         * @param[in]	var	:	変数
         * @return	変数の値
         ****************************************************************/
        public float GetWithOffset( string var )
		{
			float add = 0;
			if ( VarMap.ContainsKey( var ) ) {
				add = VarMap[ var ];
			}
			
			if (lpVariable == null) {
				return add;
			}
			
			// GetWithOffset returns the live value plus the stored extra offset; with no Variable, only the
			// offset.
			return lpVariable.GetVariable( var ) + add;
		}

        /****************************************************************
         * 指定した変数を初期に戻す処理
         * @note
         *	VarManageクラス
         * @param[in]	var	:	変数
         ****************************************************************/
        public void Reset( string var )
		{
			// 初期値があるか調べる
			if (!DefMap.ContainsKey( var )) {   // 無い
				if ( VarMap.ContainsKey(var) ) {
					VarMap[var] = 0;
				}
			}
			else {   // ある
				if ( VarMap.ContainsKey(var) ) {   // 更新
					VarMap[var] = DefMap[var];
				}
				else {   // 登録
					VarMap.Add(var,DefMap[var]);
				}
			}
		}

        /****************************************************************
         * 全ての変数を初期にリセットする処理
         * @note
         *	VarManageクラス
         ****************************************************************/
        public void Reset()
		{
			// 全て設定する
			string[] key = new string[ VarMap.Count ];
			VarMap.Keys.CopyTo( key , 0 );
			foreach (string k in key) {
				if (!DefMap.ContainsKey( k )) {   // 無い
					VarMap[k] = 0;
				}
				else {   // ある
					VarMap[k] = DefMap[k];
				}
			}
		}

        /****************************************************************
         * 変数を更新する関数
         * @note
         *	VarManageクラス
         ****************************************************************/
        public bool Update()
		{
			if (lpVariable == null) {
				return false;
			}
			
			bool bRet = false;
			foreach ( KeyValuePair<string , float> key in VarMap ) {
				float now = lpVariable.GetVariableNR( key.Key );
				float def = 0;
				if (!DefMap.ContainsKey( key.Key )) {   // 無い
					// Without a default, the live value on the player (with its pattern shift) is
					// used as the base, so the offset is added on top of it. With a default, the
					// base is 0 and the stored value is written as is.
					def = now;
				}
				
				lpVariable.SetVariableNR( key.Key , key.Value + def );
				bRet = true;
			}
			
			bUpdate = bRet;
			
			return bRet;
		}

        /****************************************************************
         * アップデートがあったか取得する関数
         * @note
         *	VarManageクラス
         * @return	アップデートがあったかどうか
         ****************************************************************/
        public bool IsUpdate()
		{
			return bUpdate;
		}

        /****************************************************************
         * アップデートをクリアする処理
         * @note
         *	VarManageクラス
         ****************************************************************/
        public void ClearUpdate()
		{
			bUpdate = false;
		}
	};  // class VarManage
    /* *************************************************************
	 * VarManageクラス
	 * **************************************************************/


    /****************************************************************
     * VarSplineクラス
     * @brief
     *	スプライン計算
     ****************************************************************/
	public class VarSpline
	{
		private VarManage	lpManage;
		/// <summary>
		/// Supplies the scale of each curve variable; curve variables without a material are
		/// skipped.
		/// </summary>
		private VarInertia	lpIner;
		private InerSpline	lpSpline;
		
		private string sTag;
		private bool bPlay;
		/// <summary>
		/// Makes the first Decode after Play record its frame in dwStart, so curves are sampled
		/// from 0.
		/// </summary>
		private bool bFirst;
		private UInt32 dwStart;
		
		private bool bUpdate;
		
        /****************************************************************
         * デストラクタ
         * @note
         *	VarSplineオブジェクト
         ****************************************************************/
		~VarSpline()
		{
		}

        /****************************************************************
         * コンストラクタ
         * @note
         *	VarSplineオブジェクト
         * @param[in]	VarManage	:	変数管理オブジェクト
         * @param[in]	InerSpline	:	スプラインのスクリプト管理オブジェクト
         * @param[in]	VarInertia	:	VarInertia管理オブジェクト
         ****************************************************************/
        public VarSpline( VarManage manage , InerSpline s , VarInertia iner )
		{
			lpManage = manage;
			lpIner = iner;
			lpSpline = s;
			bPlay = false;
			dwStart = 0;

			bUpdate = false;
		}

        /****************************************************************
         * スプラインのスクリプト管理オブジェクトを設定する処理
         * @note
         *	VarSplineオブジェクト
         * @param[in]	InerSpline	:	スプラインのスクリプト管理オブジェクト
         ****************************************************************/
        public void SetSplineInfo( InerSpline s )
		{
			// Swaps the curve source without changing the play state or the start frame.
			lpSpline = s;
		}

        /****************************************************************
         * Splineの動作開始
         * @note
         *	VarSplineオブジェクト
         * @param[in]	name	:	Splineの制御名
         ****************************************************************/
        public void Play( string name )
		{
			sTag = name;
			bPlay = true;
			bFirst = true;
			dwStart = 0;
			
			bUpdate = false;
		}

        /****************************************************************
         * Splineの動作停止
         * @note
         *	VarSplineオブジェクト
         ****************************************************************/
        public void Stop()
		{
			sTag = "";
			bPlay = false;
		}

        /****************************************************************
         * Spline更新処理
         * @note
         *	VarSplineオブジェクト
         * @param[in]	frame	:	現在のフレーム数
         * @return	アップデートしたかどうか
         ****************************************************************/
        public bool Decode( UInt32 frame )
		{
			if (!bPlay) {
				return false;
			}
			if (lpManage == null) {
				return false;
			}
			if (lpIner == null) {
				return false;
			}
			if (lpSpline == null) {
				return false;
			}
			
			// 開始時間設定
			if (bFirst) {
				dwStart = frame;
				bFirst = false;
			}
			
			UInt32 nframe = frame - dwStart;
			
			// 各変数に値を設定
			string var;
			float pos;
			bool bRet = false;
			// The loop runs until GetPos returns false, taking the i-th curve variable of the tag
			// (counted from 1, as GetPos counts) at the frame count since playback started.
			for (int i=1; lpSpline.GetPos( sTag , i , out var , nframe , out pos ); ++i) {
				VarInertia.MATERIAL m = lpIner.GetMaterial( var );
				if (m == null) {   // 無いので無効
					continue;
				}
				
				// Uses mid's scale from GetMaterial; rev is not applied to curve values.
				float p = pos * m.scale;
				
				// 変数値プラス
				lpManage.Move( var , p );
				
				bRet = true;
			}
			
			// Reflects only this call, so a Decode that moved nothing clears the flag.
			bUpdate = bRet;
			
			return bRet;
		}

        /****************************************************************
         * アップデートフラグの取得処理
         * @note
         *	VarSplineオブジェクト
         * @return	アップデートしたかどうか
         ****************************************************************/
        public bool IsUpdate()
		{
			return bUpdate;
		}

        /****************************************************************
         * アップデートフラグをクリアする処理
         * @note
         *	VarSplineオブジェクト
         ****************************************************************/
        public void ClearUpdate()
		{
			bUpdate = false;
		}
	}
}  // namespace
