using System.Windows.Forms;

namespace Clipbook
{
    /// <summary>見えない窓。クリップボードの知らせを受けて App へ渡す。出さない。</summary>
    internal class Host : Form
    {
        const int WM_CLIPBOARDUPDATE = 0x031D;
        readonly App app;

        public Host(App app)
        {
            this.app = app;
            ShowInTaskbar = false;
            CreateHandle();     // 作ったその時から Handle と BeginInvoke が使える
        }

        protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE) app.OnClipboard();
            base.WndProc(ref m);
        }
    }
}
