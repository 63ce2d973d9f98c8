/*
 * Builds a ListForm in this process, feeds it a fixed set of snippets and history entries, and
 * checks the rows its list box shows and the events and callbacks it raises. The tests call
 * OpenTarget, SetItems and ShowAt in that order, and call OpenTarget again to switch folders or
 * move to the history tab. Key presses reach the list through the protected OnKeyDown, and dialogs
 * are answered by a timer from the helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Clipbook.Tests
{
    /// <summary>The list window, driven as App drives it.</summary>
    public class ListFormTests
    {
        /// <summary>
        /// Three snippets in two folders, plus three history entries whose updated values 100, 300
        /// and 200 are out of order, one marked secret and one an image of 12 by 34.
        /// </summary>
        static List<Item> Items()
        {
            return new List<Item>
            {
                new Item { id = "a1", kind = "snippet", folder = "仕事", name = "あいさつ", text = "おはようございます" },
                new Item { id = "a2", kind = "snippet", folder = "仕事", name = "締め", text = "以上です" },
                new Item { id = "b1", kind = "snippet", folder = "私用", name = "住所", text = "東京都" },
                new Item { id = "h1", kind = "history", text = "古い\r\nコピー", updated = 100 },
                new Item { id = "h2", kind = "history", text = "Pass1234word", secret = true, updated = 300 },
                new Item { id = "h3", kind = "history", image = "AAAA", w = 12, h = 34, updated = 200 },
            };
        }

        /// <summary>
        /// Each row's ToString, which is the text the list displays.
        /// </summary>
        static string[] Rows(ListForm f) { return H.Find<ListBox>(f).Items.Cast<object>().Select(o => o.ToString()).ToArray(); }

        static void Key(Control c, Keys k)
        {
            // OnKeyDown is protected, so it is invoked through reflection to raise the same
            // handling a real key press would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(k) });
        }

        [Fact]
        public void ShowsOneFolderOfSnippetsAndHistoryNewestFirstWithSecretsHidden()
        {
            using (var f = new ListForm())
            {
                f.OpenTarget(Shortcuts.Snip("私用"));
                f.SetItems(Items());
                f.ShowAt(10, 10);
                // A snippet row is the name, a full-width space and the text.
                Assert.Equal(new[] { "住所　東京都" }, Rows(f));
                f.OpenTarget(Shortcuts.Snip("仕事"));
                Assert.Equal(2, Rows(f).Length);
                Assert.All(Rows(f), r => Assert.True(r.StartsWith("あいさつ") || r.StartsWith("締め")));
                f.OpenTarget(Shortcuts.History);
                Assert.True(f.OnHistoryTab);
                // Newest first by updated gives h2 (300), h3 (200), h1 (100); the secret is
                // masked, the image shows its size, and the CR and the LF each become a space.
                Assert.Equal(new[] { "●●●", "（画像 12×34）", "古い  コピー" }, Rows(f));
            }
        }

        [Fact]
        public void EnterChoosesTheRowAndDeleteDeletesIt()
        {
            using (var f = new ListForm())
            {
                Item chosen = null, deleted = null;
                f.Chosen += it => chosen = it;
                f.DeleteItem += it => deleted = it;
                f.OpenTarget(Shortcuts.History);
                f.SetItems(Items());
                f.ShowAt(10, 10);
                var list = H.Find<ListBox>(f);
                // Rows follow the same newest-first order, so index 2 is h1 and index 0 is h2.
                list.SelectedIndex = 2;
                Key(list, Keys.Enter);
                Assert.Equal("h1", chosen.id);
                list.SelectedIndex = 0;
                Key(list, Keys.Delete);
                Assert.Equal("h2", deleted.id);
            }
        }

        [Fact]
        public void RenamingAFolderSavesItsSnippetsAndMovesItsKey()
        {
            using (var f = new ListForm())
            {
                f.Hotkeys = new Shortcuts(H.Temp());
                f.Hotkeys.Set(TapDetector.RShift, Shortcuts.Snip("仕事"));
                List<Item> saved = null;
                f.SaveItems = l => saved = l;
                f.OpenTarget(Shortcuts.Snip("仕事"));
                f.SetItems(Items());
                f.ShowAt(10, 10);
                // The timer starts before the click because the rename dialog is modal and
                // PerformClick returns only after it closes.
                var t = H.Answer("フォルダの名前を変える", ask =>
                {
                    H.Find<TextBox>(ask).Text = "お仕事";
                    H.Find<Button>(ask, b => b.Text == "決める").PerformClick();
                });
                H.Find<Button>(f, b => b.Text == "名前を変える").PerformClick();
                t.Dispose();
                // Only the renamed folder's snippets are saved, each carrying the new folder name.
                Assert.Equal(new[] { "a1", "a2" }, saved.Select(i => i.id).OrderBy(i => i).ToArray());
                Assert.All(saved, i => Assert.Equal("お仕事", i.folder));
                // The shortcut bound to the old folder now targets the new one.
                Assert.Equal(Shortcuts.Snip("お仕事"), f.Hotkeys.TargetOf(TapDetector.RShift));
            }
        }

        [Fact]
        public void ChoosingAKeyOnHistoryBindsIt()
        {
            using (var f = new ListForm())
            {
                f.Hotkeys = new Shortcuts(H.Temp());
                f.OpenTarget(Shortcuts.History);
                f.SetItems(Items());
                f.ShowAt(10, 10);
                var btn = H.Find<Button>(f, b => b.Text.StartsWith("キー"));
                btn.PerformClick();
                // The key menu is reached through the button's ContextMenuStrip, and the item is
                // picked by the label Shortcuts gives the left Shift key.
                btn.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == Shortcuts.Label(TapDetector.LShift)).PerformClick();
                Assert.Equal(Shortcuts.History, f.Hotkeys.TargetOf(TapDetector.LShift));
                // The button text is updated to show the bound key.
                Assert.Equal("キー：左Shift", btn.Text);
            }
        }
    }
}
