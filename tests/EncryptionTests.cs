/*
 * Tests of the AES and MD5 helpers in Encryption, including that GetFileMd5 reports a missing file
 * through the log rather than an exception.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void AesDecryptGivesTheTextBack()
        {
            string text = "系统日志 line of 29 bytes";
            byte[] cipher = Encryption.AESEncryption.AESEncrypt(Encoding.UTF8.GetBytes(text), "0123456789abcdef");

            // The text is 29 UTF-8 bytes (four 3-byte characters plus 17 ASCII bytes), which fills
            // two 16-byte blocks, so the ciphertext is 32 bytes.
            Assert.Equal(32, cipher.Length);
            // A wrong key must not give the plaintext back. AESDecode returns bytes, while
            // AESDecrypt returns the string.
            Assert.NotEqual(Encoding.UTF8.GetBytes(text), Encryption.AESEncryption.AESDecode(cipher, "fedcba9876543210"));
            Assert.Equal(Encoding.UTF8.GetBytes(text), Encryption.AESEncryption.AESDecode(cipher, "0123456789abcdef"));
            Assert.Equal(text, Encryption.AESEncryption.AESDecrypt(cipher, "0123456789abcdef"));
        }

        [Fact]
        public void Md5OfTextBytesAndFiles()
        {
            // This is the standard MD5 test vector for "abc": uppercase hex by default, lowercase
            // when the flag is false.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Encryption.MD5Method.Hash_MD5_32("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Encryption.MD5Method.Hash_MD5_32("abc", false));

            string path = Path.GetTempFileName();
            byte[] content = Encoding.UTF8.GetBytes("file content\n");
            File.WriteAllBytes(path, content);
            Assert.Equal(Encryption.MD5Method.Hash_MD5_32(content), Encryption.MD5Method.GetFileMd5(path));
            // 另一个进程正写着的文件也能算
            using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                Assert.Equal(Encryption.MD5Method.Hash_MD5_32(content), Encryption.MD5Method.GetFileMd5(path));
            }
            File.Delete(path);

            int start = TestFiles.LogLength();
            // A deleted file must yield "" and log an ERROR line that carries a stack and the file
            // name.
            Assert.Equal("", Encryption.MD5Method.GetFileMd5(path));
            Assert.Contains("ERROR] : Stack:", TestFiles.LogSince(start));
            Assert.Contains(Path.GetFileName(path), TestFiles.LogSince(start));
        }
    }
}
