/*
 * Runs either a one-shot console check chosen by a command-line argument, or the tray app (App)
 * for one data folder. Unless a data folder is given, this is a dev build, or the program already
 * runs from Setup.InstallDir, it first installs a copy there, starts that copy with --takeover and
 * exits. The copy that stays resolves the data folder, points Log at it, and can close other
 * copies. It then holds a named mutex for that folder while App runs. The check commands write
 * UTF-8 without a byte-order mark to standard output and return 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Clipbook {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            string dir = null;
            bool takeover = false;
            // Arguments are read left to right. A command that returns stops the scan, so any
            // later flags are ignored. --data and --after use up the next argument through ++i.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--selftest" && i + 1 < args.Length) return SelfTest.Run(args[i + 1]);
                if (args[i] == "--import-check" && i + 1 < args.Length) return ImportCheck(args[i + 1]);
                if (args[i] == "--import-check-clibor" && i + 1 < args.Length) return ImportCheckClibor(args[i + 1]);
                if (args[i] == "--diagnose") return Diagnose();
                if (args[i] == "--data" && i + 1 < args.Length) dir = args[++i];
                // WaitFor runs as soon as the flag is seen, before install, logging or the mutex.
                if (args[i] == "--after" && i + 1 < args.Length) Setup.WaitFor(args[++i]);
                if (args[i] == "--takeover") takeover = true;
                if (args[i] == "--uninstall") return Uninstall();
                if (args[i] == "--finish-uninstall" && i + 2 < args.Length) return Setup.FinishUninstall(args[i + 1], args[i + 2]);
            }
            string self = Application.ExecutablePath;
            // Giving --data turns off the self-install, so a copy pointed at its own folder runs
            // where it is.
            if (dir == null && !Setup.IsDevBuild(self) && !Setup.IsInstalled(self, Setup.InstallDir)) {
                try {
                    string inst = Setup.Install(self, Setup.InstallDir, true);
                    // This process returns before it takes the mutex. The installed copy uses
                    // --takeover to close other copies and wait for the lock.
                    Process.Start(new ProcessStartInfo(inst, "--takeover") { UseShellExecute = false, WorkingDirectory = Setup.InstallDir });
                    return 0;
                } catch (Exception e) {
                    // If install fails, the user is told and startup falls through to run from the
                    // current location.
                    MessageBox.Show("ずんだコピペを入れられませんでした：" + e.Message + "\r\nこのまま動かします。", "ずんだコピペ");
                }
            }
            if (dir == null) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipbook");
            // Taking the full path lets a relative and an absolute spelling of one folder reach
            // the same mutex name and log folder.
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            // Log.Dir must be set before the takeover below writes to the log.
            Log.Dir = dir;
            if (takeover) {
                Setup.CloseOthers(); Log.Write("前の版を閉じて代わった");
            }
            // The mutex is created already owned, and mine is true only if this call got it. Its
            // name comes from a hash of the lowercased folder path, so copies using different data
            // folders do not block each other.
            bool mine; using (var mutex = new Mutex(true, @"Local\ZundaClipbook-" + dir.ToLowerInvariant().GetHashCode().ToString("x"), out mine)) {
                if (!mine && takeover) {
                    // On takeover, this waits up to 10 seconds for the old copy to let go. An
                    // abandoned mutex means the old copy ended without releasing it, and that
                    // counts as acquired.
                    try { mine = mutex.WaitOne(10000); } catch (AbandonedMutexException) { mine = true; }
                }
                if (!mine) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Run blocks until App's message loop ends. Only then is the mutex disposed.
                Application.Run(new App(dir));
            }
            return 0;
        }

        /// <summary>
        /// This always works on the default data folder, whatever --data was. No at the first
        /// prompt does nothing. At the second prompt Yes also deletes data, No (the default button)
        /// keeps it, and Cancel aborts.
        /// </summary>
        static int Uninstall() {
            Application.EnableVisualStyles();
            if (MessageBox.Show("ずんだコピペをこの PC から消しますか？", "ずんだコピペを消す", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            var keep = MessageBox.Show("この PC の定型文と履歴（暗号にした物）と鍵も消しますか？\r\n\r\n［はい］＝消す（戻せません。もう1台の PC と同期の置き場には残ります）\r\n［いいえ］＝残す（入れ直せば、そのまま使えます）", "ずんだコピペを消す", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (keep == DialogResult.Cancel) return 0;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipbook");
            Setup.Uninstall(dir, keep == DialogResult.Yes);
            MessageBox.Show("ずんだコピペを消しました。" + (keep == DialogResult.Yes ? "" : "\r\n定型文と履歴はこの PC に残してあります。"), "ずんだコピペ");
            return 0;
        }

        static int ImportCheckClibor(string file) {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            var r = Import.Clibor(file);
            // Raw rows are parsed again apart from Import.Clibor so column statistics can be
            // printed. Rows whose cells are all empty are dropped, and the first remaining row is
            // taken as headers.
            var raw = Import.ParseCsv(Import.ReadText(file)).Where(x => x.Any(c => c.Length > 0)).ToList();
            if (raw.Count > 1) {
                for (int i = 0; i < raw.Max(x => x.Count); i++) {
                    // Short rows count as "" in columns they lack. With rows of 3 and 5 cells, i
                    // runs 0 to 4, and the short rows add empties to columns 4 and 5.
                    var col = raw.Skip(1).Select(x => i < x.Count ? x[i] : "").ToList();
                    Console.WriteLine("  " + (i + 1) + "列目：見出し「" + (i < raw[0].Count ? raw[0][i] : "") + "」・種類 " + col.Distinct().Count() + "・平均 " + col.Average(v => v.Length).ToString("0.0") + " 文字・空 " + col.Count(v => v.Length == 0));
                }
            }
            Console.WriteLine("見分けた形：" + r.Shape);
            Console.WriteLine("取り込める定型文：" + r.Items.Count + " 件（中身が空 " + r.Skipped + " 件）");
            Console.WriteLine("フォルダ（グループ）の数：" + r.Items.Select(i => i.folder).Distinct().Count());
            Console.WriteLine("パスワードの印を付ける物：" + r.Items.Count(i => i.secret) + " 件");
            // Counts items whose name begins their text once line breaks become spaces and the
            // text is trimmed.
            Console.WriteLine("名前が空で中身の頭を名前にした物：" + r.Items.Count(i => i.name.Length > 0 && i.text.Replace("\r", " ").Replace("\n", " ").Trim().StartsWith(i.name)) + " 件");
            return 0;
        }

        static int Diagnose() {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipbook");
            string repo = Path.Combine(data, "repo");
            string items = Path.Combine(repo, "items");
            Console.WriteLine("鍵の箱：" + (File.Exists(Path.Combine(data, "key.box")) ? "ある " + File.GetLastWriteTime(Path.Combine(data, "key.box")) : "無い"));
            Console.WriteLine("置き場の中身のファイル：" + (Directory.Exists(items) ? Directory.GetFiles(items, "*.cbk").Length + " 件" : "フォルダが無い"));
            Console.WriteLine("倉庫の印（.git）：" + (Directory.Exists(Path.Combine(repo, ".git")) ? "ある 作った " + Directory.GetCreationTime(Path.Combine(repo, ".git")) : "無い"));
            string squashed = Path.Combine(repo, "squashed.txt");
            Console.WriteLine("詰めた日の印：" + (File.Exists(squashed) ? File.ReadAllText(squashed).Trim() : "無い") + "（今日＝" + DateTime.Now.ToString("yyyy-MM-dd") + "）");
            string[] gitqueries = new[] { "log --format=%h%x20%ad%x20%s --date=iso -n 15", "reflog --date=iso -n 25", "status --short", "ls-files", "ls-tree -r --name-only HEAD", "show --stat --format=%h%x20%s 0e3b1f4", "show --stat --format=%h%x20%s f7e91df", "check-ignore -v items/x.cbk", "config --list --show-origin" };
            foreach (var g in gitqueries) {
                Console.WriteLine("--- git " + g.Split(' ')[0]);
                try {
                    using (var p = Process.Start(new ProcessStartInfo("git", "-C \"" + repo + "\" " + g) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 })) {
                        // Standard output is read to the end before waiting, and the wait is
                        // capped at 20 seconds.
                        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(20000);
                        var lines = o.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        if (g.StartsWith("status") || g.StartsWith("ls-")) {
                            Console.WriteLine(string.Join("・", lines.GroupBy(l => { var t = g.StartsWith("status") ? l.TrimEnd() : l.Trim(); return (g.StartsWith("status") ? t.Substring(0, 2).Trim() + " " : "") + (t.Contains("items/") ? "items/*.cbk" : t.Substring(g.StartsWith("status") ? 3 : 0)); }).Select(x => x.Key + "×" + x.Count())));
                        } else {
                            // Config lines containing url, ssh or token are left out of the
                            // printout.
                            Console.Write(g.StartsWith("config") ? string.Join("\n", lines.Where(l => !l.Contains("url") && !l.Contains("ssh") && !l.Contains("token"))) + "\n" : o);
                        }
                    }
                } catch (Exception e) { Console.WriteLine("読めない：" + e.Message); }
            }
            string log = Path.Combine(data, "clipbook.log");
            Console.WriteLine("--- 記録（中身は書かない作り）の最後の80行");
            // Takes the last 80 lines and prints them in file order.
            if (File.Exists(log)) foreach (string l in File.ReadAllLines(log).Reverse().Take(80).Reverse()) Console.WriteLine(l);
            return 0;
        }

        static int ImportCheck(string dir) {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            var r = Import.Clipnote(dir);
            Console.WriteLine("取り込める定型文：" + r.Items.Count + " 件（読めなかった物 " + r.Skipped + " 件）");
            Console.WriteLine("パスワードの印を付ける物：" + r.Items.Count(i => i.secret) + " 件");
            // Min and Max throw on an empty sequence, so an empty import reports 0 instead.
            Console.WriteLine("中身の長さ（文字）：最小 " + (r.Items.Count > 0 ? r.Items.Min(i => i.text.Length) : 0) + "・最大 " + (r.Items.Count > 0 ? r.Items.Max(i => i.text.Length) : 0));
            Console.WriteLine("名前の長さ（文字）：最小 " + (r.Items.Count > 0 ? r.Items.Min(i => i.name.Length) : 0) + "・最大 " + (r.Items.Count > 0 ? r.Items.Max(i => i.name.Length) : 0));
            return 0;
        }
    }
}
