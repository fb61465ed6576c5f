/*
 * Reads PSZ data, which is a 16-byte header (tag, compressed size, original size, reserved)
 * followed by zlib-wrapped deflate data. SetData checks the header and copies the compressed
 * bytes. Decode then inflates them into a buffer of the original size.
 */
using System;
using UnityEngine;

namespace DalraDor.Emote
{
    /// <summary>
    /// PSZファイル読み込み
    /// </summary>
    public class Psz
    {
        private struct HEADER
        {
            public int header;
            public int z_size;
            public int org_size;
            public int reserve;
        };

        private HEADER Header;
        /// <summary>
        /// Compressed payload copied by SetData. Decode returns false while it is null.
        /// </summary>
        byte[] lpBuff;

        public Psz()
        {
            lpBuff = null;
        }

        ~Psz()
        {
            Clear();
        }

        //クリア
        public void Clear()
        {
        }

        //ファイルデータを引数にしてデータを展開します。
        //引数：
        // buff   --　PSZファイルデータ
        //戻り値：
        // 正しいデータである場合は true を返し、
        // 正しくない場合は false を返します。
        public bool SetData(byte[] buff)
        {
            Clear();

            int p = 0;
            Header.header = BitConverter.ToInt32(buff, p);
            p += sizeof(Int32);
            Header.z_size = BitConverter.ToInt32(buff, p);
            p += sizeof(Int32);
            Header.org_size = BitConverter.ToInt32(buff, p);
            p += sizeof(Int32);
            Header.reserve = BitConverter.ToInt32(buff, p);
            p += sizeof(Int32);

            // The tag must equal this constant, and the compressed size must be nonzero.
            if (Header.header != 0x5A5350)
            {
                return false;
            }
            if (Header.z_size == 0)
            {
                Debug.Log("pszデータが破損しています。 (size:0)");
                return false;
            }
            // The compressed size must equal exactly the bytes after the header; for a 116-byte
            // buffer, z_size must be 100.
            if (Header.z_size != buff.Length - p)
            {
                Debug.Log(string.Format("pszデータが破損しています。 {0} {1}", Header.z_size, buff.Length - p));
                return false;
            }

            lpBuff = new byte[Header.z_size];
            Array.Copy(buff, p, lpBuff, 0, lpBuff.Length);
            return true;
        }

        //展開後のサイズを取得
        public int GetPsbSize()
        {
            if (lpBuff == null)
            {
                return 0;
            }

            // Before any successful SetData, this returns 0.
            return Header.org_size;
        }

        //展開
        public bool Decode(out byte[] _out)
        {
            _out = null;
            if (lpBuff == null)
            {
                return false;
            }

            // SharpZipLib's Inflater with false expects a zlib header before the deflate stream.
            var inf = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater(false);

            inf.SetInput(lpBuff);
            // The output has exactly org_size bytes, taken from the header.
            _out = new byte[Header.org_size];
            inf.Inflate(_out);
            return true;
        }
    }
}
