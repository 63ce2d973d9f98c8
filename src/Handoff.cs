/*
 * Moves the master key between two PCs through a file in the repository's handoff folder. Pack
 * derives a key from a short human-typed code, seals the master key with it and puts a marker,
 * salt and creation time in front. Unpack reads that layout back, rejects files older than the
 * allowed window and reports any failure to open as a wrong code. Write and Read add only the
 * fixed path and disk access.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Clipbook
{
    /// <summary>2台持ち・鍵の渡し。リポジトリの中の handoff/ を渡し場にし、
    /// 鍵を人が書き写せる番号でつつんで置く。番号は少しの間だけ使える。
    /// I/O の手段は持たず、渡しのファイル形式だけを決める。</summary>
    public static class Handoff
    {
        public const string Dir = "handoff";
        public const string FileName = "key.cbh";
        public const int MinutesValid = 10;

        // 読み上げても間違えにくい 31 字
        const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        static readonly byte[] Head = Encoding.ASCII.GetBytes("CBH1");
        const int Iter = 200000;

        public static string PathIn(string repo) { return Path.Combine(repo, Dir, FileName); }

        /// <summary>番号をつくる。20 字 ＝ 約 99 ビット。</summary>
        public static string NewCode()
        {
            byte[] r = Box.RandomBytes(20);
            var sb = new StringBuilder();
            // Each random byte picks a character by its remainder modulo 31, so 20 characters give
            // 20 × log2(31) ≈ 99 bits.
            for (int i = 0; i < 20; i++) sb.Append(Alphabet[r[i] % Alphabet.Length]);
            return sb.ToString();
        }

        /// <summary>人が入れた番号を正規化（全角・小文字をそろえ、番号に使わない字を除く）。</summary>
        public static string Normalize(string s)
        {
            var sb = new StringBuilder();
            // Example: full-width "ａｂ-1c" becomes "AB-1C" after NFKC and upper-casing, then the
            // dash and the 1 are dropped, leaving "ABC".
            string nfkc = (s ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant();
            foreach (char c in nfkc)
                if (Alphabet.IndexOf(c) >= 0) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>鍵を番号でつつむ。</summary>
        public static byte[] Pack(byte[] master, string code)
        {
            byte[] salt = Box.RandomBytes(32);
            // Both Pack and Unpack normalize the code before deriving the key, so spacing, case or
            // full-width input on either PC yields the same key.
            byte[] k = Box.FromPassword(Normalize(code), salt, Iter);
            byte[] body;
            try { body = Box.Seal(k, master); }
            finally { Array.Clear(k, 0, k.Length); }
            // Layout: 4-byte marker, 32-byte salt, 8-byte UTC creation ticks, then the sealed key,
            // so the body starts at offset 44.
            return Box.Concat(Head, salt, BitConverter.GetBytes(DateTime.UtcNow.Ticks), body);
        }

        public static void Write(string repo, byte[] master, string code)
        {
            Directory.CreateDirectory(Path.Combine(repo, Dir));
            File.WriteAllBytes(PathIn(repo), Pack(master, code));
        }

        public static byte[] Read(string repo, string code)
        {
            return Unpack(File.ReadAllBytes(PathIn(repo)), code);
        }

        public static byte[] Unpack(byte[] blob, string code)
        {
            for (int i = 0; i < Head.Length; i++)
                if (blob[i] != Head[i]) throw new BoxException("渡しの形が違います");
            int p = Head.Length;
            byte[] salt = new byte[32];
            Buffer.BlockCopy(blob, p, salt, 0, 32); p += 32;
            var made = new DateTime(BitConverter.ToInt64(blob, p), DateTimeKind.Utc); p += 8;
            // Five minutes beyond MinutesValid are allowed, so a file made at 12:00 UTC still
            // opens until 12:15; the check runs before the costly key derivation.
            if (DateTime.UtcNow - made > TimeSpan.FromMinutes(MinutesValid + 5))
                throw new BoxException("番号の期限が切れています（1台目でもう一度番号を出してください）");
            byte[] body = new byte[blob.Length - p];
            Buffer.BlockCopy(blob, p, body, 0, body.Length);

            byte[] k = Box.FromPassword(Normalize(code), salt, Iter);
            try { return Box.Open(k, body); }
            catch (BoxException) { throw new BoxException("番号が違います"); }
            finally { Array.Clear(k, 0, k.Length); }
        }
    }
}
