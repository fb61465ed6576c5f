/*
 * Drives one MotionView of emote characters addressed by bank number, and keeps a separate record
 * of state for each bank. The constructor loads the device, creates the view from "m2view.cnf" and
 * applies the stored blink and lip settings. Initialize must register a bank before SetFile,
 * SetParam, Reset, LinkAnimation and the other methods that look up its record. Most remaining
 * methods go straight to the view's CharaSet for that bank, take its first character and do
 * nothing when either is missing. Exec applies file changes flagged in the records; Draw renders
 * using time from an internal FpsTimer.
 */
using System.Collections.Generic;
using UnityEngine;

using Emote.Core;
using DalraDor.Status;

namespace DalraDor.Emote
{
    public class EmoteManager
    {
        //エモートビュー
        MotionView lpMotionView;
        //エモート用のデバイス（実際にはなんでも良い
        private EmoteDeviceManager emoteDevice;

        public EmoteManager()
        {
            //デバイス作ってセットする
            emoteDevice = new EmoteDeviceManager();
            // The device is loaded before the view is created. ApplyConfig comes last because it
            // calls into lpMotionView and would fail on a null view.
            emoteDevice.Load();

            //表示オブジェクト作ってセットする
            lpMotionView = new MotionView("m2view.cnf", true, true);

            //はじめの設定の適用
            ApplyConfig();
        }

        public void Dispose()
        {
            // The device is unloaded and its field cleared, so a second call skips the unload.
            if (lpMotionView != null)
            {
                lpMotionView.Dispose();
            }
            if (null != emoteDevice)
            {
                emoteDevice.Unload();
                emoteDevice = null;
            }
        }

        /// <summary>
        /// One record per registered bank, keyed by bank number. Only Initialize adds to it, and it
        /// refuses a number already present.
        /// </summary>
        private Dictionary<int, BANKINFO> BankInfo = new Dictionary<int, BANKINFO>();

        /// <summary>
        /// Supplies the frame value that Draw passes to the view in place of the caller's argument.
        /// </summary>
        FpsTimer fpsTimer = new FpsTimer();

        /// <summary>
        /// エモートデータ更新
        /// </summary>
        /// <param name="frame">フレーム数</param>
        public bool Exec(int frame)
        {
            // Assigning record fields inside this foreach is allowed because BANKINFO is a class;
            // only the dictionary itself must not change during the loop.
            foreach (KeyValuePair<int, BANKINFO> kv in BankInfo)
            {
                // Only records flagged update_file are touched. The flag is cleared afterwards, so
                // each pending file is applied once.
                if (kv.Value.update_file == true)
                {
                    // An empty string rebuilds the bank as an empty one. Any other value is
                    // loaded, and whether loading succeeded is stored in enable.
                    if (kv.Value.file == "")
                    {
                        lpMotionView.Erase(kv.Key);
                        lpMotionView.MakeBank(kv.Key, 0);
                    }
                    else
                    {
                        kv.Value.enable = lpMotionView.Set(kv.Key, 0, kv.Value.file, true);
                    }
                    kv.Value.update_file = false;
                }
            }

            return true;
        }

        /// <summary>
        /// エモート描画
        /// </summary>
        /// <param name="frame">引数はなんでもいいぽ</param>
        public bool Draw(uint frame)
        {
            if (null != lpMotionView)
            {
                // The timer's value is passed as both frame arguments of the view's Draw. When the
                // view is null nothing is drawn, but true is still returned.
                frame = fpsTimer.Update();
                lpMotionView.Draw(frame, frame, false, true);
            }

            return true;
        }

        /// <summary>
        /// 描画してるやつを消す
        /// </summary>
        public void Clear()
        {
        }

