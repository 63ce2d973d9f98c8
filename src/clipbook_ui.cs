/*
 * Gives the app's small dialogs a shared look: fonts, colors and factory methods for a fixed-size,
 * top-most form, labels and flat buttons. PasswordForm uses the same fonts and colors to build a
 * masked password prompt. Its optional reset link closes the dialog with DialogResult.Retry, and
 * the static Ask returns the typed password or null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Clipbook
{
    internal static class Ui
    {
        public static readonly Font Font = new Font("Yu Gothic UI", 10.5f);
        public static readonly Font Small = new Font("Yu Gothic UI", 9f);
        public static readonly Color Back = Color.FromArgb(251, 248, 242);
        public static readonly Color Accent = Color.FromArgb(224, 122, 54);
        public static readonly Color Ink = Color.FromArgb(43, 38, 32);
        public static readonly Color Muted = Color.FromArgb(120, 110, 98);

        public static Form Base(string title, int w, int h)
        {
            return new Form
            {
                Text = title,
                Font = Font,
                BackColor = Back,
                ForeColor = Ink,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(w, h),
                TopMost = true,                    // 上に出す。Show() だけなら隠れる
                ShowInTaskbar = true,
                AutoScaleMode = AutoScaleMode.Dpi  // 字の大きさを 150% で見ても守る
            };
        }

        /// <summary>
        /// Muted labels use the smaller font and the gray color; the default height is 24.
        /// </summary>
        public static Label Label(string text, int x, int y, int w, int h = 24, bool muted = false)
        {
            return new Label { Text = text, Left = x, Top = y, Width = w, Height = h, ForeColor = muted ? Muted : Ink, Font = muted ? Small : Font };
        }
        /// <summary>
        /// Primary buttons are filled with the accent color and have no border; others are white
        /// with a one-pixel border. All are 34 pixels high.
        /// </summary>
        public static Button Button(string text, int x, int y, int w, bool primary = false)
        {
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 34, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.BackColor = primary ? Accent : Color.White;
            b.ForeColor = primary ? Color.White : Ink;
            return b;
        }
    }

    /// <summary>パスワードを聞く窓</summary>
    internal class PasswordForm : Form
    {
        readonly TextBox box;
        public string Password { get { return box.Text; } }

        public PasswordForm(string title, string message, bool showReset)
        {
            Text = title; Font = Ui.Font; BackColor = Ui.Back; ForeColor = Ui.Ink;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The form is 25 pixels taller when the reset link is shown, which sits at top 156.
            ClientSize = new Size(440, showReset ? 190 : 165);
            TopMost = true; ShowInTaskbar = true;

            Controls.Add(Ui.Label(message, 20, 16, 400, 48));
            box = new TextBox { Left = 20, Top = 70, Width = 400, UseSystemPasswordChar = true };
            Controls.Add(box);

            var ok = Ui.Button("開ける", 220, 112, 96, true);
            var cancel = Ui.Button("あとで", 324, 112, 96, false);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            if (showReset)
            {
                var reset = new LinkLabel { Text = "Windows のパスワードを変えた", Left = 20, Top = 156, Width = 300, Font = Ui.Small };
                // Retry lets the caller tell the reset request apart from OK and Cancel.
                reset.LinkClicked += (s, e) => { DialogResult = DialogResult.Retry; Close(); };
                Controls.Add(reset);
            }
            // Focus goes to the box only after Shown, once the window exists and has been
            // activated.
            Shown += (s, e) => { Activate(); box.Focus(); };
        }

        public static string Ask(string title, string message)
        {
            // Never shows the reset link, and an empty password counts the same as cancelling.
            using (var f = new PasswordForm(title, message, false))
                return f.ShowDialog() == DialogResult.OK && f.Password.Length > 0 ? f.Password : null;
        }
    }
}
