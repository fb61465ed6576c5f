/*
 * Animates blinking and lip movement by writing float values into named variables of a Variable
 * object, one Decode call per frame. ApendBlink and ApendLip register one node per dif key, and
 * SetBlinkDif and SetLipDif then leave only the matching node enabled. For blink nodes, Decode
 * waits a random number of frames and then runs a close-and-reopen curve. For lip nodes, it takes
 * values from one of three sources: a flow of pattern values started and stopped by levels from
 * the PLV data, a MotLip LPB or DBT decoder, or a CSV level track timed by the audio clip's played
 * time. SetPlv, SetCsv and SetLPB load that data and rewind each node's flow, and PlayLip, StopLip
 * and ResetLip reset the per-node timing that Decode depends on. CSVContainer, LPBContainer and
 * DBTContainer hold level tables parsed from text or bytes.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO;
using System.Globalization;

namespace DalraDor.Emote
{
    /// <summary>
    /// アニメーション制御クラス
    /// </summary>
    public class Anm
    {
        /// <summary>
        /// Per-variable state shared by blink and lip entries. Blink uses the target, rest value,
        /// curve ends, speed and the frame window; lip uses the lip table, the flow position and
        /// the pattern values.
        /// </summary>
        private class Node
        {
            public string var;			//アニメーションさせる変数
            public float org_pos;		//基準値
            public float start;			//蓋開度
            public float end;			//蓋開度
            public int speed;			//スピード
            public int start_min;       //最少値
            public int start_max;       //最大値
            public DifInfo.LipTable lip;      //口パク情報
            public bool _enable;		//有効かどうか
            /// <summary>
            /// For blink, equal _frame_start and _frame_end mean no blink is scheduled yet. For
            /// lip, _frame_start is the frame at which the current flow step or voice began, with 0
            /// meaning not yet set.
            /// </summary>
            public uint _frame_start;	//点滅開始価値
            public uint _frame_end;		//点滅終了価値
            public int _f_range;		//点滅開始範囲
                                        //口パク用の追加分
            public bool _exec;			//実行状態
            public float _max;			//口パク最大
            public float _area_range;	//エリア最大幅
            public bool _out;			//LV0になった場合、OFF
            public bool _prefin;		//終了自動検出:準備完了
            public bool _prefincheck;   //終了自動検出：非アニメ先読み検査
            public int _fpos;			//終了自動検出
            public int _backet;			//終了自動検出
            public int _finframe;		//終了自動検出

            /// <summary>
            /// Position in lip.flow. MoveNextIndex wraps it to 0 after the last entry, so the flow
            /// loops.
            /// </summary>
            public int _index;
            /// <summary>
            /// Value of the current flow step, and the value of the following step, which LINEAR
            /// interpolation moves toward.
            /// </summary>
            public float _pattern_start;
            public float _pattern_next;
            /// <summary>
            /// Length in frames of the current step. Decode divides the elapsed frames by it to get
            /// the step's progress.
            /// </summary>
            public float _pattern_frame;
            public float _pattern_frame_next;
            /// <summary>
            /// The check flag of the current flow entry. A step marked this way is the point where
            /// a quiet level may switch the node into its end pattern.
            /// </summary>
            public bool _check_end;
            public bool _check_end_next;
            /// <summary>
            /// Set by MoveEndIndex. When the current step finishes, Decode restores the rest value
            /// and clears the flow state.
            /// </summary>
            public bool _pre_end;
            /// <summary>
            /// Set by SetLevelArr and SetLevelArrPlv when recent levels stayed below lv_min. It
            /// stays set until Decode completes the end pattern, or until PlayLip or ResetNode
            /// clears it.
            /// </summary>
            public bool _lv0;
            public uint _frame_begin;
            public MotLip lpMotLip;
            /// <summary>
            /// Set when lip playback is stopped or the CSV data runs out. While it is set, the LPB
            /// branch holds the rest value and the CSV branch writes nothing.
            /// </summary>
            public bool _lip_end;
        };

        /// <summary>
        /// Input to ApendBlink. Its values are copied into a new Node field by field.
        /// </summary>
        public class BlinkData
        {
            public float org;		//基準値
            public float start;		//蓋開度
            public float end;		//蓋開度
            public int speed;		//スピード
            public int s_min;       //最少値
            public int s_max;       //最大値
        }
        public class LipData
        {
            //追加分
            public float org;		//基準値
            public float start;		//蓋開度
            public float end;		//蓋開度
            public int speed_min;		//スピード最小
            public int speed_max;		//スピード最大
            public int lv_min;		//LV下限
            public int lv_max;		//LV上限
            public float area_min;	//エリア最小
            public float area_max;	//エリア最大
            public Chain.INTER inter;		//INTER
        }

        /// <summary>
        /// Nodes keyed by dif name. Only the first append for a key is kept; later appends with the
        /// same key are ignored.
        /// </summary>
        private Dictionary<string, Node> Blink = new Dictionary<string, Node>();
        private Dictionary<string, Node> Lip = new Dictionary<string, Node>();

        /// <summary>
        /// Every animated value in this class is written into this object through SetVariable.
        /// </summary>
        private Variable lpVariable;

        private bool bPlayBlink;
        private bool bPlayLip;
        private bool bEnableLip;
        /// <summary>
        /// Set whenever a blink writes a value and by ResetBlink. Lip writes do not set it.
        /// IsUpdate reads it.
        /// </summary>
        private bool bUpdate;

        /// <summary>
        /// Level seen on the previous Decode. SetLevel, SetLevelArr and SetLevelArrPlv act only
        /// when the new level differs from it, and Decode copies dwLvNow here at its end.
        /// </summary>
        private int dwLvBefore;
        private int dwLvNow;
        /// <summary>
        /// Buffer that MotLipPlv.GetLevelArr fills. Element 1 is treated as the current level and
        /// later elements as upcoming levels.
        /// </summary>
        private int[] LevelArr = new int[80];
        /// <summary>
        /// Stays -1 until SetSoundID is called. The DBT and CSV branches use it to ask AudioManager
        /// about the playing clip.
        /// </summary>
        private int soundID = -1;

        /// <summary>
        /// Set by ApendLip, so the last new lip node added decides the values. SetLPB passes them
        /// to each MotLip through SetDbtRange.
        /// </summary>
        public int dbtMin;
        public int dbtMax;

        /// <summary>
        /// When this is non-null, Decode pulls levels from it on every frame. It is set or cleared
        /// by SetPlv.
        /// </summary>
        MotLipPlv lpMotLipPlv;
        MotLipCsv lpMotLipCsv;


        /// <summary>
        /// Blink and lip playback both start enabled, with no level recorded.
        /// </summary>
        public Anm(Variable v)
        {
            lpVariable = v;
            bPlayBlink = true;
            bPlayLip = true;
            bEnableLip = true;
            bUpdate = false;
            dwLvBefore = 0;
            dwLvNow = 0;
        }

        ~Anm()
        {
        }

        //瞬きの追加
        public void ApendBlink(string dif, string var, BlinkData data)
        {
            // A duplicate dif is ignored, so the first registration's data stays.
            if (!Blink.ContainsKey(dif))
            {
                Node n = new Node();

                ResetNode(n);

                n.var = var;
                n.org_pos = data.org;
                n.start = data.start;
                n.end = data.end;
                n.speed = data.speed;
                n.start_min = data.s_min;
                n.start_max = data.s_max;
                n._enable = true;
                // Width of the random wait window. For example, s_min 60 and s_max 180 give a
                // range of 120; Random.Range(0, 120) returns 0 to 119, so the blink starts 60 to
                // 179 frames after the scheduling frame. A zero width is raised to 1.
                n._f_range = n.start_max - n.start_min;
                if (n._f_range == 0)
                {
                    n._f_range = 1;
                }
                // Equal values mean nothing is scheduled, so the first Decode picks a start frame.
                n._frame_start = n._frame_end = 0;

                n._frame_begin = 0;

                Blink.Add(dif, n);
            }
        }

        //口パクの追加
        public void ApendLip(string dif, string var, DifInfo.LipTable data, float org, int dbtmin, int dbtmax)
        {
            if (!Lip.ContainsKey(dif))
            {
                Node n = new Node();

                ResetNode(n);

                // A non-empty exvar in the lip table overrides the var argument as the target
                // variable.
                if (data.exvar == null)
                {
                    n.var = var;
                }
                else if (data.exvar.Length == 0)
                {
                    n.var = var;
                }
                else
                {
                    n.var = data.exvar;
                }
                n.lip = data;
                // Lip nodes start disabled; SetLipDif enables one of them.
                n._enable = false;
                n.org_pos = org;
                // The first pattern value, when there is one, replaces the org argument as the
                // rest value.
                if (data.pattern.Count > 0)
                {
                    float v = data.pattern[0];
                    n.org_pos = v;
                }
                // These fields are shared by all nodes, so each new lip node overwrites the range
                // set by earlier ones.
                dbtMin = dbtmin;
                dbtMax = dbtmax;

                n.lpMotLip = new MotLip();

                Lip.Add(dif, n);
            }
        }

        //フレームを進めてアニメーションさせる
        public void Decode(uint frame)
        {
            if (bPlayBlink)
            {
                foreach (string dif in Blink.Keys)
                {
                    Node n = Blink[dif];
                    if (n._enable)
                    {
                        //次の点滅開始予定値が0ならば計算しなおし
                        if (n._frame_start == n._frame_end)
                        {
                            // 点滅範囲をランダムで計算
                            uint next = (uint)UnityEngine.Random.Range(0, n._f_range) + frame;
                            n._frame_start = next + (uint)n.start_min;		//点滅の待機時間が最小より短いと詰まったりするけど気にしない
                            // The blink lasts speed frames. For example, at frame 1000 with a draw
                            // of 30, start_min 60 and speed 10, the blink runs from frame 1090 to
                            // frame 1100.
                            n._frame_end = n._frame_start + (uint)n.speed;
                        }

                        // Before _frame_start nothing is written, because the node is still
                        // waiting.
                        if (n._frame_start <= frame)
                        {
                            if (n._frame_end <= frame)
                            {
                                lpVariable.SetVariable(n.var, n.org_pos);
                                // Restores the rest value and sets end equal to start, which makes
                                // the next call schedule a new blink.
                                n._frame_end = n._frame_start;
                            }
                            else
                            {
                                // 終了点を求める
                                float pos = (frame - n._frame_start) / (float)n.speed * 2.0f;
                                // pos runs from 0 to 2 over the blink: the first half moves from
                                // start to end and the second half moves back. For example, with
                                // speed 10 and start frame 1090, frame 1093 gives 0.6, which is
                                // start + 0.6 × (end − start). Frame 1097 gives 1.4, which becomes
                                // 0.4 and yields end + 0.4 × (start − end).
                                if (pos <= 1.0f)
                                {
                                    pos = (n.end - n.start) * pos + n.start;
                                }
                                else
                                {
                                    pos -= 1.0f;
                                    pos = (n.start - n.end) * pos + n.end;
                                }

                                // 変更する変数にセット
                                lpVariable.SetVariable(n.var, pos);
                            }
                            // Set on every frame inside the window and on the frame that closes
                            // it.
                            bUpdate = true;
                        }
                    }
                }
            }

            // Lip runs only while both flags are true. EnableLip(false) also calls PlayLip(false).
            if (bPlayLip && bEnableLip)
            {
                if (lpMotLipPlv != null)
                {
                    // The level data is sampled on the timer from DalraDor, not on the frame
                    // passed in; SetPlv and PlayLip set its start on that same timer.
                    uint timerFrame = SingletonMonoBehaviour<DalraDor>.Instance.FpsTimer.GetTime();
                    // Refreshes the exec and quiet flags of the nodes from the current level data
                    // before the nodes are stepped below.
                    int cnt = lpMotLipPlv.GetLevelArr(timerFrame, LevelArr);

                    SetLevelArrPlv(LevelArr, cnt);
                }

                foreach (string dif in Lip.Keys)
                {
                    Node n = Lip[dif];

                    if (n._enable && n.lpMotLip != null)
                    {
                        //tapの場合の処理
                        if (lpMotLipPlv != null && n._enable && n._exec)
                        {
                            // 0 means unset, so the first frame of a run is taken as the step
                            // start.
                            if (n._frame_start == 0)
                            {
                                n._frame_start = frame;
                            }

                            if (n._frame_begin == 0)
                            {
                                n._frame_begin = frame;
                            }


                            float v = 0;
                            float av;
                            float xdif;

                            // xdif is the number of frames elapsed in the current flow step, and
                            // av is the fraction of the step done. For example, 3 frames into a
                            // 6-frame step give av 0.5, and LINEAR writes the value halfway from
                            // _pattern_start to _pattern_next.
                            xdif = frame - n._frame_start;
                            av = xdif / n._pattern_frame;

                            // The step has finished. The code either ends the run, enters the end
                            // pattern, or advances through the flow.
                            if (av >= 1)
                            {
                                // The end pattern has played out. The rest value is written and
                                // the node goes idle until the level reaches lv_min again, at
                                // which point SetLevelArrPlv rewinds the flow.
                                if (n._pre_end)
                                {
                                    v = n.org_pos;
                                    n._exec = false;
                                    n._index = 0;
                                    n._pattern_start = 0;
                                    n._pattern_next = 0;
                                    n._pattern_frame = 0;
                                    n._pattern_frame_next = 0;
                                    n._check_end = false;
                                    n._check_end_next = false;
                                    n._pre_end = false;
                                    n._lv0 = false;
                                }
                                else if (n._lv0 && n._check_end)
                                {
                                    // The level went quiet and this step is a checkpoint, so
                                    // pattern[0] becomes the target of one more step, after which
                                    // the _pre_end case ends the run.
                                    MoveEndIndex(n);
                                    n._frame_start = frame;
                                    v = n._pattern_start;
                                }
                                else
                                {
                                    // Otherwise the flow advances, looping back to its first entry
                                    // after the last.
                                    MoveNextIndex(n);
                                    n._frame_start = frame;
                                    v = n._pattern_start;
                                }
                            }
                            else
                            {
                                // FIX holds the value of the current pattern; LINEAR blends
                                // toward the next. Any other INTER value writes 0.
                                if (n.lip.inter == Chain.INTER.FIX)
                                {
                                    v = n._pattern_start;
                                }
                                else if (n.lip.inter == Chain.INTER.LINEAR)
                                {
                                    v = n._pattern_next - n._pattern_start;
                                    v = v * av;
                                    v += n._pattern_start;
                                }
                            }

                            lpVariable.SetVariable(n.var, v);
                        }

                        //lpb音声の場合の処理
                        if (n.lpMotLip.IsEnableLPB())
                        {
                            if (n._frame_start == 0)
                            {
                                n._frame_start = frame;
                                n._frame_begin = frame;
                            }

                            if (n._lip_end == false)
                            {
                                float v;
                                bool bEnd;
                                int vframe = (int)(frame - n._frame_start);
                                v = n.lpMotLip.Decode(vframe, out bEnd);
                                // playingVoice follows the decoder, so it turns false on the frame
                                // the data ends.
                                lpVariable.playingVoice = !bEnd;
                                if (bEnd == false)
                                {
                                    lpVariable.SetVariable(n.var, v);
                                }
                                else
                                {
                                    // On end, the variable gets the rest value only when the first
                                    // pattern value is positive; otherwise it gets 0.
                                    v = 0;
                                    if (n.lip.pattern != null && n.lip.pattern.Count > 0)
                                    {
                                        if (n.lip.pattern[0] > 0)
                                        {
                                            v = n.org_pos;
                                        }
                                    }
                                    lpVariable.SetVariable(n.var, v);
                                }
                            }
                            else
                            {
                                // After _lip_end, the rest value is held on every frame.
                                lpVariable.SetVariable(n.var, n.org_pos);
                                n._exec = false;
                            }
                        }
                        //dbt音声の場合の処理
                        else if (n.lpMotLip.IsEnableDBT())
                        {
                            // DBT path: _frame_start only marks that the voice began. The timing
                            // comes from the audio clip's played time.
                            if (n._frame_start == 0)
                            {
                                Debug.Log(string.Format("Lip Start {0}", DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond));
                                n._frame_start = frame;
                            }

                            float v = 0;
                            bool bEnd;
                            // A clip that is not playing, including an unset soundID, counts as
                            // ended.
                            if (SingletonMonoBehaviour<AudioManager>.Instance.IsPlay(soundID) == false)
                            {
                                bEnd = true;
                            }
                            else
                            {
                                float playedTime = SingletonMonoBehaviour<AudioManager>.Instance.GetPlayedTime(soundID);
                                // Played seconds are converted to frames at 60 per second; 1.5 s
                                // becomes frame 90.
                                int vframe = (int)(playedTime * 60);
                                v = n.lpMotLip.Decode(vframe, out bEnd);

                                if (lpVariable.playingVoice && bEnd)
                                {
                                    Debug.Log("lip end");
                                }
                            }

                            lpVariable.playingVoice = !bEnd;
                            if (bEnd == false)
                            {
                                float a = lpVariable.GetVariable(n.var);
                                // Smoothing: the written value is 7/8 of the decoded value plus
                                // 1/8 of the current variable. For example, a decoded 0.8 with a
                                // current value of 0 writes 0.7.
                                v += (a - v) / 8;
                                lpVariable.SetVariable(n.var, v);
                            }
                            else
                            {
                                v = 0;
                                if (n.lip.pattern != null && n.lip.pattern.Count > 0)
                                {
                                    if (n.lip.pattern[0] > 0)
                                    {
                                        v = n.org_pos;
                                    }
                                }

                                lpVariable.SetVariable(n.var, v);
                            }
                        }

                        else if (lpMotLipCsv != null)
                        {
                            if (n._lip_end == false)
                            {
                                float v;

                                if (n._frame_start == 0)
                                {
                                    n._frame_start = frame;
                                    // The CSV decoder gets its start time on the first frame
                                    // unless PlayLip already gave it one. The frame actually
                                    // decoded comes from the audio clip's played time.
                                    lpMotLipCsv.SetStartTime(frame);
                                }

                                uint vframe;
                                //data5はdbtをsoundIDからフレーム取得する方法にしている
                                vframe = (uint)(SingletonMonoBehaviour<AudioManager>.Instance.GetPlayedTime(soundID) * 60);
                                if (lpMotLipCsv.Decode(vframe, out v) == false)
                                {
                                    // Past the end of the data, the rest value is written and the
                                    // flow state is cleared, and _lip_end stops any further writes
                                    // from this branch.
                                    n._lip_end = true;
                                    v = n.org_pos;
                                    n._exec = false;
                                    n._index = 0;
                                    n._pattern_start = 0;
                                    n._pattern_next = 0;
                                    n._pattern_frame = 0;
                                    n._pattern_frame_next = 0;
                                    n._check_end = false;
                                    n._check_end_next = false;
                                    n._pre_end = false;
                                    n._lv0 = false;
                                }
                                else
                                {
                                    v *= 5;
                                }

                                lpVariable.SetVariable(n.var, v);
                            }
                        }
                    }
                }
            }

            // Records the level so that the next SetLevel, SetLevelArr or SetLevelArrPlv call can
            // detect a change.
            dwLvBefore = dwLvNow;
        }

        //アップデートされたかどうか
        public bool IsUpdate(bool clear)
        {
            // Passing clear = true resets the flag, so the next call reports only updates made
            // after this one.
            bool ret = bUpdate;

            if (clear)
            {
                bUpdate = false;
            }

            return ret;
        }

        //瞬きの有効無効設定
        public void PlayBlink(bool p)
        {
            // Both branches write the rest value. Enabling also clears the schedule on every node,
            // so Decode picks a new random wait.
            bPlayBlink = p;
            if (p == false)
            {
                //各処理を無効化する際は元の位置にしてから
                foreach (string dif in Blink.Keys)
                {
                    Node n = Blink[dif];
                    if (n._enable)
                    {
                        lpVariable.SetVariable(n.var, n.org_pos);
                    }
                }
            }
            else
            {
                foreach (string dif in Blink.Keys)
                {
                    Node n = Blink[dif];
                    if (n._enable)
                    {
                        lpVariable.SetVariable(n.var, n.org_pos);
                    }

                    n._frame_start = 0;
                    n._frame_end = 0;

                    n._frame_begin = 0;
                }
            }
        }

        //瞬き停止
        public void StopBlink()
        {
            // Unlike PlayBlink(false), this leaves bPlayBlink unchanged, so the next Decode
            // schedules a fresh blink at once.
            foreach (string dif in Blink.Keys)
            {
                Node n = Blink[dif];
                if (n._enable)
                {
                    lpVariable.SetVariable(n.var, n.org_pos);
                    n._exec = false;

                    n._frame_start = 0;
                    n._frame_end = 0;

                    n._frame_begin = 0;
                }
            }
        }

        //音声ID設定
        public void SetSoundID(int id)
        {
            this.soundID = id;
        }

        //口パクの有効無効設定
        public void PlayLip(bool p, uint startFrame = 0)
        {
            // Disabling restores the rest value and marks every node as ended, even disabled ones.
            // Enabling restarts the data clocks and clears all per-node lip state.
            bPlayLip = p;
            if (p == false)
            {
                //各処理を無効化する際は元の位置にしてから
                foreach (string dif in Lip.Keys)
                {
                    Node n = Lip[dif];
                    if (n._enable)
                    {
                        lpVariable.SetVariable(n.var, n.org_pos);
                        n._exec = false;
                    }

                    n._lip_end = true;
                }
            }
            else
            {
                // The PLV start time is taken on the same DalraDor timer that Decode samples.
                if (lpMotLipPlv != null)
                {
                    uint frame = SingletonMonoBehaviour<DalraDor>.Instance.FpsTimer.GetTime();
                    lpMotLipPlv.SetStartTime(frame);
                }

                // The CSV start is set here only when the caller gives a nonzero frame; otherwise
                // Decode sets it on the first frame.
                if (startFrame != 0 && lpMotLipCsv != null)
                {
                    lpMotLipCsv.SetStartTime(startFrame);
                }
                foreach (string dif in Lip.Keys)
                {
                    Node n = Lip[dif];

                    //口パク開始時の追加分を初期化
                    n._exec = false;
                    // A startFrame of 0 leaves the start unset, so Decode takes its first frame as
                    // the start.
                    n._frame_start = startFrame;
                    n._frame_end = 0;
                    n._out = false;
                    n._max = 0;
                    n._fpos = 0;
                    n._prefin = false;
                    n._prefincheck = false;

                    n._index = 0;
                    n._pattern_start = 0;
                    n._pattern_next = 0;
                    n._pattern_frame = 0;
                    n._pattern_frame_next = 0;
                    n._check_end = false;
                    n._check_end_next = false;
                    n._pre_end = false;
                    n._lv0 = false;
                    n._frame_begin = startFrame;
                    n._lip_end = false;
                }
            }
        }

        //口パクの有効無効設定
        public void EnableLip(bool p)
        {
            // Disabling also stops lip playback. Enabling does not restart it, so PlayLip(true) is
            // still needed.
            bEnableLip = p;
            if (p == false)
            {
                PlayLip(false, 0);
            }
        }

        //口パク停止
        public void StopLip()
        {
            // bPlayLip is left unchanged. Only enabled nodes get the rest value and _lip_end,
            // while frame timing is cleared on all nodes.
            foreach (string dif in Lip.Keys)
            {
                Node n = Lip[dif];
                if (n._enable)
                {
                    lpVariable.SetVariable(n.var, n.org_pos);
                    n._exec = false;
                    n._lip_end = true;
                }

                n._frame_start = 0;
                n._frame_end = 0;

                n._frame_begin = 0;
            }
        }

        //差分設定
        public void SetBlinkDif(string dif)
        {
            // Disables and unschedules every node, then enables only the named one. An unknown dif
            // leaves no blink node enabled. Variable values are not restored here.
            foreach (string v in Blink.Keys)
            {
                Blink[v]._enable = false;

                Blink[v]._frame_start = 0;
                Blink[v]._frame_end = 0;

                Blink[v]._frame_begin = 0;
                Blink[v]._lip_end = false;
            }
            if (Blink.ContainsKey(dif))
            {
                Blink[dif]._enable = true;
            }
        }

        //口パクの差分設定
        public bool SetLipDif(string dif)
        {
            // Works like SetBlinkDif and returns whether the dif exists. If it does not, no lip
            // node stays enabled.
            foreach (string v in Lip.Keys)
            {
                Lip[v]._enable = false;

                Lip[v]._frame_start = 0;
                Lip[v]._frame_end = 0;

                Lip[v]._frame_begin = 0;
                Lip[v]._lip_end = false;
            }
            if (Lip.ContainsKey(dif))
            {
                Lip[dif]._enable = true;
                return true;
            }
            return false;
        }

        //口パクのレベル設定
        public void SetLevel(int lv)
        {
            // Single-level variant: it starts execution and sets _max only once per run, while
            // _max is still 0. For example, with lv_min 10 and lv_max 50, a level of 30 gives 1.0
            // and a level of 60 gives 0.5. The flow is not rewound here.
            dwLvNow = lv;
            if (dwLvNow != dwLvBefore)
            {
                foreach (string dif in Lip.Keys)
                {
                    Node n = Lip[dif];
                    if (n._enable)
                    {
                        //LVが上限を超えているなら実行状態継続
                        if (n.lip.lv_min <= dwLvNow)
                        {
                            n._exec = true;
                            if (n._max == 0)
                            {
                                if (n.lip.lv_max >= dwLvNow)
                                {
                                    n._max = 1.0f;
                                }
                                else
                                {
                                    n._max = 0.5f;
                                }
                            }
                        }
                    }
                }
            }
        }

        //口パクのレベル設定
        public void SetLevelArr(int[] lv, int cnt)
        {
            // At least two entries are needed, because lv[1] is the current level.
            if (lv == null || cnt <= 1)
            {
                return;
            }
            dwLvNow = lv[1];
            if (dwLvNow != dwLvBefore)
            {
                foreach (string dif in Lip.Keys)
                {
                    Node n = Lip[dif];
                    if (n._enable)
                    {
                        //LVが上限を超えているなら実行状態継続
                        if (n.lip.lv_min <= dwLvNow)
                        {
                            // The flow is rewound only when the node moves from idle to running,
                            // so a running flow continues without a restart.
                            if (n._exec == false)
                            {
                                SetFirstIndex(n);
                            }
                            n._exec = true;
                            n._out = false;
                        }
                        else
                        {
                            //LVが2分の１以上続けて0近傍なら実行状態解除
                            if (n._out == false)
                            {
                                // Scans lv[1] up to lv[cnt/4 − 1]. The level counts as quiet
                                // unless at least cnt/10 of those entries reach lv_min. For
                                // example, with cnt 80, indices 1 to 19 are scanned and 8 loud
                                // entries cancel the quiet flag. With fewer than 8 entries no scan
                                // happens, so the level counts as quiet.
                                int i;
                                bool bCheck = true;

                                int z = 0;
                                for (i = 1; i < cnt / 4; i++)
                                {
                                    if (lv[i] >= n.lip.lv_min)
                                    {
                                        z++;
                                        if (z >= ((cnt / 10)))
                                        {
                                            bCheck = false;
                                            break;
                                        }
                                    }
                                }
                                if (bCheck)
                                {
                                    n._lv0 = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        //口パクのレベル設定(PLV)
        public void SetLevelArrPlv(int[] lv, int cnt)
        {
            // Same rule as SetLevelArr, except that the quiet check runs only for nodes already
            // executing.
            if (lv == null || cnt <= 1)
            {
                return;
            }
            dwLvNow = lv[1];
            if (dwLvNow != dwLvBefore)
            {
                foreach (string dif in Lip.Keys)
                {
                    Node n = Lip[dif];
                    if (n._enable)
                    {
                        //LVが上限を超えているなら実行状態継続
                        if (n.lip.lv_min <= dwLvNow)
                        {
                            if (n._exec == false)
                            {
                                SetFirstIndex(n);
                            }
                            n._exec = true;
                            n._out = false;
                        }
                        else
                        {
                            //LVが2分の１以上続けて0近傍なら実行状態解除
                            if (n._exec && n._out == false)
                            {
                                int i;
                                bool bCheck = true;

                                int z = 0;
                                for (i = 1; i < cnt / 4; i++)
                                {
                                    if (lv[i] >= n.lip.lv_min)
                                    {
                                        z++;
                                        if (z >= ((cnt / 10)))
                                        {
                                            bCheck = false;
                                            break;
                                        }
                                    }
                                }
                                if (bCheck)
                                {
                                    n._lv0 = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        //口パクのリセット（実行中のものは終了パターンへ移行）
        public void ResetLip()
        {
            // Zeroing both levels makes the next nonzero level count as a change. Running nodes
            // move into their end pattern, and Decode completes it.
            dwLvNow = dwLvBefore = 0;
            foreach (string v in Lip.Keys)
            {
                Node n = Lip[v];

                if (n._enable && n._exec)
                {
                    MoveEndIndex(n);
                }
            }
        }

        //瞬きのリセット
        public void ResetBlink()
        {
            // This also zeroes the level trackers that the lip code uses.
            dwLvNow = dwLvBefore = 0;
            foreach (string dif in Blink.Keys)
            {
                Node n = Blink[dif];
                if (n._enable)
                {
                    lpVariable.SetVariable(n.var, n.org_pos);
                    n._frame_start = 0;
                    n._frame_end = 0;

                    n._frame_begin = 0;
                    bUpdate = true;
                }
            }
        }

        //LPB・DBTデータの設定
        public bool SetLPB(byte[] lpb_buff, byte[] dbt_buff)
        {
            // Every lip node, enabled or not, loads the same buffers with its own area settings.
            // The flow is rewound only when the load succeeds. The method returns true regardless.
            foreach (string v in Lip.Keys)
            {
                Node n = Lip[v];

                if (n.lpMotLip != null)
                {
                    n.lpMotLip.SetArea(n.lip.lv_min, n.lip.lv_max);
                    n.lpMotLip.SetDbtRange(dbtMin, dbtMax);
                    if (n.lpMotLip.Load(lpb_buff, dbt_buff))
                    {
                        SetFirstIndex(n);
                    }
                }
            }

            return true;
        }

        //口パク用の MotLip クラスの取得
        public MotLip GetLip(string dif)
        {
            if (!Lip.ContainsKey(dif))
            {
                return null;
            }
            return Lip[dif].lpMotLip;
        }

        public bool SetPlv(byte[] buff)
        {
            // A null buffer drops the PLV data, which turns off the level-driven branch in Decode.
            if (buff == null)
            {
                lpMotLipPlv = null;
                return false;
            }

            if (lpMotLipPlv == null)
            {
                lpMotLipPlv = new MotLipPlv();
            }

            if (lpMotLipPlv != null)
            {
                lpMotLipPlv.Load(buff);
            }

            // Each node is rewound and then checked against the levels at time 0, so a node can
            // start executing before the first Decode.
            foreach (var v in Lip.Keys)
            {
                Node n = Lip[v];

                SetFirstIndex(n);
                int cnt = lpMotLipPlv.GetLevelArr(0, LevelArr);
                SetLevelArrPlv(LevelArr, cnt);
            }

            return true;
        }

        public bool SetCsv(string buff)
        {
            // A null buffer drops the CSV track. When a track is loaded, each node's flow is
            // rewound and the result of Load is not checked.
            if (buff == null)
            {
                lpMotLipCsv = null;
                return false;
            }

            if (lpMotLipCsv == null)
            {
                lpMotLipCsv = new MotLipCsv();
            }

            if (lpMotLipCsv != null)
            {
                lpMotLipCsv.Load(buff);
            }

            foreach (var v in Lip.Keys)
            {
                Node n = Lip[v];

                SetFirstIndex(n);
            }

            return true;
        }

        /// <summary>
        /// Pushes the same elapsed time to every node's MotLip and to the CSV track.
        /// </summary>
        public void SetLipPassTime(int t)
        {
            foreach (var v in Lip.Keys)
            {
                Node n = Lip[v];

                if (n.lpMotLip != null)
                {
                    n.lpMotLip.SetPassTime(t);
                }
            }
            if (lpMotLipCsv != null)
            {
                lpMotLipCsv.SetPassTime(t);
            }
        }

        /// <summary>
        /// Reads from the first enabled node that has a MotLip. A loaded CSV track overrides that
        /// value.
        /// </summary>
        public int GetLipPassTime()
        {
            int t = 0;

            foreach (var v in Lip.Keys)
            {
                Node n = Lip[v];
                if (n._enable)
                {
                    if (n.lpMotLip != null)
                    {
                        t = n.lpMotLip.GetPassTime();
                        break;
                    }
                }
            }

            if (lpMotLipCsv != null)
            {
                t = lpMotLipCsv.GetPassTime();
            }

            return t;
        }

        //変数ポインタのみコピー
        public void CopyVariables(global::Emote.Core.EmotePlayer dstPlayer)
        {
            // Rebinds the shared Variable to the other player, so later writes land in that
            // player.
            lpVariable.Remap(dstPlayer);
        }

        /// <summary>
        /// Adds a random 2 to 7 to the counter and returns true, resetting it to 0, once the total
        /// reaches 10. For example, a counter of 6 plus a draw of 4 returns true.
        /// </summary>
        private bool CheckBacket(ref int b)
        {
            int next = UnityEngine.Random.Range(0, 6) + 2;

            b += next;

            if (b >= 10)
            {
                b = 0;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Loads flow entry 0 as the current step and entry 1 as the next. A pattern index out of
        /// range falls back to pattern[0]. For example, flow [{frame 4, pattern 2}, {frame 6,
        /// pattern 0}] with pattern [0.0, 0.3, 1.0] gives a start of 1.0 over 4 frames and a next
        /// value of 0.0 over 6 frames.
        /// </summary>
        private void SetFirstIndex(Node n)
        {
            if (n.lip.flow == null)
            {
                return;
            }

            n._frame_start = n._frame_end = 0;

            n._frame_begin = 0;

            n._index = 0;
            n._pre_end = false;
            n._lip_end = false;

            if (n.lip.flow.Count > 0)
            {
                n._pattern_frame = n.lip.flow[0].frame;
                n._check_end = n.lip.flow[0].check;
                int v = n.lip.flow[0].pattern;
                if (n.lip.pattern.Count > v)
                {
                    n._pattern_start = n.lip.pattern[v];
                }
                else if (n.lip.pattern.Count > 0)
                {
                    n._pattern_start = n.lip.pattern[0];
                }

                if (n.lip.flow.Count > 1)
                {
                    n._pattern_frame_next = n.lip.flow[1].frame;
                    n._check_end_next = n.lip.flow[1].check;
                    int v2 = n.lip.flow[1].pattern;
                    if (n.lip.pattern.Count > v2)
                    {
                        n._pattern_next = n.lip.pattern[v2];
                    }
                    else
                    {
                        n._pattern_next = n.lip.pattern[0];
                    }
                }
            }
        }

        /// <summary>
        /// Moves the next step into the current one and loads the entry after the new index,
        /// wrapping to entry 0. For example, with a flow of three entries, index 1 becomes 2 and
        /// entry 0 becomes the next step.
        /// </summary>
        private void MoveNextIndex(Node n)
        {
            if (n.lip == null)
            {
                return;
            }
            if (n.lip.flow == null)
            {
                return;
            }

            n._pattern_start = n._pattern_next;
            n._pattern_frame = n._pattern_frame_next;
            n._check_end = n._check_end_next;

            n._pre_end = false;

            n._index++;
            if (n.lip.flow.Count <= n._index)
            {
                n._index = 0;
            }

            int i = n._index + 1;
            if (n.lip.flow.Count > i)
            {
                n._pattern_frame_next = n.lip.flow[i].frame;
                n._check_end_next = n.lip.flow[i].check;
                int v = n.lip.flow[i].pattern;
                if (n.lip.pattern.Count > v)
                {
                    n._pattern_next = n.lip.pattern[v];
                }
                else if (n.lip.pattern.Count > 0)
                {
                    n._pattern_next = n.lip.pattern[0];
                }
            }
            else if (n.lip.flow.Count > 0)
            {
                i = 0;
                n._pattern_frame_next = n.lip.flow[i].frame;
                n._check_end_next = n.lip.flow[i].check;
                int v = n.lip.flow[i].pattern;
                if (n.lip.pattern.Count > v)
                {
                    n._pattern_next = n.lip.pattern[v];
                }
                else if (n.lip.pattern.Count > 0)
                {
                    n._pattern_next = n.lip.pattern[0];
                }
            }
        }

        /// <summary>
        /// The current step keeps playing, with LINEAR blending toward pattern[0]. When it ends,
        /// Decode's _pre_end case finishes the run.
        /// </summary>
        private void MoveEndIndex(Node n)
        {
            n._pre_end = true;

            if (n.lip.pattern.Count > 0)
            {
                float v = n.lip.pattern[0];
                n._pattern_next = v;
            }
        }

        /// <summary>
        /// Zeroes all state except lpMotLip and _lip_end. It is called only on new nodes in
        /// ApendBlink and ApendLip.
        /// </summary>
        private void ResetNode(Node n)
        {
            n.var = "";
            n.org_pos = 0;
            n.start = 0;
            n.end = 0;
            n.speed = 0;
            n.start_min = 0;
            n.start_max = 0;
            n.lip = null;
            n._enable = false;
            n._frame_start = 0;
            n._frame_end = 0;

            n._frame_begin = 0;

            n._f_range = 0;

            n._exec = false;
            n._max = 0;
            n._area_range = 0;
            n._out = false;
            n._prefin = false;
            n._prefincheck = false;
            n._fpos = 0;
            n._backet = 0;
            n._finframe = 0;

            n._index = 0;
            n._pattern_start = 0;
            n._pattern_next = 0;

            n._pattern_frame = 0;
            n._pattern_frame_next = 0;

            n._check_end = false;
            n._check_end_next = false;
            n._pre_end = false;
            n._lv0 = false;
        }
    }

    /// <summary>
    /// Holds one level per frame, taken from the fourth comma-separated field of each row. TryGet
    /// indexes the list by frame.
    /// </summary>
    public class CSVContainer
    {
        List<float> arr = new List<float>();

        public bool Load(string buff)
        {
            if (buff == null)
            {
                return false;
            }

            arr.Clear();

            StringReader sr = new StringReader(buff);
            while (sr.Peek() > -1)
            {
                string line = sr.ReadLine();

                // Lines starting with // are skipped, and so are rows with fewer than four fields,
                // which take no frame slot. The frame index is therefore the count of accepted
                // rows.
                if (line.StartsWith("//") == false)
                {
                    var ch = line.Split(',');
                    if (ch.Length >= 4)
                    {
                        // The level is read with a dot as its decimal point under any culture;
                        // a malformed field throws.
                        arr.Add(float.Parse(ch[3], CultureInfo.InvariantCulture));
                    }
                }
            }
            sr.Close();

            return true;
        }

        /// <summary>
        /// Past the end, it returns false with lv set to 0.
        /// </summary>
        public bool TryGet(uint frame, out float lv)
        {
            lv = 0;

            if (arr == null)
            {
                return false;
            }
            if (arr.Count <= frame)
            {
                return false;
            }

            lv = arr[(int)frame];
            return true;
        }

        public int GetCount()
        {
            if (arr == null)
            {
                return 0;
            }
            return arr.Count;
        }

        public void Clear()
        {
            arr.Clear();
        }
    };

    /// <summary>
    /// Parses a 20-byte header followed by 32-byte records, all fields read in BitConverter's
    /// platform byte order.
    /// </summary>
    public class LPBContainer
    {
        private struct Header
        {
            public Int32 head;		//ヘッダ
            public Int32 frame;		//データが何フレームか？
            public Int32 nsize;		//LipData構造体サイズ
            public Int32 count;		//データ数
            public Single sltlv;	//間引き指定レベル:-256の場合は無効

        };
        /// <summary>
        /// Stays -99 until a successful Load replaces it with the header's value.
        /// </summary>
        private float fSltLv = -99;

        public class LipData
        {
            public Int32 frame;		//フレーム
            public Int32 vtype;     //口形状　0: 「あ」　1: 「い」　2: 「う」　3: 「え」　4: 「お」
            public float level;		//音声レベル
            public Int32 d0;		//0:終わり 1:始まり 2:動作
            public Int32 d1;		//未使用
            public Int32 d2;		//未使用
            public float avelv;		//平均レベル
            public float maxlv;		//最大レベル

        };
        Int32 dwCount;
        LipData[] lpLipArr;

        public bool Load(byte[] buff)
        {
            if (buff == null)
            {
                return false;
            }
            // A buffer too short to hold the header is rejected.
            if (buff.Length < 20)
            {
                return false;
            }

            int pos = 0;
            Header hdr = new Header();
            hdr.head = BitConverter.ToInt32(buff, pos);
            pos += 4;
            hdr.frame = BitConverter.ToInt32(buff, pos);
            pos += 4;
            hdr.nsize = BitConverter.ToInt32(buff, pos);
            pos += 4;
            hdr.count = BitConverter.ToInt32(buff, pos);
            pos += 4;
            hdr.sltlv = BitConverter.ToSingle(buff, pos);
            pos += 4;


            // The header tag must equal this constant, and the record size must be 32 bytes.
            if (hdr.head != 0x44504C)
            {
                return false;
            }

            if (hdr.count == 0)
            {
                return false;
            }

            if (hdr.nsize != 32)
            {
                return false;
            }

            if (buff.Length < (hdr.nsize * hdr.count))
            {
                return false;
            }

            dwCount = hdr.count;
            fSltLv = hdr.sltlv;

            //構造体配列
            lpLipArr = new LipData[hdr.count];

            // Each record is eight 4-byte fields, so pos moves 32 bytes per record.
            for (int i = 0; i < hdr.count; i++)
            {
                lpLipArr[i] = new LipData();
                lpLipArr[i].frame = BitConverter.ToInt32(buff, pos);
                pos += 4;
                lpLipArr[i].vtype = BitConverter.ToInt32(buff, pos);
                pos += 4;
                lpLipArr[i].level = BitConverter.ToSingle(buff, pos);
                pos += 4;
                lpLipArr[i].d0 = BitConverter.ToInt32(buff, pos);
                pos += 4;
                lpLipArr[i].d1 = BitConverter.ToInt32(buff, pos);
                pos += 4;
                lpLipArr[i].d2 = BitConverter.ToInt32(buff, pos);
                pos += 4;
                lpLipArr[i].avelv = BitConverter.ToSingle(buff, pos);
                pos += 4;
                lpLipArr[i].maxlv = BitConverter.ToSingle(buff, pos);
                pos += 4;
            }

            return true;
        }

        /// <summary>
        /// Expects records in ascending frame order. It returns an exact match or the record before
        /// the first one past the frame. For example, with frames 0, 5 and 10, frame 7 returns the
        /// record for frame 5. A frame past the last record returns null.
        /// </summary>
        public LipData Get(int frame)
        {
            if (lpLipArr == null)
            {
                return null;
            }
            for (int i = 1; i < dwCount; i++)
            {
                if (lpLipArr[i].frame == frame)
                {
                    return (lpLipArr[i]);
                }
                else if (lpLipArr[i].frame > frame)
                {
                    return (lpLipArr[i - 1]);
                }
            }
            return null;
        }
        public float GetSltLv()
        {
            return fSltLv;
        }
        /// <summary>
        /// Returns a length in frames, not a record count: a last record at frame 299 gives 300.
        /// </summary>
        public int GetCount()
        {
            if (lpLipArr == null)
            {
                return 0;
            }
            if (dwCount == 0)
            {
                return 0;
            }
            return lpLipArr[dwCount - 1].frame + 1;
        }
    };

    /// <summary>
    /// Treats the whole buffer as 4-byte integers, one per frame, with negatives clamped to 0.
    /// Bytes past the last multiple of 4 are ignored.
    /// </summary>
    public class DBTContainer
    {
        Int32 dwCount;
        Int32[] lpArr;

        public bool Load(byte[] buff)
        {
            if (buff == null)
            {
                return false;
            }

            int cnt = buff.Length / 4;
            lpArr = new Int32[cnt];

            for (int i = 0; i < cnt; i++)
            {
                lpArr[i] = BitConverter.ToInt32(buff, i * 4);
                if (lpArr[i] < 0)
                {
                    lpArr[i] = 0;
                }
            }

            dwCount = cnt;

            return true;
        }

        /// <summary>
        /// Frames past the end, or any call before Load, return 0.
        /// </summary>
        public Int32 Get(int frame)
        {
            if (lpArr == null)
            {
                return 0;
            }

            if (dwCount <= frame)
            {
                return 0;
            }

            return lpArr[frame];
        }
        public int GetCount()
        {
            if (lpArr == null)
            {
                return 0;
            }
            return dwCount;
        }
    };
}
