/*
 * Encrypts a string with AES in ECB mode with PKCS7 padding under a built-in key and returns
 * Base64 text for the platform.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 加密
    /// </summary>
    public class Encryption
    {
        // 与平台约定的密钥
        private const string AesKey = "EdxnFchDucVe7206";

        /// <summary>
        /// AES-128-ECB/PKCS7加密，返回Base64
        /// </summary>
        public static string AESEncryptECB(string text)
        {
            using (Aes aes = Aes.Create())
            {
                // The key is the UTF-8 bytes of the constant. Its length must be one AES accepts
                // (16, 24 or 32 bytes), or this assignment throws.
                aes.Key = Encoding.UTF8.GetBytes(AesKey);
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // ECB uses no IV, and PKCS7 always adds padding. For example, 5 plain bytes
                    // give 16 cipher bytes, and 16 give 32.
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
                }
            }
        }
    }
}
