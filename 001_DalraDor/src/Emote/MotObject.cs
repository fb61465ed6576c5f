/*
 * Reads a PSZ file through FileManager, inflates it through Psz into a byte buffer that GetBuffer
 * returns, and collects the numbered textures stored next to it. Reload and Copy run LoadFromFile
 * again with a stored file name, and Unload drops the buffer and the parser. ChangeTone stores RGB
 * values once a buffer is loaded.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DalraDor.Emote
{
    /// <summary>
    /// モーションオブジェクト
    /// </summary>
    public class MotObject
    {
        /// <summary>
        /// Inflated data. It is null when the file read or the parse failed, and after Unload.
        /// </summary>
        byte[] lpBuff;
        /// <summary>
        /// Name from the last LoadFromFile. It is not updated when the file could not be read.
        /// </summary>
        string sFile;

        public List<Texture2D> texList { get; private set; } = new List<Texture2D>();

        public MotObject()
        {
            lpPsz = null;
            lpBuff = null;
            SkipLabel = "乗算用";
        }

        ~MotObject()
        {
            Unload();
        }

        //データの読み込み
        public bool LoadFromFile(string name)
        {
            bool bRet = false;
            lpPsz = null;
            lpBuff = null;

            // When the read fails, the method returns false at once and keeps the old textures and
            // file name, but the old buffer has already been dropped.
            byte[] buff = SingletonClass<File.FileManager>.Instance.ReadBytes("PSZ", name);
            if (buff == null)
            {
                return false;
            }

            lpPsz = new Psz();
            // When the data is invalid, the method still loads textures and records the name, but
            // returns false.
            if (lpPsz.SetData(buff))
            {
                lpPsz.Decode(out lpBuff);
                bRet = true;
            }
            else
            {
                lpPsz = null;
            }

            sFile = name;

            // Removing the extension turns "a/b.psz" into "a/b", so the first texture tried is
            // "a/b_tex000.png".
            string basePath = Path.ChangeExtension(name, null);
            // Textures are numbered from _tex000 with no gap; the first missing index ends the
            // list. PNG is tried before WebP. A reload starts the list anew.
            texList.Clear();
            for (int i = 0; ; i++)
            {
                Texture2D tex = null;
                string path = string.Format(basePath + "_tex{0:000}.png", i);
                tex = SingletonClass<File.FileManager>.Instance.ReadTexture2D("PSZ", path, true);
                if (tex == null)
                {
                    path = string.Format(basePath + "_tex{0:000}.webp", i);
                    tex = SingletonClass<File.FileManager>.Instance.ReadTexture2D("PSZ", path, true);
                }

                if (tex == null)
                {
                    break;
                }

                tex.wrapMode = TextureWrapMode.Clamp;
                texList.Add(tex);
            }

            return bRet;
        }

        //再読み込み
        public bool Reload()
        {
            return LoadFromFile(sFile);
        }

        //解放
        public void Unload()
        {
            lpBuff = null;
            lpPsz = null;
        }

        //バッファを取得
        public byte[] GetBuffer()
        {
            return lpBuff;
        }

        //データのコピー
        public void Copy(MotObject obj)
        {
            Unload();
            // Reads the other object's file again instead of sharing its buffer or textures.
            LoadFromFile(obj.sFile);
        }

        //カラーモード削除
        public void ColorMode_Mono()
        {
            if (lpBuff == null)
            {
                return;
            }
        }

        //カラーモードNP
        public void ColorMode_NP()
        {
            if (lpBuff == null)
            {
                return;
            }
        }

        //カラーモードセピア
        public void ColorMode_Sepia()
        {
            if (lpBuff == null)
            {
                return;
            }
        }

        //トーン調整
        public void ChangeTone(int r, int g, int b)
        {
            if (lpBuff == null)
            {
                return;
            }

            // A value of 100 for all three channels returns before storing, so the previously
            // stored tone stays.
            if (r == 100 && g == 100 && b == 100)
            {
                return;
            }
            Tone[0] = r;
            Tone[1] = g;
            Tone[2] = b;
        }

        private int[] Tone = new int[3];
        private Psz lpPsz;
        private string SkipLabel;
    }

}
