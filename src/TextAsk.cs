/*
 * Shows a modal one-line text prompt built from the shared Ui helpers and returns the trimmed
 * text, or null when the user cancels or leaves it blank.
 */
using System.Windows.Forms;

namespace Clipbook
{
    internal static class TextAsk
    {
        public static string Ask(string title, string message, string initial)
        {
            using (var f = Ui.Base(title, 420, 150))
            {
                f.Controls.Add(Ui.Label(message, 20, 14, 380));
                var box = new TextBox { Left = 20, Top = 44, Width = 380, Text = initial ?? "" };
                f.Controls.Add(box);
                var ok = Ui.Button("決める", 204, 96, 96, true);
                var cancel = Ui.Button("やめる", 304, 96, 96, false);
                ok.Click += (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); };
                cancel.Click += (s, e) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Focus and select-all wait for Shown, so typing replaces the initial text.
                f.Shown += (s, e) => { f.Activate(); box.Focus(); box.SelectAll(); };
                var r = f.ShowDialog();
                // Whitespace-only input trims to empty and comes back as null, the same as Cancel.
                var v = r == DialogResult.OK ? box.Text.Trim() : null;
                return string.IsNullOrEmpty(v) ? null : v;
            }
        }
    }
}