        /// <summary>
        /// エモートの数ぶんバンクを作る
        /// </summary>
        /// <param name="bank">作りたいバンク</param>
        public bool Initialize(int bank)
        {
            //居るかどうか
            if (FindBank(bank) != null)
            {
                // A bank that is already registered is left unchanged, and the call returns false.
                return false;
            }

            //まずは器を作る
            if (lpMotionView.MakeBank(bank, 0) == false)
            {
                // If the view cannot make the bank, no record is added, so methods that use
                // FindBank keep ignoring this number.
                return false;
            }

            // The record starts with no file, hidden and disabled. status is the record's own
            // object, which SetParam later copies into.
            BANKINFO info = new BANKINFO();
            info.update_file = false;
            info.cbinfo = new CBINFO();
            info.cbinfo.bank = bank;
            info.status = new CommonVisualStatus();
            info.u = info.v = 0.0f;
            info.pri = 0.0f;
            info.enable = false;
            info.disp = false;

            BankInfo.Add(bank, info);

            return true;
        }

        /// <summary>
        /// バンクにエモーションファイルを設定する
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="file">エモーションファイルパス</param>
        public void SetFile(int bank, string file)
        {
            BANKINFO info = FindBank(bank);

            if (info != null)
            {
                // Unregistered banks are ignored, and for registered ones the file is stored
                // either way. Null or empty erases and remakes the bank, leaving enable as it was.
                // Any other value loads at once and clears update_file so that Exec does not load
                // it again.
                info.file = file;

                if(string.IsNullOrEmpty(file))
                {
                    lpMotionView.Erase(bank);
                    lpMotionView.MakeBank(bank, 0);
                }
                else
                {
                    //設定
                    info.enable = lpMotionView.Set(bank, 0, file, true);
                    info.update_file = false;
                }
            }
        }

        /// <summary>
        /// バンクのモーションをリセットする
        /// </summary>
        /// <param name="bank">バンク</param>
        public void Reset(int bank)
        {

            BANKINFO info = FindBank(bank);
            if (info != null)
            {
                // Resets the bank's first character through ResetDif; nothing happens for an
                // unregistered bank or a missing set or character.
                CharaSet cs = lpMotionView.GetCharaSet(info.cbinfo.bank);
                if (cs != null)
                {
                    Character chara = cs.GetCharacter(0);
                    if (chara != null)
                    {
                        chara.ResetDif();
                    }
                }


            }
        }

        /// <summary>
        /// 動かす人を取得する
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <returns>モーションのGO</returns>
        public GameObject GetPlayer(int bank)
        {
            return lpMotionView.GetPlayer(bank);
        }

        /// <summary>
        /// バンクに座標などの情報を設定する
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="status">ステータス</param>
        public void SetParam(int bank, CommonVisualStatus status)
        {
            BANKINFO info = FindBank(bank);
            if (info != null)
            {
                //ステータス用情報も保存する
                info.status.Copy(status);

                //表示位置調整
                Vector3 anchor = info.status.Anchor;
                // pri takes the anchor's z value.
                info.pri = anchor.z;

                CharaSet cs = lpMotionView.GetCharaSet(info.cbinfo.bank);
                if (cs != null)
                {
                    Character chara = cs.GetCharacter(0);
                    if (chara != null)
                    {
                        //表示位置
                        Vector3 pos = info.status.Position;
                        // Position is scaled by the ScreenMag of the status passed in, and its z
                        // is not passed on. For example, (100, 50) with ScreenMag 2 is set as
                        // (200, 100).
                        pos.x *= status.ScreenMag;
                        pos.y *= status.ScreenMag;

                        chara.SetPos(pos.x, pos.y);
                        //スケール
                        {
                            Vector3 scale = info.status.Scale;
                            chara.SetScale(scale.x, scale.y);
                        }
                        //回転
                        {
                            Vector3 rotate = info.status.Rotate;
                            // Only the z angle is applied, since SetRot takes a single value.
                            chara.SetRot(rotate.z);
                        }

                        //表示チェック
                        chara.SetDisp(info.status.IsDisplay && info.status.Color.a > 0);

                        // The character is shown only when IsDisplay is set and the color's alpha
                        // is above zero. Update follows all the setters above.
                        chara.Update();
                    }
                }

                //表示するか
                bool disp = info.status.IsDisplay;
                // disp keeps IsDisplay alone, without the alpha test. The color is applied
                // afterwards even when the set or character was missing.
                info.disp = disp;

                //色反映
                SetColor(bank, info.status.Color);
            }
        }

        /// <summary>
        /// エフェクトを再生する
        /// </summary>
        /// <param name="bank">バンク</param>
        public void EnableEff(int bank, bool enable = true)
        {
            lpMotionView.EnableEff(bank, 0, enable);
        }

