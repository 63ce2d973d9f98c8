/*
 * Seals and opens byte payloads with a 64-byte key: the first half is an AES-CBC key, the second
 * an HMAC-SHA256 key. Seal writes the magic header, a random IV, the ciphertext and a tag over
 * everything before it. Open checks length, header and tag before decrypting, so wrong-key or
 * altered data fails with BoxException before any decryption. FromPassword derives a key of the
 * same length from a password using PBKDF2.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Clipbook
{
    public class BoxException : Exception
    {
        public BoxException(string m) : base(m) { }
    }

    /// <summary>
    /// 箱。鍵一本から鍵を作り、中身を閉じ、持ち出せる形にして、開ける。
    ///
    /// 並びは [CBK1][16B IV][本文][HMAC]。鍵は 64 バイト、うち前半 32 が暗号、後半 32 が印。
    /// </summary>
    public static class Box
    {
        /// <summary>64 バイトの鍵（ローカルでも、パスワードから取ってもこれ）</summary>
        public const int KeyLen = 64;
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("CBK1");

        public static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        // 鍵を二つに分ける。前半 32 バイトが AES、後半 32 バイトが HMAC
        static void Split(byte[] key, out byte[] enc, out byte[] mac)
        {
            // Any length other than exactly 64 throws. The halves are copied into new arrays so
            // callers can wipe them without touching the caller's key.
            if (key == null || key.Length != KeyLen) throw new BoxException("鍵の長さが違います");
            enc = new byte[32]; mac = new byte[32];
            Buffer.BlockCopy(key, 0, enc, 0, 32);
            Buffer.BlockCopy(key, 32, mac, 0, 32);
        }

        /// <summary>中身を閉じて、箱の形のバイト列にする</summary>
        public static byte[] Seal(byte[] key, byte[] plain)
        {
            byte[] enc, mac; Split(key, out enc, out mac);
            // A fresh random IV for every seal, so sealing the same plaintext twice gives
            // different bytes.
            byte[] iv = RandomBytes(16);

            byte[] cipher;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                aes.Key = enc; aes.IV = iv;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }

            byte[] body = Concat(Magic, iv, cipher);
            byte[] tag;
            using (var h = new HMACSHA256(mac)) tag = h.ComputeHash(body);

            // 使い終えた部品は、ここから消す
            Array.Clear(enc, 0, enc.Length); Array.Clear(mac, 0, mac.Length);
            return Concat(body, tag);
        }

        public static byte[] Open(byte[] key, byte[] data)
        {
            // 4 + 16 + (本文は 16 の倍数) + 32
            if (data == null || data.Length < 4 + 16 + 16 + 32) throw new BoxException("短すぎます");
            for (int i = 0; i < 4; i++)
                if (data[i] != Magic[i]) throw new BoxException("ずんだコピペの形ではありません");

            byte[] enc, mac; Split(key, out enc, out mac);
            try
            {
                // The tag is the last 32 bytes, and the HMAC covers everything before it, header
                // and IV included.
                int bodyLen = data.Length - 32;
                byte[] expect;
                using (var h = new HMACSHA256(mac)) expect = h.ComputeHash(data, 0, bodyLen);

                // 時間が変わらない比べ方
                int d = 0;
                for (int i = 0; i < 32; i++) d |= expect[i] ^ data[bodyLen + i];
                if (d != 0) throw new BoxException("印が合いません（鍵が違うか、書き換えられています）");

                var iv = new byte[16];
                // The IV sits at bytes 4 to 19, and the ciphertext runs from offset 20 up to the
                // tag.
                Buffer.BlockCopy(data, 4, iv, 0, 16);
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = enc; aes.IV = iv;
                    using (var de = aes.CreateDecryptor())
                        return de.TransformFinalBlock(data, 20, bodyLen - 20);
                }
            }
            finally
            {
                // Both key halves are wiped whether opening succeeds or throws.
                Array.Clear(enc, 0, enc.Length); Array.Clear(mac, 0, mac.Length);
            }
        }

        public static byte[] Concat(params byte[][] parts)
        {
            // Sums the lengths first, then copies each part in argument order into one array.
            int n = 0; foreach (var p in parts) n += p.Length;
            var r = new byte[n]; int o = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
            return r;
        }

        /// <summary>複数台にする時：パスワードから、64 バイトの鍵を作る</summary>
        public static byte[] FromPassword(string password, byte[] salt, int iterations)
        {
            // PBKDF2 with SHA-256; the same password, salt and iteration count always yield the
            // same 64 bytes.
            using (var d = new Rfc2898DeriveBytes(
                Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256))
                return d.GetBytes(KeyLen);
        }
    }
}
