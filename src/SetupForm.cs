/*
 * First-run dialog offering three ways to get the key: receive it from another PC by a code,
 * create a new one, or import a USB copy. Each button stores its choice in Choice and closes with
 * OK, while the later link closes with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Clipbook
{
    /// <summary>最初の1回だけ。鍵を「どうやって手に入れるか」。</summary>
    internal class SetupForm : Form
    {
        /// <summary>
        /// Holds "code", "new" or "import" after OK, and stays null when the dialog closes any
        /// other way.
        /// </summary>
        public string Choice;
        public SetupForm()
        {
            Text = "ずんだコピペのはじめの準備";
            Font = Ui.Font; BackColor = Ui.Back; ForeColor = Ui.Ink;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(480, 260);
            TopMost = true;
            Controls.Add(Ui.Label("ずんだコピペの中身は、すべて暗号にして置きます。\r\nその鍵を、この PC だけで開ける形にします（パスワードは最初の1回だけ）。", 20, 16, 440, 48, false));
            Controls.Add(Ui.Label("もう1台でずんだコピペを使っているなら［もう1台から番号で受け取る］。はじめての PC なら［鍵を新しく作る］。", 20, 70, 440, 44, true));
            var code = Ui.Button("もう1台から番号で受け取る", 20, 124, 440, true);
            var nw = Ui.Button("鍵を新しく作る", 20, 170, 210);
            var usb = Ui.Button("USB の控えから取り込む", 250, 170, 210);
            code.Click += (s, e) => { Choice = "code"; DialogResult = DialogResult.OK; Close(); };
            nw.Click += (s, e) => { Choice = "new"; DialogResult = DialogResult.OK; Close(); };
            usb.Click += (s, e) => { Choice = "import"; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(code); Controls.Add(nw); Controls.Add(usb);
            var later = new LinkLabel { Text = "あとで", Left = 20, Top = 226, Width = 100, Font = Ui.Small };
            // Closing here leaves Choice unset.
            later.LinkClicked += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(later);
        }
    }
}