        /// <summary>
        /// 再生せきった
        /// </summary>
        public void SkipEff(int bank)
        {
            lpMotionView.SkipEff(bank, 0);
        }

        /// <summary>
        /// エフェクト中かチェックする
        /// </summary>
        public bool IsEff(int bank)
        {
            // Stays false when the bank has no set.
            bool eff = false;

            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                eff = cs.IsEff();
            }

            return eff;
        }

        /// <summary>
        /// フェードしているかチェックする
        /// </summary>
        public bool IsFade(int bank, out int frame)
        {
            bool fade = false;
            // frame is zeroed first, so it holds 0 whenever no set exists.
            frame = 0;

            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                fade = cs.IsFade(out frame);
            }

            return fade;
        }

        /// <summary>
        /// 属性値取得
        /// </summary>
        public Vector3 GetAttribute(int bank, int attno)
        {
            // Returns the zero vector when there is no character. Otherwise it copies x, y and z
            // of the attribute point numbered attno.
            Vector3 pos = Vector3.zero;

            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    DifInfo.AttPt apt = chara.GetAttribute(attno);
                    pos.x = apt.x;
                    pos.y = apt.y;
                    pos.z = apt.z;
                }
            }

            return pos;
        }

        /// <summary>
        /// バンクのモーションのフレーム速度を設定する
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="speed">1.0fが標準</param>
        public void SetFrameSpeedAll(int bank, float speed)
        {
            // Applies speed to the character's Variable as a whole, while SetFrameSpeed below
            // passes a name to limit it to that entry.
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    Variable var = chara.GetVariable();
                    if (var != null)
                    {
                        var.SetFrameSpeed(speed);
                    }
                }
            }
        }

        /// <summary>
        /// バンクのモーションのフレーム速度を設定する
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="speed">1.0fが標準</param>
        public void SetFrameSpeed(int bank, string name, float speed = 1.0f)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    Variable var = chara.GetVariable();
                    if (var != null)
                    {
                        var.SetFrameSpeed(name, speed);
                    }
                }
            }
        }

        /// <summary>
        /// スケール値をリセットする
        /// </summary>
        public void ResetPrmScaleAll(int bank)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    Variable var = chara.GetVariable();
                    if (var != null)
                    {
                        var.ResetPrmScale();
                    }
                }
            }
        }

        /// <summary>
        /// スケール値を一律で設定する
        /// </summary>
        public void SetPrmScaleAll(int bank, float scale = 1.0f)
        {
            // Uses the same Variable path as the frame speed methods. The unnamed form sets one
            // scale for all, and the named form sets only the given name.
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    Variable var = chara.GetVariable();
                    if (var != null)
                    {
                        var.SetPrmScale(scale);
                    }
                }
            }
        }

        /// <summary>
        /// スケール値を設定する
        /// </summary>
        public void SetPrmScale(int bank, string name, float scale = 1.0f)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    Variable var = chara.GetVariable();
                    if (var != null)
                    {
                        var.SetPrmScale(name, scale);
                    }
                }
            }
        }

        /// <summary>
        /// バンクのモーションの勇者の服装を変える
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="name">エモーションで決められた名前</param>
        public void SetBody(int bank, string name, bool eff)
        {
#pragma warning disable 0219
            lpMotionView.SetBody(bank, 0, name, eff);
#pragma warning restore 0219
        }

        /// <summary>
        /// バンクのモーションのカラーを変えるやつ
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="mode">カラーモード</param>
        public void SetColorMode(int bank, COLORMODE mode)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    // The cast maps by numeric value, so the member order of COLORMODE must match
                    // Character.COLORMODE.
                    chara.ChangeColor((Character.COLORMODE)mode);
                }
            }
        }

        /// <summary>
        /// トーン調整
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="tone"></param>
        public void SetTone(int bank, Color tone)
        {
            BANKINFO info = FindBank(bank);
            if (info != null)
            {
                // The tone is stored only for a registered bank, but it is applied to the
                // character whether or not the bank is registered.
                info.tone = tone;
            }

            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    // Each channel becomes a whole percent by truncation: 0.5 gives 50 and 0.999
                    // gives 99.
                    chara.ChangeTone((int)(tone.r * 100.0f), (int)(tone.g * 100.0f), (int)(tone.b * 100.0f));
                }
            }
        }

        /// <summary>
        /// 慣性を止める
        /// </summary>
        public void PauseInertia(int bank, string name, bool pause)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    chara.PauseInertia(name, pause);
                }
            }
        }

        /// <summary>
        /// 慣性を止める設定をリセット
        /// </summary>
        public void ResetPauseInertia(int bank)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    chara.ResetPauseInertia();
                }
            }
        }

        /// <summary>
        /// せってい
        /// </summary>
        public void LoadSetting()
        {
            //設定のセット
            SingletonClass<EmoteConfig>.Instance.LoadSetting();
        }

        /// <summary>
        /// せっていしたものをいやん
        /// </summary>
        public void SaveSetting()
        {
            //設定の保存
            SingletonClass<EmoteConfig>.Instance.SaveSetting();
        }

        /// <summary>
        /// サウンドのＩＤをアタッチする
        /// </summary>
        /// <param name="bank">バンク</param>
        public void AttachSoundID(int bank, int id)
        {
            // The sound ID goes to character slot 0 of the bank, like the other per-bank forwards.
            lpMotionView.AttachSoundID(bank, 0, id);
        }

        /// <summary>
        /// リップシンク再生開始
        /// </summary>
        public void PlayLip(int bank)
        {
            // Start and stop are the same view call, with true here and false in StopLip.
            lpMotionView.PlayLip(bank, 0, true);
        }

        /// <summary>
        /// リップシンク再生停止
        /// </summary>
        public void StopLip(int bank)
        {
            lpMotionView.PlayLip(bank, 0, false);
        }

        public string GetBodyDef(int bank)
        {
            string body;
            // body is whatever the view writes out for character 0 of the bank.
            lpMotionView.GetBodyDef(bank, 0, out body);
            return body;
        }

        /// <summary>
        /// バンクのモーションの目パチのＯＮＯＦＦを変える
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="play">目パチのＯＮＯＦＦ</param>
        public void EnableBlink(int bank, bool play)
        {
            // Per-bank switch; ConfigBlink below sets the view-wide setting instead.
            lpMotionView.PlayBlink(bank, 0, play);
        }

        /// <summary>
        /// バンクのモーションのリップの見た目を有効にするか指定する
        /// </summary>
        /// <param name="bank">バンク</param>
        /// <param name="play">リップの見た目を有効にする</param>
        public void EnableLip(int bank, bool play)
        {
            lpMotionView.EnableLip(bank, 0, play);
        }

        /// <summary>
        /// ボイスの停止
        /// </summary>
        /// <param name="bank">バンク</param>
        public void StopVoice(int bank)
        {
            lpMotionView.StopVoice(bank, 0);
        }

        /// <summary>
        /// バンクのモーションの目パチのＯＮＯＦＦを変える
        /// </summary>
        /// <param name="play">目パチのＯＮＯＦＦ</param>
        public void ConfigBlink(bool play)
        {
            // Sets the view directly without touching EmoteConfig, so the next ApplyConfig
            // replaces it with the stored value.
            lpMotionView.ConfigBlink(play);
        }

        /// <summary>
        /// バンクのモーションのリップの見た目を有効にするか指定する
        /// </summary>
        /// <param name="play">リップの見た目を有効にする</param>
        public void ConfigLip(bool play)
        {
            lpMotionView.ConfigLip(play);
        }

        /// <summary>
        /// スプライン演算再生設定
        /// </summary>
        /// <param name="name">設定したい名前</param>
        public void PlaySpline(int bank, string name)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    chara.PlaySpline(name);
                }
            }
        }

        /// <summary>
        /// スプライン演算停止
        /// </summary>
        /// <param name="bank">バンク</param>
        public void StopSpline(int bank)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    chara.StopSpline();
                }
            }
        }

        /// <summary>
        /// モーション再生
        /// </summary>
        /// <param name="bank"></param>
        public void PlayMotion(int bank, string mot)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    // The named motion is played as an interrupt motion on character 0.
                    chara.PlayInterruptMotion(mot);
                }
            }
        }

        /// <summary>
        /// フェード終了
        /// </summary>
        public void ForceFade(int bank, int frame)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    chara.ForceFade(frame);
                }
            }
        }

        /// <summary>
        /// 設定適用
        /// </summary>
        public void ApplyConfig()
        {
            //静止画等の描画設定
            ConfigBlink(SingletonClass<EmoteConfig>.Instance.IsEnableBlink());
            // Both values come from EmoteConfig, so ConfigEnableBlink and ConfigEnableLip change
            // nothing on screen until this runs. The constructor calls it once.
            ConfigLip(SingletonClass<EmoteConfig>.Instance.IsEnableLip());

            //m2view側にある設定フラグを使わなくなっていったので常時設定するようになりました
            lpMotionView.ApplyConfig();
        }

        /// <summary>
        /// 待機モーション再生
        /// </summary>
        /// <param name="bank"></param>
        public void WaitingMotion(int bank, string tag, float speed = 1.0f, float move = 1.0f)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    // A null or empty tag stops the waiting motion. Otherwise the tag is set
                    // before playback starts.
                    if (string.IsNullOrEmpty(tag))
                    {
                        chara.PlayWaiting(false);
                        return;
                    }

                    //待機タグ設定
                    chara.SetWaitingTag(tag);
                    //待機モーション再生
                    chara.PlayWaiting(true);
                }
            }
        }

        //リップシンク：セット
        public void SetAnmTable(int bank, byte[] lpb, byte[] dbt, byte[] plv, string csv)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    // Every lip source is cleared first, so a call where every argument is null
                    // leaves no lip data at all.
                    chara.SetLPB(null, null);
                    chara.SetPLV(null);
                    chara.SetCSV(null);
                    // Sources are taken in order of priority: lpb or dbt first, then plv, then
                    // csv, and only the first one found is set. For example, lpb null with dbt set
                    // calls SetLPB(null, dbt) and ignores plv and csv.
                    if (lpb != null || dbt != null)
                    {
                        chara.SetLPB(lpb, dbt);
                        return;
                    }

                    if (plv != null)
                    {
                        chara.SetPLV(plv);
                        return;
                    }

                    if (csv != null)
                    {
                        chara.SetCSV(csv);
                    }
                }
            }
        }


        //リップシンク：経過時刻セット
        public void SetAnmPassTime(int bank, int pass)
        {
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    chara.SetLipPassTime(pass);
                }
            }
        }

        //リップシンク：経過時刻ゲット
        public int GetAnmPassTime(int bank)
        {
            // Returns 0 when the bank has no set or character.
            int pass = 0;
            CharaSet cs = lpMotionView.GetCharaSet(bank);
            if (cs != null)
            {
                Character chara = cs.GetCharacter(0);
                if (chara != null)
                {
                    pass = chara.GetLipPassTime();
                }
            }

            return pass;
        }

        /// <summary>
        /// バンクのモーションの目パチの有効状態を変える
        /// </summary>
        /// <param name="enable">目パチの有効状態</param>
        public void ConfigEnableBlink(bool enable)
        {
            // Only stores the flag in EmoteConfig; the view sees it once ApplyConfig runs.
            SingletonClass<EmoteConfig>.Instance.EnableBlink(enable);
        }

        /// <summary>
        /// バンクのモーションのリップの見た目を有効にするか指定する
        /// </summary>
        /// <param name="enable">リップの見た目を有効にする</param>
        public void ConfigEnableLip(bool enable)
        {
            SingletonClass<EmoteConfig>.Instance.EnableLip(enable);
        }

        /// <summary>
        /// 色設定
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="col"></param>
        public void SetColor(int bank, Color col)
        {
            // Goes to the view by bank number without checking registration.
            lpMotionView.SetColor(bank, col);
        }

        /// <summary>
        /// 連携
        /// </summary>
        public void LinkAnimation(int src, int dst)
        {
            BANKINFO sinfo = FindBank(src);
            BANKINFO dinfo = FindBank(dst);
            // Both banks must be registered and each must have a set with a character; otherwise
            // nothing is linked.
            if (sinfo != null && dinfo != null)
            {
                CharaSet scs = lpMotionView.GetCharaSet(sinfo.cbinfo.bank);
                CharaSet dcs = lpMotionView.GetCharaSet(dinfo.cbinfo.bank);
                if (scs != null && dcs != null)
                {
                    //リンク元の情報が2度目の適用の時に取れてないので明示的に更新する
                    scs.UpdateVars();

                    //リンク
                    Character src_chara = scs.GetCharacter(0);
                    Character dst_chara = dcs.GetCharacter(0);
                    if (src_chara != null && dst_chara != null)
                    {
                        // The destination character is linked to the source character; the source
                        // bank's set was refreshed just above.
                        dst_chara.LinkAnimation(src_chara);
                    }
                }
            }
        }

        /// <summary>
        /// 連携設定優先
        /// </summary>
        public void PlayLinkAnimation(int bank, bool play)
        {
            // Acts only on a registered bank with a set and a character.
            BANKINFO binfo = FindBank(bank);
            if (binfo != null)
            {
                CharaSet cs = lpMotionView.GetCharaSet(binfo.cbinfo.bank);
                if (cs != null)
                {
                    Character chara = cs.GetCharacter(0);
                    {
                        if (chara != null)
                        {
                            chara.PlayLinkAnimation(play);
                        }
                    }
                }
            }
        }

        public Dictionary<string, float> GetCurrentVariables(int bank)
        {
            // Returns a new dictionary mapping each label in the renderer's variableList to its
            // current value. It returns null when the bank is unregistered or when the set,
            // character or renderer is missing.
            BANKINFO binfo = FindBank(bank);
            if (binfo != null)
            {
                CharaSet cs = lpMotionView.GetCharaSet(binfo.cbinfo.bank);
                if (cs != null)
                {
                    Character chara = cs.GetCharacter(0);
                    {
                        if (chara != null)
                        {
                            EmotePlayer ep = chara.GetRenderer();
                            if (ep != null)
                            {
                                var dic = new Dictionary<string, float>();
                                foreach (var v in ep.variableList)
                                {
                                    var value = ep.GetVariable(v.label);
                                    // Dictionary.Add throws if two variables share a label.
                                    dic.Add(v.label, value);
                                }
                                return dic;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// クリッピング矩形設定
        /// </summary>
        public void SetClipRect(int bank, Rect clipRect)
        {
            BANKINFO binfo = FindBank(bank);
            if (binfo != null)
            {
                CharaSet cs = lpMotionView.GetCharaSet(binfo.cbinfo.bank);
                if (cs != null)
                {
                    Character c = cs.GetCharacter(0);
                    if (c != null)
                    {
                        c.SetClipRect(clipRect);
                    }
                }
            }
        }

        private BANKINFO FindBank(int bank)
        {
            // Returns null for an unregistered bank, and callers treat null as a reason to skip
            // the call.
            if (!BankInfo.ContainsKey(bank)) return null;
            return BankInfo[bank];
        }

        /// <summary>
        /// Holds the bank number used to fetch the CharaSet; Initialize sets it equal to the
        /// record's key.
        /// </summary>
        private class CBINFO
        {
            public int bank;
        }

        private class BANKINFO
        {
            /// <summary>
            /// When set, the next Exec applies file and clears this flag.
            /// </summary>
            public bool update_file;
            public string file;
            public CommonVisualStatus status;
            public float u;
            public float v;
            /// <summary>
            /// Copied from the anchor's z in SetParam.
            /// </summary>
            public float pri;
            public CBINFO cbinfo;
            /// <summary>
            /// Result of the last load through the view's Set.
            /// </summary>
            public bool enable;
            /// <summary>
            /// IsDisplay from the last SetParam, without the alpha test.
            /// </summary>
            public bool disp;
            /// <summary>
            /// Starts as white and is replaced by SetTone for registered banks.
            /// </summary>
            public Color tone = Color.white;
        };

        /// <summary>
        /// Values are cast by number to Character.COLORMODE in SetColorMode, so their order must
        /// stay matched.
        /// </summary>
        public enum COLORMODE
        {
            COLOR_NORM,
            COLOR_MONO,
            COLOR_SEPIA,
            COLOR_NP
        }
    }
}
