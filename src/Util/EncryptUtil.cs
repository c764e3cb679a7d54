/*
 * Encrypts and decrypts short strings with AES under one key and IV. The singleton derives them
 * once, in its private constructor, with Rfc2898DeriveBytes, and every call shares them, so a
 * given text always gives the same Base64. EncryptString turns UTF-8 text into cipher bytes and
 * then Base64. DecryptString reverses those steps. Both pass the whole buffer through Transform.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Retail.Util
{
    /// <summary>
    /// Encrypts and decrypts settings text (DatabaseInfo User and Password) with AES; the cipher
    /// text is kept as Base64.
    /// </summary>
    public class EncryptUtil
    {
        #region Instance
        private static readonly EncryptUtil m_Instance = new EncryptUtil();

        /// <summary>
        /// Singleton
        /// </summary>
        public static EncryptUtil Instance { get { return m_Instance; } }
        #endregion

        private readonly byte[] m_Key;
        private readonly byte[] m_IV;

        private EncryptUtil()
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes("Retail.DataAccess", Encoding.UTF8.GetBytes("Retail.Util.EncryptUtil"), 1000))
            {
                // Key and IV come from one derivation stream, key first. Swapping these two calls
                // would change both values, and text encrypted before would no longer decrypt. The
                // 32 bytes give AES-256, and the 16 bytes match the AES block size.
                m_Key = derive.GetBytes(32);
                m_IV = derive.GetBytes(16);
            }
        }

        /// <summary>
        /// Encrypt text to Base64
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public string EncryptString(string plainText)
        {
            try
            {
                // Null encrypts like an empty string, to one padding block, which is 24 Base64
                // characters. DecryptString turns that back into "".
                byte[] data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                return Convert.ToBase64String(Transform(data, true));
            }
            catch { throw; }
        }

        /// <summary>
        /// Decrypt Base64 made by EncryptString
        /// </summary>
        /// <param name="cipherText"></param>
        /// <returns></returns>
        public string DecryptString(string cipherText)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText)) return string.Empty;
                // Text that is not Base64 throws FormatException. Bytes not made under this key
                // fail when the padding is removed.
                return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(cipherText), false));
            }
            catch { throw; }
        }

        private byte[] Transform(byte[] data, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(m_Key, m_IV) : aes.CreateDecryptor(m_Key, m_IV))
            using (MemoryStream ms = new MemoryStream())
            {
                // The CryptoStream must be disposed before ms.ToArray, because disposing writes
                // the final padded block. For example, 5 input bytes give 16 bytes only after that
                // point.
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
