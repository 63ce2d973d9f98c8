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
                Assert.True(H.WaitFor(() => { Application.DoEvents(); return H.LogOf(dir).Contains("鍵を開けた"); }, 30000));
                string text = "コピーした文 " + Guid.NewGuid();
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
            finally { typeof(App).GetMethod("Quit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(app, null); }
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
