/*
 * Keeps the master key on this PC in two files in the data folder. key.box holds the key sealed
 * with a password-derived key and then wrapped by Windows DPAPI for the current user, so opening
 * it needs both the password and the same Windows user. key.auto holds the key under DPAPI alone,
 * so start-up can skip the password. Create, Rewrap, ImportMaster and ImportBackup all store
 * through Write, and ExportBackup produces the plain-text copy that ImportBackup reads back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Clipbook
{
    /// <summary>鍵の箱。鍵をパスワードとこの Windows ユーザーの秘密でつつんで置く。</summary>
    public class KeyStore
    {
        static readonly byte[] Head = System.Text.Encoding.ASCII.GetBytes("CBKK1");
        /// <summary>
        /// The box and the auto key use different DPAPI entropy, so neither blob can be unprotected
        /// with the other's entropy.
        /// </summary>
        static readonly byte[] Entropy = System.Text.Encoding.ASCII.GetBytes("clipbook-key-box-v1");
        const int Iter = 600000;

        readonly string path;

        public KeyStore(string dataDir)
        {
            this.path = Path.Combine(dataDir, "key.box");
        }

        public bool Exists { get { return File.Exists(path); } }

        /// <summary>最初の PC で箱をつくる。鍵はここでつくり、呼び出し手は捨てない。</summary>
        public byte[] Create(string password)
        {
            if (Exists) throw new InvalidOperationException("鍵はもうあります");
            byte[] master = Box.RandomBytes(Box.KeyLen);
            Write(master, password);
            return master;
        }

        /// <summary>鍵を戻す。パスワードか Windows のユーザーのどちらかが違えば開けない。</summary>
        public byte[] Unlock(string password)
        {
            byte[] blob = File.ReadAllBytes(path);
            byte[] inner;
            try
            {
                inner = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                throw new BoxException("この Windows のユーザーでは開けない鍵の箱です");
            }

            // Inner layout: 5-byte marker, 32-byte salt, 4-byte iteration count, then the sealed
            // key, so the body starts at offset 41.
            int p = 0;
            for (int i = 0; i < Head.Length; i++)
                if (inner[i] != Head[i]) throw new BoxException("鍵の箱の形が違います");
            p = Head.Length;

            byte[] salt = new byte[32];
            Buffer.BlockCopy(inner, p, salt, 0, 32); p += 32;
            // The count is read from the file rather than taken from Iter, so a box written with
            // another count still opens.
            int iter = BitConverter.ToInt32(inner, p); p += 4;
            byte[] body = new byte[inner.Length - p];
            Buffer.BlockCopy(inner, p, body, 0, body.Length);

            byte[] kek = Box.FromPassword(password, salt, iter);
            try
            {
                return Box.Open(kek, body);
            }
            catch (BoxException)
            {
                // A damaged body also ends up with this message.
                throw new BoxException("パスワードが違います");
            }
            finally { Array.Clear(kek, 0, kek.Length); }
        }

        /// <summary>鍵はそのまま、パスワードだけ変える。</summary>
        public void Rewrap(string oldPassword, string newPassword)
        {
            byte[] master = Unlock(oldPassword);
            // master is cleared whether or not Write succeeds; the key itself is unchanged, only
            // its wrapping.
            try { Write(master, newPassword); }
            finally { Array.Clear(master, 0, master.Length); }
        }

        /// <summary>受け取った鍵を置く。ほかの PC でつつんだ箱はここでは開けないので消し、
        /// 鍵は自動起動キーとして置く。</summary>
        public void UseReceived(byte[] master)
        {
            if (master == null || master.Length != Box.KeyLen)
                throw new BoxException("鍵の長さが違います");
            // After this Exists is false and Unlock cannot be used; only the auto key remains
            // until ImportMaster or ImportBackup writes a new box.
            if (File.Exists(path)) File.Delete(path);
            SaveAuto(master);
        }

        /// <summary>鍵の控えから戻すとき。この PC でパスワードの箱を新しく置き、
        /// 戻った鍵を返す。</summary>
        public byte[] ImportMaster(byte[] master, string password)
        {
            if (master == null || master.Length != Box.KeyLen)
                throw new BoxException("鍵の長さが違います");
            Write(master, password);
            return master;
        }

        // ====== 自動起動キー ======
        // この PC だけで戻せる場所に、起動のたびパスワードを聞かなくて済むよう保つ。
        // 戻せるのはこの PC のこのユーザーだけ。
        static readonly byte[] AutoEntropy = System.Text.Encoding.ASCII.GetBytes("clipbook-auto-v1");
        /// <summary>
        /// Sits beside key.box in the same data folder.
        /// </summary>
        string AutoPath { get { return Path.Combine(Path.GetDirectoryName(path), "key.auto"); } }

        public void SaveAuto(byte[] master)
        {
            byte[] blob = ProtectedData.Protect(master, AutoEntropy, DataProtectionScope.CurrentUser);
            string tmp = AutoPath + ".tmp";
            File.WriteAllBytes(tmp, blob);
            // Writing to a .tmp file first means an existing key.auto is only swapped out once the
            // new blob is fully on disk; File.Replace needs the target to exist, hence the Move
            // branch.
            if (File.Exists(AutoPath)) File.Replace(tmp, AutoPath, null);
            else File.Move(tmp, AutoPath);
        }

        /// <summary>自動起動キーで鍵を戻す。無い・戻らないときは null（パスワードを聞く）。</summary>
        public byte[] TryAuto()
        {
            try
            {
                if (!File.Exists(AutoPath)) return null;
                byte[] inner = ProtectedData.Unprotect(File.ReadAllBytes(AutoPath), AutoEntropy,
                    DataProtectionScope.CurrentUser);
                // A missing file, a DPAPI failure or a result of the wrong length all yield null;
                // other I/O errors are not caught here.
                return inner.Length == Box.KeyLen ? inner : null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        const string BackupHead = "CLIPBOOK-KEY-1";
        public const string BackupName = "コピペ帳の鍵の控え.txt";

        /// <summary>鍵の控えを書き出す。書いたファイルのパスを返す。</summary>
        public static string ExportBackup(byte[] master, string folder)
        {
            string path = Path.Combine(folder, BackupName);
            // Line one is the marker and line two the key in Base64; the remaining lines are
            // instructions for the person holding the file and are ignored by ImportBackup.
            string text = BackupHead + "\r\n" + Convert.ToBase64String(master) + "\r\n"
                        + "これはコピペ帳の鍵の控えです。USB に入れたまま保管し、PC の中には置かないでください。" + "\r\n"
                        + "もう片方の PC では、ずんだコピペの［鍵の控えから取り込む］でこのファイルを選びます。\r\n";
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        public byte[] ImportBackup(string file, string password)
        {
            string[] lines = File.ReadAllLines(file);
            if (lines.Length < 2 || lines[0].Trim() != BackupHead)
                throw new BoxException("コピペ帳の鍵の控えではありません");
            // Trim drops surrounding whitespace; text that is not valid Base64 throws
            // FormatException rather than BoxException.
            byte[] master = Convert.FromBase64String(lines[1].Trim());
            if (master.Length != Box.KeyLen) throw new BoxException("控えが壊れています");
            // The imported key also gets a fresh password box on this PC, like ImportMaster.
            Write(master, password);
            return master;
        }

        void Write(byte[] master, string password)
        {
            byte[] salt = Box.RandomBytes(32);
            // A new box always uses Iter (600000) and a fresh 32-byte salt, even when an existing
            // key is rewrapped.
            byte[] kek = Box.FromPassword(password, salt, Iter);
            byte[] body;
            try { body = Box.Seal(kek, master); }
            finally { Array.Clear(kek, 0, kek.Length); }

            // 中身＝形の印・塩・繰り返し回数・つつんだ鍵。
            byte[] inner = Box.Concat(Head, salt, BitConverter.GetBytes(Iter), body);
            byte[] blob = ProtectedData.Protect(inner, Entropy, DataProtectionScope.CurrentUser);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            // Same temporary-file swap as SaveAuto, so a failed write leaves the previous box in
            // place.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
