using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Clipbook
{
    /// <summary>一覧。定型文（フォルダごと）と履歴から選んで貼る。</summary>
    internal class ListForm : Form
    {
        public Shortcuts Hotkeys;
        public event Action<Item> Chosen;
        public event Action<Item> SaveAsSnippet;
        public event Action<Item> DeleteItem;
        public event Action ImportRequested;
        public Action<List<Item>> SaveItems;
        /// <summary>上に App の窓が出ている間は true。その間は、前から外れても隠さない</summary>
        public bool Busy;
        public bool OnHistoryTab { get { return tabs.SelectedIndex == 1; } }

        readonly TabControl tabs;
        readonly ComboBox folders;
        readonly ListBox list;
        readonly Button rename, keyBtn;
        readonly ContextMenuStrip keyMenu = new ContextMenuStrip();
        List<Item> all = new List<Item>();
        readonly List<Item> shown = new List<Item>();
        string wantFolder;
        bool filling;

        public ListForm()
        {
            Text = "ずんだコピペ";
            Font = Ui.Font; BackColor = Ui.Back; ForeColor = Ui.Ink;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual; ClientSize = new Size(420, 400);
            TopMost = true; ShowInTaskbar = false; KeyPreview = true;

            tabs = new TabControl { Left = 0, Top = 0, Width = 420, Height = 28 };
            tabs.TabPages.Add("定型文"); tabs.TabPages.Add("履歴");
            tabs.SelectedIndexChanged += (s, e) => { if (!filling) Fill(true); };
            Controls.Add(tabs);
            folders = new ComboBox { Left = 8, Top = 34, Width = 196, DropDownStyle = ComboBoxStyle.DropDownList };
            folders.SelectedIndexChanged += (s, e) => { if (!filling) { wantFolder = (string)folders.SelectedItem; Fill(true); } };
            Controls.Add(folders);
            rename = Ui.Button("名前を変える", 210, 32, 100);
            rename.Click += (s, e) => RenameFolder();
            Controls.Add(rename);
            keyBtn = Ui.Button("キー：なし", 316, 32, 96);
            keyBtn.ContextMenuStrip = keyMenu;
            keyBtn.Click += (s, e) => { BuildKeyMenu(); keyMenu.Show(keyBtn, 0, keyBtn.Height); };
            Controls.Add(keyBtn);

            list = new ListBox { Left = 8, Top = 72, Width = 404, Height = 278, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { Raise(Chosen); e.Handled = true; }
                else if (e.KeyCode == Keys.Delete) { Raise(DeleteItem); e.Handled = true; }
            };
            list.DoubleClick += (s, e) => Raise(Chosen);
            Controls.Add(list);

            var snip = Ui.Button("定型文にする", 8, 358, 124, true);
            snip.Click += (s, e) => Raise(SaveAsSnippet);
            var del = Ui.Button("消す", 138, 358, 80);
            del.Click += (s, e) => Raise(DeleteItem);
            var imp = Ui.Button("取り込む", 224, 358, 100);
            imp.Click += (s, e) => { var a = ImportRequested; if (a != null) a(); };
            Controls.Add(snip); Controls.Add(del); Controls.Add(imp);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && !folders.DroppedDown) { Hide(); e.Handled = true; } };   // 開いた選択肢は Escape でそれだけ閉じる
            Deactivate += (s, e) => { if (!Busy) Hide(); };
            // × で閉じても捨てない（App が何度も出す）
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        }

        void Raise(Action<Item> a)
        {
            int i = list.SelectedIndex;
            if (a != null && i >= 0 && i < shown.Count) a(shown[i]);
        }

        public void SetItems(List<Item> items)
        {
            all = items ?? new List<Item>();
            Fill(false);
        }

        /// <summary>null＝定型文、Shortcuts.History＝履歴、Shortcuts.Snip(フォルダ)＝そのフォルダ</summary>
        public void OpenTarget(string target)
        {
            filling = true;
            tabs.SelectedIndex = target == Shortcuts.History ? 1 : 0;
            filling = false;
            string head = Shortcuts.Snip(null);
            if (target != null && target.StartsWith(head)) wantFolder = target.Substring(head.Length);
            Fill(true);
        }

        public void ShowAt(int x, int y)
        {
            var area = Screen.FromPoint(new Point(x, y)).WorkingArea;
            Location = new Point(Math.Max(area.Left, Math.Min(x, area.Right - Width)), Math.Max(area.Top, Math.Min(y, area.Bottom - Height)));
            Show();
            Activate();
            list.Focus();
        }

        string Folder { get { return OnHistoryTab ? null : (string)folders.SelectedItem; } }
        string Target { get { return OnHistoryTab ? Shortcuts.History : Shortcuts.Snip(Folder); } }

        void Fill(bool top)
        {
            filling = true;
            try
            {
                int keep = list.SelectedIndex;
                var names = all.Where(i => i.IsSnippet).Select(i => i.folder ?? "").Distinct().OrderBy(f => f).ToList();
                string cur = names.Contains(wantFolder ?? "") ? wantFolder ?? "" : names.Contains(Folder ?? "") ? Folder : names.FirstOrDefault();
                folders.Items.Clear();
                foreach (var n in names) folders.Items.Add(n);
                folders.SelectedIndex = names.IndexOf(cur);
                folders.Visible = rename.Visible = !OnHistoryTab;

                shown.Clear();
                if (OnHistoryTab) shown.AddRange(all.Where(i => !i.IsSnippet).OrderByDescending(i => i.updated));
                else shown.AddRange(all.Where(i => i.IsSnippet && (i.folder ?? "") == cur).OrderBy(i => i.order).ThenBy(i => i.name));
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var it in shown) list.Items.Add(Row(it));
                list.EndUpdate();
                if (shown.Count > 0) list.SelectedIndex = top || keep < 0 ? 0 : Math.Min(keep, shown.Count - 1);
                UpdateKey();
            }
            finally { filling = false; }
        }

        static string Row(Item it)
        {
            string body = it.IsImage ? "（画像 " + it.w + "×" + it.h + "）"
                : it.secret ? "●●●"
                : (it.text ?? "").Replace("\r", " ").Replace("\n", " ");
            if (body.Length > 60) body = body.Substring(0, 60);
            return it.IsSnippet ? it.name + "　" + body : body;
        }

        void UpdateKey()
        {
            var keys = Hotkeys == null ? new List<string>() : Hotkeys.KeysFor(Target);
            keyBtn.Text = "キー：" + (keys.Count > 0 ? string.Join("・", keys.Select(Shortcuts.Short)) : "なし");
        }

        void BuildKeyMenu()
        {
            keyMenu.Items.Clear();
            if (Hotkeys == null || (!OnHistoryTab && Folder == null)) return;
            string target = Target;
            var mine = Hotkeys.KeysFor(target);
            foreach (var k in Shortcuts.All)
            {
                string key = k;
                var m = new ToolStripMenuItem(Shortcuts.Label(key)) { Checked = mine.Contains(key) };
                m.Click += (s, e) => { Hotkeys.Set(key, target); UpdateKey(); };
                keyMenu.Items.Add(m);
            }
            var off = new ToolStripMenuItem("キーを外す") { Enabled = mine.Count > 0 };
            off.Click += (s, e) => { foreach (var key in mine) Hotkeys.Set(key, null); UpdateKey(); };
            keyMenu.Items.Add(off);
        }

        void RenameFolder()
        {
            string old = Folder;
            if (old == null) return;
            string nw;
            Busy = true;
            try { nw = TextAsk.Ask("フォルダの名前を変える", "「" + old + "」の新しい名前を入れてください。", old); }
            finally { Busy = false; }
            if (nw == null || nw == old) { Activate(); return; }
            var moved = all.Where(i => i.IsSnippet && (i.folder ?? "") == old).ToList();
            foreach (var it in moved) it.folder = nw;
            if (SaveItems != null) SaveItems(moved);
            if (Hotkeys != null) Hotkeys.Rename(Shortcuts.Snip(old), Shortcuts.Snip(nw));
            wantFolder = nw;
            Fill(true);
            Activate();
        }
    }
}
