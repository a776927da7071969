using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EventLogTimesheet
{
    /// <summary>
    /// 文字列暗号化クラス
    /// </summary>
    class ClassEncrypt
    {
        /// <summary>
        /// 暗号化する
        /// </summary>
        /// <param name="str">暗号化する文字列</param>
        /// <param name="key">暗号化に使用するキー</param>
        /// <returns>暗号化された文字列</returns>
        public static string EncryptString(string str, string key)
        {
            //文字列をバイト型配列に変換する
            byte[] strBytes = Encoding.UTF8.GetBytes(str);

            //DESCryptoServiceProviderオブジェクトの作成
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            //共有キーと初期化ベクタを決定
            //パスワードをバイト配列にする
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            //共有キーと初期化ベクタを作成
            des.Key = ResizeBytesArray(keyBytes, des.Key.Length);
            // Key and IV come from the same key bytes with the same resizing. DecryptString must
            // derive both exactly the same way, or the stored text will not decrypt.
            des.IV = ResizeBytesArray(keyBytes, des.IV.Length);

            //暗号化されたデータを書き込むためのMemoryStream
            MemoryStream ms = new MemoryStream();

            //DES暗号化オブジェクトを作成
            ICryptoTransform encryptor = des.CreateEncryptor();

            //書き込むためのCryptoStreamの作成
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);

            //暗号化されたデータを書き込む
            cs.Write(strBytes, 0, strBytes.Length);
            //最後のブロックを書き込む
            cs.FlushFinalBlock();
            //暗号化されたデータを取得する
            byte[] encrypted = ms.ToArray();
            //閉じる
            cs.Close();
            ms.Close();

            //Base64で文字列に変更して結果を返す
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// 復号化する
        /// </summary>
        /// <param name="str">復号化する文字列</param>
        /// <param name="key">暗号化に使用したキー</param>
        /// <returns>復号化された文字列</returns>
        public static string DecryptString(string str, string key)
        {
            //DESCryptoServiceProviderオブジェクトの作成
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            //共有キーと初期化ベクタを決定
            //パスワードをバイト配列にする
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            //共有キーと初期化ベクタを作成
            des.Key = ResizeBytesArray(keyBytes, des.Key.Length);
            // Must match EncryptString's derivation. Input that is not Base64 throws from
            // Convert.FromBase64String.
            des.IV = ResizeBytesArray(keyBytes, des.IV.Length);

            //暗号化されたデータを読み込むためのMemoryStream
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(str));

            //DES復号化オブジェクトを作成
            ICryptoTransform decryptor = des.CreateDecryptor();

            //読み込むためのCryptoStream
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);

            //復号化されたデータを取得するためのStreamReader
            StreamReader sr = new StreamReader(cs, Encoding.UTF8);

            //復号化されたデータを取得する
            string decrypted = sr.ReadToEnd();

            //閉じる
            sr.Close();
            cs.Close();
            ms.Close();

            return decrypted;
        }

        /// <summary>
        /// 配列の長さが指定した長さになるように調整する
        /// </summary>
        private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            byte[] newBytes = new byte[newSize];
            // A shorter key is zero-padded. For example, a 5-byte key gives those 5 bytes followed
            // by 3 zero bytes in an 8-byte array.
            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[i] = bytes[i];
                }
            }
            else
            {
                // A longer key is folded by XOR. For example, with 10 bytes into 8, bytes 8 and 9
                // are XORed into positions 0 and 1, so every key byte affects the result.
                int pos = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[pos] ^= bytes[i];
                    ++pos;
                    if (pos >= newBytes.Length)
                    {
                        pos = 0;
                    }
                }
            }

            return newBytes;
        }
    }
}
