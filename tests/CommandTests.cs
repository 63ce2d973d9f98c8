/*
 * Starts the built program under Mono with one command-line switch at a time and checks its exit
 * code and the lines it prints. The import checks are fed files written here in Shift-JIS and
 * UTF-8, with and without a byte order mark and a header row, and each expected count follows from
 * those bytes. The diagnose and plain-start tests give the program a scratch home folder, so its
 * key file, installed copy and registry entries land there and can be inspected. The plain-start
 * test also scans /proc to find the copy the program launches and to kill it at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Clipbook.Tests
{
    /// <summary>The command-line jobs, run as the built clipbook.exe.</summary>
    public class CommandTests
    {
        [Fact]
        public void SelftestPassesEverything()
        {
            int code;
            // Five minutes instead of the default one minute, since the self-test runs all its
            // checks in a single process.
            var o = H.Run("--selftest \"" + Path.Combine(H.Temp(), "st") + "\"", out code, ms: 300000);
            Assert.Contains("全部通った", o);
            Assert.Equal(0, code);
        }

        [Fact]
        public void ImportCheckCountsClipnoteFiles()
        {
            var dir = H.Temp();
            // Code page 932 is Shift-JIS.
            var sjis = Encoding.GetEncoding(932);
            File.WriteAllBytes(Path.Combine(dir, "SAVE0001.cln"), sjis.GetBytes("1;;;TEXTDATA;;;001;メール;;;0;;;taro@example.com"));
            File.WriteAllBytes(Path.Combine(dir, "SAVE0002.cln"), sjis.GetBytes("1;;;TEXTDATA;;;002;ログイン;;;0;;;Abc12345xyz"));
            // These bytes do not parse as a record, so the file counts as the one unreadable file.
            File.WriteAllBytes(Path.Combine(dir, "SAVE0003.cln"), sjis.GetBytes("壊れた"));
            int code;
            var o = H.Run("--import-check \"" + dir + "\"", out code);
            Assert.Equal(0, code);
            // Lengths are counted in characters: the two texts have 11 and 16, the names 3 and 4,
            // and only the second text is expected to be marked as a password.
            Assert.Contains("取り込める定型文：2 件（読めなかった物 1 件）", o);
            Assert.Contains("パスワードの印を付ける物：1 件", o);
            Assert.Contains("中身の長さ（文字）：最小 11・最大 16", o);
            Assert.Contains("名前の長さ（文字）：最小 3・最大 4", o);

            // An empty folder still exits with 0 and reports zero for every count and for both
            // ends of each range.
            o = H.Run("--import-check \"" + H.Temp() + "\"", out code);
            Assert.Equal(0, code);
            Assert.Contains("取り込める定型文：0 件", o);
            Assert.Contains("最小 0・最大 0", o);
        }

        [Fact]
        public void ImportCheckCliborShowsColumnsShapeAndCounts()
        {
            var f = Path.Combine(H.Temp(), "clibor.csv");
            // Written with a BOM: a header row plus four data rows, one with an empty name and one
            // with empty content.
            File.WriteAllText(f, "グループ,タイトル,定型文\r\nよく使う,メール,taro@example.com\r\nよく使う,,お世話になっております\r\n仕事,ログイン,Pass1234word\r\n仕事,空,\r\n", new UTF8Encoding(true));
            int code;
            var o = H.Run("--import-check-clibor \"" + f + "\"", out code);
            Assert.Equal(0, code);
            // Column statistics include empty cells. Column one holds two distinct groups with
            // lengths 4, 4, 2, 2, averaging 12/4 = 3.0. Column two's lengths are 3, 0, 4, 1,
            // giving four distinct values with the empty one, an average of 2.0 and one empty
            // cell.
            Assert.Contains("1列目：見出し「グループ」・種類 2・平均 3.0 文字・空 0", o);
            Assert.Contains("2列目：見出し「タイトル」・種類 4・平均 2.0 文字・空 1", o);
            Assert.Contains("見分けた形：列 3・見出しの行 あり・中身＝3列目・名前＝2列目・グループ＝1列目", o);
            // The row with empty content is dropped, leaving three; the row with an empty name
            // takes the start of its text as its name.
            Assert.Contains("取り込める定型文：3 件（中身が空 1 件）", o);
            Assert.Contains("フォルダ（グループ）の数：2", o);
            Assert.Contains("パスワードの印を付ける物：1 件", o);
            Assert.Contains("名前が空で中身の頭を名前にした物：1 件", o);

            // Two columns, no BOM and no header words, so the shape must be guessed as name first,
            // then content.
            File.WriteAllText(f, "お礼,Please write your name here\r\n署名,山田 花子（コミュニティセンター）\r\n", new UTF8Encoding(false));
            o = H.Run("--import-check-clibor \"" + f + "\"", out code);
            Assert.Contains("見出しの行 なし・中身＝2列目・名前＝1列目", o);
            Assert.Contains("取り込める定型文：2 件", o);

            // Only a header row is present, so nothing is importable.
            File.WriteAllText(f, "名前,定型文,メモ\r\n", new UTF8Encoding(false));
            o = H.Run("--import-check-clibor \"" + f + "\"", out code);
            Assert.Contains("取り込める定型文：0 件", o);
        }

        [Fact]
        public void DiagnoseTellsWhetherTheKeyBoxIsThere()
        {
            var home = H.Temp();
            int code;
            var o = H.Run("--diagnose", out code, home);
            Assert.Equal(0, code);
            Assert.Contains("鍵の箱：無い", o);
            // The key box is created under HOME/.local/share/clipbook, where --diagnose is
            // expected to look once the XDG variables are removed.
            new KeyStore(Path.Combine(home, ".local", "share", "clipbook")).Create("pw");
            o = H.Run("--diagnose", out code, home);
            Assert.Contains("鍵の箱：ある", o);
            Assert.Contains("置き場の中身のファイル：フォルダが無い", o);
        }

        [Fact]
        public void PlainStartInstallsRegistersAndHandsOver()
        {
            var home = H.Temp();
            string inst = Path.Combine(home, ".local", "share", "SoldatroCopipe", Setup.ExeName);
            // The finally block kills every process running the installed copy, so none outlives
            // the test.
            try
            {
                using (var p = H.Start(H.Exe, "", home))
                {
                    // the copy it starts holds the same output pipes, so only the exit is awaited
                    Assert.True(p.WaitForExit(60000));
                    Assert.Equal(0, p.ExitCode);
                }
                Assert.True(File.Exists(inst));
                // Mono keeps the registry as files under ~/.mono/registry, with each key's values
                // in values.xml, so the Run and uninstall entries can be read directly.
                string reg = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion");
                Assert.Contains(inst, File.ReadAllText(Path.Combine(reg, "run", "values.xml")));
                Assert.Contains("--uninstall", File.ReadAllText(Path.Combine(reg, "uninstall", "soldatrocopipe", "values.xml")));
                // The installed copy may appear some time after the first process exits, so the
                // test polls for up to twenty seconds.
                Assert.True(H.WaitFor(() => CopyPids(inst).Any(), 20000), "the installed copy was not started");
                // /proc/PID/cmdline holds the arguments separated by NUL bytes; a substring check
                // still finds the switch.
                Assert.Contains(CopyPids(inst), pid => File.ReadAllText("/proc/" + pid + "/cmdline").Contains("--takeover"));
            }
            finally { foreach (var pid in CopyPids(inst)) H.Kill(Process.GetProcessById(pid)); }
        }

        static int[] CopyPids(string exe)
        {
            // Keeps the numeric /proc entries, one per process, whose command line contains the
            // path; a process that exits between listing and reading throws IOException and is
            // skipped.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(exe); } catch (IOException) { return false; } })
                .Select(int.Parse).ToArray();
        }
    }
}
