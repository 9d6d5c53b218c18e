/*
 * Decrypts a JSON envelope made by hybrid encryption and returns the plaintext as UTF-8 text.
 * getStreamConfig builds the RSA private key from four resource strings and passes it to Decrypt.
 * Decrypt unwraps a 64-byte secret with RSA-OAEP and splits it into an AES-256 key and an
 * HMAC-SHA256 key. It checks the HMAC over IV plus ciphertext against the tag before any AES-CBC
 * decryption is done.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;


namespace ConfigDLL
{
    public class Config
    {
        public static string getStreamConfig (string strEncryptText) {

            // The four parts are joined in this order before Base64 decoding, and any other order
            // gives a different or invalid key string.
            string privateKeyBase64 = ConfigDLL.Properties.Resources.PrivateBase64Key1 
                                   + ConfigDLL.Properties.Resources.PrivateBase64Key2 
                                   + ConfigDLL.Properties.Resources.PrivateBase64Key3 
                                   + ConfigDLL.Properties.Resources.PrivateBase64Key4;

            // The decoded bytes are read as UTF-8 text because FromXmlString below expects the RSA
            // key in XML form.
            string privateKeyXml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(privateKeyBase64));

            return Decrypt(strEncryptText, privateKeyXml);
        }

        /// <summary>
        /// ハイブリッド暗号復号：
        /// AES で暗号化されたデータと、
        /// RSA で暗号化された AES キーからデータを取り出す。
        /// </summary>
        private static string Decrypt(string json, string privateKeyXml)
        {
            //--------------------------------------------
            // (1) JSON を解析
            //--------------------------------------------
            var ser = new JavaScriptSerializer();
            // If any of the keys ek, iv, ct or tag is missing, the lookups below throw
            // KeyNotFoundException; each value must be a Base64 string.
            var dict = ser.Deserialize<Dictionary<string, object>>(json);

            // 各データを Base64 から復号 (配列として始める)
            byte[] encryptedKey = Convert.FromBase64String(dict["ek"].ToString()); // RSA 暗号化された AES キー部分
            byte[] iv = Convert.FromBase64String(dict["iv"].ToString());           // AES 暗号化時の IV
            byte[] cipherText = Convert.FromBase64String(dict["ct"].ToString());   // AES 暗号化された本文
            byte[] tag = Convert.FromBase64String(dict["tag"].ToString());          // HMAC タグ

            //--------------------------------------------
            // (2) RSA で AES キーを復号
            //--------------------------------------------
            byte[] decryptedAesKey = null;

            using (var rsa = new RSACryptoServiceProvider())
            {
                // With this set to false, the imported private key is not kept in the machine's
                // key container once the provider is disposed.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(privateKeyXml);

                // OAEP パディング使用: trueを設定
                decryptedAesKey = rsa.Decrypt(encryptedKey, true);
            }

            //--------------------------------------------
            // (3) decryptedAesKey を 64 バイトに分割 → AES キー(前半32byte) と HMAC キー(後半32byte)
            //--------------------------------------------
            byte[] aesKeyBytes = new byte[32];
            byte[] hmacKeyBytes = new byte[32];

            // The unwrapped secret must hold at least 64 bytes, since a shorter one makes
            // BlockCopy throw ArgumentException; any bytes past 64 are ignored.
            Buffer.BlockCopy(decryptedAesKey, 0, aesKeyBytes, 0, 32);   // 先頭32バイト
            Buffer.BlockCopy(decryptedAesKey, 32, hmacKeyBytes, 0, 32); // 後半32バイト

            //--------------------------------------------
            // (4) まず HMAC 検証
            //--------------------------------------------
            using (var hmac = new HMACSHA256(hmacKeyBytes))
            {
                // ComputeHash() の対象は (IV + CipherText)
                // 暗号化時に Buffer.BlockCopy で (IV + Cipher) をつなげたため、ここで再連結
                byte[] ivWithCt = new byte[iv.Length + cipherText.Length];

                // The MAC input is the IV followed by the ciphertext; for example, a 16-byte IV
                // and a 48-byte ciphertext give a 64-byte input.
                Buffer.BlockCopy(iv, 0, ivWithCt, 0, iv.Length);
                Buffer.BlockCopy(cipherText, 0, ivWithCt, iv.Length, cipherText.Length);

                byte[] hash = hmac.ComputeHash(ivWithCt);

                // ハッシュ長 (サイズ)、比較チェック
                if (hash.Length != tag.Length)
                {
                    // Rejecting a length mismatch first keeps the byte loop below from reading
                    // past the end of tag.
                    throw new CryptographicException("HMAC mismatch");
                }

                // byte単位の整合性チェック
                bool isTrusted = true;
                for (int i = 0; i < hash.Length; i++)
                {
                    if (hash[i] != tag[i])
                    {
                        isTrusted = false;
                        break;
                    }
                }

                // A failed check throws before AES runs, so ciphertext that fails verification
                // never reaches the decryptor.
                if (!isTrusted)
                {
                    // 改ざんの可能性あり
                    throw new CryptographicException("データの整合性検証に失敗しました（改ざんの可能性）");
                }
            }

            //--------------------------------------------
            // (5) AES で ciphertext を復号
            //--------------------------------------------
            byte[] plainBytes;

            using (var aes = new AesManaged())
            {
                // These settings must match the encryptor: a 256-bit key fits the 32-byte
                // aesKeyBytes, and a 128-bit block needs a 16-byte IV.
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // CreateDecryptor takes the key and IV directly, so the key that AesManaged
                // generates for itself is not used.
                using (var decryptor = aes.CreateDecryptor(aesKeyBytes, iv))
                using (var ms = new System.IO.MemoryStream(cipherText))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var outMs = new System.IO.MemoryStream())
                {
                    // PKCS7 padding is checked and removed as the stream ends, so a wrong key or
                    // corrupt padding throws CryptographicException here.
                    cs.CopyTo(outMs);
                    plainBytes = outMs.ToArray();
                }
            }

            // バイト列を文字列化して返却
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
