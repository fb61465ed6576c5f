/*
 * Holds the motions of each character, read from a tagged text source, together with difference
 * and body data loaded for each motion. LoadFromFile or LoadFromMemory stores the default body
 * file name and then calls ReadInfo. ReadInfo runs ReadCharaName, which rebuilds charaTable from
 * charaname blocks, then ReadMotion, which attaches motname rows to those characters, then two
 * passes that load a DifInfo from each motion's dif and body file names. The lookups search
 * charaTable by the string numbers or index it by position, and give null, an empty string or
 * false when nothing matches. charaTable, sBaseName and sDefBodyDif are marked for protobuf
 * saving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mtwo.EmotePlayer;

namespace DalraDor.Emote
{
    //********************************************************************
    // プロファイル担当クラス
    //********************************************************************
    // キャラ毎の管理
    [ProtoBuf.ProtoContract]
    public class Profile
    {
        //============================================================================
        // [protected] クラス定義
        //============================================================================
        //------------------------------------------------
        // C-M番号とファイル名
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class MotTable
        {
            /// <summary>
            /// Motion number from the second field of a motname row; the string lookups compare it
            /// with ==.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            // M番号
            public string no;
            [ProtoBuf.ProtoMember(2)]
            public string name;
            // ファイル名
            [ProtoBuf.ProtoMember(3)]
            public string dif;
            // ボディ動作ファイル名
            [ProtoBuf.ProtoMember(4)]
            public string body;

            /// <summary>
            /// Filled by LoadDifTable from the lowercased dif file name, after the row itself has
            /// been read.
            /// </summary>
            [ProtoBuf.ProtoMember(5)]
            // 差分情報
            public DifInfo difinfo;
            /// <summary>
            /// Filled by LoadBodyTable from the lowercased body name, which is the row's fifth
            /// field or sDefBodyDif.
            /// </summary>
            [ProtoBuf.ProtoMember(6)]
            // ボディ情報
            public DifInfo bodyinfo;
        }
        //------------------------------------------------
        // C番号とファイル名
        //------------------------------------------------
        [ProtoBuf.ProtoContract]
        public class CharaTable
        {
            /// <summary>
            /// Character number from the first field of a charaname row; SearchChara and the string
            /// lookups match against it.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            // (保存項目)
            // C番号
            public string no;
            // C名
            [ProtoBuf.ProtoMember(2)]
            public string name;
            // C-M番号とファイル名
            [ProtoBuf.ProtoMember(3)]
            public List<MotTable> mot = new List<MotTable>();
            // C-P番号
            [ProtoBuf.ProtoMember(4)]
            public List<string> psb;
        }

        //============================================================================
        // [protected] 変数定義
        //============================================================================
        // キャラ番号とファイル名
        // (保存項目)
        [ProtoBuf.ProtoMember(1)]
        public List<CharaTable> charaTable;
        /// <summary>
        /// Only set and read through SetBaseName and GetBaseName; loading leaves it untouched.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string sBaseName;

        //　歩行差分パターン
        [ProtoBuf.ProtoMember(3)]
        public string sDefBodyDif;

        //===========================================
        // [public] ファイルから読み込む
        //===========================================
        public bool LoadFromFile(string name, string defbody)
        {
            // Stored before reading because ReadMotion uses it for motname rows that name no body
            // file.
            this.sDefBodyDif = defbody;
            ETLib et = new ETLib();
            // A file that cannot be read still leaves an empty table, but the load reports false.
            bool loaded = et.LoadFromFile(name);
            // ReadInfo stands left of && and so runs whatever the load result was; that result
            // only decides the return value.
            return ReadInfo(et) && loaded;
        }

        //===========================================
        // [public] バッファから読み込む
        //===========================================
        public bool LoadFromMemory(string buff, string defbody)
        {
            this.sDefBodyDif = defbody;
            ETLib et = new ETLib();
            et.LoadFromMemory(buff);
            // Unlike LoadFromFile, the load result is not passed on; the return value is
            // ReadInfo's, which is always true.
            return ReadInfo(et);
        }

        //===========================================
        // [public] オリジナル用
        //===========================================
        public void SetBaseName(string name)
        {
            this.sBaseName = name;
        }
        public string GetBaseName()
        {
            return this.sBaseName;
        }

        //===========================================
        // [public] キャラ配列を取得する
        //===========================================
        public void GetCharaArray(List<string> no, List<string> name)
        {
            // Both lists are cleared and then filled in step, so no[i] and name[i] describe the
            // same character, in table order; charaTable must already exist, from a load or from
            // deserialization.
            no.Clear();
            name.Clear();
            for (int i = 0; i < charaTable.Count; i++)
            {
                no.Add(this.charaTable[i].no);
                name.Add(this.charaTable[i].name);
            }
        }
        //===========================================
        // [public] モーション配列を取得する(キャラID指定版)
        //===========================================
        public void GetMotionArray(string ch, List<string> no, List<string> name)
        {
            no.Clear();
            name.Clear();
            for (int i = 0; i < charaTable.Count; i++)
            {
                if (this.charaTable[i].no == ch)
                {
                    // The outer loop does not stop at the first match, so if two rows share a
                    // character number, the motions of both are listed in table order.
                    for (int j = 0; j < charaTable[i].mot.Count; j++)
                    {
                        no.Add(this.charaTable[i].mot[j].no);
                        name.Add(this.charaTable[i].mot[j].name);
                    }
                }
            }
        }
        //===========================================
        // [public] モーション配列を取得する(インデックス指定版)
        //===========================================
        public void GetMotionArray(int ch, List<string> no, List<string> name)
        {
            no.Clear();
            name.Clear();
            // A position past the end of charaTable leaves both lists empty.
            if (ch < this.charaTable.Count)
            {
                for (int j = 0; j < charaTable[ch].mot.Count; j++)
                {
                    no.Add(this.charaTable[ch].mot[j].no);
                    name.Add(this.charaTable[ch].mot[j].name);
                }
            }
        }

        //===========================================
        // [public] DIFINFOクラスを返す(キャラIDとモーションID指定版)
        //===========================================
        public DifInfo GetDifInfo(string ch, string mot)
        {
            // Every character numbered ch is searched until one has a motion numbered mot; that
            // motion's difinfo is returned, and null if none matches.
            for (int i = 0; i < charaTable.Count; i++)
            {
                if (this.charaTable[i].no == ch)
                {
                    for (int j = 0; j < charaTable[i].mot.Count; j++)
                    {
                        if (this.charaTable[i].mot[j].no == mot)
                        {
                            return charaTable[i].mot[j].difinfo;
                        }
                    }
                }
            }
            return null;
        }
        //===========================================
        // [public] DIFINFOクラスを返す(インデックス指定版)
        //===========================================
        public DifInfo GetDifInfo(int ch, int mot)
        {
            // ch and mot are positions in charaTable and in that character's mot list; a position
            // past either end gives null.
            if (ch >= this.charaTable.Count)
            {
                return null;
            }
            if (mot >= this.charaTable[ch].mot.Count)
            {
                return null;
            }
            return this.charaTable[ch].mot[mot].difinfo;
        }

        //===========================================
        // [public] DIFINFOクラスを返す(キャラIDとモーションID指定版)
        //===========================================
        public DifInfo GetBodyInfo(string ch, string mot)
        {
            // The same search as GetDifInfo(string, string), but it returns the body data.
            for (int i = 0; i < charaTable.Count; i++)
            {
                if (this.charaTable[i].no == ch)
                {
                    for (int j = 0; j < charaTable[i].mot.Count; j++)
                    {
                        if (this.charaTable[i].mot[j].no == mot)
                        {
                            return charaTable[i].mot[j].bodyinfo;
                        }
                    }
                }
            }
            return null;
        }
        //===========================================
        // [public] DIFINFOクラスを返す(インデックス指定版)
        //===========================================
        public DifInfo GetBodyInfo(int ch, int mot)
        {
            if (ch >= this.charaTable.Count)
            {
                return null;
            }
            if (mot >= this.charaTable[ch].mot.Count)
            {
                return null;
            }
            return this.charaTable[ch].mot[mot].bodyinfo;
        }

        //===========================================
        // [public] キャラ名称取得(キャラID指定版)
        //===========================================
        public void GetCharaName(string ch, out string name)
        {
            // name is assigned before the search, so an unknown ch yields the empty string.
            name = "";
            for (int i = 0; i < charaTable.Count; i++)
            {
                if (this.charaTable[i].no == ch)
                {
                    name = charaTable[i].name;
                    return;
                }
            }
        }
        //===========================================
        // [public] モーション名称取得(キャラID・モーションID指定版)
        //===========================================
        public void GetMotionName(string ch, string mot, out string name)
        {
            // An empty name means that no character numbered ch has a motion numbered mot.
            name = "";
            for (int i = 0; i < charaTable.Count; i++)
            {
                if (this.charaTable[i].no == ch)
                {
                    for (int j = 0; j < charaTable[i].mot.Count; j++)
                    {
                        if (mot == this.charaTable[i].mot[j].no)
                        {
                            name = charaTable[i].mot[j].name;
                            return;
                        }
                    }
                }
            }
        }

        //===========================================
        // [public] キャラID取得
        //===========================================
        public bool GetCharaID(int ch, out string id)
        {
            // Turns a position into the character number; ch past the end gives false with an
            // empty id.
            id = "";
            if (ch >= charaTable.Count)
            {
                return false;
            }
            id = charaTable[ch].no;
            return true;
        }

        //===========================================
        // [public] モーションID取得
        //===========================================
        public bool GetMotionID(int ch, int mot, out string id)
        {
            // Both positions must lie inside their lists for the motion number to be returned.
            id = "";
            if (ch >= charaTable.Count)
            {
                return false;
            }
            if (mot >= charaTable[ch].mot.Count)
            {
                return false;
            }
            id = charaTable[ch].mot[mot].no;
            return true;
        }

        //===========================================
        // [public] キャラ番号からPSBファイル名を変換
        //===========================================
        public void GetPsbName(string ch, List<string> psb)
        {
            // psb is cleared and then gets the extra fields of the first character numbered ch; an
            // unknown ch leaves it empty.
            psb.Clear();
            for (int i = 0; i < charaTable.Count; i++)
            {
                if (charaTable[i].no == ch)
                {
                    psb.AddRange(charaTable[i].psb);
                    return;
                }
            }
        }

        //============================================================================
        // [protected] ファイルから読み込む
        //============================================================================
        bool ReadInfo(ETLib et)
        {
            // キャラクター名取得
            ReadCharaName(et);
            // モーション番号取得
            ReadMotion(et);
            // ビヘイビアの作成
            LoadDifTable();
            // Both loaders go through every character's mot list, which is empty for a character
            // with no motname rows.
            LoadBodyTable();
            // Always true. The order above matters because ReadMotion finds characters in the
            // table ReadCharaName has just built, and the loaders read the file names that
            // ReadMotion stored.
            return true;
        }

        //============================================================================
        // [protected] キャラ名情報を取得
        //============================================================================
        void ReadCharaName(ETLib et)
        {
            string[] info;
            int line;
            int block = 0;
            // A fresh list replaces any earlier table, so loading again drops the characters and
            // motions read before.
            charaTable = new List<CharaTable>();
            // Visits each charaname block in turn, with block counting up from 0 until SearchTag
            // returns -1; the line after the tag is the first data row.
            while ((line = et.SearchTag("charaname", block)) != -1)
            {
                line++;

                while (!et.IsBlockEnd(line))
                {
                    var t = new CharaTable();
                    t.no = "";
                    t.name = "";
                    t.psb = new List<string>();
                    et.GetNodeArray(line, out info);

                    // A row with no fields is skipped. Example: fields c01, Hero, a.psb, b.psb
                    // give no c01, name Hero and psb [a.psb, b.psb]; a single-field row gets an
                    // empty name and no psb.
                    if (info.Length >= 1)
                    {
                        t.no = info[0];
                        if (info.Length >= 2)
                        {
                            t.name = info[1];
                        }
                        for (int i = 2; i < info.Length; i++)
                        {
                            t.psb.Add(info[i]);
                        }
                        charaTable.Add(t);
                    }
                    line++;
                }
                block++;
            }
        }

        //============================================================================
        // [protected] ファイルから読み込む
        //============================================================================
        void ReadMotion(ETLib et)
        {
            string[] info;
            int line;
            int block = 0;
            // Walks every motname block the same way ReadCharaName does and appends motions to
            // characters already in the table.
            while ((line = et.SearchTag("motname", block)) != -1)
            {
                line++;

                while (!et.IsBlockEnd(line))
                {
                    // ボディ差分がない場合は@DefBodyDifに登録されているものになる
                    et.GetNodeArray(line, out info);
                    // The fields are character number, motion number, motion name, dif file and an
                    // optional body file; rows with fewer than four fields are skipped.
                    if (info.Length >= 4)
                    {
                        string idif;
                        if (info.Length >= 5)
                        {
                            idif = info[4];
                        }
                        else
                        {
                            idif = sDefBodyDif;
                        }
                        CharaTable v = SearchChara(info[0]);
                        // A row whose character number is not in charaTable is dropped without any
                        // report.
                        if (v != null)
                        {
                            var m = new MotTable();
                            m.no = info[1];
                            m.name = info[2];
                            m.dif = info[3];
                            m.body = idif;
                            v.mot.Add(m);
                        }
                    }
                    line++;
                }
                block++;
            }
        }

        //============================================================================
        // [protected] キャラ番号を条件に構成情報を取得する
        //============================================================================
        CharaTable SearchChara(string no)
        {
            // Returns the first character with a matching number, or null.
            for (int i = 0; i < this.charaTable.Count; i++)
            {
                if (charaTable[i].no == no)
                {
                    return charaTable[i];
                }
            }
            return null;
        }

        //============================================================================
        // [protected] 差分ファイルを作成する
        //============================================================================
        bool LoadDifTable()
        {
            for (int i = 0; i < charaTable.Count; i++)
            {
                for (int j = 0; j < charaTable[i].mot.Count; j++)
                {
                    DifInfo v = null;
                    // The file name is lowercased before loading, and whatever
                    // DifInfo.LoadFromFile returns is not checked, so every motion gets a DifInfo
                    // object.
                    var s = charaTable[i].mot[j].dif.ToLower();
                    v = new DifInfo();
                    v.LoadFromFile(s);
                    charaTable[i].mot[j].difinfo = v;
                }
            }
            return true;
        }
        //============================================================================
        // [protected] ボディ差分ファイルを作成する
        //============================================================================
        bool LoadBodyTable()
        {
            for (int i = 0; i < charaTable.Count; i++)
            {
                for (int j = 0; j < charaTable[i].mot.Count; j++)
                {
                    DifInfo v = null;
                    // A motion without a body file of its own loads sDefBodyDif, so each such
                    // motion gets a separate DifInfo read from the same file.
                    var s = charaTable[i].mot[j].body.ToLower();
                    v = new DifInfo();
                    v.LoadFromFile(s);
                    charaTable[i].mot[j].bodyinfo = v;
                }
            }
            return true;
        }
    }
}
