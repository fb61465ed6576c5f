/*
 * Manages numbered banks, each holding a CharaSet of characters, on top of view data loaded from
 * ViewInfo.dat. Construction loads that data, which registers character headers with the
 * EmoteConfig singleton, and then loads saved emote settings so they reach those registered
 * entries. Set parses a name string into profile, character, difference and motion parts, creates
 * the bank if needed, and loads files, character and motion in turn. Size, stencil, wait command
 * and blink or lip configuration are kept here and pushed to existing banks and to banks created
 * later. Draw renders every bank each call, or, when interleaving is on and every bank allows it,
 * spreads the banks across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ProtoBuf;
using DalraDor.Save;
using DalraDor.File;

namespace DalraDor.Emote
{
    public class MotionView
    {
        /// <summary>
        /// Holds the CharaSet for one bank number.
        /// </summary>
        private class BANKINFO
        {
            public CharaSet lpch;
        };

        private int dwWidth;
        private int dwHeight;
        private ViewInfo lpViewInfo;
        /// <summary>
        /// Bank number to bank. Entries are created lazily by MakeBank or Set and removed by Erase
        /// or Dispose.
        /// </summary>
        private Dictionary<int,BANKINFO> mBank = new Dictionary<int, BANKINFO>();
        /// <summary>
        /// Stencil value given to each new CharaSet and pushed to existing ones by SetStencil.
        /// </summary>
        private int lpDepth;

        private bool bFixFramerate;     //!< フレームレート固定
        private bool bFlipPriority;     //!< 表示の境界条件
        /// <summary>
        /// Written by the single-bank Draw when interleaving draws that bank.
        /// </summary>
        private uint dwDrawnFrame;      //!< 表示済みフレーム

        private bool bApendPath;
        /// <summary>
        /// Set after a single-bank Draw, Redraw and ResetDevice; the next Draw or Redraw calls
        /// SetMaskMode with bMaskMode and clears it.
        /// </summary>
        private bool bReset;
        private bool bMaskMode;         //!< V105 基本はワークアラウンド

        /// <summary>
        /// Applied to banks created afterwards, as well as pushed to existing ones by
        /// EnableWaitCommand.
        /// </summary>
        private bool bWaitCommand;      //!< V106
        /// <summary>
        /// Reapplied to the bank on every MakeBank and Set call, as is bConfigLip.
        /// </summary>
        private bool bConfigBlink;  //!< V106
        private bool bConfigLip;    //!< V106
        
        /// <summary>
        /// The order matters: LoadInfoFromFile registers character headers with EmoteConfig before
        /// LoadSetting, because ExportSetting copies saved values only into registered entries.
        /// </summary>
        public MotionView(string cnf, bool apend_path, bool mode)
        {
            var config = SingletonClass<EmoteConfig>.Instance;

            // 1.07
            this.lpViewInfo = LoadInfoFromFile();
            // Size stays 0x0 until SetSize. Banks created earlier get 0x0 and are updated when
            // SetSize runs.
            this.dwWidth = 0;
            this.dwHeight = 0;
            this.bFixFramerate = false;
            this.bFlipPriority = false;
            this.dwDrawnFrame = 0;

            config.LoadSetting();
            this.lpDepth = 0;
            this.bApendPath = apend_path;
            this.bReset = false;
            this.bWaitCommand = false;
            this.bConfigBlink = true;
            this.bConfigLip = true;
            this.bMaskMode = mode;
        }

        /// <summary>
        /// Clears every bank, as Erase does, and saves the emote settings each time a view is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (BANKINFO k in mBank.Values)
                (k.lpch).Clear();
            mBank.Clear();
            // Set and MakeBank read lpViewInfo, so they must not be called after Dispose.
            this.lpViewInfo = null;
            SingletonClass<EmoteConfig>.Instance.SaveSetting();
        }

        // viewinfoデータをロードする
        public ViewInfo LoadInfoFromFile()
        {
            // バッファへ読み込む
            byte[] ary = SingletonClass<FileManager>.Instance.ReadBytes("M2CONFIG", "ViewInfo.dat");
            // When the file can't be read, the view has no ViewInfo, and GetWindowSize falls back
            // to 640x480.
            if (ary == null)
                return null;

            ViewInfo info = null;
            using(var stream = new MemoryStream(ary))
            {
                SetBoost();
                info = Serializer.Deserialize<ViewInfo>(stream);
                // An empty ViewInfo is returned without the table references or character
                // registration below.
                if (info == null)
                    return new ViewInfo();

                // デシリアライズされたデータ構造に、作成済みのマップテーブルを参照するよう状態を更新する
                info.ReferencePatternTable();
                info.ReferenceInertiaTable();   // 慣性マップの参照
                info.ReferenceBlinkLipTable();  // 目パチ口パクマップ参照
                info.RegistInertiaLabel();      // 慣性ラベル登録
                // The magnification is copied into a static field, so it applies process-wide, not
                // only to this view.
                ViewInfo.ScreenMag = info.screenMag;
                this.RegistCharacter(info);
                ResetBoost();
            }
            return info;
        }

        /// <summary>
        /// Stores the size for banks created later and pushes it to every existing bank.
        /// </summary>
        public void SetSize(int w, int h)
        {
            dwWidth = w;
            dwHeight = h;
            foreach(BANKINFO k in mBank.Values)
                (k.lpch).SetSize(w, h);
        }

        public ViewInfo GetViewInfo()
        {
            return lpViewInfo;
        }

        /// <summary>
        /// Creates the bank on first use with the stored size, stencil and wait command, and the
        /// ViewInfo fade frame and spline data. The subbank is then made and blink and lip config
        /// reapplied. It always returns true.
        /// </summary>
        public bool MakeBank(int bank, int subbank)
        {
            CharaSet lpch = null;
            if (mBank.ContainsKey(bank))
                lpch = mBank[bank].lpch;
            else
            {
                BANKINFO info = new BANKINFO();
                // Set builds a bank the same way, so any change here has to be repeated there.
                info.lpch = new CharaSet(this, dwWidth, dwHeight, lpViewInfo.GetDefaultFadeFrame(), lpViewInfo.GetSplineInfo());
                lpch = info.lpch;
                mBank.Add(bank, info);
                (info.lpch).SetStencil(lpDepth);
                (info.lpch).EnableWaitCommand(this.bWaitCommand);
            }

            if (lpch != null)
            {
                lpch.MakeBank(subbank);
                lpch.ConfigBlink(bConfigBlink);
                lpch.ConfigLip(bConfigLip);
            }

            return true;
        }

        /// <summary>
        /// Name format is "profile,chara,dif...:motion". For example, "p,c,smile,eye:walk" gives
        /// part [p, c, "0"], dif [smile, eye] and motPart "walk". It returns false when the profile
        /// is unknown, when FlipPriority is on, or when loading the file, character or motion
        /// fails.
        /// </summary>
        public bool Set(int bank, int subbank, string name, bool eff)
        {
            List<string> part = new List<string>();
            List<string> dif = new List<string>();
            string motPart;

            DivName(name, part, dif, out motPart);
            
            if (part.Count < 3)
                return false;
            // part[0] selects the profile; part[1] then picks the character's psb files, name,
            // motion and difference data inside it.
            Profile profile = lpViewInfo.GetProfile(part[0]);
            if (profile == null)
            {
                return false;
            }

            List<string>  psbname = new List<string>();
            profile.GetPsbName(part[1], psbname);
            string chara;
            profile.GetCharaName(part[1], out chara);
            string mot;
            profile.GetMotionName(part[1], motPart, out mot);
            
            CharaSet lpch = null;
            if (mBank.ContainsKey(bank))
                lpch = mBank[bank].lpch;
            else
            {
                BANKINFO info = new BANKINFO();
                info.lpch = new CharaSet(this, dwWidth, dwHeight, lpViewInfo.GetDefaultFadeFrame(), lpViewInfo.GetSplineInfo());
                lpch = info.lpch;
                mBank.Add(bank, info);
                (info.lpch).SetStencil(lpDepth);
                (info.lpch).EnableWaitCommand(this.bWaitCommand);
            }

            if (lpch != null)
            {
                lpch.MakeBank(subbank);
                lpch.ConfigBlink(this.bConfigBlink);
                lpch.ConfigLip(this.bConfigLip);
                Character ch = lpch.GetCharacter(subbank);
                DifInfo difinfo = profile.GetDifInfo(part[1], part[2]);
                DifInfo bodyinfo = profile.GetBodyInfo(part[1], part[2]);
                if (ch != null)
                    ch.SetDifInfo(difinfo, bodyinfo);
                
                // With FlipPriority on, the bank and subbank are still created and given their
                // difference info, but nothing is loaded and Set returns false.
                if (bFlipPriority == false)
                {
                    string file = "";
                    int nFile = psbname.Count;
                    for (int i = 0; i < nFile; i++)
                    {
                        // With bApendPath, each psb name is joined to sPsbPath and given sPsbExt.
                        // For example, "a.x" with path "psb" and extension ".psb" becomes
                        // psb/a.psb.
                        if (this.bApendPath)
                        {
                            file = Path.Combine(lpViewInfo.sPsbPath, psbname[i]);
                            file = Path.ChangeExtension(file, lpViewInfo.sPsbExt);
                        }
                        else
                            file = psbname[i];
                        // Entries are rewritten in place so SetFile receives the final paths.
                        // After the loop, file holds the last entry, or "" when there are no psb
                        // names, and that value is passed to CheckFade.
                        psbname[i] = file;
                    }
                    lpch.CheckFade(subbank, file, chara, mot, dif);
                    bool b;
                    // Each step runs only if the one before succeeded, and b keeps the result of
                    // the last step tried, so any failure makes Set return false.
                    if (b = lpch.SetFile(subbank, psbname))
                    {
                        if (b = lpch.SetCharacter(subbank, part[1], chara))
                        {
                            if (b = lpch.PlayMotion(subbank, mot))
                            {
                                // PlayDifMotion's flag is true only when a motion name was
                                // resolved.
                                if (!string.IsNullOrEmpty(mot))
                                    ch.PlayDifMotion(mot, true);
                                else
                                    ch.PlayDifMotion(mot, false);
                                if (ch != null)
                                    ch.SetDif(dif, eff);
                            }
                        }
                    }
                    if (b == false)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike Set, this needs the bank to exist already. It still returns true when the subbank
        /// has no character. An empty name applies an empty difference list.
        /// </summary>
        public bool SetBody(int bank, int subbank, string name, bool eff)
        {
            List<string> dif = new List<string>();

            DivName(name, dif);
            CharaSet lpch = null;
            
            if (mBank.ContainsKey(bank))
                lpch = mBank[bank].lpch;
            else
                return false;

            if (lpch != null)
            {
                Character ch = lpch.GetCharacter(subbank);
                if(ch != null)
                    ch.SetBodyDif(dif, eff, false);
            }

            return true;
        }

        /// <summary>
        /// Joins the body's default differences with commas, so ["a", "b"] becomes "a,b". name
        /// stays "" when the bank, character or body info is missing.
        /// </summary>
        public void GetBodyDef(int bank, int subbank, out string name)
        {
            name = "";
            CharaSet lpch = null;
            
            if (mBank.ContainsKey(bank))
                lpch = mBank[bank].lpch;

            if (lpch != null)
            {
                Character ch = lpch.GetCharacter(subbank);
                if(ch != null)
                {
                    DifInfo info = ch.GetBodyInfo();
                    if (info != null)
                    {
                        List<string> arr = new List<string>();
                        info.GetDefaultDif(arr);
                        for (int i = 0; i < arr.Count; i++)
                        {
                            if (i != 0)
                                name += ",";
                            name += arr[i];
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// The CharaSet is cleared before the entry is removed; returns false for unknown banks.
        /// </summary>
        public bool Erase(int bank)
        {
            if (mBank.ContainsKey(bank))
            {
                mBank[bank].lpch.Clear();
                mBank.Remove(bank);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only subbank 0's player object is returned.
        /// </summary>
        public GameObject GetPlayer(int bank)
        {
            if (mBank.ContainsKey(bank))
            {
                Character ch = (mBank[bank].lpch).GetCharacter(0);
                if (ch != null)
                    return ch.playerObject;
            }
            return null;
        }

        /// <summary>
        /// Draws all banks. Interleaving is used only when EmoteConfig enables it and every bank
        /// reports IsEnableInterleave; otherwise each bank is drawn and advanced. Returns true if
        /// any DrawModel call returned true.
        /// </summary>
        public bool Draw(uint frame, uint lipframe, bool _base, bool draw)
        {
            bool f = false;

            if (bReset)
            {
                SetMaskMode(bMaskMode);
                bReset = false;
            }

            bool bForce = false;
            if(SingletonClass<EmoteConfig>.Instance != null)
                bForce = SingletonClass<EmoteConfig>.Instance.IsInterleaving();
            // A single bank that disallows interleaving switches the whole call back to drawing
            // every bank.
            foreach (BANKINFO k in mBank.Values )
            {
                if (k.lpch.IsEnableInterleave()==false) 
                {
                    bForce = false;   // 一つでも禁止があるならば各キャラクター個別の割り振りにする
                    break;
                }
            }

            // Interleaved: banks already drawn are advanced, and the first pending bank is drawn,
            // advanced, and ends the loop. With banks A, B and C where only A reports IsDrawn,
            // this call advances A, draws B, and leaves C for a later call.
            foreach(BANKINFO k in mBank.Values)
            {
                if(bForce==true)
                {
                    if(!k.lpch.IsDrawn())
                    {
                        f |= k.lpch.DrawModel(frame, lipframe, _base, draw);
                        k.lpch.NextFrame();
                        break;
                    }
                    else
                    {
                        k.lpch.NextFrame();
                    }
                }
                else
                {
                    f |= k.lpch.DrawModel(frame, lipframe, _base, draw);
                    k.lpch.NextFrame();
                }
            }

            // Once no bank is pending, ClearDraw on every bank starts the next round of turns.
            if (bForce)    // 一括した場合の終了判定
            {
                bool rest = false;
                foreach (BANKINFO k in mBank.Values)
                {
                    if (!k.lpch.IsDrawn())
                    {
                        rest = true;
                        break;
                    }
                }
                if(!rest)   // 全部描いた場合
                {
                    foreach(BANKINFO k in mBank.Values)
                        k.lpch.ClearDraw();
                }
            }

            // The inertia update flags are cleared after every draw, so they mark only changes
            // made since the previous draw.
            if(SingletonClass<EmoteConfig>.Instance != null)
                SingletonClass<EmoteConfig>.Instance.ClearUpdate();

            return f;
        }

        /// <summary>
        /// Draws one bank. Without interleaving, it draws the bank and clears its drawn state at
        /// once. With interleaving, it draws the bank only if it hasn't had its turn, and resets
        /// all banks once every bank has been drawn. This overload never calls NextFrame.
        /// </summary>
        public bool Draw(int bank, uint frame, uint lipframe, bool _base, bool draw)
        {
            bool f = false;
            
            if (bReset)
            {
                SetMaskMode(bMaskMode);
                bReset = false;
            }

            bool bForce = false;
            if(SingletonClass<EmoteConfig>.Instance != null)
                bForce = SingletonClass<EmoteConfig>.Instance.IsInterleaving();
            // The per-bank check runs only when interleaving is enabled; any bank that disallows
            // it turns it off for this call.
            if (bForce)
            {
                foreach (BANKINFO k in mBank.Values )
                {
                    if (k.lpch.IsEnableInterleave()==false) 
                    {
                        bForce = false;   // 一つでも禁止があるならば各キャラクター個別の割り振りにする
                        break;
                    }
                }
            }

            if(bForce==false)   // 基本は各キャラクター個別
            {
                if (mBank.ContainsKey(bank))
                {
                    f = mBank[bank].lpch.DrawModel(frame, lipframe, _base, draw);
                    mBank[bank].lpch.ClearDraw();
                }
            }
            else    // 描画管理を行う
            {
                if (mBank.ContainsKey(bank))
                {
                    if(!mBank[bank].lpch.IsDrawn())
                    {
                        f = mBank[bank].lpch.DrawModel(frame, lipframe, _base, draw);
                        this.dwDrawnFrame = frame;
                    }
                }
                bool rest = false;
                foreach (BANKINFO k in mBank.Values)
                {
                    if (!k.lpch.IsDrawn())
                    {
                        rest = true;
                        break;
                    }
                }
                if(!rest)   // 全部描いた場合
                {
                    foreach(BANKINFO k in mBank.Values)
                        k.lpch.ClearDraw();
                }
            }
            // Marks the mask mode to be reapplied at the start of the next Draw or Redraw.
            bReset = true;

            if(SingletonClass<EmoteConfig>.Instance != null)
                SingletonClass<EmoteConfig>.Instance.ClearUpdate();

            return f;
        }

        /// <summary>
        /// Redraws every bank through RedrawModel without advancing frames or touching drawn state.
        /// </summary>
        public void Redraw()
        {
            if (bReset)
            {
                SetMaskMode(bMaskMode);
                bReset = false;
            }
            foreach(BANKINFO k in mBank.Values)
            {
                (k.lpch).RedrawModel();
            }
            bReset = true;
        }

        /// <summary>
        /// Replaces the list's contents with the bank numbers in dictionary enumeration order.
        /// </summary>
        public void GetBankArray(List<int> arr)
        {
            arr.Clear();
            arr.AddRange(mBank.Keys);
        }

        /// <summary>
        /// Returns 0 for an unknown bank.
        /// </summary>
        public int GetTexture(int bank)
        {
            if (!mBank.ContainsKey(bank))
                return 0;
            return (mBank[bank].lpch).GetTexture();
        }

        /// <summary>
        /// u and v stay 1.0 for an unknown bank.
        /// </summary>
        public void GetUV(int bank, out float u, out float v)
        {
            u = v = 1.0f;
            if (mBank.ContainsKey(bank))
                (mBank[bank].lpch).GetUV(out u, out v);
            
            return;
        }

        /// <summary>
        /// Resets the device state of every bank and flags the mask mode to be reapplied on the
        /// next draw.
        /// </summary>
        public void ResetDevice()
        {
            foreach (BANKINFO k in mBank.Values)
            {
                (k.lpch).ResetDevice();
            }
            bReset = true;
        }

        public bool ReregistDevice()
        {
            return false;
        }

        public Vector2Int GetWindowSize()
        {
            if(lpViewInfo != null)
                return lpViewInfo.GetWindowSize();
            return new Vector2Int(640,480);     //!< 値が取得できないのならば 640×480 ウィンドウサイズを標準補正値
        }

        public CharaSet GetCharaSet(int bank)
        {
            if (mBank.ContainsKey(bank))
                return (mBank[bank].lpch);
            return null;
        }

        public Character GetCharacter(int bank, int sub)
        {
            if (mBank.ContainsKey(bank))
                return (mBank[bank].lpch).GetCharacter(sub);
            return null;
        }

        /// <summary>
        /// This and the other bank/subbank helpers do nothing when the bank or its character is
        /// missing.
        /// </summary>
        public void EnableEff(int bank, int sub, bool enable)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        ch.EnableEff(enable);
                }
            }
        }

        /// <summary>
        /// False when the bank or its character is missing.
        /// </summary>
        public bool IsEnableEff(int bank, int sub)
        {
            bool flag = false;
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        flag = ch.IsEnableEff();
                }
            }
            return flag;
        }
        
        /// <summary>
        /// Acts on the bank's CharaSet as a whole; no subbank is passed on.
        /// </summary>
        public void SkipEff(int bank, int sub)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                    lpch.SkipEff();
            }
        }

        /// <summary>
        /// Only the first two comma fields go to arr, and the rest go to dif; arr is then padded
        /// with "0" to three entries. For example, "p" gives [p, "0", "0"], and the third entry is
        /// always "0". With no ':' the motion is "0".
        /// </summary>
        public void DivName(string name, List<string> arr, List<string> dif, out string mot)
        {
            string[] md = name.Split(':');
            if (md.Length >= 2)
                mot = md[1];
            else
                mot = "0";

            string[] ar = md[0].Split(',');
            for (int i = 0; i < ar.Length; i++)
            {
                if (i < 2)
                    arr.Add(ar[i]);
                else
                    dif.Add(ar[i]);
            }
            for (int i = arr.Count; i < 3; i++)
                arr.Add("0");
        }

        /// <summary>
        /// A null or empty name leaves dif unchanged.
        /// </summary>
        public void DivName(string name, List<string> dif)
        {
            if (!string.IsNullOrEmpty(name))
            {
                string[] ar = name.Split(',');
                for (int i = 0; i < ar.Length; i++)
                    dif.Add(ar[i]);
            }
        }

        /// <summary>
        /// Stored for banks created later and pushed to existing ones.
        /// </summary>
        public void SetStencil(int d)
        {
            this.lpDepth = d;
            foreach (BANKINFO k in mBank.Values)
            {
                (k.lpch).SetStencil(lpDepth);
            }
        }

        /// <summary>
        /// Pushed only to existing banks; MakeBank and Set do not apply it to banks they create.
        /// </summary>
        public void SetFixFramerate(bool f)
        {
            this.bFixFramerate = f;
            foreach (BANKINFO k in mBank.Values)
            {
                (k.lpch).SetFixFramerate(this.bFixFramerate);
            }
        }

        /// <summary>
        /// Null when the bank or character is missing.
        /// </summary>
        public DifInfo GetBodyInfo(int bank, int subbank)
        {
            CharaSet lpch = null;
            
            if (mBank.ContainsKey(bank))
                lpch = mBank[bank].lpch;
            else
                return null;

            if (lpch != null)
            {
                Character ch = lpch.GetCharacter(subbank);
                if(ch != null)
                    return ch.GetBodyInfo();
            }
            return null;
        }

        /// <summary>
        /// While true, every Set call returns false after setting up the bank.
        /// </summary>
        public void FlipPriority(bool f)
        {
            this.bFlipPriority = f;
        }

        public void PlayBlink(int bank, int sub, bool play)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        ch.PlayBlink(play);
                }
            }
        }

        public void AttachSoundID(int bank, int sub, int id)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        ch.AttachSoundID(id);
                }
            }
        }

        public void PlayLip(int bank, int sub, bool play)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        ch.PlayLip(play);
                }
            }
        }
        
        public void StopVoice(int bank, int sub)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        ch.StopVoice();
                }
            }
        }

        /// <summary>
        /// Stored so MakeBank and Set reapply it, and pushed to every existing bank. This is per
        /// view, unlike EnableBlink, which changes EmoteConfig.
        /// </summary>
        public void ConfigBlink(bool play)
        {
            this.bConfigBlink = play;
            foreach(BANKINFO k in mBank.Values)
            {
                CharaSet lpch = (k.lpch);
                if(lpch != null)
                {
                    lpch.ConfigBlink(play);
                }
            }
        }
        
        /// <summary>
        /// Per view, like ConfigBlink; stored and pushed to every bank.
        /// </summary>
        public void ConfigLip(bool play)
        {
            this.bConfigLip = play;
            foreach(BANKINFO k in mBank.Values)
            {
                CharaSet lpch = (k.lpch);
                if(lpch != null)
                {
                    lpch.ConfigLip(play);
                }
            }
        }

        /// <summary>
        /// Asks every bank's CharaSet to apply its configuration.
        /// </summary>
        public void ApplyConfig()
        {
            foreach(BANKINFO k in mBank.Values)
            {
                CharaSet lpch = (k.lpch);
                if(lpch != null)
                {
                    lpch.ApplyConfig();
                }
            }
        }
        /// <summary>
        /// Returns at once; bMaskMode keeps the value given to the constructor.
        /// </summary>
        public void SetMaskMode(bool mode)
        {
            return;
        }

        public bool GetMaskMode()
        {
            return this.bMaskMode;
        }
        
        public bool IsEnablePSMask()
        {
            return true;
        }

        /// <summary>
        /// Stored for banks created later and pushed to existing ones.
        /// </summary>
        public void EnableWaitCommand(bool enable)
        {
            this.bWaitCommand = enable;
            foreach(BANKINFO k in mBank.Values)
            {
                (k.lpch).EnableWaitCommand(this.bWaitCommand);
            }
        }

        /// <summary>
        /// Ignored for unknown banks.
        /// </summary>
        public void SetClearColor(int bank, int col)
        {
            if(mBank.ContainsKey(bank))
            {
                mBank[bank].lpch.SetClearColor(col);
            }
        }

        /// <summary>
        /// Only the character in subbank 0 of each bank is updated.
        /// </summary>
        public void 	ForceUpdate()
        {
            foreach (BANKINFO k in mBank.Values )
            {
                CharaSet lpch = (k.lpch);
                if(lpch != null)
                {
                    Character ch = lpch.GetCharacter(0);
                    if(ch != null)
                    {
                        ch.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Changes the blink switch of every character registered in EmoteConfig, and that setting
        /// is saved by SaveSetting.
        /// </summary>
        public void EnableBlink(bool enable)
        {
            SingletonClass<EmoteConfig>.Instance.EnableBlink(enable);
        }
        
        /// <summary>
        /// Changes the lip switch of every registered character in EmoteConfig.
        /// </summary>
        public void EnableLip(bool enable)
        {
            SingletonClass<EmoteConfig>.Instance.EnableLip(enable);
        }

        /// <summary>
        /// Acts on one character only and leaves EmoteConfig unchanged.
        /// </summary>
        public void EnableLip(int bank, int sub, bool enable)
        {
            if (mBank.ContainsKey(bank))
            {
                CharaSet lpch = (mBank[bank].lpch);
                if (lpch != null)
                {
                    Character ch = lpch.GetCharacter(sub);
                    if (ch != null)
                        ch.EnableLip(enable);
                }
            }
        }

        /// <summary>
        /// Applies the color through CharaSet.SetColor, with 0 as its first argument.
        /// </summary>
        public void SetColor(int bank, Color col)
        {
            if (mBank.ContainsKey(bank))
            {
                mBank[bank].lpch.SetColor(0, col);
            }
        }

        /// <summary>
        /// Called with ResetBoost around the ViewInfo deserialization; both have empty bodies.
        /// </summary>
        private void SetBoost()
        {
        }
        
        private void ResetBoost()
        {
        }
        
        /// <summary>
        /// Headers go to EmoteConfig, which lowers them and ignores duplicates; a null header list
        /// registers nothing.
        /// </summary>
        private void RegistCharacter(ViewInfo info)
        {
            // キャラクタのヘッダーを登録する
            if(info.characterHeader != null)
            {
                foreach(var header in info.characterHeader)
                {
                    SingletonClass<EmoteConfig>.Instance.RegistCharacter(header);
                }
            }
        }
    }
}
