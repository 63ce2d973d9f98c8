/*
 * Dialog that turns an item into a named snippet. The constructor fills the title, folder, text
 * and password mark from the item. Apply writes the edited values back into a given item and sets
 * its kind to snippet. Nothing changes in the item until Apply runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Clipbook
{
    /// <summary>いまの中身を「名前付きの文章」に看板付け替えする小さな窓。</summary>
    internal class SnippetForm : Form
    {
        private readonly TextBox name, text;
        private readonly ComboBox folder;
        private readonly CheckBox secret;
        public SnippetForm(Item src, IEnumerable<string> folders)
        {
            Text = "定型文にする";
            Font = Ui.Font; BackColor = Ui.Back; ForeColor = Ui.Ink;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(480, 360);
            TopMost = true;
            ShowInTaskbar = true;
            Controls.Add(Ui.Label("タイトル", 20, 18, 80, 24));
            name = new TextBox { Left = 100, Top = 14, Width = 360, Text = src.name ?? "" };
            Controls.Add(name);
            Controls.Add(Ui.Label("フォルダ", 20, 54, 80, 24));
            folder = new ComboBox { Left = 100, Top = 50, Width = 360, DropDownStyle = ComboBoxStyle.DropDown };
            // Folder suggestions are deduplicated and sorted, and the box still accepts a newly
            // typed folder name.
            foreach (var x in folders.Distinct().OrderBy(x => x)) folder.Items.Add(x);
            folder.Text = string.IsNullOrEmpty(src.folder) ? "よく使う" : src.folder;
            Controls.Add(folder);
            Controls.Add(Ui.Label("中身", 20, 90, 80, 24));
            text = new TextBox { Left = 100, Top = 86, Width = 360, Height = 170, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = src.text ?? "", AcceptsReturn = true };
            // Image items show a placeholder in a disabled box, and Apply leaves their text
            // untouched.
            if (src.IsImage) { text.Text = "（画像）"; text.Enabled = false; }
            Controls.Add(text);
            secret = new CheckBox { Left = 100, Top = 262, Width = 360, Text = "パスワードの印を付ける（貼ったあと Windows の履歴に残さず、30秒で消す）", Checked = src.secret };
            Controls.Add(secret);
            // An empty title is filled from the first 20 characters of the text, with line breaks
            // as spaces, the same way Make names untitled imports.
            if (string.IsNullOrEmpty(name.Text) && !src.IsImage) name.Text = Head(src.text);
            var ok = Ui.Button("保存", 268, 306, 92, true);
            var no = Ui.Button("やめる", 368, 306, 92);
            // Saving with a blank or whitespace-only title is refused, and focus returns to the
            // title box.
            ok.Click += (s, e) => { if (name.Text.Trim().Length == 0) { name.Focus(); return; } DialogResult = DialogResult.OK; Close(); };
            no.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(no); CancelButton = no;
            // Activating and selecting the title on Shown lets typing replace the proposed title
            // at once.
            this.Shown += (s, e) => { Activate(); name.Focus(); name.SelectAll(); };
        }
        static string Head(string t)
        {
            t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return t.Length <= 20 ? t : t.Substring(0, 20);
        }
        public void Apply(Item it)
        {
            it.kind = "snippet";
            it.name = name.Text.Trim();
            // A blank folder falls back to the same default folder the constructor proposes.
            it.folder = folder.Text.Trim().Length == 0 ? "よく使う" : folder.Text.Trim();
            if (!it.IsImage) it.text = text.Text;
            it.secret = secret.Checked;
        }
    }
}
