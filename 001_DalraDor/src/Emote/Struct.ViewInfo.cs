/*
 * Holds a character view configuration, read from a tagged text file through ETLib or carried in
 * protobuf-serialized form. Reading sets paths, window size, position, scale, fade, profiles,
 * spline and labels, and registers the character headers and inertia labels with EmoteConfig. It
 * then flattens the pattern, chain, inertia and blink/lip data of every motion into shared tables
 * and stores each motion's index into them. The Reference methods turn those stored indexes back
 * into object references. EnumProfile and EnumProfileName share one cursor, reset by
 * InitEnumProfile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;

namespace DalraDor.Emote
{
    [ProtoContract()]
    public class ViewInfo
    {
        [ProtoMember( 1 )]
        public string sPsbPath;									// psbパスデフォルトは"psb"

        [ProtoMember( 2 )]
        public string sPsbExt;										// psbファイルの拡張子

        [ProtoMember( 3 )]
        public string sProfilePath;								// profileパス


        /// <summary>
        /// Keys are lowercased when added, and GetProfile lowercases the name it is given, so
        /// lookups ignore case.
        /// </summary>
        [ProtoMember( 4 )]
        public Dictionary< string, Profile >	ProfileMap;		// プロファイル

        [ProtoMember( 5 )]
        public string sDefBodyInfo;					// 体情報（body）

        [ProtoMember( 6 )]
        public InerSpline lpSpline;					// イナーシャのスプライン情報

        [ProtoMember( 7 )]
        public string sSplinePath;						// イナーシャのスプライン情報

        [ProtoMember( 8 )]
        public int dwDefFadeFrame;				// 差分の変更に使用するフェードフレーム数

        [ProtoMember( 9 )]
        public SIZE WndSize;							// ウィンドウサイズ

        [ProtoMember( 10 )]
        public int nPosX;								// キャラクター位置

        [ProtoMember( 11 )]
        public int nPosY;

        /// <summary>
        /// Starts at -1, so EnumProfile and EnumProfileName return null until InitEnumProfile sets
        /// it to 0.
        /// </summary>
        [ProtoMember( 12 )]
        public int enumProfile = -1;			// 読み込んだ順番で登録したプロファイルを取り出す際に使用

        [ProtoMember( 13 )]
        public bool bApendPath;					// ファイル指定をパス付きで処理する

        [ProtoMember( 14 )]
        public List< string > characterHeader;			// キャラクターの登録予約

        [ProtoMember( 15 )]
        public List<string> inertiaLevelLabel;

        [ProtoMember( 16 )]
        public List<string> inertiaEnableLabel;


        [ProtoMember( 17 )]
        public Pattern patternTable;

        [ProtoMember( 18 )]
        public InertiaTable inerTable			= new InertiaTable();


        [ProtoMember( 19 )]
        public BlinkLipTable blinkLipTable	= new BlinkLipTable();

        [ProtoMember( 20 )]
        public ChainTable chainTable			= new ChainTable();

        /// <summary>
        /// Scales nPosX and nPosY in GetPosition; set by the "screenmag" tag.
        /// </summary>
        [ProtoMember( 21 )]
        public float screenMag = 1f;

        public static float ScreenMag = 1f;

        /// <summary>
        /// Each construction calls EmoteConfig's Initialize, then sets the defaults: 30 fade
        /// frames, a 640x480 window, position (0,0) and path appending on.
        /// </summary>
        public ViewInfo()
        {
            SingletonClass<EmoteConfig>.Instance.Initialize();
            dwDefFadeFrame = 30;
            // WndSize is a struct field, so setting its members changes the stored value in place.
            WndSize.x = 640;
            WndSize.y = 480;
            nPosX = nPosY = 0;
            bApendPath = true;
        }

        ~ViewInfo()
        {
        }

        /// <summary>
        /// Unload empties ProfileMap and the tables first, so loading again reads the file anew.
        /// </summary>
        public bool LoadFromFile(string name)
        {
            Unload();
            ETLib lib = new ETLib();
            lib.LoadFromFile(name);
            return ReadInfo(lib);
        }

        public bool LoadFromMemory(string buff)
        {
            // Clears the same state as LoadFromFile; buff holds the file's content, not a path.
            // ReadInfo returns true unless an exception is thrown.
            Unload();
            ETLib lib = new ETLib();
            lib.LoadFromMemory(buff);
            return ReadInfo(lib);
        }

        /// <summary>
        /// The pattern and chain tables become null and are rebuilt by MakePatternTable, while the
        /// inertia and blink/lip tables are replaced with empty ones at once. lpSpline,
        /// sDefBodyInfo, the window size and the position keep their values.
        /// </summary>
        public void Unload()
        {
            sPsbPath = "";
            sPsbExt = "";
            ProfileMap = null;
            patternTable = null;
            chainTable = null;
            inerTable = new InertiaTable();
            blinkLipTable = new BlinkLipTable();
        }

        /// <summary>
        /// ProfileMap must be set, which a load does; after Unload it is null and this call throws.
        /// </summary>
        public Profile GetProfile(string name)
        {
            string key = name.ToLower();
            if (!ProfileMap.ContainsKey(key))
            {
                return null;
            }
            return ProfileMap[key];
        }

        public int GetDefaultFadeFrame()
        {
            return dwDefFadeFrame;
        }

        public UnityEngine.Vector2Int GetWindowSize()
        {
            return new UnityEngine.Vector2Int(WndSize.x, WndSize.y);
        }

        /// <summary>
        /// Multiplies by screenMag and truncates toward zero. For example, nPosX 101 with screenMag
        /// 1.5 gives 151.5, returned as 151.
        /// </summary>
        public void GetPosition(out int x, out int y)
        {
            x = (int)(nPosX * screenMag);
            y = (int)(nPosY * screenMag);
        }

        /// <summary>
        /// Always yields (0,0); the hg3position tag is read with no handler.
        /// </summary>
        public void GetHG3Position(out int x, out int y)
        {
            x = 0;
            y = 0;
        }

        public int GetHG3BaseAtt()
        {
            return 0;
        }

        public string GetDefBodyInfoName()
        {
            return sDefBodyInfo;
        }

        public void InitEnumProfile()
        {
            enumProfile = 0;
        }

        /// <summary>
        /// Walks the dictionary to the entry at the cursor, so each call costs time in proportion
        /// to the cursor's position. It shares the cursor with EnumProfileName: calling EnumProfile
        /// and then EnumProfileName returns entry 0 and then the name of entry 1. Returns null once
        /// the cursor passes the last entry.
        /// </summary>
        public Profile EnumProfile()
        {
            if (enumProfile < 0 || enumProfile >= ProfileMap.Count)
            {
                return null;
            }
            int index = 0;
            foreach (var pair in ProfileMap)
            {
                if (index == enumProfile)
                {
                    enumProfile++;
                    return pair.Value;
                }
                index++;
            }
            return null;
        }

        public string EnumProfileName()
        {
            if (enumProfile < 0 || enumProfile >= ProfileMap.Count)
            {
                return null;
            }
            int index = 0;
            foreach (var pair in ProfileMap)
            {
                if (index == enumProfile)
                {
                    enumProfile++;
                    return pair.Key;
                }
                index++;
            }
            return null;
        }

        public InerSpline GetSplineInfo()
        {
            return lpSpline;
        }

        public void ApendPath(bool apend)
        {
            bApendPath = apend;
        }

        // 保存されたインデックスからパターン・チェイン情報を復元
        public void ReferencePatternTable()
        {
            // Every stored index must be in range for its table, or the list indexer throws. Face
            // and body places are restored alike, matching MakePatternTable.
            foreach (var profile in ProfileMap)
            {
                foreach (Profile.CharaTable chara in profile.Value.charaTable)
                {
                    foreach (Profile.MotTable motion in chara.mot)
                    {
                        if (motion.difinfo != null && motion.difinfo.difPlace != null)
                        {
                            foreach (var place in motion.difinfo.difPlace)
                            {
                                ReferencePlace(place.Value);
                            }
                        }
                        if (motion.bodyinfo != null && motion.bodyinfo.difPlace != null)
                        {
                            foreach (var place in motion.bodyinfo.difPlace)
                            {
                                ReferencePlace(place.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The four indexes are the ones AddPlace stored. Each one must be inside its table's list,
        /// or the indexer throws.
        /// </summary>
        private void ReferencePlace(DifInfo.DifPlace dif)
        {
            dif.pattern = patternTable.table[dif.patternidx].pattern;
            dif.chain.ChainArr = chainTable.tblChainList[dif.chain.ChainArrIndex].ChainArr;
            dif.chain.Fade = chainTable.tblFadeList[dif.chain.FadeIndex].Fade;
            dif.chain.Fix = chainTable.tblFixList[dif.chain.FixIndex].Fix;
        }

        // 保存されたインデックスからイナーシャ情報を復元
        public void ReferenceInertiaTable()
        {
            // Motions without difinfo or lpIner are skipped. Each field is replaced only when its
            // table entry is not null, so a null entry leaves the value already on the object.
            foreach (var profile in ProfileMap)
            {
                foreach (Profile.CharaTable chara in profile.Value.charaTable)
                {
                    foreach (Profile.MotTable motion in chara.mot)
                    {
                        if (motion.difinfo == null || motion.difinfo.lpIner == null)
                        {
                            continue;
                        }
                        var iner = motion.difinfo.lpIner;
                        if (inerTable.inerDifList[iner.inerDifIndex].inerDif != null)
                        {
                            iner.inerDif = inerTable.inerDifList[iner.inerDifIndex].inerDif;
                        }
                        if (inerTable.inerLRList[iner.inerLRIndex].iner != null)
                        {
                            iner.inerLR = inerTable.inerLRList[iner.inerLRIndex].iner;
                        }
                        if (inerTable.inerUDList[iner.inerUDIndex].iner != null)
                        {
                            iner.inerUD = inerTable.inerUDList[iner.inerUDIndex].iner;
                        }
                        if (inerTable.inerLVList[iner.inerLVIndex].iner != null)
                        {
                            iner.inerLV = inerTable.inerLVList[iner.inerLVIndex].iner;
                        }
                        if (inerTable.inerEnableList[iner.inerEnableIndex].iner != null)
                        {
                            iner.inerEnable = inerTable.inerEnableList[iner.inerEnableIndex].iner;
                        }
                        if (inerTable.materialMidList[iner.materialMidIndex].material != null)
                        {
                            iner.materialMid = inerTable.materialMidList[iner.materialMidIndex].material;
                        }
                        if (inerTable.materialMinList[iner.materialMinIndex].material != null)
                        {
                            iner.materialMin = inerTable.materialMinList[iner.materialMinIndex].material;
                        }
                        if (inerTable.materialMaxList[iner.materialMaxIndex].material != null)
                        {
                            iner.materialMax = inerTable.materialMaxList[iner.materialMaxIndex].material;
                        }
                    }
                }
            }
        }

        // 保存されたインデックスからまばたき・口パク情報を復元
        public void ReferenceBlinkLipTable()
        {
            // Unlike the inertia restore, each field is assigned even when the table entry is
            // null; only a missing difinfo is skipped.
            foreach (var profile in ProfileMap)
            {
                foreach (Profile.CharaTable chara in profile.Value.charaTable)
                {
                    foreach (Profile.MotTable motion in chara.mot)
                    {
                        var dif = motion.difinfo;
                        if (dif != null)
                        {
                            dif.tblBlink = blinkLipTable.tblBlinkList[dif.tblBlinkIndex].tblBlink;
                            dif.tblLipTable = blinkLipTable.tblLipTableList[dif.tblLipTableIndex].tblLipTable;
                            dif.tblLipFlow = blinkLipTable.tblLipFlowList[dif.tblLipFlowIndex].tblLipFlow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the stored labels to EmoteConfig, level labels before enable labels; a null list
        /// is skipped.
        /// </summary>
        public void RegistInertiaLabel()
        {
            if (inertiaLevelLabel != null)
            {
                foreach (var label in inertiaLevelLabel)
                {
                    SingletonClass<EmoteConfig>.Instance.ApendInertiaLevel(label);
                }
            }
            if (inertiaEnableLabel != null)
            {
                foreach (var label in inertiaEnableLabel)
                {
                    SingletonClass<EmoteConfig>.Instance.ApendInertiaEnable(label);
                }
            }
        }

        /// <summary>
        /// ReadPsbInfo must run first, because it fills ProfileMap, which each Make pass then
        /// walks. Always returns true.
        /// </summary>
        private bool ReadInfo(ETLib et)
        {
            ReadPsbInfo(et);
            MakePatternTable();
            MakeInerTable();
            MakeBlinkLipTable();
            return true;
        }

        /// <summary>
        /// Unload sets both tables to null, so they are created here. There are no null checks, so
        /// every motion must have difinfo and bodyinfo with difPlace maps, or this throws.
        /// </summary>
        private void MakePatternTable()
        {
            if (patternTable == null)
            {
                patternTable = new Pattern();
            }
            if (chainTable == null)
            {
                chainTable = new ChainTable();
            }
            foreach (var profile in ProfileMap)
            {
                foreach (Profile.CharaTable chara in profile.Value.charaTable)
                {
                    foreach (Profile.MotTable motion in chara.mot)
                    {
                        foreach (var place in motion.difinfo.difPlace)
                        {
                            AddPlace(place.Value);
                        }
                        foreach (var place in motion.bodyinfo.difPlace)
                        {
                            AddPlace(place.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the index each table's Add call returns, which ReferencePlace later uses to
        /// restore the objects.
        /// </summary>
        private void AddPlace(DifInfo.DifPlace dif)
        {
            dif.patternidx = patternTable.Add(dif.pattern);
            dif.chain.ChainArrIndex = chainTable.AddChain(dif.chain.ChainArr);
            dif.chain.FadeIndex = chainTable.AddFade(dif.chain.Fade);
            dif.chain.FixIndex = chainTable.AddFix(dif.chain.Fix);
        }

        /// <summary>
        /// Every motion must have difinfo.lpIner here, though ReferenceInertiaTable skips motions
        /// without it.
        /// </summary>
        private void MakeInerTable()
        {
            foreach (var profile in ProfileMap)
            {
                foreach (Profile.CharaTable chara in profile.Value.charaTable)
                {
                    foreach (Profile.MotTable motion in chara.mot)
                    {
                        var iner = motion.difinfo.lpIner;
                        iner.inerDifIndex = inerTable.AddDif(iner.inerDif);
                        iner.inerLRIndex = inerTable.AddLR(iner.inerLR);
                        iner.inerUDIndex = inerTable.AddUD(iner.inerUD);
                        iner.inerLVIndex = inerTable.AddLV(iner.inerLV);
                        iner.inerEnableIndex = inerTable.AddEnable(iner.inerEnable);
                        iner.materialMidIndex = inerTable.AddMatMid(iner.materialMid);
                        iner.materialMinIndex = inerTable.AddMatMin(iner.materialMin);
                        iner.materialMaxIndex = inerTable.AddMatMax(iner.materialMax);
                    }
                }
            }
        }

        /// <summary>
        /// Needs difinfo on every motion; the indexes stored here are the ones
        /// ReferenceBlinkLipTable reads.
        /// </summary>
        private void MakeBlinkLipTable()
        {
            foreach (var profile in ProfileMap)
            {
                foreach (Profile.CharaTable chara in profile.Value.charaTable)
                {
                    foreach (Profile.MotTable motion in chara.mot)
                    {
                        var dif = motion.difinfo;
                        dif.tblBlinkIndex = blinkLipTable.AddBlink(dif.tblBlink);
                        dif.tblLipTableIndex = blinkLipTable.AddLipTable(dif.tblLipTable);
                        dif.tblLipFlowIndex = blinkLipTable.AddLipFlow(dif.tblLipFlow);
                    }
                }
            }
        }

        // タグごとに直後の1行を読み込む
        private static void ReadTagLine(ETLib et, string tag, Action<string[]> action)
        {
            // Each pass asks for the next occurrence of the tag and stops at -1. Occurrences are
            // handled in order, so a later tag overwrites an earlier one: with two "fade" tags,
            // the second one's value stays. A null action just skips the tag.
            int count = 0;
            int index;
            while ((index = et.SearchTag(tag, count)) != -1)
            {
                string[] values;
                et.GetNodeArray(index + 1, out values);
                if (action != null)
                {
                    action(values);
                }
                count++;
            }
        }

        // タグのブロック内の行をすべて読み込む
        private static void ReadTagBlock(ETLib et, string tag, Action<string[]> action)
        {
            // Reads every line after the tag until IsBlockEnd, for each occurrence of the tag.
            // Lines with no values are skipped, and the action must not be null.
            int count = 0;
            int index;
            while ((index = et.SearchTag(tag, count)) != -1)
            {
                for (index++; !et.IsBlockEnd(index); index++)
                {
                    string[] values;
                    et.GetNodeArray(index, out values);
                    if (values.Length >= 1)
                    {
                        action(values);
                    }
                }
                count++;
            }
        }

        private void ReadPsbInfo(ETLib et)
        {
            // Defaults are set before the tags are read, so a file without these tags keeps "psb",
            // "psb" and "config".
            sPsbPath = "psb";
            sPsbExt = "psb";
            sProfilePath = "config";

            ReadTagLine(et, "datapath", values => { if (values.Length != 0) sPsbPath = values[0]; });
            ReadTagLine(et, "hg3path", null);
            ReadTagLine(et, "dataext", values => { if (values.Length != 0) sPsbExt = values[0]; });
            ReadTagLine(et, "hg3ext", null);
            ReadTagLine(et, "wndsize", values =>
            {
                // int.Parse throws FormatException on text that is not an integer. With only one
                // value, only the width changes.
                if (values.Length != 0) WndSize.x = int.Parse(values[0]);
                if (values.Length > 1) WndSize.y = int.Parse(values[1]);
            });
            ReadTagLine(et, "position", values =>
            {
                if (values.Length != 0) nPosX = int.Parse(values[0]);
                if (values.Length > 1) nPosY = int.Parse(values[1]);
            });
            ReadTagLine(et, "hg3position", null);
            ReadTagLine(et, "hg3baseatt", null);
            // InvariantCulture makes "1.5" parse as 1.5 whatever the machine's locale is.
            ReadTagLine(et, "screenmag", values => { if (values.Length != 0) screenMag = float.Parse(values[0], CultureInfo.InvariantCulture); });
            ReadTagLine(et, "fade", values => { if (values.Length != 0) dwDefFadeFrame = int.Parse(values[0]); });
            ReadTagLine(et, "profilepath", values => { if (values.Length != 0) sProfilePath = values[0]; });

            // The headers and labels are also kept in the lists that the serialized form carries.
            characterHeader = new List<string>();
            // The lists are recreated on each read, so labels from an earlier read are dropped.
            inertiaLevelLabel = new List<string>();
            inertiaEnableLabel = new List<string>();
            ReadTagBlock(et, "chheader", values => { SingletonClass<EmoteConfig>.Instance.RegistCharacter(values[0]); characterHeader.Add(values[0]); });
            // Each line of the block overwrites the name, so the last line wins. The block is read
            // before the profiles because their loading receives this value.
            ReadTagBlock(et, "body", values => sDefBodyInfo = values[0]);

            // A line with fewer than two values is ignored. For example, the values "Base" and
            // "base_profile" load the profile file base_profile under the key "base". Two names
            // that match when lowercased make Dictionary.Add throw ArgumentException.
            if (ProfileMap == null)
            {
                ProfileMap = new Dictionary<string, Profile>();
            }
            ReadTagBlock(et, "profile", values =>
            {
                if (values.Length < 2)
                {
                    return;
                }
                string name = values[0].ToLower();
                Profile profile = new Profile();
                profile.LoadFromFile(values[1], sDefBodyInfo);
                profile.SetBaseName(name);
                ProfileMap.Add(name, profile);
            });

            if (lpSpline == null)
            {
                lpSpline = new InerSpline();
            }
            int splineCount = 0;
            int index;
            // Only the first line of each spline block is read, while ReadTagBlock reads every
            // line of a block.
            while ((index = et.SearchTag("spline", splineCount)) != -1)
            {
                index++;
                if (!et.IsBlockEnd(index))
                {
                    string[] values;
                    et.GetNodeArray(index, out values);
                    if (values.Length >= 1)
                    {
                        lpSpline.ReadInfo(values[0]);
                    }
                }
                splineCount++;
            }

            // Each label is registered with EmoteConfig as it is read and is also kept in the list
            // that RegistInertiaLabel reads.
            ReadTagBlock(et, "inertia_lv_label", values => { SingletonClass<EmoteConfig>.Instance.ApendInertiaLevel(values[0]); inertiaLevelLabel.Add(values[0]); });
            ReadTagBlock(et, "inertia_enable_label", values => { SingletonClass<EmoteConfig>.Instance.ApendInertiaEnable(values[0]); inertiaEnableLabel.Add(values[0]); });
        }

        /// <summary>
        /// A plain width and height pair used for WndSize; it is copied by value.
        /// </summary>
        [ProtoContract()]
        public struct SIZE
        {
            public int x;
            public int y;
        }
    }
}
