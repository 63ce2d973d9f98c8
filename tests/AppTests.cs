using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Clipbook.Tests
{
    /// <summary>The tray app on a data folder: its start, its capture of copies and its pipe.</summary>
    public class AppTests
    {
        [Fact]
        public void StartOnDataFolderOpensTheKeyAndKeepsRunning()
        {
            byte[] key;
            var dir = H.Keyed(out key);
            using (var p = H.Start(H.Exe, "--data \"" + dir + "\""))
                try
                {
                    Assert.True(H.WaitFor(() => H.LogOf(dir).Contains("鍵を開けた"), 60000), H.LogOf(dir));
                    Assert.False(p.HasExited);
                }
                finally { H.Kill(p); }
        }

        [Fact]
        public void CopiedTextGoesIntoEncryptedHistoryOnce()
        {
            byte[] key;
            var dir = H.Keyed(out key);
            Log.Dir = dir;      // as Program.Main does before it runs App
            var app = new App(dir);
            try
            {
                Assert.True(H.WaitFor(() => Opened(dir), 30000));
                // ASCII: Mono's X clipboard now and then answers a read as STRING, which turns Japanese into ?
                string text = "copied text " + Guid.NewGuid();
                Clipboard.SetText(text);
                app.OnClipboard();
                app.OnClipboard();
                var items = Path.Combine(dir, "repo", "items");
                var s = new Store(items, "test");
                s.Open((byte[])key.Clone());
                var hist = s.Visible().Where(i => i.kind == "history").ToList();
                Assert.Single(hist);
                Assert.Equal(text, hist[0].text);
                Assert.Single(Directory.GetFiles(items, "*.cbk"));
                Assert.DoesNotContain(text, Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(items, "*.cbk")[0])));
            }
            finally { Quit(app); }
        }

        const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        static void Quit(App app) { typeof(App).GetMethod("Quit", Own).Invoke(app, null); }

        /// <summary>Opens the tray icon's menu (which builds it) and gives the item with that text.</summary>
        static ToolStripItem Menu(App app, string text)
        {
            var menu = ((NotifyIcon)typeof(App).GetField("tray", Own).GetValue(app)).ContextMenuStrip;
            menu.Show(0, 0);
            var it = menu.Items.Cast<ToolStripItem>().First(i => i.Text == text);
            menu.Close();
            return it;
        }

        static bool Opened(string dir) { Application.DoEvents(); return H.LogOf(dir).Contains("鍵を開けた"); }

        [Fact]
        public void FirstRunMakesANewKeyFromThePasswordTwiceThenOffersTheBackup()
        {
            var dir = H.Temp();
            Log.Dir = dir;
            bool folderAsked = false;
            var ts = new[]
            {
                H.Answer("ずんだコピペのはじめの準備", f => H.Find<Button>(f, b => b.Text == "鍵を新しく作る").PerformClick()),
                H.Answer("鍵を新しく作る", f => { H.Find<TextBox>(f).Text = "pw"; H.Find<Button>(f, b => b.Text == "開ける").PerformClick(); }),
                H.Answer("ずんだコピペ", f => H.Find<Button>(f, b => b.Text == "OK").PerformClick()),
                H.Answer("Browse For Folder", f => { folderAsked = true; H.Find<Button>(f, b => b.Text == "Cancel").PerformClick(); }),
            };
            var app = new App(dir);
            try
            {
                Assert.True(H.WaitFor(() => Opened(dir) && folderAsked, 60000));
                Assert.Equal(64, new KeyStore(dir).Unlock("pw").Length);
            }
            finally { foreach (var t in ts) t.Dispose(); Quit(app); }
        }

        [Fact]
        public void UnlockByPasswordSaysWhenItIsWrongAndLocksFromTheMenu()
        {
            var dir = H.Temp();
            new KeyStore(dir).Create("pw");
            Log.Dir = dir;
            int asked = 0; string second = null;
            var t = H.Answer("ずんだコピペの鍵を開ける", f =>
            {
                if (++asked == 2) second = string.Join(" ", f.Controls.OfType<Label>().Select(l => l.Text));
                H.Find<TextBox>(f).Text = asked == 1 ? "wrong" : "pw";
                H.Find<Button>(f, b => b.Text == "開ける").PerformClick();
            });
            var app = new App(dir);
            try
            {
                Assert.True(H.WaitFor(() => Opened(dir), 60000));
                Assert.Equal(2, asked);
                Assert.Contains("パスワードが違います", second);
                Assert.True(File.Exists(Path.Combine(dir, "key.auto")));
                Menu(app, "鍵を閉じる").PerformClick();
                Assert.Contains("鍵を閉じた（トレイから）", H.LogOf(dir));
            }
            finally { t.Dispose(); Quit(app); }
        }

        [Fact]
        public void TrayMenuTurnsTheCopiedTextIntoASnippet()
        {
            byte[] key;
            var dir = H.Keyed(out key);
            Log.Dir = dir;
            var app = new App(dir);
            var t = H.Answer("定型文にする", f => H.Find<Button>(f, b => b.Text == "保存").PerformClick());
            try
            {
                Assert.True(H.WaitFor(() => Opened(dir), 30000));
                Clipboard.SetText("Thank you.\r\nYamada Hanako here");    // ASCII, as in the copy test above
                Menu(app, "いまコピーしている物を定型文に").PerformClick();
                var s = new Store(Path.Combine(dir, "repo", "items"), "test");
                s.Open((byte[])key.Clone());
                var sn = s.Visible().Single(i => i.IsSnippet);
                Assert.Equal("Thank you.\r\nYamada Hanako here", sn.text);
                Assert.Equal("Thank you.  Yamada H", sn.name);
                Assert.Equal("よく使う", sn.folder);
            }
            finally { t.Dispose(); Quit(app); }
        }

        [Fact]
        public void CliborImportTakesTheCsvAndWipesOnlyTheFilesItRead()
        {
            byte[] key;
            var dir = H.Keyed(out key);
            Log.Dir = dir;
            string good = Path.Combine(dir, "clibor.csv"), bad = Path.Combine(dir, "clibor2.csv");
            File.WriteAllText(good, "グループ,タイトル,定型文\r\nよく使う,あいさつ,おはようございます\r\n", new UTF8Encoding(true));
            File.WriteAllText(bad, "タイトル,定型文\r\n控え,ひかえ\r\n", new UTF8Encoding(true));
            // Another program (a spreadsheet, say) holds the second CSV until the first message.
            var held = new FileStream(bad, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var app = new App(dir);
            var t = H.Answer("ずんだコピペ", f => { held.Dispose(); H.Find<Button>(f, b => b.Text == "Yes" || b.Text == "OK").PerformClick(); });
            try
            {
                Assert.True(H.WaitFor(() => Opened(dir), 30000));
                typeof(App).GetMethod("ImportClibor", Own, null, new[] { typeof(string[]) }, null).Invoke(app, new object[] { new[] { good, bad } });
                Assert.False(File.Exists(good));
                Assert.True(File.Exists(bad));
                var s = new Store(Path.Combine(dir, "repo", "items"), "test");
                s.Open((byte[])key.Clone());
                Assert.Equal("Clibor：よく使う", s.Visible().Single(i => i.IsSnippet && i.text == "おはようございます").folder);
            }
            finally { t.Dispose(); Quit(app); }
        }

        [Fact]
        public void ReceivingAKeyWhileLockedWarnsBeforeReplacingTheKeyHere()
        {
            byte[] key;
            var dir = H.Keyed(out key);
            Log.Dir = dir;
            var s = new Store(Path.Combine(dir, "repo", "items"), "test");
            s.Open((byte[])key.Clone());
            s.Put(new Item { kind = "snippet", name = "n", text = "この PC の定型文" });
            bool warned = false;
            string code = Handoff.NewCode();
            var ts = new[]
            {
                H.Answer("もう1台から番号で受け取る", f => { H.Find<TextBox>(f).Text = code; H.Find<Button>(f, b => b.Text == "決める").PerformClick(); }),
                H.Answer("ずんだコピペ", f =>
                {
                    var no = H.Find<Button>(f, b => b.Text == "No");
                    warned |= no != null;
                    (no ?? H.Find<Button>(f, b => b.Text == "OK")).PerformClick();
                }),
            };
            var app = new App(dir);
            using (new CloudFixture())
                try
                {
                    Assert.True(H.WaitFor(() => Opened(dir), 30000));
                    new SupabaseCloud().HandoffPut(CloudSync.SlotOf(code), Handoff.Pack(Box.RandomBytes(64), code));
                    Menu(app, "鍵を閉じる").PerformClick();
                    Menu(app, "もう1台から番号で受け取る").PerformClick();
                    Assert.True(warned);
                    Assert.Equal(key, new KeyStore(dir).Unlock("pw"));
                }
                finally { foreach (var t in ts) t.Dispose(); Quit(app); }
        }

        [Fact]
        public void PipeAnswersTheChromeEditingScreen()
        {
            byte[] key;
            var dir = H.Keyed(out key);
            using (var p = H.Start(H.Exe, "--data \"" + dir + "\""))
                try
                {
                    Assert.True(H.WaitFor(() => H.LogOf(dir).Contains("鍵を開けた"), 60000));
                    var json = new JavaScriptSerializer();
                    using (var c = new NamedPipeClientStream(".", "ZundaClipbook-" + Path.GetFullPath(dir).ToLowerInvariant().GetHashCode().ToString("x"), PipeDirection.InOut))
                    {
                        c.Connect(10000);
                        var r = new StreamReader(c, new UTF8Encoding(false));
                        var w = new StreamWriter(c, new UTF8Encoding(false)) { AutoFlush = true };
                        Func<object, Dictionary<string, object>> ask = req =>
                        {
                            w.WriteLine(req as string ?? json.Serialize(req));
                            return json.Deserialize<Dictionary<string, object>>(r.ReadLine());
                        };
                        Assert.Equal(false, ask(new { op = "status" })["locked"]);
                        var id = (string)ask(new { op = "put", name = "あいさつ", folder = "", text = "おはよう" })["itemId"];
                        var secretId = (string)ask(new { op = "put", name = "ログイン", text = "Pass1234word", secret = true })["itemId"];
                        Assert.NotNull(id);
                        var list = ((System.Collections.ArrayList)ask(new { op = "list" })["items"]).Cast<Dictionary<string, object>>().ToList();
                        var row = list.Single(i => (string)i["id"] == id);
                        Assert.Equal("おはよう", row["text"]);
                        Assert.Equal("よく使う", row["folder"]);
                        Assert.Null(list.Single(i => (string)i["id"] == secretId)["text"]);
                        Assert.Equal("Pass1234word", ask(new { op = "reveal", itemId = secretId })["text"]);
                        Assert.Equal("名前を入れてください", ask(new { op = "put", name = " ", text = "x" })["error"]);

                        var items = Path.Combine(dir, "repo", "items");
                        Assert.DoesNotContain(Directory.GetFiles(items, "*.cbk"), f => Encoding.UTF8.GetString(File.ReadAllBytes(f)).Contains("おはよう"));
                        var s = new Store(items, "test");
                        s.Open((byte[])key.Clone());
                        Assert.Equal("おはよう", s.Get(id).text);

                        Assert.Equal(true, ask(new { op = "delete", itemId = id })["ok"]);
                        list = ((System.Collections.ArrayList)ask(new { op = "list" })["items"]).Cast<Dictionary<string, object>>().ToList();
                        Assert.DoesNotContain(list, i => (string)i["id"] == id);
                        Assert.Equal("知らない頼み", ask(new { op = "dance" })["error"]);
                        Assert.True(ask("これは JSON ではない").ContainsKey("error"));
                        Assert.Equal(false, ask(new { op = "status" })["locked"]);
                    }
                    Assert.DoesNotContain("これは JSON", H.LogOf(dir));
                }
                finally { H.Kill(p); }
        }
    }
}
