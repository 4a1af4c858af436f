/*
 * Provides two groups of static helpers. AESEncryption turns bytes into cipher bytes and back
 * using a string key, and MD5Method produces 32-character hexadecimal MD5 digests of a byte array,
 * a string's UTF-8 bytes or a file. Config uses MD5Method to build the agent ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace eventlogsrv_common
{

    class Encryption
    {
        public static class AESEncryption
        {

            private static byte[] _iv=new byte[16];

            //解密
            public static string AESDecrypt(byte[] cipherText, string key)
            {
                // Decodes the decrypted bytes as UTF-8, so it suits only ciphertext whose
                // plaintext was UTF-8 text.
                return Encoding.UTF8.GetString(AESDecode(cipherText, key));
            }
            //加密
            public static byte[] AESEncrypt(byte[] plain, string key)
            {
                SymmetricAlgorithm algorithm = Rijndael.Create();
                // The key string's UTF-8 bytes become the AES key, so it must encode to 16, 24 or
                // 32 bytes or the Key setter throws.
                algorithm.Key = Encoding.UTF8.GetBytes(key);
                algorithm.IV = _iv;
                // ECB with zero padding: the plaintext is padded with zero bytes to a multiple of
                // 16, so a 20-byte input yields 32 cipher bytes.
                algorithm.Mode = CipherMode.ECB;
                algorithm.Padding = PaddingMode.Zeros;
                MemoryStream msEncrypt = new MemoryStream();

                CryptoStream csEncrypt = new CryptoStream(msEncrypt, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

                csEncrypt.Write(plain, 0, plain.Length);
                // FlushFinalBlock pads and encrypts the last partial block; without it ToArray
                // below would miss that block.
                csEncrypt.FlushFinalBlock();

                byte[] cipherBytes = msEncrypt.ToArray();

                csEncrypt.Close();
                msEncrypt.Close();

                return cipherBytes;
            }

            public static byte[] AESDecode(byte[] cipherText, string key)
            {
                SymmetricAlgorithm algorithm = Rijndael.Create();
                algorithm.Key = Encoding.UTF8.GetBytes(key);
                algorithm.IV = _iv;
                algorithm.Mode = CipherMode.ECB;
                algorithm.Padding = PaddingMode.Zeros;

                // Zero padding never makes the plaintext longer than the ciphertext, so a buffer
                // of cipherText's length holds the whole result.
                byte[] fromEncrypt = new byte[cipherText.Length];

                //Create a MemoryStream with the input
                MemoryStream msDecrypt = new MemoryStream(cipherText);

                //Create a CryptoStream through which to read the input
                CryptoStream csDecrypt = new CryptoStream(msDecrypt, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
                //Read in the data from the crypo stream
                int length = 0;
                int read;
                // Read may return fewer bytes than requested, so the loop adds up the counts until
                // Read returns 0.
                while ((read = csDecrypt.Read(fromEncrypt, length, fromEncrypt.Length - length)) > 0)
                {
                    length += read;
                }
                csDecrypt.Close();
                msDecrypt.Close();

                // Zeros 填充在解密时不会去掉：去掉末尾的 0
                while (length > 0 && fromEncrypt[length - 1] == 0)
                {
                    length--;
                }
                // Resizing to the counted length drops the zeros counted off above. Zero bytes
                // that really ended the plaintext are dropped as well, since nothing tells them
                // apart from padding.
                Array.Resize(ref fromEncrypt, length);
                return fromEncrypt;
            }
        }

        public static class MD5Method
        {
            public static string Hash_MD5_32(byte[] bytValue,bool toUpper = true)
            {
                try
                {
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    byte[] hash = md5.ComputeHash(bytValue);
                    md5.Clear();

                    string hexStr = "";
                    string byteHex = "";

                    // Each byte becomes two hex digits from its high and low halves. For 171, 171
                    // / 16 = 10 is written 'A' and 171 % 16 = 11 is written 'B', giving "AB". The
                    // 16 hash bytes yield 32 characters, whose case toUpper then decides.
                    for (int i = 0; i < hash.Length; i++)
                    {
                        long digit = hash[i] / 16;

                        if (digit > 9)
                        {
                            byteHex = ((char)(digit - 10 + 'A')).ToString();
                        }
                        else
                        {
                            byteHex = ((char)(digit + '0')).ToString();
                        }

                        digit = hash[i] % 16;

                        if (digit > 9)
                        {
                            byteHex = byteHex + ((char)(digit - 10 + 'A')).ToString();
                        }
                        else
                        {
                            byteHex = byteHex + ((char)(digit + '0')).ToString();
                        }

                        hexStr = hexStr + byteHex;
                    }
                    return toUpper ? hexStr.ToUpper() : hexStr.ToLower();
                }
                catch
                {
                    throw;
                }
            }

            public static string Hash_MD5_32(string str, bool toUpper = true)
            {
                // Hashes the UTF-8 bytes of str, so the digest does not depend on the system's
                // default encoding.
                return Hash_MD5_32(Encoding.UTF8.GetBytes(str),toUpper);
            }

            public static string GetFileMd5(string filename, bool toUpper = true)
            {
                try
                {
                    // FileShare.ReadWrite lets the file be hashed while other processes have it
                    // open for reading or writing.
                    FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    byte[] hash = md5.ComputeHash(file);
                    file.Close();
                    md5.Clear();
                    string hexStr = "";
                    string byteHex = "";
                    for (int i = 0; i < hash.Length; i++)
                    {
                        long digit = hash[i] / 16;
                        if (digit > 9)
                        {
                            byteHex = ((char)(digit - 10 + 'A')).ToString();
                        }
                        else
                        {
                            byteHex = ((char)(digit + '0')).ToString();
                        }

                        digit = hash[i] % 16;

                        if (digit > 9)
                        {
                            byteHex = byteHex + ((char)(digit - 10 + 'A')).ToString();
                        }
                        else
                        {
                            byteHex = byteHex + ((char)(digit + '0')).ToString();
                        }
                        hexStr = hexStr + byteHex;
                    }
                    return toUpper ? hexStr.ToUpper() : hexStr.ToLower();
                }
                catch (Exception e)
                {
                    // Unlike the byte overload, this method logs failures and returns an empty
                    // string instead of throwing.
                    Log.WriteErr("Stack:{0}\nMessage:{1}", e.StackTrace, e.Message);
                    return "";
                }
            }

        }
    }
}
