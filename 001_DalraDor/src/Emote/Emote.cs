/*
 * Drives an animated character display in three layers. VarWaiting turns Waiting nodes into
 * per-variable idle oscillations, sends each value to a VarManage, and cross-fades a variable over
 * 60 frames whenever a new waiting tag changes its node. CharaSet keeps numbered banks of
 * Character objects and, each frame in DrawModel, updates them in priority order and hands their
 * renderers to one Draw helper. When a character asks for a forced fade, CharaSet captures the
 * screen before and after the update. Draw holds the output size, a square power-of-two texture
 * size with its UV extent, a stencil value and a clear colour. VarWaiting needs SetWaitingInfo and
 * Play(true) before Decode or SetWaitingTag do anything, and CharaSet needs MakeBank before any
 * per-bank command reaches a character.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Emote.Core;

namespace DalraDor.Emote {
    //バリアント動作
    public class VarWaiting {
        /// <summary>
        /// State of one variable: the node driving it, the tag and key it came from, the last value
        /// computed for it, and the frame its current cycle started on. A base_frame of 0 means the
        /// cycle has not started, and the next Decode sets it to the current frame.
        /// </summary>
        private class INFO {
            public Waiting.Node info = null;
            public string tag = null;
            public string var = null;
            public double pos = 0;
            public uint base_frame = 0;
        }

        /// <summary>
        /// A pending transition from the before state to the after state. blend_frame is the start
        /// of the 60-frame cross-fade and stays 0 until Decode records the first frame it sees.
        /// </summary>
        private class BLENDINFO {
            public uint blend_frame = 0;
            public INFO before = new INFO();
            public INFO after = new INFO();
        }

        private VarManage lpManage = null;
        private Waiting lpInfo = null;
        private bool bPlay = false;

        /// <summary>
        /// Holds a key only while that variable is mid-transition. Decode removes the entry once 60
        /// frames have passed, and the variable then runs from NowInfo alone.
        /// </summary>
        private Dictionary<string, BLENDINFO> BlendInfo = new Dictionary<string, BLENDINFO>();
        /// <summary>
        /// Every variable that SetWaitingTag has ever started. Entries are never removed here. A
        /// variable left out of a later tag blends toward ResetInfo and stays in this map.
        /// </summary>
        private Dictionary<string, INFO> NowInfo = new Dictionary<string, INFO>();

        /// <summary>
        /// Scratch map that lpInfo.Select fills with the nodes picked for a tag (or for one key).
        /// It is reused by Decode and SetWaitingTag.
        /// </summary>
        private Dictionary<string, Waiting.Node> WaitNode = new Dictionary<string, Waiting.Node>();
        /// <summary>
        /// An ARG_SIN node with both amplitudes zero, so GetPos returns 0 for every frame. Blending
        /// toward it eases a dropped variable back to 0, and it then keeps emitting 0 because its
        /// frame count of 0 never wraps.
        /// </summary>
        private Waiting.Node ResetInfo = new Waiting.Node();

        public VarWaiting(VarManage v) {
            lpManage = v;
            lpInfo = null;
            bPlay = false;
            ResetInfo.arg = Waiting.ARG.ARG_SIN;
            ResetInfo.m = 0;
            ResetInfo.p = 0;
            ResetInfo.dir = false;
            ResetInfo.sr = 0;
            ResetInfo.mt = 0;
            ResetInfo.delay = 0;
            ResetInfo.frame = 0;
        }

        ~VarWaiting() {
        }

        public void SetWaitingInfo(Waiting info) {
            lpInfo = info;
        }

        public void Play(bool p) {
            bPlay = p;
        }

        /// <summary>
        /// Returns false and moves nothing without a manager or while paused. Otherwise it advances
        /// every variable one step and pushes its value through lpManage.Move, then returns true.
        /// The loop runs over a snapshot of the keys, so the body can write NowInfo[key].
        /// </summary>
        public bool Decode(uint frame) {
            if (lpManage == null) {
                return false;
            }

            if (!bPlay) {
                return false;
            }

            foreach (string key in new List<string>(NowInfo.Keys)) {
                INFO tNowInfo = NowInfo[key];
                if (!BlendInfo.ContainsKey(key)) {
                    // A 0 start frame is taken as "not started", so the first frame seen becomes
                    // the cycle origin.
                    if (tNowInfo.base_frame == 0) {
                        tNowInfo.base_frame = frame;
                    }
                    int tNow = (int)(frame - tNowInfo.base_frame);
                    // When at least one whole cycle has passed, the start is moved forward by
                    // whole cycles. For example, with a 120-frame node, base 100 and frame 350:
                    // tNow is 250, c is 2, base becomes 340 and tNow becomes 10. A node with frame
                    // 0 never wraps, and tNow keeps growing.
                    if (tNow >= tNowInfo.info.frame && tNowInfo.info.frame > 0) {
                        int c = tNow / tNowInfo.info.frame;
                        tNowInfo.base_frame += (uint)(tNowInfo.info.frame * c);
                        tNow = tNow % tNowInfo.info.frame;
                        // At each wrap, the node for this key is picked again under the same tag.
                        // If WaitNode then holds the key, that node drives the next cycle, so
                        // successive cycles can differ.
                        lpInfo.Select(tNowInfo.tag, WaitNode, key);
                        if (WaitNode.ContainsKey(key)) {
                            tNowInfo.info = WaitNode[key];
                        }
                    }
                    tNowInfo.pos = GetPos(tNow, tNowInfo.info);
                    lpManage.Move(key, (float)tNowInfo.pos);
                } else {
                    BLENDINFO o = BlendInfo[key];
                    if (o.blend_frame == 0) {
                        o.blend_frame = frame;
                    }
                    int tNow = (int)(frame - o.blend_frame);
                    // After 60 frames the after state becomes the live state. Its base_frame is
                    // set to the blend start because its curve has been evaluated from that frame
                    // all along, so its phase carries on without a jump. A tNow past the node
                    // length is wrapped by the next Decode.
                    if (tNow >= 60) {
                        o.after.pos = GetPos(tNow, o.after.info);
                        NowInfo[key] = o.after;
                        tNowInfo = o.after;
                        tNowInfo.base_frame = o.blend_frame;
                        BlendInfo.Remove(key);
                        lpManage.Move(key, (float)tNowInfo.pos);
                    } else {
                        // Linear cross-fade in which the before value is frozen at the position
                        // captured when the blend was set up. For example, at tNow 15, t is 0.25
                        // and the result is 0.75*before + 0.25*after. The mixed value is stored in
                        // o.after.pos so a new blend started mid-way begins from what was last
                        // shown.
                        double tBefore = o.before.pos;
                        double tAfter = GetPos(tNow, o.after.info);
                        double t = tNow / 60.0;
                        o.after.pos = tBefore * (1.0 - t) + tAfter * t;
                        lpManage.Move(key, (float)o.after.pos);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies a new waiting tag. Variables seen for the first time start at once, variables
        /// already running blend to their new node, and running variables the tag leaves out blend
        /// to ResetInfo. If there is no Waiting source or Select fails, nothing changes and current
        /// motion continues.
        /// </summary>
        public void SetWaitingTag(string tag) {
            if (lpInfo == null) {
                return;
            }

            lpInfo.ResetSync();

            if (!lpInfo.Select(tag, WaitNode)) {
                return;
            }
            foreach (string key in WaitNode.Keys) {
                Waiting.Node node = WaitNode[key];
                // A first-time variable starts at position 0 with no blend. Its cycle begins on
                // the next Decode.
                if (!NowInfo.ContainsKey(key)) {
                    INFO i = new INFO();
                    i.info = node;
                    i.pos = 0;
                    i.tag = tag;
                    i.var = key;
                    i.base_frame = 0;
                    NowInfo.Add(key, i);
                } else {
                    INFO i = NowInfo[key];
                    // Not blending yet: the current state is copied into before, and after starts
                    // from the current position.
                    if (!BlendInfo.ContainsKey(key)) {
                        BLENDINFO o = new BLENDINFO();
                        o.before.info = i.info;
                        o.before.pos = i.pos;
                        o.before.tag = i.tag;
                        o.before.var = i.var;
                        o.before.base_frame = i.base_frame;
                        o.after.info = node;
                        o.after.pos = i.pos;
                        o.after.tag = tag;
                        o.after.var = key;
                        o.after.base_frame = 0;
                        o.blend_frame = 0;
                        BlendInfo.Add(key, o);
                    } else {
                        // Already blending: before.pos takes o.after.pos, the value last sent out,
                        // so the new blend starts from what is on screen. Setting blend_frame to 0
                        // restarts the 60-frame window. before.info comes from NowInfo, which
                        // still holds the state from before the first blend.
                        BLENDINFO o = BlendInfo[key];
                        o.before.info = i.info;
                        o.before.pos = o.after.pos;
                        o.before.tag = i.tag;
                        o.before.var = i.var;
                        o.before.base_frame = i.base_frame;
                        o.after.info = node;
                        o.after.pos = i.pos;
                        o.after.tag = tag;
                        o.after.var = key;
                        o.after.base_frame = 0;
                        o.blend_frame = 0;
                    }
                }
            }
            // Second pass over variables the new selection did not return. They get the same
            // before/after setup, aimed at ResetInfo with an empty tag. Only BlendInfo changes
            // here, so iterating NowInfo.Keys is not disturbed.
            foreach (string key in NowInfo.Keys) {
                INFO i = NowInfo[key];
                if (!WaitNode.ContainsKey(key)) {
                    if (!BlendInfo.ContainsKey(key)) {
                        BLENDINFO o = new BLENDINFO();
                        o.before.info = i.info;
                        o.before.pos = i.pos;
                        o.before.tag = i.tag;
                        o.before.var = i.var;
                        o.before.base_frame = i.base_frame;
                        o.after.info = ResetInfo;
                        o.after.pos = i.pos;
                        o.after.tag = "";
                        o.after.var = key;
                        o.after.base_frame = 0;
                        o.blend_frame = 0;
                        BlendInfo.Add(key, o);
                    } else {
                        BLENDINFO o = BlendInfo[key];
                        o.before.info = i.info;
                        o.before.pos = o.after.pos;
                        o.before.tag = i.tag;
                        o.before.var = i.var;
                        o.before.base_frame = i.base_frame;
                        o.after.info = ResetInfo;
                        o.after.pos = i.pos;
                        o.after.tag = "";
                        o.after.var = key;
                        o.after.base_frame = 0;
                        o.blend_frame = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a frame within a cycle to a value. For ARG_SIN, the cycle is split at frame*mt: the
        /// first part covers the first half of the sine phase and the rest covers the second half,
        /// so mt skews the wave. sr shifts the phase, and positive and negative lobes are scaled by
        /// p and m. For example, with frame 120 and mt 0.25, dt1 is 30. At frame 15 the phase is
        /// π/2, giving p. At frame 75, p2 is 0.75 and the phase is 1.5π, giving -m. Any other arg
        /// gives 0.
        /// </summary>
        private double GetPos(int frame, Waiting.Node n) {
            double mt = n.mt;
            double p = 0;
            if (n.arg == Waiting.ARG.ARG_SIN) {
                double p2 = 0.0;
                double frame2 = frame;
                double dt1 = n.frame * mt;
                if (frame2 < dt1) {
                    // A zero-length first part leaves p2 at 0 instead of dividing by zero. The
                    // second part is guarded the same way below.
                    if (dt1 > 0)
                        p2 = frame2 / dt1 * 0.5;
                } else {
                    double dt2 = n.frame - dt1;
                    frame2 -= dt1;
                    if (dt2 > 0)
                        p2 = frame2 / dt2 * 0.5;
                    p2 += 0.5;
                }
                p2 *= 2.0 * Math.PI;
                double sin = System.Math.Sin(p2 + n.sr);
                if (sin < 0) {
                    p = n.m * sin;
                } else {
                    p = n.p * sin;
                }
            } else if (n.arg == Waiting.ARG.ARG_COS1) {
                // ARG_COS1 starts at -m, reaches p at half the cycle and comes back. At frame 0,
                // (−1+1)·0.5·z − m = −m, and at half, z − m = p. ARG_COS2 below is the mirror
                // image, from p down to −m.
                double p2 = (double)frame / n.frame;
                double z = n.m + n.p;
                p2 *= 2.0 * Math.PI;
                p = ((-System.Math.Cos(p2)) + 1.0) * 0.5 * z - n.m;
            } else if (n.arg == Waiting.ARG.ARG_COS2) {
                double p2 = (double)frame / n.frame;
                double z = n.m + n.p;
                p2 *= 2.0 * Math.PI;
                p = ((System.Math.Cos(p2)) - 1.0) * 0.5 * z + n.p;
            }
            return p;
        }
    }

    //キャラクターセット
    public class CharaSet {
        /// <summary>
        /// One bank entry. pri sets draw order after sorting, and MakeBank always gives it 0.
        /// </summary>
        private class CHARA {
            public int bank;
            public int pri;
            public Character ch;
        }

        private MotionView lpMotView = null;
        /// <summary>
        /// Banks in draw order, sorted by descending pri on the next DrawModel after bUpdate is
        /// set.
        /// </summary>
        private List<CHARA> Bank = new List<CHARA>();
        private int dwWidth;
        private int dwHeight;
        private Draw lpDraw = null;
        private bool bUpdate = false;

        /// <summary>
        /// bExecFade is true while a captured fade runs, and DrawModel returns early until it ends.
        /// bStartFade asks DrawModel to set the fade start frame on its next call.
        /// </summary>
        private bool bExecFade = false;
        private bool bStartFade = false;
        private int dwDefFadeFrame;
        /// <summary>
        /// Rewritten during every DrawModel by each character's GetFadeFlag, so the last bank with
        /// a character decides the fade length.
        /// </summary>
        private int dwFadeFrame;
        private uint dwFadeStartFrame = 0;

        /// <summary>
        /// Stencil value kept so a Draw created later starts with it.
        /// </summary>
        private int lpDepth = 0;
        private bool bFixFramerate = false;
        private InerSpline lpSpline = null;

        /// <summary>
        /// Whether and when the last DrawModel ran. RedrawModel and UpdateVars reuse the recorded
        /// frame and lip frame.
        /// </summary>
        private bool bDrawn = false;
        private uint dwDrawnFrame = 0;
        private uint dwDrawnLipFrame = 0;
        private bool bReset = false;
        private bool bWaitCommand;

        /// <summary>
        /// Character id from the last SetCharacter. It is updated even when the bank is not found.
        /// </summary>
        private string ChID = "";
        private int dwClearColor = 0;
        /// <summary>
        /// Renderer list rebuilt on every draw and passed to Draw.DrawM2.
        /// </summary>
        List<EmotePlayer> drawList = new();

        //描画クラスのセット
        public CharaSet(MotionView mv, int width, int height, int deffade, InerSpline spline) {
            lpMotView = mv;
            dwWidth = width;
            dwHeight = height;
            lpDraw = null;
            bUpdate = false;
            bExecFade = false;
            bStartFade = false;
            dwDefFadeFrame = deffade;
            dwFadeFrame = deffade;
            bFixFramerate = false;
            lpSpline = spline;
            bDrawn = false;
            dwDrawnFrame = 0;
            dwDrawnLipFrame = 0;
            lpDepth = 0;
            bReset = false;
            bWaitCommand = false;
            dwClearColor = 0;
        }

        //破棄
        ~CharaSet() {
            Clear();
        }

        /// <summary>
        /// Clears every character and empties the bank list. The Draw helper is cleared but kept,
        /// so it is reused if banks are made again.
        /// </summary>
        public void Clear() {
            foreach (var it in Bank) {
                it.ch.Clear();
            }

            Bank.Clear();

            if (lpDraw != null) {
                lpDraw.Clear();
            }
        }

        //リセット
        public void ResetDevice() {
        }
        
        //バンクを作成
        public void MakeBank(int bank) {
            // An existing bank number is ignored, so bank numbers stay unique and SearchBank's
            // first match is the only one. A new character gets the default fade length, the
            // spline, the current size and the current fixed-framerate flag. bUpdate makes the
            // next DrawModel re-sort.
            if (SearchBank(bank) != null) {
                return;
            }
            CHARA c = new CHARA();
            c.bank = bank;
            c.pri = 0;
            c.ch = new Character(dwDefFadeFrame, lpSpline, dwWidth, dwHeight);
            c.ch.SetFixFramerate(bFixFramerate);
            Bank.Add(c);
            bUpdate = true;
        }

        //ファイルの読み込みを確認して必要ならフェードを確定する
        public void CheckFade(int bank, string file, string ch, string mot, List<string> dif) {
            CHARA c = SearchBank(bank);
            if (c != null && c.ch != null) {
                // When the character confirms the fade, blink and voice restart and the model is
                // redrawn at once at the last drawn frame.
                if (c.ch.CheckFade(file, ch, mot, dif)) {
                    //再描画
                    c.ch.ResetBlink();
                    c.ch.ResetVoice();
                    RedrawModel();
                }
            }
        }

        //フェード状態をチェック
        public bool IsFade(out int frame) {
            // Returns true for the first bank whose character reports a fade, with that bank's
            // frame. If none does, frame holds whatever the last queried character wrote.
            frame = 0;

            for (int i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    if (Bank[i].ch.IsFade(out frame)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool SetFile(int bank, List<string> name) {
            bool ret = false;

            CHARA c = SearchBank(bank);
            if (c != null) {
                if (c.ch != null) {
                    ret = c.ch.SetFile(name);
                }
                // Any per-bank command on an existing bank ends a running captured fade, so the
                // next DrawModel draws normally.
                bExecFade = false;
            }

            return ret;
        }

        public bool SetCharacter(int bank, string chid, string ch) {
            bool ret = false;
            CHARA c = SearchBank(bank);
            bool isForceFade = false;
            // A fade is forced when the id changes, except when both old and new ids are empty.
            // For example, "" to "" gives no fade, while "" to "a" or "a" to "b" gives one.
            if (chid.Length > 0 || ChID.Length > 0) {
                isForceFade = chid != ChID;
            }
            ChID = chid;
            if (c != null) {
                if (c.ch != null) {
                    ret = c.ch.SetCharacter(ch, isForceFade);
                }
                bExecFade = false;
            }
            return ret;
        }

        public bool PlayMotion(int bank, string mot) {
            bool ret = false;
            CHARA c = SearchBank(bank);
            if (c != null) {
                if (c.ch != null) {
                    ret = c.ch.PlayMotion(mot);
                }
                bExecFade = false;
            }
            return ret;
        }

        //モデルの描画（描きました＝＞ＴＲＵＥ　描いていなければFALSE）
        public bool DrawModel(uint frame, uint lipframe, bool _base, bool draw) {
            bool ret = false;
            bool forcefade = false;
            if (lpDraw == null) {
                // The drawing helper is created lazily, only once the first bank has a character,
                // and takes the stored stencil depth and clear colour at that moment.
                if (Bank.Count > 0 && Bank[0].ch != null) {
                    lpDraw = new Draw(lpMotView, dwWidth, dwHeight);
                    if (lpDraw != null) {
                        lpDraw.SetStencil(lpDepth);
                        lpDraw.SetClearColor(dwClearColor);
                    } else {
                        return ret;
                    }
                }
            }

            // Fade wait. For example, with dwFadeFrame 30, start 100 and frame 115, the ratio is
            // 0.5 and the method returns true. From frame 130 the ratio reaches 1, the fade ends
            // and drawing resumes in the same call.
            if (bExecFade) {
                if (bStartFade) {
                    dwFadeStartFrame = frame;
                    bStartFade = false;
                }
                int fFade = (int)(frame - dwFadeStartFrame);
                if (fFade > dwFadeFrame) {
                    fFade = dwFadeFrame;
                }
                if (((float)fFade / dwFadeFrame) >= 1.0f) {
                    bExecFade = false;
                } else {
                    return true;
                }
            }

            if (bUpdate) {
                // b.pri − a.pri puts higher priorities first.
                Bank.Sort(delegate (CHARA a, CHARA b) { return b.pri - a.pri; });
                bUpdate = false;
            }

            //キャラの更新・・・表示順下から順に状態更新してバックアップする
            for (int i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    // Every character is asked for its fade flag and has its position backed up
                    // before anything is updated. Any single request turns on forcefade for the
                    // whole set.
                    forcefade |= Bank[i].ch.GetFadeFlag(out dwFadeFrame);
                    if (Bank[i].ch.IsForceFade() && Bank[i].ch.IsExistMot()) {
                        forcefade = true;
                    }
                    Bank[i].ch.BackupPos();
                }
            }
            // The current picture is captured as slot 0 before the new state is applied, and blink
            // and voice restart on every character.
            if (forcefade && dwFadeFrame > 0) {
                lpDraw.Capture(0);

                for (int i = 0; i < Bank.Count; i++) {
                    if (Bank[i].ch != null) {
                        Bank[i].ch.ResetBlink();
                        Bank[i].ch.ResetVoice();
                    }
                }
            }

            bool bChanged = false;
            //キャラの更新・・・表示順下から順に状態更新してバックアップする
            drawList.Clear();
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    bool e = Bank[i].ch.IsEnableEff();
                    // During a forced fade, effects are turned off for this update and then
                    // restored, so the new state is applied at once for the second capture.
                    // Variables update only when the frame has advanced since the last draw, or
                    // when forced.
                    if (forcefade) {
                        Bank[i].ch.ForceUpdate();
                        Bank[i].ch.EnableEff(false);
                    }
                    if (!((frame == dwDrawnFrame)) || forcefade) {
                        Bank[i].ch.UpdateVars(frame, lipframe, forcefade);
                    }
                    Bank[i].ch.Update(frame);
                    if (forcefade) {
                        Bank[i].ch.EnableEff(e);
                    }
                }
            }
            
            // Update has been issued on every bank before any WaitUpdate runs, and surfaces are
            // checked only after all banks have waited.
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.WaitUpdate();
                }
            }

            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    // Change flags are read and cleared in the same pass, so the next call sees
                    // only later changes.
                    bChanged |= Bank[i].ch.IsUpdateSurface();
                    Bank[i].ch.ClearUpdateSurface();
                }
            }

            //キャラの描画
            if (bChanged || (forcefade && dwFadeFrame > 0)) {
                for (var i = 0; i < Bank.Count; i++) {
                    if (Bank[i].ch != null) {
                        Bank[i].ch.GetRenderer();
                        drawList.Add(Bank[i].ch.GetRenderer());
                    }
                }

                if (lpDraw != null) {
                    // If StartUpdate fails, the device is reset and every character is forced to
                    // update so a later call redraws. Otherwise drawing happens only for a forced
                    // fade or when draw is set.
                    if (lpDraw.StartUpdate()) {
                        if (((forcefade && dwFadeFrame > 0)) || draw) {
                            ret = lpDraw.DrawM2(drawList);
                        } else {
                            ret = false;
                        }
                        lpDraw.EndUpdate();
                    } else {
                        lpDraw.ResetDevice();
                        for (var i = 0; i < Bank.Count; i++) {
                            if (Bank[i].ch != null) {
                                Bank[i].ch.ForceUpdate();
                            }
                        }
                    }
                }
            }

            // After the new state is drawn it is captured as slot 1 and the fade starts. Later
            // DrawModel calls return true until dwFadeFrame frames pass.
            if (forcefade && dwFadeFrame > 0) {
                lpDraw.Capture(1);
                bExecFade = true;
                bStartFade = true;
                dwFadeStartFrame = frame;
            }

            bDrawn = true;
            dwDrawnFrame = frame;
            dwDrawnLipFrame = lipframe;
            return ret;
        }

        //再描画
        public void RedrawModel() {
            if (lpDraw == null) {
                return;
            }

            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.FlipBackup();
                }
            }
            
            drawList.Clear();
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.UpdateVars(dwDrawnFrame, dwDrawnLipFrame, true);
                    Bank[i].ch.ForceUpdate();
                    Bank[i].ch.Update(dwDrawnFrame);
                }
            }
            
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.WaitUpdate();
                    Bank[i].ch.ClearUpdateSurface();
                    drawList.Add(Bank[i].ch.GetRenderer());
                }
            }

            lpDraw.StartUpdate();
            lpDraw.DrawM2(drawList);
            lpDraw.EndUpdate();

            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.FlipBackup();
                }
            }
        }

        /// <summary>
        /// Re-applies variables at the last drawn frames without forcing.
        /// </summary>
        public void UpdateVars() {
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.UpdateVars(dwDrawnFrame, dwDrawnLipFrame, false);
                }
            }
        }

        //テクスチャ取得
        public int GetTexture() {
            if (lpDraw != null) {
                return lpDraw.GetTexture();
            } else {
                return 0;
            }
        }

        public void GetUV(out float u, out float v) {
            u = 0;
            v = 0;
            // Creates Draw lazily the same way DrawModel does. With no bank or no character yet,
            // it reports 1,1.
            if (lpDraw == null) {
                if (Bank.Count > 0 && Bank[0].ch != null) {
                    lpDraw = new Draw(lpMotView, dwWidth, dwHeight);
                    if (lpDraw != null) {
                        lpDraw.SetStencil(lpDepth);
                        lpDraw.SetClearColor(dwClearColor);
                    } else {
                        return;
                    }
                }
            }
            if (lpDraw != null) {
                lpDraw.GetUV(out u, out v);
            } else {
                u = 1;
                v = 1;
            }
        }

        //描画領域
        public void SetSize(int w, int h) {
            // Only stored. An existing Draw keeps its size, while characters made later by
            // MakeBank get the new one.
            dwWidth = w;
            dwHeight = h;
        }

        //キャラクター一取得
        public Character GetCharacter(int bank) {
            CHARA c = SearchBank(bank);
            if (c != null) {
                return c.ch;
            } else {
                return null;
            }
        }

        //ステンシルバッファの値を変更
        public void SetStencil(int d) {
            lpDepth = d;
            if (lpDraw != null) {
                lpDraw.SetStencil(lpDepth);
            }
        }

        //フレームレート固定
        public void SetFixFramerate(bool f) {
            bFixFramerate = f;
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.SetFixFramerate(bFixFramerate);
                }
            }
        }

        //コマ送り
        public void NextFrame() {
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.MoveFrame(1.0f);
                }
            }
        }

        //再生中のエフェクトがあるか
        public bool IsEff() {
            // True while a captured fade runs or while any character's variable reports an active
            // effect.
            if (bExecFade) {
                return true;
            }

            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Variable v = Bank[i].ch.GetVariable();
                    if (v != null) {
                        if (v.IsEff()) {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        //一度以上描画
        public bool IsDrawn() {
            // Before the first draw, true only when every character reports false from
            // IsLoadModel. With no characters, 0 equals 0 and the result is also true.
            if (bDrawn) {
                return true;
            } else {
                int total = 0;
                int exist = 0;
                for (var i = 0; i < Bank.Count; i++) {
                    if (Bank[i].ch != null) {
                        if (!Bank[i].ch.IsLoadModel()) {
                            exist++;
                        }
                        total++;
                    }
                }
                if (exist == total) {
                    return true;
                }
            }
            return false;
        }

        public void ClearDraw() {
            bDrawn = false;
        }

        //描画終了フレーム
        public uint GetDrawnFrame() {
            return dwDrawnFrame;
        }

        //レイヤー
        public void SetRevShift(float f) {
            if (lpDraw != null) {
                lpDraw.SetRevShift(f);
            }
        }

        public void ApplyConfig() {
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.ApplyConfig();
                }
            }
        }

        public void ConfigBlink(bool play) {
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.ConfigBlink(play);
                }
            }
        }

        public void ConfigLip(bool play) {
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.ConfigLip(play);
                }
            }
        }

        /// <summary>
        /// True only if every character has effects enabled, and true when there are no characters.
        /// </summary>
        public bool IsEnableInterleave() {
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    if (!Bank[i].ch.IsEnableEff()) {
                        return false;
                    }
                }
            }
            return true;
        }

        //表情をスキップ
        public void SkipEff() {
            // Skips effects on every character and also ends a running captured fade.
            for (var i = 0; i < Bank.Count; i++) {
                if (Bank[i].ch != null) {
                    Bank[i].ch.SkipEff();
                }
            }
            if (bExecFade) {
                bExecFade = false;
            }
        }

        public void EnableWaitCommand(bool enable) {
            bWaitCommand = enable;
        }

        public void SetClearColor(int col) {
            dwClearColor = col;
            if (lpDraw != null) {
                lpDraw.SetClearColor(dwClearColor);
            }
        }

        private CHARA SearchBank(int bank) {
            for (int i = 0; i < Bank.Count; i++) {
                if (Bank[i].bank == bank) {
                    return Bank[i];
                }
            }
            return null;
        }

        public void SetColor(int bank, Color col) {
            CHARA c = SearchBank(bank);
            if (c != null && c.ch != null) {
                c.ch.SetColor(col);
            }
        }
    }

    //表示用描画クラス
    public class Draw {
        private MotionView lpMotView = null;
        private Matrix4x4 matWorld;
        private Matrix4x4 matProj;
        private Matrix4x4 matView;
        private int[] lpSysTex = new int[2];
        private int lpTex = 0;
        private int lpDepth = 0;
        private int lpWorkTex = 0;
        private int dwWidth = 0;
        private int dwHeight = 0;
        /// <summary>
        /// Side of the square working texture: the smallest power of two covering both dimensions.
        /// </summary>
        private int dwTexSize = 0;
        private float fU = 0;
        private float fV = 0;
        private float fRevShift = 0;
        private bool bOut = false;
        private int nMaxTextureBlendStages = 0;
        private Color ClearColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);

        //描画クラスのセット
        public Draw(MotionView mv, int width, int height) {
            lpMotView = mv;
            dwWidth = width;
            dwHeight = height;
            lpTex = 0;
            lpDepth = 0;
            lpSysTex[0] = 0;
            lpSysTex[1] = 0;
            lpWorkTex = 0;
            fU = fV = 1.0f;
            fRevShift = 0.0f;
            ClearColor.r = 0f;
            ClearColor.g = 0f;
            ClearColor.b = 0f;
            ClearColor.a = 0f;

            CalcTexSize();
            CreateTexture();
            SetMatrix();
        }

        //破棄
        ~Draw() {
        }

        //描画サイズ取得
        public void GetDrawSize(out int w, out int h) {
            w = dwWidth;
            h = dwHeight;
        }

        //テクスチャサイズ取得
        public void GetTexSize(out int w, out int h) {
            w = dwTexSize;
            h = dwTexSize;
        }

        //テクスチャ取得
        public int GetTexture() {
            return lpTex;
        }

        //フレームバッファサイズ設定
        public void SetSize(int w, int h) {
            // Recomputes the texture size and UV extent and recreates the texture. The matrices
            // are not rebuilt.
            dwWidth = w;
            dwHeight = h;

            CalcTexSize();
            CreateTexture();
        }

        //通常描画
        public bool DrawM2(List<EmotePlayer> r) {
            return false;
        }

        //テクスチャに中間バッファを使った際の正しい使用領域
        public void GetUV(out float u, out float v) {
            u = fU;
            v = fV;
        }

        //以前描画した物を作業用テクスチャに退避
        public void Capture(int idx) {
        }

        //描画操作を開始
        public bool StartUpdate() {
            return true;
        }

        //描画操作を終了
        public void EndUpdate() {
        }

        //ステンシルを操作して深度値を設定
        public void SetStencil(int d) {
            lpDepth = d;
        }

        //レイヤー
        public void SetRevShift(float f) {
            fRevShift = f;
        }

        //クリア
        public void Clear() {
            // An empty update pass, run only when StartUpdate succeeds.
            if (StartUpdate()) {
                EndUpdate();
            }
        }

        //ロスト
        public void ReleaseDevice() {
        }

        //リセット
        public void ResetDevice() {
        }

        /// <summary>
        /// The bytes of col are read from low to high as r, g, b, a, and the Color32 is converted
        /// to a 0..1 Color. For example, 0x80FF0000 gives r 0, g 0, b 255, a 128.
        /// </summary>
        public void SetClearColor(int col) {
            uint src = (uint)col;
            Color32 c = new Color32((byte)(src & 0xff), (byte)((src >> 8) & 0xff), (byte)((src >> 16) & 0xff), (byte)((src >> 24) & 0xff));
            ClearColor = c;
        }

        //最小テクスチャサイズ計算
        private void CalcTexSize() {
            int tex = 1;
            for (; tex < dwWidth; tex <<= 1) {
            }
            int texh = 1;
            for (; texh < dwHeight; texh <<= 1) {
            }
            if (tex < texh) {
                if (tex >= dwHeight) {
                    texh = tex;
                }
                else {
                    tex = texh;
                }
            }
            else {
                if (texh >= dwWidth) {
                    tex = texh;
                }
                else {
                    texh = tex;
                }
            }
            dwTexSize = tex;

            // Fraction of the texture covered by the drawing area, returned by GetUV. For 800x600
            // on 1024 this is 0.78125 and 0.5859375.
            fU = (float)dwWidth / dwTexSize;
            fV = (float)dwHeight / dwTexSize;
        }

        //テクスチャ作成
        private void CreateTexture() {
            //中間バッファとして使用するテクスチャを作成
            ClearTex();
        }

        //フォンオイマン状態セット
        private void SetState() {
        }

        //基本状態セット
        private void SetBaseState() {
        }

        //クロスフェード用ポリゴン描画関数
        private void CrossFade(float p) {
        }

        //単に画像を表示するだけの関数
        private void OutFade(float p) {
        }

        //クリア転送前処理
        private bool PreCrossFade() {
            return false;
        }

        //座標などを作成
        private void MakeBaseVertex(float x, float y) {
        }

        //テクスチャをクリア
        private void ClearTex() {
        }

        //任意テクスチャサイズ
        private bool IsEnableNoPow2() {
            return false;
        }

        //行列の作成
        private void SetMatrix() {
        }
    }
}
