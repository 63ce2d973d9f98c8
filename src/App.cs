/*
 * Runs the clipboard tool from the tray. It records each copy from another process into an
 * encrypted store while the key is open, and holds copies in a small queue while it is locked. A
 * low-level keyboard hook on its own thread spots modifier taps and opens the list at the caret;
 * choosing an item puts it back on the clipboard and sends Ctrl+V to the window that was in front.
 * The master field is the lock state: Open sets it, replays queued copies and hands the key to
 * sync, while Lock clears it. Almost every action checks it first, and work from other threads
 * (hook, sync, pipe, update timer) is marshalled onto the host window's thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Clipbook
{
    /// <summary>タスクトレイに住むアプリ。見張り・一覧・貼り付け・定型文。</summary>
    internal class App : ApplicationContext
    {
        /// <summary>
        /// Gives the window that owns the current clipboard content; OnClipboard maps it to a
        /// process id to skip copies this process made itself.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetClipboardOwner();
        /// <summary>
        /// Registered format ids used as markers: if either of the first and third is on the
        /// clipboard, OnClipboard skips the copy, while the history marker causes a skip only when
        /// its DWORD value reads 0.
        /// </summary>
        static readonly uint FmtExclude = Native.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
        static readonly uint FmtHistory = Native.RegisterClipboardFormat("CanIncludeInClipboardHistory");
        static readonly uint FmtIgnore = Native.RegisterClipboardFormat("Clipboard Viewer Ignore");
        /// <summary>
        /// Kept as a format name, not an id, because it is only written through DataObject.SetData
        /// when a secret item is placed on the clipboard.
        /// </summary>
        static readonly string FmtCloud = "CanUploadToCloudClipboard";
        /// <summary>
        /// Base of the pages opened in the browser: LinkPc appends a link path with a one-time
        /// code, and the tray menu appends the billing path.
        /// </summary>
        const string Worker = "https://sync.example/copipe";

        readonly string dataDir;
        readonly KeyStore keys;
        readonly Store store;
        readonly Host host;
        readonly NotifyIcon tray;
        readonly ListForm listForm;
        readonly Shortcuts hotkeys;
        readonly TapDetector taps = new TapDetector();
        Native.LowLevelKeyboardProc hookProc;   // GC で落ちないように
        IntPtr hook;
        /// <summary>
        /// The open master key; null means locked. Open sets it, Lock clears it, and every path
        /// that reads or writes the store checks it first.
        /// </summary>
        byte[] master;
        /// <summary>
        /// Foreground window captured by ShowList just before the list appears, so PutOnClipboard
        /// can give focus back before sending Ctrl+V.
        /// </summary>
        IntPtr prevWindow;
        /// <summary>
        /// True while AskUnlock is inside its prompt, so a second call brings the open dialog
        /// forward instead of stacking another prompt.
        /// </summary>
        bool asking;
        public CloudSync Sync;
        readonly ICloud cloud = new SupabaseCloud();
        /// <summary>
        /// True when the data folder is not the usual LocalApplicationData clipbook folder; it
        /// turns off sync, the updater, the CSV offer and the uninstall item, and lets injected
        /// keys count as taps.
        /// </summary>
        readonly bool TestMode;
        PipeServer pipe;                        // the hand Chrome uses to reach the store
        System.Threading.Timer updateTimer;
        /// <summary>
        /// Set on the UI thread by LinkPc and cleared in the pool thread's finally block, hence
        /// volatile.
        /// </summary>
        volatile bool linking;                  // リンク待ちは1つまで
        bool offeredClibor;                     // Clibor の書き出しを置いてあるか、この起動で1回だけ見に行く
        /// <summary>
        /// Updated-time of the newest other-PC history item already placed on the clipboard;
        /// starting at launch time means items copied before this start are never pushed.
        /// </summary>
        long followedUpTo = Store.Now();

        /// <summary>錠を掛けている間にコピーされた物。開けたら店へ入れる</summary>
        private class Pending
        {
            public string Text;
            public byte[] Png;
            public int W, H;
        }
        /// <summary>
        /// Filled by OnClipboard while locked, capped at 50 entries; Open replays them into history
        /// in copy order and then empties the list.
        /// </summary>
        readonly List<Pending> pending = new List<Pending>();

        /// <summary>
        /// Builds the store and UI, wires events, then installs the keyboard hook, the system
        /// events, sync, the pipe and the updater. The unlock prompt is queued with BeginInvoke, so
        /// it runs only after the message loop is running.
        /// </summary>
        public App(string data)
        {
            dataDir = data;
            // 本物は、ふだんの起動が使う土地。それ以外（--data で渡す隔離土地）は、違うものとして扱う
            TestMode = !String.Equals(data.TrimEnd('\\'),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipbook"),
                StringComparison.OrdinalIgnoreCase);
            keys = new KeyStore(data);
            // The machine name becomes store.PcName, which FollowOtherPc uses to tell this PC's
            // history from that of other PCs.
            store = new Store(System.IO.Path.Combine(data, "repo", "items"), Environment.MachineName);
            // The host window is the target of every BeginInvoke and Invoke here, and its handle
            // is registered below for clipboard update messages.
            host = new Host(this);

            listForm = new ListForm();
            // ショートカットの記録と、起動中の書き換え
            hotkeys = new Shortcuts(data);
            listForm.Hotkeys = hotkeys;
            listForm.Chosen += PasteItem;
            listForm.SaveAsSnippet += it => SaveSnippet(it);
            listForm.DeleteItem += DeleteItem;
            // The import button first scans the desktop and Downloads with fromButton true; the
            // file dialog opens only when that scan finds nothing.
            listForm.ImportRequested += () => { if (!OfferCliborCsv(true)) ImportClibor(); };
            // Edits coming back from the list are written only while unlocked; when locked they
            // are dropped.
            listForm.SaveItems = items =>
            {
                if (master == null) return;
                foreach (var it in items) store.Put(it);
            };
            // Each store change refreshes the list only if it is on screen, and always nudges
            // sync.
            store.Changed += () =>
            {
                if (listForm.Visible) listForm.SetItems(store.Visible());
                if (Sync != null) Sync.Touch();     // 貼って、1秒も待たずに相手へ
            };

            tray = new NotifyIcon
            {
                Icon = MakeIcon(),
                Text = TestMode ? "ずんだコピペ（試し）" : "ずんだコピペ",
                Visible = true,
            };
            tray.ContextMenuStrip = new ContextMenuStrip();
            // The menu is rebuilt on every Opening, so the lock item, the license item and the
            // sync status match the moment it opens.
            tray.ContextMenuStrip.Opening += (s, e) => BuildMenu();
            tray.DoubleClick += (s, e) => ShowList(atMouse: true);

            // Registers the host window to get clipboard update messages; Quit removes the
            // registration.
            Native.AddClipboardFormatListener(host.Handle);

            // キーの見張りは別の専用スレッドで（止まるとキーボード全体が止まるため）
            var ready = new ManualResetEvent(false);
            // The low-level hook callback is delivered through the message loop of the thread that
            // installed it, so that thread runs its own Application.Run. The constructor waits on
            // ready for up to 5 seconds and then carries on even if the hook is not set yet.
            var t = new Thread(() =>
            {
                // Storing the delegate in a field before passing it keeps it reachable for as long
                // as the hook is installed.
                hookProc = HookLL;
                hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, hookProc, Native.GetModuleHandle(null), 0);
                // On failure only the Win32 error is logged; the app keeps working without tap
                // shortcuts.
                if (hook == IntPtr.Zero) Log.Write("キーの見張りを付けられなかった " + Marshal.GetLastWin32Error());
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.Start();
            ready.WaitOne(5000);

            // Lock or suspend closes the key at once inside the handler, while unlock or resume
            // only queues a prompt onto the host thread.
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSession;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPower;

            // クラウド同期。相手の店が届いたら合わせ直す
            Sync = TestMode ? null : new CloudSync(
                System.IO.Path.Combine(data, "repo", "items"),
                System.IO.Path.Combine(data, "cloud-state.json"),
                cloud, () =>
                {
                    // Runs when the other PC's store has arrived: the store is reloaded from disk,
                    // then FollowOtherPc runs on the UI thread, and any exception from BeginInvoke
                    // is swallowed.
                    store.Reload();
                    try { host.BeginInvoke(new Action(FollowOtherPc)); } catch { }   // 自分の PC のコピーは奪わない
                },
                true);
            // Only created with sync; it shows an 8-second balloon when a license is needed.
            if (Sync != null)
                Sync.OnNeedLicense = () => tray.ShowBalloonTip(8000, "ずんだコピペ",
                    "2台で同期するには申し込みが要ります（最初の1か月無料）。タスクトレイの［申し込む・この PC をつなぐ］から。この PC の中の定型文と履歴は、そのまま使えます。",
                    ToolTipIcon.Info);

            // The handler is called on whatever thread PipeServer uses; host.Invoke blocks that
            // thread until OnRequest has run on the UI thread, so master and the store are touched
            // from one thread only, and the answer dictionary goes back to the caller.
            pipe = new PipeServer(data, req => (Dictionary<string, object>)
                host.Invoke(new Func<Dictionary<string, object>>(() => OnRequest(req))));
            Log.Write("起きた " + Environment.MachineName + " 版 " + Clipbook.Setup.Version);

            // テスト版には触れない（置きどころを勝手に書き換えない）
            var me = Application.ExecutablePath;
            // Only an installed, non-test copy cleans leftovers, registers its uninstall entry and
            // starts the updater.
            if (!TestMode && Clipbook.Setup.IsInstalled(me, Clipbook.Setup.InstallDir))
            {
                Clipbook.Setup.CleanOld(Clipbook.Setup.InstallDir);          // 置いている最中に ふさがれて残った物
                Clipbook.Setup.RegisterUninstall(me);               // 「アプリの追加と削除」に出す
                // The first check runs 30 seconds after start and then every 6 hours, on a pool
                // thread; when CheckAndApply reports true, the relaunch and Quit run on the UI
                // thread.
                updateTimer = new System.Threading.Timer(_ =>
                {
                    if (Clipbook.Setup.CheckAndApply(me)) host.BeginInvoke(new Action(() =>
                    {
                        Clipbook.Setup.Relaunch(me); Quit();
                    }));
                }, null, 30000, (int)TimeSpan.FromHours(6).TotalMilliseconds);
            }
            // 起きた所で開けてよいか聞く。出す前に Application.Run を回しておく
            host.BeginInvoke(new Action(() => AskUnlock("ずんだコピペが起きました。")));
        }

        // ---- 鍵 ----

        /// <summary>開いていなければ、聞く</summary>
        void AskUnlock(string why)
        {
            // Returns at once when already open; callers call this and then check master again to
            // see whether the user unlocked.
            if (master != null) return;
            // ShowDialog pumps messages, so a queued session-unlock or pipe request can re-enter
            // here while a prompt is up; every visible form other than the list and the host is
            // pushed to the front.
            if (asking)
            {
                // 出している途中に もう1度 聞かれたら、もう1度 前へ出す（出ないかもしれない思いをさせない）
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && f != listForm && !(f is Host))
                    { Native.ForceForeground(f.Handle); f.Activate(); }
                return;
            }
            asking = true;
            try
            {
                // 次から 聞かないで 開く形（DPAPI）があれば、それで開く
                var auto = keys.TryAuto();
                // A key that opens without a prompt skips the password loop entirely.
                if (auto != null) { Open(auto); return; }
                // With no key file yet, Setup offers to create one, import a backup or receive a
                // handoff code.
                if (!keys.Exists) { Setup(); return; }
                // Loops until a key opens. A wrong password replaces why with the BoxException
                // message, so the next prompt says what failed; Cancel leaves it locked, and Retry
                // runs ChangedPassword, whose success ends the loop.
                while (master == null)
                {
                    DialogResult r;
                    string w;
                    using (var f = new PasswordForm("ずんだコピペの鍵を開ける", why + "\r\nWindows のログインパスワードを入れてください。", true))
                    {
                        r = f.ShowDialog();
                        w = f.Password;
                    }
                    if (r == DialogResult.Cancel) { tray.ShowBalloonTip(4000, "ずんだコピペ", "鍵は閉じたままです。タスクトレイのアイコンから開けられます。", ToolTipIcon.Info); return; }
                    if (r == DialogResult.Retry) { ChangedPassword(); continue; }   // パスワードを変えた場合
                    try { Open(keys.Unlock(w)); }
                    catch (BoxException e) { why = e.Message + "。"; }
                }
            }
            finally { asking = false; }
        }

        /// <summary>Windows のパスワードを変えた人へ。古い物で開いて、新しい物で包み直す</summary>
        void ChangedPassword()
        {
            // Cancelling either prompt returns with nothing changed, and AskUnlock's loop asks
            // again.
            string oldPw = PasswordForm.Ask("Windows のパスワードを変えた", "前の（古い）Windows のパスワードを入れてください。");
            if (oldPw == null) return;
            string newPw = PasswordForm.Ask("Windows のパスワードを変えた", "いまの（新しい）Windows のパスワードを入れてください。");
            if (newPw == null) return;
            try
            {
                // Rewrap runs before Unlock; if it throws, the message is shown and nothing opens.
                keys.Rewrap(oldPw, newPw);
                Open(keys.Unlock(newPw));
                MessageBox.Show("新しいパスワードで開く形に切り替えました。", "ずんだコピペ");
            }
            catch (BoxException e) { MessageBox.Show(e.Message, "ずんだコピペ"); }
        }

        /// <summary>鍵がまだ無い PC で、作るか取り込むか選ぶ</summary>
        void Setup()
        {
            string choice;
            using (var w = new SetupForm())
            {
                // Closing the form returns with no key, so the next AskUnlock shows Setup again.
                if (w.ShowDialog() != DialogResult.OK) return;  // あとで決める。次に開けるとき また聞く
                choice = w.Choice;
            }
            // Three choices: a handoff code, a new key, or anything else, which imports a backup
            // file.
            if (choice == "code") { ReceiveHandoff(); return; }   // 使い回さない1行で渡す
            if (choice == "new")
            {
                string pw = PasswordForm.Ask("鍵を新しく作る", "Windows のログインパスワードを入れてください（この PC で鍵を開けるときに使います）。");
                if (pw == null) return;
                string pw2 = PasswordForm.Ask("鍵を新しく作る", "確かめのため、もう一度入れてください。");
                if (pw2 == null) return;
                // A mismatch ends the whole setup rather than asking again; the user starts over
                // on the next unlock.
                if (pw != pw2) { MessageBox.Show("2回の入力が違いました。もう一度やり直してください。", "ずんだコピペ"); return; }
                Open(keys.Create(pw));
                MessageBox.Show("鍵を作りました。\r\n続けて、鍵の控えを USB に書き出してください（2台目の PC と、もしものときの戻し用）。\r\n控えは PC の中には置かないでください。", "ずんだコピペ");
                // Right after creating the key, the backup export runs, so the new key gets a copy
                // on removable media.
                ExportBackup();
            }
            else
            {
                // USB に控えがあれば見つけて、ファイルを選ばなくて済むようにする
                string path = FindBackupOnUsb();
                if (path == null)
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = "USB の「コピペ帳の鍵の控え.txt」を選ぶ",
                        Filter = "コピペ帳の鍵の控え|コピペ帳の鍵の控え.txt|すべてのテキスト|*.txt",
                        FileName = KeyStore.BackupName,
                    };
                    using (dlg) { if (dlg.ShowDialog() != DialogResult.OK) return; path = dlg.FileName; }
                }
                else MessageBox.Show("USB の中に鍵の控えを見つけました：\r\n" + path + "\r\n続けて、この PC の Windows のパスワードを入れます。", "ずんだコピペ");

                string pw = PasswordForm.Ask("鍵を取り込む", "この PC の Windows のログインパスワードを入れてください（この PC で鍵を開けるときに使います）。");
                if (pw == null) return;
                try
                {
                    Open(keys.ImportBackup(path, pw));
                    MessageBox.Show("鍵を取り込みました。USB の控えは、そのまま USB に保管してください。", "ずんだコピペ");
                }
                catch (Exception e) { MessageBox.Show("取り込めませんでした：" + e.Message, "ずんだコピペ"); }
            }
        }

        // ---- 同期の申し込み。この PC を つなぐ ----

        /// <summary>この PC を 自分の購読に つなぐ。ブラウザで Google に入って、自動で戻る</summary>
        void LinkPc()
        {
            // Linking needs both sync and an open key; otherwise the menu item does nothing.
            if (Sync == null || master == null) return;
            if (linking) { tray.ShowBalloonTip(4000, "ずんだコピペ", "ブラウザで Google のログインを済ませてください。済むと自動でつながります。", ToolTipIcon.Info); return; }
            // 引き換え番号は打たせない。URL に乗せて渡す
            var code = BitConverter.ToString(Box.RandomBytes(16)).Replace("-", "").ToLowerInvariant();
            // If the browser cannot be opened, linking stays false, so the user can try again.
            if (!OpenUrl(Worker + "/link?c=" + code)) return;
            linking = true;
            // 待つのは裏のスレッドで
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var deadline = DateTime.Now.AddMinutes(15);   // 引き換え番号が使える間だけ
                    while (DateTime.Now < deadline)
                    {
                        Thread.Sleep(3000);
                        bool got = false;
                        try { got = Sync.TryLink(code); } catch (Exception e) { Log.Write("つなぐ：" + e.Message); }   // 待つのはやめない
                        if (got)
                        {
                            Log.Write("この PC をつないだ");
                            // The balloon is marshalled to the UI thread because this runs on a
                            // pool thread.
                            host.BeginInvoke(new Action(() => tray.ShowBalloonTip(5000, "ずんだコピペ", "この PC をつなぎました。同期を始めます。", ToolTipIcon.Info)));
                            return;
                        }
                    }
                    Log.Write("つなぐ：15分たったのでやめた");
                }
                finally { linking = false; }
            });
        }

        /// <summary>ブラウザを 開く。開けなかったら 出す</summary>
        bool OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the default browser; on failure the URL is shown so
            // the user can open it by hand.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
            catch (Exception e) { MessageBox.Show("ブラウザを開けませんでした：" + e.Message + "\r\n" + url, "ずんだコピペ"); return false; }
        }
        string RepoDir { get { return System.IO.Path.Combine(dataDir, "repo"); } }

        /// <summary>鍵を もう1台の PC へ 渡す（鍵の控え.txt を 選ばせない版）。
        /// 使い回さない1行だけを出す。その1行で鍵を隠してあるので、置き場には 鍵は1本も行かない</summary>
        void GiveHandoff()
        {
            // Opens the key first if needed and gives up if the user leaves it locked.
            if (master == null) { AskUnlock("鍵を渡す前に、鍵を開けます。"); if (master == null) return; }
            var code = Handoff.NewCode();                            // この PC の中だけ。送っていない
            // Only the slot derived from the code and the packed bytes go to the cloud; the code
            // itself stays on screen.
            var slot = CloudSync.SlotOf(code);
            try { cloud.HandoffPut(slot, Handoff.Pack(master, code)); }
            catch (Exception e) { MessageBox.Show("置き場に届きませんでした（インターネットを確かめてください）：" + e.Message, "ずんだコピペ"); return; }
            Log.Write("もう1台へ鍵を渡す番号を出した（10分）");
            // 約束の時間が過ぎたら、取られていなくても 自分で消す
            var stop = new System.Windows.Forms.Timer { Interval = Handoff.MinutesValid * 60 * 1000 };
            stop.Tick += (s, e) => { stop.Stop(); stop.Dispose(); RemoveHandoff(slot, "期限が来た"); };
            stop.Start();
            // Closing this dialog does not stop the timer; the slot stays available until it is
            // taken or expires.
            using (var w = Ui.Base("もう1台に鍵を渡す", 460, 220))
            {
                w.Controls.Add(Ui.Label("もう1台のずんだコピペで［もう1台から番号で受け取る］を押して、\r\nこの番号を打ってください（10分で使えなくなります）。", 20, 16, 420, 48, false));
                var box = new TextBox { Left = 20, Top = 76, Width = 420, Text = code, ReadOnly = true, Font = new Font("Consolas", 18), TextAlign = HorizontalAlignment.Center, BackColor = Color.White };
                w.Controls.Add(box);
                w.Controls.Add(Ui.Label("番号はこの画面にだけ出ます。どこにも送っていません。", 20, 126, 420, 22, true));
                var ok = Ui.Button("閉じる", 344, 166, 96, true); ok.Click += (s, e) => w.Close(); w.Controls.Add(ok); w.AcceptButton = ok;
                w.ShowDialog();
            }
        }

        void RemoveHandoff(string slot, string why)
        {
            // HandoffTake serves as the delete: it logs only when something was still there, and
            // every exception is swallowed because this runs from a timer.
            try { if (slot != null && cloud.HandoffTake(slot) != null) Log.Write("渡しの鍵を置き場から消した（" + why + "）"); } catch { }
        }

        /// <summary>もう1台の PC で出した番号を打って、鍵を もらう</summary>
        void ReceiveHandoff()
        {
            // A key already here is opened first, so the warning below can compare it and count
            // its items.
            if (master == null && keys.Exists) { AskUnlock("鍵を受け取る前に、いまの鍵を開けます。"); if (master == null) return; }
            for (int tries = 0; tries < 5; tries++)
            {
                var code = TextAsk.Ask("もう1台から番号で受け取る",
                    "1台目の画面に出ている番号（20文字）を打ってください。\r\n（1台目のタスクトレイの［もう1台に鍵を渡す（番号を出す）］で出ます）", "");
                if (code == null) return;
                // The length is checked, and reported, on the normalized form of what was typed.
                if (Handoff.Normalize(code).Length != 20)
                { MessageBox.Show("番号は20文字です（いま " + Handoff.Normalize(code).Length + " 文字）。", "ずんだコピペ"); continue; }
                Cursor.Current = Cursors.WaitCursor;
                byte[] pack;
                try { pack = cloud.HandoffTake(CloudSync.SlotOf(code)); }
                catch (Exception e) { Cursor.Current = Cursors.Default; MessageBox.Show("置き場に届きませんでした（インターネットを確かめてください）：" + e.Message, "ずんだコピペ"); return; }
                Cursor.Current = Cursors.Default;
                // A null payload means the slot holds nothing for this code.
                if (pack == null) { MessageBox.Show("この番号の鍵は見つかりませんでした。打ち間違いか、10分を過ぎたか、もう受け取り済みです。\r\n1台目でもう一度番号を出してください。", "ずんだコピペ"); continue; }
                byte[] key;
                try { key = Handoff.Unpack(pack, code); }
                catch (BoxException e) { MessageBox.Show(e.Message, "ずんだコピペ"); continue; }
                // Receiving a different key while one is open warns with the count of visible
                // items; after Yes, or when there are no items, the current key is locked before
                // the new one is stored.
                if (master != null && !key.SequenceEqual(master))
                {
                    int mine = store.Visible().Count;   // この PC だけの鍵で作った店
                    if (mine > 0 && MessageBox.Show("この PC だけの鍵で作った定型文・履歴が " + mine + " 件あります。もう1台の鍵に置き換えると、この " + mine + " 件は読めなくなります。置き換えますか？",
                        "ずんだコピペ", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    Lock("もう1台の鍵に置き換える");
                }
                // UseReceived saves the received key before Open starts using it for the store and
                // sync.
                try { keys.UseReceived(key); Open(key); }
                catch (Exception e) { MessageBox.Show("受け取れませんでした：" + e.Message, "ずんだコピペ"); return; }
                Log.Write("もう1台から番号で鍵を受け取った");
                MessageBox.Show("鍵を受け取りました。もう1台の定型文と履歴が、同期でこの PC にも並びます。", "ずんだコピペ");
                return;
            }
        }

        void ExportBackup()
        {
            if (master == null) { AskUnlock("鍵の控えを書き出す前に、鍵を開けます。"); if (master == null) return; }
            using (var dlg = new FolderBrowserDialog { Description = "鍵の控えを書き出す場所（USB メモリ）を選んでください。PC の中は選ばないでください。" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // USB メモリらしさを見る。違うときは 書くことには止めないが、ちゃんと 聞く
                var root = System.IO.Path.GetPathRoot(dlg.SelectedPath);
                // If DriveInfo cannot be built for the root, d stays null and the drive is treated
                // as not removable, which brings up the question.
                DriveInfo d = null; try { d = new DriveInfo(root); } catch { }
                if (d == null || d.DriveType != DriveType.Removable)
                    if (MessageBox.Show("選んだ場所は USB メモリではないようです（" + root + "）。それでも書き出しますか？", "ずんだコピペ", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                var file = KeyStore.ExportBackup(master, dlg.SelectedPath);
                Log.Write("鍵の控えを書き出した " + root);
                MessageBox.Show("書き出しました：" + file + "\r\nファイル名は「コピペ帳の鍵の控え.txt」です。いま、そのファイルを選んだ状態でフォルダを開きます。", "ずんだコピペ");
                // エクスプローラから選ばずに済むように 控え.txt を選んだ状態で開く。開けなくても 続ける
                try { Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch { }
            }
        }

        /// <summary>USB の直下と1段下から 鍵の控え.txt を探す。1つだけ見つかったときだけ返す</summary>
        static string FindBackupOnUsb()
        {
            // Looks only at removable drives that are ready, checking the root and each folder
            // directly under it.
            var hits = new List<string>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                    var p = System.IO.Path.Combine(d.RootDirectory.FullName, KeyStore.BackupName);
                    if (System.IO.File.Exists(p)) hits.Add(p);
                    foreach (var sub in System.IO.Directory.GetDirectories(d.RootDirectory.FullName))
                    {
                        var q = System.IO.Path.Combine(sub, KeyStore.BackupName);
                        if (System.IO.File.Exists(q)) hits.Add(q);
                    }
                }
                catch { }   // 読めないドライブは飛ばす
            }
            // Both zero and several hits give null; two sticks that each hold a backup, for
            // example, fall back to the file dialog.
            return hits.Count == 1 ? hits[0] : null;
        }

        /// <summary>
        /// Order matters: master is set, the no-prompt form is saved (a failure is only logged),
        /// the store opens, and queued copies are replayed into the now-open store before sync gets
        /// the key.
        /// </summary>
        void Open(byte[] key)
        {
            master = key;
            try { keys.SaveAuto(master); }       // 次から 聞かないで開く形（失敗しても止めない）
            catch (Exception e) { Log.Write("次から自動で開く形を置けなかった：" + e.GetType().Name); }
            store.Open(master);
            foreach (var p in pending) store.AddHistory(p.Text, p.Png, p.W, p.H);
            pending.Clear();
            Log.Write("鍵を開けた");
            if (Sync != null) Sync.SetKey(master);
            // Queued with BeginInvoke so the CSV question comes after the current unlock flow
            // returns; this overload passes fromButton false.
            host.BeginInvoke(new Action(OfferCliborCsv));   // Clibor の書き出しが置いてあれば、1回だけ聞く
        }

        /// <summary>
        /// Does nothing when already locked. The list is hidden, sync loses the key and the store
        /// closes before master is cleared, so later copies go to pending.
        /// </summary>
        void Lock(string why)
        {
            if (master == null) return;
            listForm.Hide();
            if (Sync != null) Sync.ClearKey();          // 鍵がない間は暗号しか送らない
            store.Close();
            master = null;
            Log.Write("鍵を閉じた（" + why + "）");
        }

        void OnSession(object s, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Other session changes are ignored.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) Lock("Windows に鍵がかかった");
            else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
                host.BeginInvoke(new Action(() => AskUnlock("おかえりなさい。")));
        }

        void OnPower(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Other power modes are ignored.
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend) Lock("スリープ");
            else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                host.BeginInvoke(new Action(() => AskUnlock("スリープから戻りました。")));
        }

        // ---- コピーの受け止め ----

        public void OnClipboard()
        {
            // Checks in turn: copies from this process, the exclude marker, the viewer-ignore
            // marker and the history marker set to 0; any of them drops the copy before the
            // clipboard data is read.
            try
            {
                var owner = GetClipboardOwner();
                uint pid = 0;
                if (owner != IntPtr.Zero) Native.GetWindowThreadProcessId(owner, out pid);
                // Items this app placed on the clipboard (pastes and the other PC's copies) come
                // from its own process id, so they are not recorded again.
                if ((int)pid == Process.GetCurrentProcess().Id) return;                 // 自分が入れた物（貼り付け）
                if (Native.IsClipboardFormatAvailable(FmtExclude)) return;               // 見張りから外してほしいという印
                if (Native.IsClipboardFormatAvailable(FmtIgnore)) return;               // パスワード管理ソフトの印
                // ReadDword gives 1 whenever the value cannot be read, so only a value actually
                // stored as 0 causes a skip.
                if (Native.IsClipboardFormatAvailable(FmtHistory) && ReadDword(FmtHistory) == 0) return;  // 履歴に入れないでという印

                string text = null;
                byte[] png = null; int w = 0, h = 0;
                // クリップボードがふさがっていたら、少し待って読み直す（5回まで）
                for (int tries = 0; tries < 5; tries++)
                {
                    try
                    {
                        if (Clipboard.ContainsText(TextDataFormat.UnicodeText)) text = Clipboard.GetText(TextDataFormat.UnicodeText);
                        else if (Clipboard.ContainsImage())
                        {
                            using (var img = Clipboard.GetImage())
                            using (var ms = new MemoryStream())
                            {
                                // A null image ends the method without recording anything.
                                if (img == null) return;
                                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                png = ms.ToArray(); w = img.Width; h = img.Height;
                            }
                        }
                        break;
                    }
                    catch (ExternalException) { Thread.Sleep(60); }
                }
                // An empty string counts as nothing copied.
                if (png == null && String.IsNullOrEmpty(text)) return;

                if (master == null)
                {
                    // Past 50 queued copies, further copies made while locked are dropped.
                    if (pending.Count < 50) pending.Add(new Pending { Text = text, Png = png, W = w, H = h });
                    return;
                }
                store.AddHistory(text, png, w, h);
            }
            catch (Exception e) { Log.Write("コピーを読めなかった：" + e.GetType().Name); }
        }

        /// <summary>
        /// Opens the clipboard itself with no owner window and gives 1 on every failure (open, get
        /// or lock), otherwise the first 4 bytes as a uint; the unlock and the close sit in finally
        /// blocks so the clipboard is not left open.
        /// </summary>
        static uint ReadDword(uint fmt)
        {
            if (!Native.OpenClipboard(IntPtr.Zero)) return 1;
            try
            {
                IntPtr h = Native.GetClipboardData(fmt);
                if (h == IntPtr.Zero) return 1;
                IntPtr p = Native.GlobalLock(h);
                try { return p == IntPtr.Zero ? 1u : (uint)Marshal.ReadInt32(p); }
                finally { Native.GlobalUnlock(h); }
            }
            finally { Native.CloseClipboard(); }
        }

        // ---- キー ----

        IntPtr HookLL(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code must be passed on untouched. Every path ends in CallNextHookEx, so
            // no key is ever swallowed.
            if (code >= 0)
            {
                var k = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                // Synthesized input carries LLKHF_INJECTED; outside test mode such keys never
                // reach the tap detector, so keys this app sends cannot open the list.
                bool injected = (k.flags & Native.LLKHF_INJECTED) != 0;
                int msg = wParam.ToInt32();
                bool down = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
                bool up = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
                // 送り込まれたキーは数えない（試し版だけは数える）
                string tap = (injected && !TestMode) ? null : taps.Feed((int)k.vkCode, down, up, Environment.TickCount);
                if (tap != null)
                {
                    string target = hotkeys.TargetOf(tap);
                    // The list opens for a tap mapped to a target, or for a bare left or right
                    // Ctrl tap with no target; BeginInvoke lets the hook return at once.
                    if (target != null || tap == TapDetector.LCtrl || tap == TapDetector.RCtrl)
                        host.BeginInvoke(new Action(() => ShowList(atMouse: false, target: target)));
                }
            }
            return Native.CallNextHookEx(hook, code, wParam, lParam);
        }

        void ShowList(bool atMouse, string target = null)
        {
            // Opens the key first if needed, and shows nothing if the user leaves it locked.
            if (master == null) { AskUnlock("一覧を出す前に、鍵を開けます。"); if (master == null) return; }
            // Captured before the list takes focus, so the paste goes back to this window.
            prevWindow = Native.GetForegroundWindow();
            int x, y;
            // Key taps place the list at the caret of the previous window; tray opens, or a failed
            // caret lookup, use the mouse position.
            if (atMouse || !Native.CaretPos(prevWindow, out x, out y))
            { var p = Cursor.Position; x = p.X; y = p.Y; }
            listForm.OpenTarget(target);
            listForm.SetItems(store.Visible());
            listForm.ShowAt(x, y);
        }

        void PasteItem(Item it)
        {
            PutOnClipboard(it, true);
        }

        /// <summary>もう1台の PC でコピーしたばかりの履歴を、この PC でもそのまま貼れるように入れる。
        /// まだ入れていない物だけに触れる（自分の PC のコピーを奪わない）。1分より古い物は入れない</summary>
        void FollowOtherPc()
        {
            // Picks the newest history item from another PC that is newer than followedUpTo and
            // less than 60000 ms old. With followedUpTo at 1000, other-PC items at 1500 and 1800,
            // and now at 50000, the item at 1800 is chosen and followedUpTo becomes 1800, so 1500
            // is never pushed later.
            if (master == null) return;
            try
            {
                string me = store.PcName;
                var last = store.Visible()
                    .Where(i => i.kind == "history" && i.pc != me && i.updated > followedUpTo
                                && Store.Now() - i.updated < 60000)
                    .OrderByDescending(i => i.updated).FirstOrDefault();
                if (last == null) return;
                // Advanced before the clipboard write, so a failed write is not retried on the
                // next sync.
                followedUpTo = last.updated;
                var data = new DataObject();
                if (last.IsImage) data.SetImage(Image.FromStream(new MemoryStream(Convert.FromBase64String(last.image))));
                else data.SetText(last.text ?? "", TextDataFormat.UnicodeText);
                // Tries run from 0 to 6 with 60 ms pauses; the seventh failure throws and is
                // logged by the outer catch. The write comes from this process, so OnClipboard
                // does not record it again.
                for (int tries = 0; ; tries++)
                {
                    try { Clipboard.SetDataObject(data, true); break; }
                    catch (ExternalException) { if (tries > 5) throw; Thread.Sleep(60); }
                }
                Log.Write("もう1台（" + last.pc + "）のコピーをクリップボードに入れた");
            }
            catch (Exception e) { Log.Write("もう1台のコピーを入れられなかった：" + e.GetType().Name); }
        }

        void PutOnClipboard(Item it, bool paste)
        {
            // The list is hidden first, so focus can go back to prevWindow.
            listForm.Hide();
            Log.Write((paste ? "貼る：" : "コピーした：") + (it.IsSnippet ? "定型文" : "履歴") + (it.IsImage ? "の画像" : "（" + (it.text ?? "").Length + " 文字）"));
            try
            {
                DataObject data = new DataObject();
                if (it.IsImage)
                {
                    data.SetImage(Image.FromStream(new MemoryStream(Convert.FromBase64String(it.image))));
                }
                else data.SetText(it.text ?? "", TextDataFormat.UnicodeText);

                // Secret items carry the monitor-exclude marker and DWORD 0 for both the history
                // and the cloud-clipboard formats.
                if (it.secret)
                {
                    data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[1]));
                    data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
                    data.SetData(FmtCloud, new MemoryStream(BitConverter.GetBytes(0)));   // クラウドのクリップボードにも上げさせない
                }
                // Gives up to 7 attempts, the same pattern as FollowOtherPc.
                for (int tries = 0; ; tries++)
                {
                    try { Clipboard.SetDataObject(data, true); break; }
                    catch (ExternalException) { if (tries > 5) throw; Thread.Sleep(60); }   // ふさがっていたら少し待つ
                }
                // History items are stored again after use; snippets are not, and nothing is
                // stored while locked.
                if (!it.IsSnippet && master != null) store.Put(it);
                Native.ForceForeground(prevWindow);
                if (paste)
                {
                    // フォーカスを渡す いとまを わずかに取る
                    var t = new System.Windows.Forms.Timer { Interval = 90 };
                    t.Tick += (s, e) => { t.Stop(); t.Dispose(); Native.SendCtrlV(); };
                    t.Start();
                }
                if (it.secret)
                {
                    // 30秒たったら、自分が入れた物のままなら消す。ほかが入れた物なら触れない
                    var t = new System.Windows.Forms.Timer { Interval = 30000 };
                    string mine = it.text;
                    t.Tick += (s, e) => { t.Stop(); t.Dispose(); try { if (Clipboard.ContainsText() && Clipboard.GetText() == mine) Clipboard.Clear(); } catch { } };
                    t.Start();
                }
            }
            catch (Exception e) { Log.Write("貼れなかった：" + e.GetType().Name); }
        }

        // ---- 定型文 ----

        /// <summary>定型文にする／直す。一覧の ＋と、トレイの メニューから。保存したら true を返す</summary>
        public bool SaveSnippet(Item src)
        {
            // Returns false while locked; the finally block still runs after a cancelled form.
            if (master == null) return false;
            listForm.Busy = true;                                 // 書いている最中に、下で一覧が消えないように
            try
            {
                // Existing snippet folders, offered as choices in the form.
                var existing = store.Visible()
                    .Where(i => i.IsSnippet && !String.IsNullOrEmpty(i.folder))
                    .Select(i => i.folder).ToList();          // いまある分類
                // A history source is copied into a new Item, so the history entry stays as it is;
                // a snippet is edited in place.
                var work = src.IsSnippet ? src : new Item { text = src.text, image = src.image, w = src.w, h = src.h };
                using (var f = new SnippetForm(work, existing))
                {
                    f.Text = src.IsSnippet ? "定型文の内容を変える" : "定型文にする";
                    if (f.ShowDialog() != DialogResult.OK) return false;
                    f.Apply(work);
                }
                store.Put(work);
                tray.ShowBalloonTip(2500, "ずんだコピペ", "定型文に保存しました：" + work.name, ToolTipIcon.Info);
                return true;
            }
            finally
            {
                listForm.Busy = false;
                // Refreshes and re-activates the list only if it is still showing.
                if (listForm.Visible) { listForm.SetItems(store.Visible()); listForm.Activate(); }
            }
        }

        void DeleteItem(Item it)
        {
            // Only snippets ask for confirmation; history items are deleted straight away.
            if (it.IsSnippet)
            {
                // Busy is held while the message box is up, the same as in SaveSnippet.
                listForm.Busy = true;
                bool yes = MessageBox.Show("定型文「" + it.name + "」を消しますか？（もう片方の PC からも消えます）",
                    "ずんだコピペ", MessageBoxButtons.YesNo) == DialogResult.Yes;
                listForm.Busy = false;
                if (!yes) { listForm.Activate(); return; }
            }
            store.Delete(it.id);
            listForm.SetItems(store.Visible());
            listForm.Activate();
        }

        void SaveClipboardAsSnippet()
        {
            if (master == null) { AskUnlock("定型文にする前に、鍵を開けます。"); if (master == null) return; }
            string text = null;
            // Only text is taken; an image on the clipboard, or a read that throws, ends at the
            // "nothing copied" message.
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); }
            catch { }
            if (String.IsNullOrEmpty(text)) { MessageBox.Show("いまコピーしている文字がありません。", "ずんだコピペ"); return; }
            SaveSnippet(new Item { text = text });
        }

        /// <summary>直す画面（Chrome の拡張）からの頼み。パイプの向こうから来る</summary>
        Dictionary<string, object> OnRequest(Dictionary<string, object> req)
        {
            var ans = new Dictionary<string, object>();
            // A missing op becomes an empty string and gets the unknown-request error once the key
            // is open.
            object op0; string op = req.TryGetValue("op", out op0) ? Convert.ToString(op0) : "";
            // Gives null for a missing key or a null value, and the string form of anything else.
            Func<string, string> Arg = k => { object v; return req.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; };
            // The one op allowed while locked; the answer reports whether the prompt opened the
            // key.
            if (op == "unlock")
            {
                AskUnlock("Chrome の直す画面から、鍵を開けます。");
                ans["locked"] = master == null; return ans;
            }
            // While locked, every other op answers only locked=true.
            if (master == null) { ans["locked"] = true; return ans; }
            switch (op)
            {
                case "status": ans["locked"] = false; break;
                case "list":
                    // Lists only snippets, and leaves the text null for secret and image items.
                    ans["items"] = store.Visible().Where(i => i.IsSnippet).Select(i => new Dictionary<string, object>
                    {
                        { "id", i.id }, { "name", i.name }, { "folder", i.folder }, { "secret", i.secret }, { "image", i.IsImage },
                        { "text", i.secret || i.IsImage ? null : i.text },   // 伏せ字にした パスワードは 本文を出さない
                    }).ToList();
                    break;
                case "reveal":
                    // Reveal looks up any item by id, including secret ones, and logs each reveal.
                    var hit = store.Get(Arg("itemId"));
                    if (hit == null) ans["error"] = "見つかりません";
                    else { Log.Write("直す画面で中身を見せた（1件）"); ans["text"] = hit.text; }
                    break;
                case "put":
                    string id = Arg("itemId");
                    // An empty id creates a new snippet; a missing id answers with an error.
                    Item it = String.IsNullOrEmpty(id) ? new Item { kind = "snippet" } : store.Get(id);
                    if (it == null) { ans["error"] = "見つかりません（もう片方の PC で消されたかもしれません）"; break; }
                    it.kind = "snippet";
                    it.name = (Arg("name") ?? "").Trim();
                    it.folder = (Arg("folder") ?? "").Trim();
                    if (it.folder.Length == 0) it.folder = "よく使う";
                    // Secret is set only when the request holds a real bool true; any other value
                    // clears it.
                    it.secret = req.ContainsKey("secret") && req["secret"] is bool && (bool)req["secret"];
                    var tx = Arg("text"); if (tx != null && !it.IsImage) it.text = tx;   // 画像の定型文は 文字に変えない
                    if (it.name.Length == 0) { ans["error"] = "名前を入れてください"; break; }
                    store.Put(it);
                    ans["itemId"] = it.id;
                    break;
                // Answers ok=true whatever the store did with the id.
                case "delete": store.Delete(Arg("itemId")); ans["ok"] = true; break;
                default: ans["error"] = "知らない頼み"; break;
            }
            return ans;
        }

        // ---- Clibor から ----

        void ImportClibor() { ImportClibor(null); }

        /// <summary>Clibor から書き出した CSV がデスクトップかダウンロードに置いてあれば、取り込むか聞く</summary>
        void OfferCliborCsv()
        {
            OfferCliborCsv(false);
        }

        /// <summary>見つけて尋ねたら true。ボタンから押されたときは、この起動で もう尋ねていても もう一度見る</summary>
        bool OfferCliborCsv(bool fromButton)
        {
            // Never offered while locked or in test mode.
            if (master == null || TestMode) return false;
            if (!fromButton && offeredClibor) return false;     // 自動では この起動で1回だけ
            // Set even when nothing is found, so the automatic scan runs once per launch.
            offeredClibor = true;                              // 問うのは1度（聞き直すのは次の起動のとき）
            var where = new List<string>();
            var roots = new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
            foreach (var r in roots)
            {
                // Only files directly in the desktop and Downloads folders that match the CSV name
                // pattern are found.
                try { if (System.IO.Directory.Exists(r)) where.AddRange(System.IO.Directory.GetFiles(r, "clibor*.csv")); }
                catch { }
            }
            // False when nothing is found, so the import button falls back to the file dialog.
            if (where.Count == 0) return false;
            var msg = "Clibor から書き出した定型文が見つかりました：\r\n" + string.Join("\r\n", where.Select(System.IO.Path.GetFileName))
                + "\r\n\r\nずんだコピペに取り込みますか？";
            if (MessageBox.Show(msg, "ずんだコピペ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                ImportClibor(where.ToArray());
            // True once the question was asked, even if the user said No.
            return true;
        }

        void ImportClibor(string[] files)
        {
            // Opens the key first if needed; a null file list means the file dialog asks for
            // files.
            if (master == null) { AskUnlock("取り込む前に、鍵を開けます。"); if (master == null) return; }
            if (files == null)
            {
                using (var dlg = new OpenFileDialog
                {
                    Title = "Clibor で書き出した定型文の CSV を選ぶ（いくつでも）",
                    Filter = "Clibor の定型文（CSV）|*.csv;*.txt|すべてのファイル|*.*",
                    Multiselect = true,
                })
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    files = dlg.FileNames;
                }
            }
            // 同じ文は 置かない
            var have = new HashSet<string>(store.Visible().Where(i => i.IsSnippet).Select(i => i.text ?? ""));
            int added = 0, dup = 0, skip = 0, secrets = 0;
            var report = new List<string>();
            var read = new List<string>();
            foreach (var f in files)
            {
                Import.Result r;
                // A file that fails to parse is reported and skipped, and stays out of read, so it
                // is never wiped.
                try { r = Import.Clibor(f); }
                catch (Exception e)
                {
                    MessageBox.Show(System.IO.Path.GetFileName(f) + " を読めませんでした：" + e.Message, "ずんだコピペ");
                    continue;
                }
                report.Add(System.IO.Path.GetFileName(f) + "：" + r.Items.Count + " 件（" + r.Shape + "）");
                read.Add(f);
                skip += r.Skipped;
                foreach (var it in r.Items)
                {
                    if (have.Contains(it.text)) { dup++; continue; }
                    store.Put(it); have.Add(it.text); added++;
                    if (it.secret) secrets++;
                }
            }
            Log.Write("Clibor から取り込んだ " + added + " 件（同じ物 " + dup + "・空 " + skip + "）");
            var msg = "Clibor の定型文を " + added + " 件取り込みました（フォルダは「Clibor：グループ名」）。\r\n"
                    + "パスワードらしい " + secrets + " 件は、一覧で ●●● と出します（Chrome の直す画面で外せます）。\r\n"
                    + (dup > 0 ? "すでにある物 " + dup + " 件は飛ばしました。\r\n" : "")
                    + "\r\n" + string.Join("\r\n", report) +
                    "\r\n\r\n取り込みが済んだので、書き出した CSV（パスワードが平文のまま入っています）を消しますか？" +
                    "\r\n（もう片方の PC へは、ずんだコピペが暗号のまま届けます）";
            // Only files that were read are wiped, and only after the user says Yes.
            if (MessageBox.Show(msg, "ずんだコピペ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                foreach (var f in read) Wipe(f);
                MessageBox.Show("書き出した CSV を消しました。", "ずんだコピペ");
            }
        }

        /// <summary>0 で1度上書きしてから 消す（平文がディスクに残らないように）</summary>
        static void Wipe(string f)
        {
            try
            {
                // Overwrites with zeros in chunks of up to 1 MiB: a 2.5 MiB file takes writes of 1
                // MiB, 1 MiB and 0.5 MiB. An empty file writes nothing and is just deleted.
                long len = new FileInfo(f).Length;
                using (var fs = new FileStream(f, FileMode.Open, FileAccess.Write))
                {
                    var buf = new byte[Math.Min(len, 1 << 20)];
                    for (long left = len; left > 0;)
                    {
                        int n = (int)Math.Min(buf.Length, left);
                        fs.Write(buf, 0, n); left -= n;
                    }
                }
                File.Delete(f);
            }
            catch (Exception e) { Log.Write("CSV を消せなかった：" + e.GetType().Name); }
        }

        void ImportClipnote()
        {
            if (master == null) { AskUnlock("取り込む前に、鍵を開けます。"); if (master == null) return; }
            var me = System.Environment.UserName;
            // The default folder is built from the user name; if it does not exist, the user picks
            // one.
            var dir = "D:\\clipnote\\" + me + "\\clipsave";
            if (!Directory.Exists(dir))
            {
                using (var d = new FolderBrowserDialog { Description = "clipnote の clipsave フォルダ（SAVE0001.cln などがある所）を選んでください。" })
                {
                    if (d.ShowDialog() != DialogResult.OK) return;
                    dir = d.SelectedPath;
                }
            }
            var r = Import.Clipnote(dir);
            // Same duplicate rule as the CSV import: exact text against existing snippets and this
            // run's additions.
            var have = new HashSet<string>(store.Visible().Where(i => i.IsSnippet).Select(i => i.text ?? ""));
            int added = 0, dup = 0, secrets = 0;
            foreach (var it in r.Items)
            {
                if (have.Contains(it.text)) { dup++; continue; }       // 同じ文は置かない（いま ある物の上に 重ねない）
                store.Put(it); have.Add(it.text); added++;
                if (it.secret) secrets++;
            }
            Log.Write("clipnote から取り込んだ " + added + " 件（同じ物 " + dup + "・読めない " + r.Skipped + "）");
            MessageBox.Show("clipnote の定型文を " + added + " 件取り込みました（フォルダ「clipnote から」）。\r\n"
                + "そのうちパスワードらしい " + secrets + " 件は、一覧で ●●● と出します（定型文を直す画面で外せます）。\r\n"
                + (dup > 0 ? "すでにある物 " + dup + " 件は飛ばしました。\r\n" : "")
                + (r.Skipped > 0 ? "読めなかった物 " + r.Skipped + " 件。\r\n" : ""),
                "ずんだコピペ");
        }

        void BuildMenu()
        {
            var m = tray.ContextMenuStrip;
            // Items are cleared and re-added on each open, so the entries shown reflect the
            // current state.
            m.Items.Clear();
            m.Items.Add("一覧を出す", null, (s, e) => ShowList(atMouse: true));
            m.Items.Add("いまコピーしている物を定型文に", null, (s, e) => SaveClipboardAsSnippet());
            m.Items.Add(new ToolStripSeparator());
            // Shows unlock or lock depending on master.
            if (master == null) m.Items.Add("鍵を開ける", null, (s, e) => AskUnlock("鍵を開けます。"));
            else m.Items.Add("鍵を閉じる", null, (s, e) => Lock("トレイから"));
            m.Items.Add("もう1台に鍵を渡す（番号を出す）", null, (s, e) => GiveHandoff());
            m.Items.Add("もう1台から番号で受け取る", null, (s, e) => ReceiveHandoff());
            m.Items.Add("鍵の控えを USB に書き出す", null, (s, e) => ExportBackup());
            m.Items.Add("clipnote の定型文を取り込む", null, (s, e) => ImportClipnote());
            m.Items.Add("Clibor の定型文を取り込む（書き出した CSV）", null, (s, e) => ImportClibor());
            // 同期の申し込み
            if (Sync != null && master != null && Sync.NeedLicense)
                m.Items.Add("申し込む・この PC をつなぐ（最初の1か月無料）", null, (s, e) => LinkPc());
            if (Sync != null)
                m.Items.Add("支払いと解約", null, (s, e) => OpenUrl(Worker + "/billing"));
            var status = Sync != null ? Sync.Status : "同期：まだつないでいません";
            // Status and version are shown as disabled items.
            var info = new ToolStripMenuItem(status) { Enabled = false };
            m.Items.Add(info);
            m.Items.Add(new ToolStripMenuItem("版 " + Clipbook.Setup.Version) { Enabled = false });
            m.Items.Add(new ToolStripSeparator());
            // 入れた場所から動いているときだけ、消す を出す
            if (!TestMode && Clipbook.Setup.IsInstalled(Application.ExecutablePath, Clipbook.Setup.InstallDir))
                m.Items.Add("この PC から消す", null, (s, e) =>
                {
                    try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--uninstall") { UseShellExecute = false }); }
                    catch (Exception ex) { MessageBox.Show("消す画面を出せませんでした：" + ex.Message, "ずんだコピペ"); }
                });
            m.Items.Add("終わる", null, (s, e) => Quit());
        }

        /// <summary>
        /// Locks first so the store closes, then removes the hook and the clipboard listener, hides
        /// the icon, and stops sync, the updater and the pipe before ExitThread ends the main
        /// message loop; the hook thread is a background thread.
        /// </summary>
        void Quit()
        {
            Lock("終わる");
            if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
            Native.RemoveClipboardFormatListener(host.Handle);
            tray.Visible = false;
            if (Sync != null) Sync.Stop();
            if (updateTimer != null) updateTimer.Dispose();
            if (pipe != null) pipe.Stop();
            ExitThread();
        }

        /// <summary>
        /// Draws a 32×32 filled circle in the accent colour with a white glyph centred by
        /// MeasureString: the left edge is (32 - width) / 2, and the top is worked out the same way
        /// from the height.
        /// </summary>
        static Icon MakeIcon()
        {
            using (var b = new Bitmap(32, 32))
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var br = new SolidBrush(Ui.Accent)) g.FillEllipse(br, 1, 1, 30, 30);
                using (var f = new Font("Yu Gothic UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var w = new SolidBrush(Color.White))
                {
                    var sz = g.MeasureString("ず", f);
                    g.DrawString("ず", f, w, (32 - sz.Width) / 2, (32 - sz.Height) / 2);
                }
                return Icon.FromHandle(b.GetHicon());
            }
        }
    }
}
