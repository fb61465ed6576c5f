/*
 * Holds the emote settings shared through the EmoteConfig singleton. Per character, it keeps
 * switches for motion, expression differences, inertia, blinking, lip sync and fade behaviour. It
 * also keeps label-keyed inertia levels and inertia enable flags. Characters are registered under
 * lowercase ids and later found from a file name by prefix match, with an unregistered default as
 * the fallback. The settings round-trip to emote.json in the save folder through the serializable
 * Setting class, which copies values only into entries that already exist, so characters and
 * labels must be registered before LoadSetting. Changes to the inertia maps raise update flags
 * that stay set until ClearUpdate, which MotionView calls at the end of each draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalraDor;
using DalraDor.Config;
using DalraDor.Save;
using UnityEngine;

namespace DalraDor.Emote
{
    /// <summary>
    /// One instance is shared through SingletonClass; MotionView and Setting both read and write it
    /// via SingletonClass&lt;EmoteConfig&gt;.Instance.
    /// </summary>
    public class EmoteConfig : SingletonClass<EmoteConfig>
    {
        public EmoteConfig() {}

        /// <summary>
        /// The four per-character effect switches; Setting saves them as effDif, effInertia,
        /// effBlink and effLip.
        /// </summary>
        public class Eff
        {
            public bool  dif;
            public bool  iner;
            public bool  blink;
            public bool  lip;
        };
        /// <summary>
        /// ResetChSetting sets lv to 100, and Setting does not save it, so a loaded file leaves it
        /// at that value.
        /// </summary>
        public class Inertia
        {
            public int lv;              //!< 慣性レベル
        }
        /// <summary>
        /// eff and inertia are created with the object so ResetChSetting and the Enable methods can
        /// write their fields without null checks.
        /// </summary>
        public class ChSetting
        {
            public bool       motion;
            public Eff        eff = new Eff();
            public bool       eff_to_fade;
            public Inertia    inertia = new Inertia();
        }
        /// <summary>
        /// Keys are lowercase because RegistCharacter lowers them; SearchChSetting compares against
        /// lowered file names, so a key added directly in mixed case would not match.
        /// </summary>
        public Dictionary<string, ChSetting> chSetting = new Dictionary<string, ChSetting>();     //!< 個別設定
        /// <summary>
        /// Returned by SearchChSetting when no key matches. It is not stored in chSetting, so the
        /// Enable methods, Reset and the saved file never touch it; only Initialize resets it.
        /// </summary>
        private ChSetting Default = new ChSetting();     //!< 未登録

        /// <summary>
        /// Keys are labels added through ApendInertiaLevel; SetInertiaLevel ignores labels that are
        /// not already present.
        /// </summary>
        public Dictionary<string, int> InertiaLevel = new Dictionary<string, int>();             //!< 慣性レベル管理
        /// <summary>
        /// Missing labels read as enabled in GetInertiaEnable, and SetInertiaEnable ignores labels
        /// not added through ApendInertiaEnable.
        /// </summary>
        public Dictionary<string, bool> InertiaEnable = new Dictionary<string, bool>();          //!< 慣性有効無効設定

        /// <summary>
        /// Read by MotionView.Draw to decide whether banks take turns; Setting does not save it, so
        /// it starts false after Initialize or Reset.
        /// </summary>
        public bool bInterleaving;
        /// <summary>
        /// Cleared only by ClearUpdate.
        /// </summary>
        private bool bUpdateInertiaLevel;    //!< 慣性レベルを更新したらこのフラグON
        private bool bUpdateInertiaEnable;  //!< 慣性有効無効を更新したらこのフラグON
        private bool bEnable;
        private string sPath;

        /// <summary>
        /// Must run before LoadSetting or SaveSetting, because it sets the folder that
        /// GetConfigFile builds on. Registered characters keep their current settings; only Default
        /// and the inertia values are reset.
        /// </summary>
        public void Initialize()
        {
            this.sPath = SingletonClass<ConfigData>.Instance.SaveFolder + "/";
            this.bEnable = true;
            this.bInterleaving = false;
            ResetChSetting(this.Default);
            // The keys are copied to a list so the loop does not enumerate the dictionary it is
            // writing to.
            foreach (string key in new List<string>(InertiaLevel.Keys))
            {
                InertiaLevel[key] = 100;
            }
            foreach (string key in new List<string>(InertiaEnable.Keys))
            {
                InertiaEnable[key] = true;
            }
            bUpdateInertiaLevel = true;    // v106　デフォルト時に明示的に更新したことを通知する
            // Raised so that readers of GetUpdateInertiaEnable see the reset before the next
            // ClearUpdate.
            bUpdateInertiaEnable = true;
        }

        /// <summary>
        /// Duplicate ids, including ones that differ only in case, are ignored, so a second
        /// registration never overwrites stored settings.
        /// </summary>
        public void RegistCharacter(string id)
        {
            string key = id.ToLower();
            if(!this.chSetting.ContainsKey(key))
            {
                ChSetting chset = new ChSetting();
                this.ResetChSetting(chset);
                this.chSetting.Add(key, chset);
            }
        }

        /// <summary>
        /// Reads emote.json and hands the parsed Setting to ExportSetting, which fills in
        /// registered characters and labels only. Returns false if the file has no content, if
        /// parsing yields null, or if anything throws.
        /// </summary>
        public bool LoadSetting()
        {
            string filename = GetConfigFile();
            try
            {
                using (var sio = SaveIO.Create(null, SaveIO.AccessMode.ReadWrite))
                {
                    string value = sio.ReadString(filename, true);
                    if (value == null) return false;
                    // JsonUtility fills a new Setting; fields absent from the JSON keep the
                    // defaults declared in the Setting classes.
                    Setting sys = JsonUtility.FromJson<Setting>(value);
                    if (sys != null)
                    {
                        sys.ExportSetting();
                        return true;
                    }
                }
            }
            catch
            {
            }
            // Reached on a null parse result or after any exception, which the empty catch
            // swallows.
            return false;
        }

        /// <summary>
        /// Takes a fresh snapshot of every registered character and inertia label through
        /// MakeSetting and writes it as JSON; returns the result of WriteString.
        /// </summary>
        public bool SaveSetting()
        {
            string filename = GetConfigFile();
            Setting sys = new Setting();
            sys.MakeSetting();
            string str = JsonUtility.ToJson(sys);
            if (str != null)
            {
                using (SaveIO sio = SaveIO.Create(null, SaveIO.AccessMode.ReadWrite))
                {
                    return sio.WriteString(filename, str, true);
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Before Initialize sPath is null, and concatenation then yields just "emote.json".
        /// </summary>
        private string GetConfigFile()
        {
            return this.sPath + "emote.json";
        }

        /// <summary>
        ///《サーチ》設定検索
        /// </summary>
        /// <param name="file">File</param>
        public ChSetting SearchChSetting(string file)
        {
            // The file name is lowered to match the lowercase keys. Each key is compared over the
            // shorter of the two lengths. For example, key "abc" and file "dir/ABCD.psb" give s =
            // "abcd.psb" and n = 3, so "abc" matches.
            string s = Path.GetFileName(file).ToLower();
            int len = s.Length;
            foreach (var kv in this.chSetting)
            {
                // Because the compare length is the shorter length, a shorter file name also
                // matches: key "abcdef" with s = "ab" compares "ab" and matches. An empty name
                // matches whichever entry the dictionary enumerates first.
                int n = Mathf.Min(kv.Key.Length, len);
                if (kv.Key.StartsWith(s.Substring(0, n)))
                    return kv.Value;    // 先方一致する
            }
            return this.Default;
        }

        /// <summary>
        ///〈直接設定〉モーション処理を有効にする (true）/ 無効にする (false)
        /// </summary>
        /// <param name="e">有効 (true）/ 無効 (false)</param>
        public void EnableMotion(bool e)
        {
            // This and the other Enable methods change only registered characters; Default keeps
            // its values.
            foreach (var key in this.chSetting.Keys)
                this.chSetting[key].motion = e;
        }

        /// <summary>
        ///〈直接設定〉表情の変更を有効にする (true）/ 無効にする (false)
        /// </summary>
        ///<param name="e">有効 (true）/ 無効 (false)</param>
        public void EnableDif(bool e)
        {
            foreach (var key in this.chSetting.Keys)
                this.chSetting[key].eff.dif = e;
        }

        /// <summary>
        ///〈直接設定〉慣性の表情の変更を有効にする (true）/ 無効にする (false)
        /// </summary>
        ///<param name="e">有効 (true）/ 無効 (false)</param>
        public void EnableInertia(bool e)
        {
            foreach (var key in this.chSetting.Keys)
                this.chSetting[key].eff.iner = e;
        }

        /// <summary>
        ///〈直接設定〉目パチの変更を有効にする (true）/ 無効にする (false)
        /// </summary>
        ///<param name="e">有効 (true）/ 無効 (false)</param>
        public void EnableBlink(bool e)
        {
            foreach (var key in this.chSetting.Keys)
                this.chSetting[key].eff.blink = e;
        }

        /// <summary>
        ///〈直接設定〉口パクの変更を有効にする (true）/ 無効にする (false)
        /// </summary>
        ///<param name="e">有効 (true）/ 無効 (false)</param>
        public void EnableLip(bool e)
        {
            foreach (var key in this.chSetting.Keys)
                this.chSetting[key].eff.lip = e;
        }

        /// <summary>
        ///〈直接設定〉前のモーション終了の時に次のモーションに以て、フェードなしで即時に切り替える (false) / 前のモーション終了の時に次のモーションにフェード中がある場合にフェードする (true)
        /// </summary>
        ///<param name="e">有効 (true）/ 無効 (false)</param>
        public void SetMotToFade(bool e)
        {
            foreach (var key in this.chSetting.Keys)
                this.chSetting[key].eff_to_fade = e;
        }

        /// <summary>
        /// 設定した慣性レベルをマップへ書き込む
        /// </summary>
        /// <param name="label">ラベル名</param>
        /// <param name="lv">慣性レベル</param>
        public void SetInertiaLevel(string label, int lv)
        {
            // Clamps to 0..200 before storing, so 250 becomes 200 and -5 becomes 0. An unknown
            // label changes nothing and raises no flag.
            lv = Mathf.Max(0, Mathf.Min(lv, 200));
            if (this.InertiaLevel.ContainsKey(label))
            {
                this.InertiaLevel[label] = lv;
                this.bUpdateInertiaLevel = true;    // v104
            }
        }

        /// <summary>
        /// 設定した慣性有効無効管理をマップへ書き込む
        /// </summary>
        /// <param name="label">ラベル名</param>
        /// <param name="enable">慣性有効無効</param>
        public void SetInertiaEnable(string label, bool enable)
        {
            if (this.InertiaEnable.ContainsKey(label))
            {
                this.InertiaEnable[label] = enable;
                this.bUpdateInertiaEnable = true;   // v105
            }
        }

        /// <summary>
        ///〈読み出し〉モーション処理を有効にする (true） / 無効にする (false)
        /// </summary>
        /// <returns>有効 (true）/ 無効 (false)</returns>
        public bool IsEnableMotion()
        {
            // This and the other Is/Get readers return true if at least one registered character
            // has the switch on, and false when no characters are registered.
            foreach (var ch in this.chSetting.Values)
                if (ch.motion)
                    return true;
            return false;
        }

        /// <summary>
        ///〈読み出し〉差分効果を有効にする (true） / 無効にする (false)
        /// </summary>
        ///<returns>有効 (true）/ 無効 (false)</returns>
        public bool IsEnableDif()
        {
            foreach (var ch in this.chSetting.Values)
                if (ch.eff.dif)
                    return true;
            return false;
        }

        /// <summary>
        ///〈読み出し〉慣性の差分効果を有効にする (true） / 無効にする (false)
        /// </summary>
        ///<returns>有効 (true）/ 無効 (false)</returns>
        public bool IsEnableInertia()
        {
            foreach(var ch in this.chSetting.Values)
                if(ch.eff.iner)
                    return true;
            return false;
        }

        /// <summary>
        ///〈読み出し〉目パチを有効にする (true） / 無効にする (false)
        /// </summary>
        ///<returns>有効 (true）/ 無効 (false)</returns>
        public bool IsEnableBlink()
        {
            foreach (var ch in this.chSetting.Values)
                if (ch.eff.blink)
                    return true;
            return false;
        }

        /// <summary>
        ///〈読み出し〉口パクを有効にする (true） / 無効にする (false)
        /// </summary>
        ///<returns>有効 (true）/ 無効 (false)</returns>
        public bool IsEnableLip()
        {
            foreach (var ch in this.chSetting.Values)
                if (ch.eff.lip)
                    return true;
            return false;
        }

        /// <summary>
        /// 〈読み出し〉前のモーション終了の時に次のモーションに以て、フェードなしで即時に切り替える (false) / 前のモーション終了の時に次のモーションにフェード中がある場合にフェードする (true)
        /// </summary>
        /// <returns>有効 (true）/ 無効 (false)</returns>
        public bool GetMotToFade()
        {
            foreach (var ch in this.chSetting.Values)
                if (ch.eff_to_fade)
                    return true;
            return false;
        }

        /// <summary>
        /// マップから慣性レベルを取得する
        /// </summary>
        /// <param name="label">ラベル名</param>
        public int GetInertiaLevel(string label)
        {
            // Unknown labels read as the default level 100, the same value ApendInertiaLevel
            // stores.
            if (this.InertiaLevel.ContainsKey(label))
                return this.InertiaLevel[label];
            else
                return 100;
        }

        /// <summary>
        /// マップから慣性有効無効管理を取得する
        /// </summary>
        /// <param name="label">ラベル名</param>
        public bool GetInertiaEnable(string label)
        {
            // True when the label is missing, so unregistered labels behave as enabled.
            return this.InertiaEnable.ContainsKey(label) == false || this.InertiaEnable[label];
        }

        /// <summary>
        ///〈読み出し〉インターリーブを有効にする (true） / 無効にする (false)
        /// </summary>
        /// <returns>有効 (true）/ 無効 (false)</returns>
        public bool IsInterleaving()
        {
            return this.bInterleaving;
        }

        /// <summary>
        ///〈直接設定〉インターリーブを有効にする (true） / 無効にする (false)
        /// </summary>
        /// <param name="f">有効 (true）/ 無効 (false)</param>
        public void SetInterleaving(bool f)
        {
            this.bInterleaving = f;
        }

        /// <summary>
        ///〈初期化〉設定を初期化する
        /// </summary>
        public void Reset()
        {
            // Unlike Initialize, this raises neither update flag and leaves Default and the save
            // path untouched.
            foreach(var key in this.chSetting.Keys)
            {
                this.ResetChSetting(this.chSetting[key]);
            }
            this.bInterleaving = false;
            foreach (string key in new List<string>(InertiaLevel.Keys))
            {
                InertiaLevel[key] = 100;
            }
            foreach (string key in new List<string>(InertiaEnable.Keys))
            {
                InertiaEnable[key] = true;
            }
        }

        /// <summary>
        /// 慣性レベルマップへ追加する
        /// </summary>
        /// <param name="label">ラベル名</param>
        public void ApendInertiaLevel(string label)
        {
            // An existing label keeps its level, and the flag is raised only when a label is
            // actually added.
            if (this.InertiaLevel.ContainsKey(label) == false)
            {
                this.InertiaLevel.Add(label, 100);  // 初期値：100
                this.bUpdateInertiaLevel = true;    // v104
            }
        }

        /// <summary>
        /// 慣性有効無効管理マップへ追加する
        /// </summary>
        /// <param name="label">ラベル名</param>
        public void ApendInertiaEnable(string label)
        {
            // An existing label keeps its value; a new one starts enabled and raises the flag.
            if (this.InertiaEnable.ContainsKey(label) == false)
            {
                this.InertiaEnable.Add(label, true);    // 初期値：true
                this.bUpdateInertiaEnable = true;   // v105
            }
        }

        /// <summary>
        /// 慣性レベルマップにラベルが存在するかどうか判定を行う
        /// </summary>
        /// <param name="label">ラベル名</param>
        /// <returns>存在 (true)・存在しない (false)</returns>
        public bool IsExistInertiaLevel(string label)
        {
            return this.InertiaLevel.ContainsKey(label);
        }

        /// <summary>
        /// 慣性有効無効管理マップにラベルが存在するかどうか判定を行う
        /// </summary>
        /// <param name="label">ラベル名</param>
        /// <returns>存在 (true)・存在しない (false)</returns>
        public bool IsExistInertiaEnable(string label)
        {
            return this.InertiaEnable.ContainsKey(label);
        }

        /// <summary>
        /// Dictionary型 慣性レベルマップを返す
        /// </summary>
        public Dictionary<string, int> GetInertiaLevelMap()
        {
            // Returns the live dictionary, so writes through it skip the 0..200 clamp and do not
            // raise the update flag.
            return this.InertiaLevel;
        }

        /// <summary>
        /// Dictionary型 慣性有効無効管理マップを返す
        /// </summary>
        public Dictionary<string, bool> GetInertiaEnableMap()
        {
            return this.InertiaEnable;
        }

        /// <summary>
        /// 慣性レベルマップが直接更新されたかどうか
        /// </summary>
        public bool GetUpdateInertiaLevel()
        {
            // Stays true from the change until ClearUpdate, which MotionView.Draw calls at the end
            // of every draw.
            return this.bUpdateInertiaLevel;
        }

        /// <summary>
        /// 慣性有効無効管理マップが直接更新されたかどうか
        /// </summary>
        public bool GetUpdateInertiaEnable()
        {
            return this.bUpdateInertiaEnable;
        }

        /// <summary>
        /// フラグのクリア
        /// </summary>
        public void ClearUpdate()
        {
            // Clears both flags together, so each flag marks changes made since the last draw.
            this.bUpdateInertiaLevel = false;
            this.bUpdateInertiaEnable = false;
        }

        /// <summary>
        /// These values match the field initialisers of the saved ChSetting class, so a character
        /// missing from the file ends up with the same values it would load.
        /// </summary>
        private void ResetChSetting(ChSetting ch)
        {
            ch.motion = true;
            ch.eff.dif = true;
            ch.eff.iner = true;
            ch.eff.blink = true;
            ch.eff.lip = true;
            ch.eff_to_fade = false;
            ch.inertia.lv = 100;
        }
    }
}
