/*
 * Turns report text into UTF-8 bytes, encrypts them with AESEncryption.AESEncrypt under the given
 * key and returns the ciphertext as Base64; Common_key is the key shared with the server.
 */
using System;
using System.Text;

namespace eventlogsrv_common
{
    /// <summary>
    /// 上报数据加密：AES（ECB，零填充）后 Base64
    /// </summary>
    public static class AgentData
    {
        // 与服务器约定的 16 位密钥
        public static string Common_key = "eventlogsrv_2026";

        public static string Encrypt(string plain, string key)
        {
            byte[] cipher = Encryption.AESEncryption.AESEncrypt(Encoding.UTF8.GetBytes(plain), key);
            return Convert.ToBase64String(cipher);
        }
    }
}
