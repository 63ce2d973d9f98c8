/*
 * Holds the core of a clipboard-history tool: it installs and updates its own executable, stores
 * encrypted clip items on disk, maps double-tapped modifier keys to targets, and detects those
 * double taps. Setup copies the running exe into a per-user folder, registers start at sign-in and
 * an uninstall entry, and swaps in a downloaded build only when its sha256 matches the feed. Store
 * keeps one encrypted .cbk file per item, named id_updated_pc, so Reload can pick the newest copy
 * of each id from file names alone. Open must supply the master key before Put, AddHistory or
 * HashOf work. TapDetector yields a key name, and Shortcuts looks up its target.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace Clipbook {

/// <summary>
/// インストールと自己更新。
/// 印は version.json の sha256。落とした物が違えば入れない。
/// </summary>
public static class Setup {
    public const string Version = "2026.11.14.1";
    public const string FeedUrl = "https://downloads.example/soldatro-copipe/version.json";
    public const string ExeName = "soldatro-copipe.exe";
    public static string InstallDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldatroCopipe"); }
    }

    /// <summary>
    /// 手元で育てている物を守る。
    /// tools\clipbook の中から動いているなら、それは ビルドして すぐ試す ための物だ。
    /// 入口から入って更新しに来ても、そちらへ上書きしてはいけない——いつも試していた物が
    /// 消え、配っている版に差し替わる。
    /// </summary>
    public static bool IsDevBuild(string exe) {
        // Forward slashes become backslashes first, so either separator matches. The test is a
        // case-insensitive substring test, so C:\src\tools\clipbook\bin\x.exe counts.
        return exe.Replace('/', '\\').IndexOf(@"\tools\clipbook\", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsInstalled(string exe, string root) {
        // Both sides are expanded to full paths and compared case-insensitively, so a relative
        // path or a difference in case still matches the installed copy under root.
        return string.Equals(Path.GetFullPath(exe), Path.GetFullPath(Path.Combine(root, ExeName)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>入れる。exeのコピー＋ サインイン時の起動登録 ＋ 始めに入れていたショートカットを外す。</summary>
    public static string Install(string exe, string root, bool runAtSignIn) {
        Directory.CreateDirectory(root);
        string dst = Path.Combine(root, ExeName);
        // The exe is copied to a .tmp sibling first, so the existing exe stays in place until the
        // new copy is fully written.
        File.Copy(exe, dst + ".tmp", true);
        if (File.Exists(dst)) {
            // If the old exe cannot be deleted, for example while it is running, it is renamed to
            // .old-<ticks>; CleanOld removes such files later.
            try { File.Delete(dst); } catch { File.Move(dst, dst + ".old-" + DateTime.Now.Ticks); }
        }
        File.Move(dst + ".tmp", dst);
        if (runAtSignIn) {
            // The Run value is quoted so that a path with spaces still starts at sign-in.
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath))
                k.SetValue(RunValue, "\"" + dst + "\"");
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // These two shortcut names are also removed by Uninstall, leaving the Run value as the
            // only start entry; failures are ignored.
            foreach (string lnk in new[] { "ずんだコピペ.lnk", "コピペ帳.lnk" }) {
                try { string p = Path.Combine(startup, lnk); if (File.Exists(p)) File.Delete(p); } catch { }
            }
            // The uninstall entry is written only when runAtSignIn is set.
            RegisterUninstall(dst);
        }
        return dst;
    }

    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunValue = "SoldatroCopipe";
    public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SoldatroCopipe";
    const string ChromeHostKey = @"Software\Google\Chrome\NativeMessagingHosts\com.soldatro.clipbook";

    /// <summary>設定→アプリ に出す。</summary>
    public static void RegisterUninstall(string exe) { RegisterUninstall(Microsoft.Win32.Registry.CurrentUser, exe); }
    /// <summary>
    /// The hive is a parameter, so callers can pass another root key. Every failure is swallowed.
    /// </summary>
    public static void RegisterUninstall(Microsoft.Win32.RegistryKey hkcu, string exe) {
        try {
            using (Microsoft.Win32.RegistryKey k = hkcu.CreateSubKey(UninstallKeyPath)) {
                k.SetValue("DisplayName", "ずんだコピペ");
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "サンプル発行元");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", Path.GetDirectoryName(exe));
                // The uninstall command runs this same exe with --uninstall.
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.SetValue("URLInfoAbout", "https://downloads.example/soldatro-copipe/");
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // The size is in kilobytes and rounded up by adding one; a 2,500,000-byte file
                // gives 2441 + 1 = 2442.
                try { k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024) + 1, Microsoft.Win32.RegistryValueKind.DWord); } catch { }
            }
        } catch { }   // 登録できなくても動かす物は動かす。
    }

    public static void Uninstall(string dataDir, bool removeData) {
        // Other instances in this session are killed first, so the installed exe is not held by
        // them when the folder is deleted.
        CloseOthers();
        Uninstall(Microsoft.Win32.Registry.CurrentUser,
            Environment.GetFolderPath(Environment.SpecialFolder.Startup), InstallDir, dataDir, removeData);
    }

    public static void Uninstall(Microsoft.Win32.RegistryKey hkcu, string startup,
                                 string dir, string dataDir, bool removeData, int waitPid = -1) {
        // Each removal has its own try, so one failure does not stop the steps after it. The false
        // arguments let missing values and keys pass without an exception.
        try { using (Microsoft.Win32.RegistryKey k = hkcu.OpenSubKey(RunKeyPath, true)) if (k != null) k.DeleteValue(RunValue, false); } catch { }
        foreach (string lnk in new[] { "ずんだコピペ.lnk", "コピペ帳.lnk" })
            try { string p = Path.Combine(startup, lnk); if (File.Exists(p)) File.Delete(p); } catch { }
        try { hkcu.DeleteSubKeyTree(UninstallKeyPath, false); } catch { }
        try { hkcu.DeleteSubKeyTree(ChromeHostKey, false); } catch { }
        // User data is deleted only when removeData is set.
        if (removeData) try { if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true); } catch { }
        if (Directory.Exists(dir)) {
            try {
                // 実行中の物は自分では消せない。隔離して、終わりを待って消す。
                string me = System.Windows.Forms.Application.ExecutablePath;
                // The temp name is fixed, and the copy overwrites any earlier one.
                string tmp = Path.Combine(Path.GetTempPath(), "soldatro-copipe-uninstall.exe");
                File.Copy(me, tmp, true);
                var psi = new System.Diagnostics.ProcessStartInfo(tmp,
                    "--finish-uninstall \"" + dir.TrimEnd('\\') + "\" " + (waitPid < 0 ? System.Diagnostics.Process.GetCurrentProcess().Id : waitPid)) {
                    UseShellExecute = false, WorkingDirectory = Path.GetTempPath()
                };
                System.Diagnostics.Process.Start(psi);
            } catch { }
        }
    }

    /// <summary>
    /// Runs from the temp copy. It waits up to 30 seconds for the given process, then tries to
    /// delete dir up to 20 times, 500 ms apart (about 10 seconds). It returns 0 on success or when
    /// dir is already gone, and 1 if every attempt failed.
    /// </summary>
    public static int FinishUninstall(string dir, string pid) {
        try {
            int n;
            if (int.TryParse(pid, out n))
                using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(n))
                    p.WaitForExit(30000);
        } catch { }
        for (int i = 0; i < 20; i++) {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return 0; }
            catch { System.Threading.Thread.Sleep(500); }
        }
        return 1;
    }

    /// <summary>同じセッションで動いている他の物を止める。</summary>
    public static void CloseOthers() {
        int me = System.Diagnostics.Process.GetCurrentProcess().Id;
        int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        // Only processes under either name in the current session are touched, so other users'
        // instances survive; this process is skipped by id.
        foreach (string n in new[] { "clipbook", "soldatro-copipe" })
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(n))
                using (p) { try { if (p.Id != me && p.SessionId == session) { p.Kill(); p.WaitForExit(5000); } } catch { } }
    }

    /// <summary>走り終えた古い物を消す。</summary>
    public static void CleanOld(string root) {
        try {
            // The pattern matches the .old-<ticks> files left by both Install and Apply. A file
            // still in use simply fails to delete.
            foreach (string f in System.IO.Directory.GetFiles(root, ExeName + ".old*"))
                try { System.IO.File.Delete(f); } catch { }
        } catch { }
    }

    /// <summary>印は sha256。</summary>
    public static Feed ParseFeed(string json) {
        // Fields are filled by name from the lowercase JSON keys version, sha256 and url.
        Feed f = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Feed>(json);
        if (f == null || string.IsNullOrEmpty(f.version) || string.IsNullOrEmpty(f.sha256) || string.IsNullOrEmpty(f.url))
            throw new Exception("version.json の形が違う");
        // Only https download URLs are accepted.
        if (!f.url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new Exception("落とす先が https でない");
        return f;
    }

    public static bool IsNewer(string remote, string mine) {
        System.Version a, b;
        // Both strings are compared as System.Version, so 1.10 is newer than 1.9. If either fails
        // to parse the result is false, and no update happens.
        return System.Version.TryParse(remote, out a) && System.Version.TryParse(mine, out b) && a > b;
    }

    public static string Sha256Hex(byte[] b) {
        using (System.Security.Cryptography.SHA256 s = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>印が合わなければ入れない。新しい物は横に置き、古い物を外してから入れ替える。</summary>
    public static void Apply(string exe, byte[] bytes, string sha256) {
        // The expected hash is trimmed and lowercased, so uppercase or padded feed values still
        // match. A null hash becomes empty and never matches.
        if (!string.Equals(Sha256Hex(bytes), (sha256 ?? "").Trim().ToLowerInvariant(), StringComparison.Ordinal))
            throw new Exception("落とした物の印（sha256）が合わない＝入れない");
        // The bytes must also begin with the two-byte DOS executable signature.
        if (bytes.Length < 2 || bytes[0] != 0x4D || bytes[1] != 0x5A) throw new Exception("落とした物が exe でない＝入れない");
        File.WriteAllBytes(exe + ".new", bytes);
        string old = exe + ".old-" + DateTime.Now.Ticks;
        File.Move(exe, old);                 // Windows はロック中でも改名できる
        // If the new file cannot be moved into place, the old exe is moved back and the error is
        // rethrown.
        try { File.Move(exe + ".new", exe); }
        catch { File.Move(old, exe); throw; } // 戻す
    }

    static string Get(string url, out byte[] raw) {
        // TLS 1.2 is added to the enabled protocols without removing others, and the setting
        // applies to the whole process.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        using (System.Net.WebClient w = new System.Net.WebClient()) {
            w.Headers["User-Agent"] = "SoldatroCopipe/" + Version;
            w.Headers["Cache-Control"] = "no-cache";
            // Returns both the raw bytes and their UTF-8 text, so each caller uses the form it
            // needs.
            raw = w.DownloadData(url);
            return System.Text.Encoding.UTF8.GetString(raw);
        }
    }

    /// <summary>
    /// 新しい版があれば落として入れ替える。来なければ 今のまま 動く。
    /// </summary>
    public static bool CheckAndApply(string exe) {
        try {
            // The ticks query value and the no-cache header keep caches from serving an old feed.
            Feed f = ParseFeed(Get(FeedUrl + "?t=" + DateTime.UtcNow.Ticks, out _));
            if (!IsNewer(f.version, Version)) return false;
            // Only the raw bytes are wanted here, so the text result is ignored.
            byte[] bin; Get(f.url, out bin);
            // Only the file on disk changes; the running process keeps its old code until a
            // restart such as Relaunch.
            Apply(exe, bin, f.sha256);
            Log.Write("新しい版を入れた " + Version + " → " + f.version);
            return true;
        } catch (Exception ex) { Log.Write("新しい版を見られなかった：" + ex.Message); return false; } // 止められていても、今のまま動く。
    }

    public static void Relaunch(string exe) {
        // Passes --after with this process's id, the value WaitFor parses.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe,
            "--after " + System.Diagnostics.Process.GetCurrentProcess().Id) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    public static void WaitFor(string pid) {
        // Waits at most 20 seconds. An unparsable pid or a process that has already exited returns
        // at once.
        int n; if (!int.TryParse(pid, out n)) return;
        try { using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(n)) p.WaitForExit(20000); } catch { }
    }

    /// <summary>
    /// The shape of version.json, with lowercase field names matching its keys.
    /// </summary>
    public class Feed { public string version; public string sha256; public string url; }
}

/// <summary>
/// 文字のショートカット——だけ。
/// 共有されない。送られない。レジストリにも書かず、Windows に登録もしない。
/// </summary>
public class Shortcuts {
    readonly string file;
    /// <summary>
    /// Maps a key name from All to its target string.
    /// </summary>
    Dictionary<string, string> map = new Dictionary<string, string>();

    /// <summary>押せるキーはここから出ない。</summary>
    public static readonly string[] All = { TapDetector.RShift, TapDetector.LShift, TapDetector.LCtrl, TapDetector.RCtrl };
    /// <summary>
    /// Target that opens the history. Snip builds the targets for snippet folders.
    /// </summary>
    public const string History = "hist";   // 履歴を開く。

    /// <summary>
    /// A null tag gives "snip:" with nothing after it.
    /// </summary>
    public static string Snip(string folderTag) { return "snip:" + (folderTag ?? ""); }

    public Shortcuts(string dir) {
        file = Path.Combine(dir, "shortcuts.json");
        // A missing or unreadable file, or JSON null, leaves the map empty.
        try {
            if (File.Exists(file))
                map = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? map;
        } catch { }
        // Keys not in All are dropped, so the file cannot bind other keys. Looping over a list
        // copy allows removal inside the loop.
        foreach (string k in new List<string>(map.Keys))
            if (Array.IndexOf(All, k) < 0) map.Remove(k);
    }

    /// <summary>
    /// Label text for the UI; an unknown key is returned unchanged.
    /// </summary>
    public static string Label(string key) {
        switch (key) {
            case TapDetector.RShift: return "右Shift を2回";
            case TapDetector.LShift: return "左Shift を2回";
            case TapDetector.LCtrl:  return "左Ctrl を2回";
            case TapDetector.RCtrl:  return "右Ctrl を2回";
        }
        return key;
    }

    public static string Short(string key) {
        switch (key) {
            case TapDetector.RShift: return "右Shift";
            case TapDetector.LShift: return "左Shift";
            case TapDetector.LCtrl:  return "左Ctrl";
            case TapDetector.RCtrl:  return "右Ctrl";
        }
        return key;
    }

    /// <summary>
    /// A null or unbound key gives null.
    /// </summary>
    public string TargetOf(string key) { string v; return key != null && map.TryGetValue(key, out v) ? v : null; }

    public List<string> KeysFor(string target) {
        // Keys come back in All's order. A null target returns every unbound key, because TargetOf
        // gives null for those.
        return All.Where(k => TargetOf(k) == target).ToList();
    }

    public void Set(string key, string target) {
        // Keys outside All are ignored without saving. A null target unbinds the key, and every
        // accepted change is saved at once.
        if (Array.IndexOf(All, key) < 0) return;
        if (target == null) map.Remove(key); else map[key] = target;
        Save();
    }

    /// <summary>出力名を変えたら追従させる。</summary>
    public void Rename(string oldTarget, string newTarget) {
        // Loops over a copy of the keys so that map can be changed inside the loop.
        var keys = new List<string>(map.Keys);
        bool changed = false;
        foreach (string k in keys) if (map[k] == oldTarget) { map[k] = newTarget; changed = true; }
        if (changed) Save();
    }

    public int Count { get { return map.Count; } }

    void Save() {
        try {
            // Writes to .tmp first and only then replaces the file, so a failed write leaves the
            // previous file intact. Errors are logged, not thrown.
            File.WriteAllText(file + ".tmp", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(map));
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
        } catch (Exception ex) { Log.Write("ショートカットを保存できなかった：" + ex.Message); }
    }
}

/// <summary>
/// One stored record, serialised as JSON inside each .cbk file; the lowercase property names are
/// the JSON keys.
/// </summary>
public class Item {
    public string id { get; set; }
    public string kind { get; set; }
    public string folder { get; set; }
    public string name { get; set; }
    public string text { get; set; }
    public string image { get; set; }
    public int w { get; set; }
    public int h { get; set; }
    public bool secret { get; set; }
    public long order { get; set; }
    public bool deleted { get; set; }
    public long created { get; set; }
    /// <summary>
    /// Milliseconds since the Unix epoch from Store.Now. Together with pc it forms part of the file
    /// name and decides which copy wins.
    /// </summary>
    public long updated { get; set; }
    public string pc { get; set; }
    /// <summary>
    /// HMAC from Store.HashOf, used to find duplicate history entries.
    /// </summary>
    public string hash { get; set; }
    public bool IsSnippet { get { return kind == "snippet"; } }
    /// <summary>
    /// image holds base64 PNG data, as written by AddHistory.
    /// </summary>
    public bool IsImage { get { return !string.IsNullOrEmpty(image); } }
}

/// <summary>
/// items/ の上に乗る。一件 ＝ 一ファイル。
/// 鍵を開くと丸ごと読む——数千件なら足りる。
/// </summary>
public class Store {
    /// <summary>
    /// At most 300 live history items are kept, no more than 50 of them images; images over 10 MiB
    /// are refused.
    /// </summary>
    public const int HistoryMax = 300;
    public const int ImageMax = 50;
    public const int ImageBytesMax = 10 * 1024 * 1024;
    /// <summary>
    /// 30 * 24 * 3600 * 1000 = 2,592,000,000 ms.
    /// </summary>
    public const long TombKeepMs = 30L * 24 * 3600 * 1000;   // 墓は30日残して、古い物だけ畳む。

    readonly string dir, pcName;
    /// <summary>
    /// The master key, where null means locked. Open keeps the caller's array itself and Close
    /// zeroes it, so the caller's copy is wiped too.
    /// </summary>
    byte[] key;

    public event Action Changed;

    public Store(string itemsDir, string pc) {
        dir = itemsDir; pcName = pc;
        Directory.CreateDirectory(dir);
    }

    public string PcName { get { return pcName; } }
    public bool Unlocked { get { return key != null; } }

    public static long Now() {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    public static string NewId() {
        // 8 random bytes give 16 lowercase hex characters with no underscore, as ParseName
        // requires.
        return BitConverter.ToString(Box.RandomBytes(8)).Replace("-", "").ToLowerInvariant();
    }

    public void Open(byte[] master) { key = master; Reload(); }

    public void Close() {
        if (key != null) Array.Clear(key, 0, key.Length);
        key = null;
        // The caches are cleared, so Reload after a later Open reads every file again.
        items.Clear(); fileOf.Clear(); seen.Clear();
        Fire();
    }

    void Fire() { Action a = Changed; if (a != null) a(); }

    readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
    readonly Dictionary<string, string> fileOf = new Dictionary<string, string>();   // id → 今のファイル
    readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The length limit is raised because image items carry base64 data far beyond the serializer's
    /// default limit.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>ファイル名に id と updated と pc がある。中を読まなくても、どちらが新しいか決まる——それを使う。</summary>
    static bool ParseName(string file, out string id, out long upd, out string pc) {
        id = null; upd = 0; pc = null;
        // The name must have at least three parts. A pc name may itself contain underscores, so
        // everything after the second part is rejoined: 'ab12_42_MY_PC' gives id ab12, updated 42,
        // pc MY_PC.
        string[] p = Path.GetFileNameWithoutExtension(file).Split('_');
        if (p.Length < 3) return false;
        id = p[0]; pc = string.Join("_", p, 2, p.Length - 2);
        return long.TryParse(p[1], out upd);
    }

    static bool Newer(long u1, string pc1, long u2, string pc2) {
        // The later updated wins. On a tie the ordinally greater pc name wins, so every machine
        // picks the same copy.
        return u1 != u2 ? u1 > u2 : string.CompareOrdinal(pc1, pc2) > 0;
    }

    public bool Reload() {
        // While locked nothing is read and the result is false.
        if (key == null) return false;
        bool changed = false;
        string[] files = Directory.GetFiles(dir, "*.cbk");

        // まずファイル名だけで読み、同じ id は新しい物を残す。古いのを捨てる
        var pick = new Dictionary<string, string>();
        foreach (string f in files) {
            string id, pc2; long u2;
            // Files with unparsable names are skipped, not deleted.
            if (!ParseName(f, out id, out u2, out pc2)) continue;
            string old;
            if (!pick.TryGetValue(id, out old)) { pick[id] = f; continue; }
            string id2, pc1; long u1;
            ParseName(old, out id2, out u1, out pc1);
            // The losing file of each pair is deleted from disk.
            if (Newer(u2, pc2, u1, pc1)) { TryDelete(old); pick[id] = f; }
            else TryDelete(f);
        }

        // 消えたファイルの記録を外す——他所の PC が消した物が、手元のリストに残らないように。
        foreach (string id in new List<string>(items.Keys))
            if (!pick.ContainsKey(id)) {
                items.Remove(id); fileOf.Remove(id); changed = true;
            }

        foreach (var kv in pick) {
            string cur;
            // An id whose chosen file is already loaded is skipped, so only new or replaced files
            // are decrypted.
            if (fileOf.TryGetValue(kv.Key, out cur) && string.Equals(cur, kv.Value, StringComparison.OrdinalIgnoreCase)) continue;
            Item it;
            // A file that fails to decrypt or parse is skipped but kept on disk, and any copy
            // already loaded for that id stays.
            try { it = Json.Deserialize<Item>(System.Text.Encoding.UTF8.GetString(Box.Open(key, File.ReadAllBytes(kv.Value)))); }
            catch (Exception ex) { Log.Write("読めないファイルをはじいた " + Path.GetFileName(kv.Value) + "：" + ex.Message); continue; }
            // An item whose inner id differs from its file name is rejected, so one id's file
            // cannot replace another id's item.
            if (it == null || it.id != kv.Key) { Log.Write("名前と中身の id が合わない＝はじいた " + Path.GetFileName(kv.Value)); continue; }
            items[kv.Key] = it; fileOf[kv.Key] = kv.Value; changed = true;
        }

        if (Prune()) changed = true;      // 古い墓と、上限を越えた履歴を畳む。
        if (changed) Fire();
        return changed;
    }

    static void TryDelete(string f) { try { File.Delete(f); } catch { } }

    void WriteItem(Item it) {
        byte[] b = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(it));
        string dest = Path.Combine(dir, it.id + "_" + it.updated + "_" + it.pc + ".cbk");
        string tmp = dest + ".tmp";
        File.WriteAllBytes(tmp, Box.Seal(key, b));
        // File.Move does not overwrite, so an existing target is deleted first.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(tmp, dest);
        string old;
        // The previous file for this id is removed only after the new one is in place.
        if (fileOf.TryGetValue(it.id, out old) && !string.Equals(old, dest, StringComparison.OrdinalIgnoreCase)) TryDelete(old);
        items[it.id] = it; fileOf[it.id] = dest;
    }

    public void Put(Item it) {
        if (key == null) throw new InvalidOperationException("鍵が閉じています");
        if (string.IsNullOrEmpty(it.id)) it.id = NewId();
        long now = Now();
        Item cur;
        // For example, if cur.updated is 1000 and the clock reads 990, the new updated becomes
        // 1001.
        if (items.TryGetValue(it.id, out cur) && cur.updated >= now) now = cur.updated + 1;  // 自分の記録の updated が逆戻りしない
        // created is set only once; pc is always overwritten with this machine's name.
        if (it.created == 0) it.created = now;
        it.updated = now;
        it.pc = pcName;
        WriteItem(it);
        Prune();
        Fire();
    }

    public void Delete(string id) {
        Item cur;
        if (key == null || !items.TryGetValue(id, out cur)) return;
        // A tombstone keeps id, kind and created but no content. Put gives it a newer updated, so
        // it beats the live copy, and Prune drops it after TombKeepMs.
        var tomb = new Item { id = id, kind = cur.kind, deleted = true, created = cur.created };
        Put(tomb);
    }

    /// <summary>
    /// Tombstones are left out here and in Get.
    /// </summary>
    public List<Item> Visible() { return items.Values.Where(i => !i.deleted).ToList(); }

    public Item Get(string id) { Item it; return items.TryGetValue(id, out it) && !it.deleted ? it : null; }

    /// <summary>
    /// 端末をまたいで突き合わせる名刺——本体ではない。相手が見ても中身は戻らない。
    /// 重複を消す鍵にしか使わないので、一方向で足りる。鍵を知らない者には作れない。
    /// </summary>
    public string HashOf(string text, byte[] png) {
        byte[] k = new byte[32];
        // Bytes 32–63 of the master key are the HMAC key, so the master key must be at least 64
        // bytes. The copy is zeroed after use.
        Buffer.BlockCopy(key, 32, k, 0, 32);
        using (var h = new System.Security.Cryptography.HMACSHA256(k)) {
            byte[] body = png != null ? png : System.Text.Encoding.UTF8.GetBytes(text ?? "");
            // The txt:/img: prefix makes identical bytes hash differently as text and as image.
            byte[] tag = h.ComputeHash(Box.Concat(System.Text.Encoding.ASCII.GetBytes(png != null ? "img:" : "txt:"), body));
            Array.Clear(k, 0, k.Length);
            return Convert.ToBase64String(tag);
        }
    }

    public void AddHistory(string text, byte[] png, int w, int h) {
        if (key == null) return;
        if (png != null && png.Length > ImageBytesMax) { Log.Write("画像が大きすぎるので履歴に入れない " + png.Length); return; }
        string hs = HashOf(text, png);
        // Only live history items with the same HMAC count, so a snippet with the same text does
        // not absorb the entry.
        Item same = items.Values.FirstOrDefault(i => !i.deleted && i.kind == "history" && i.hash == hs);
        if (same != null) { Put(same); return; }       // 前面に出す＝updated を新しくして書く
        // An entry holds either text or image, never both.
        Put(new Item {
            kind = "history", text = png == null ? text : null,
            image = png != null ? Convert.ToBase64String(png) : null, w = w, h = h,
            hash = hs
        });
    }

    /// <summary>30日を過ぎた墓と、上限を越えた古い履歴を消す。</summary>
    bool Prune() {
        bool changed = false;
        long now = Now();
        // Tombstones older than TombKeepMs go first.
        foreach (Item t in items.Values.Where(i => i.deleted && now - i.updated > TombKeepMs).ToList()) { Drop(t.id); changed = true; }
        var his = items.Values.Where(i => !i.deleted && i.kind == "history").OrderByDescending(i => i.updated).ToList();
        // 画像の履歴は先に絞る。文字の履歴は残る。
        List<Item> img = his.Where(i => i.IsImage).ToList();
        // Images past the 50 newest are dropped and also removed from his, so they do not count
        // again against the 300 limit. With 60 images and 280 texts, 10 images go, 330 remain, and
        // the 30 oldest of those go.
        foreach (Item t in img.Skip(ImageMax)) { Drop(t.id); his.Remove(t); changed = true; }
        foreach (Item t in his.Skip(HistoryMax)) { Drop(t.id); changed = true; }
        return changed;
    }

    /// <summary>
    /// Removes the file and the entry without writing a tombstone.
    /// </summary>
    void Drop(string id) {
        string f;
        if (fileOf.TryGetValue(id, out f)) TryDelete(f);
        items.Remove(id); fileOf.Remove(id);
    }
}

/// <summary>
/// 4つのキーだけを数える。2回目の下がりがタップの間に収まれば出す。
/// 他のキーと重なった物は落とす。
/// </summary>
public class TapDetector {
    public const string LCtrl = "LCtrl", RCtrl = "RCtrl", LShift = "LShift", RShift = "RShift";

    /// <summary>
    /// TapMs is the longest press that counts as a tap. GapMs is the longest time between the first
    /// tap's release and the second's.
    /// </summary>
    public int TapMs = 400;
    public int GapMs = 400;
    long downAt, lastTap;
    string downKey;       // いま押し下げている物
    string lastKey;       // 出す候補の1回目
    bool other;           // いま押し下げている間に他のキーに触った

    public static string KeyOf(int vk) {
        switch (vk) {
            // The generic Ctrl and Shift codes count as left.
            case 0xA2: case 0x11: return LCtrl;
            case 0xA3: return RCtrl;
            case 0xA0: case 0x10: return LShift;
            case 0xA1: return RShift;
            default: return null;
        }
    }

    /// <summary>2回目のタップを上げた時に、そのキーを返す。</summary>
    public string Feed(int vk, bool isDown, bool isUp, long now) {
        string key = KeyOf(vk);
        if (key != null && isDown) {
            if (downKey == key) return null;                   // 繰り返し。
            // A second tracked key pressed while one is down cancels both the press and any
            // pending first tap.
            if (downKey != null) { other = true; lastKey = null; return null; }
            downKey = key; other = false; downAt = now;
            return null;
        }
        if (key != null && isUp) {
            // A release counts as a tap only if it is the held key, nothing else was touched, and
            // it was held for less than TapMs.
            bool tap = downKey == key && !other && (now - downAt) < TapMs;
            downKey = null;
            if (!tap) { lastKey = null; return null; }
            // With GapMs 400, taps released at 100 and 350 fire; a second release at 600 would
            // not.
            if (lastKey == key && (now - lastTap) < GapMs) { lastKey = null; return key; }
            lastKey = key; lastTap = now;
            return null;
        }
        // 他のキー・マウス の 押下 ＝ 同時打鍵。上げてもタップにしない。
        if (isDown) { other = true; lastKey = null; }
        return null;
    }
}

}
