/*
 * Runs an end-to-end self-check of the program's parts against a scratch directory and prints one
 * ok or FAIL line per check. Run returns 0 when every check passed, 1 otherwise, and 2 if the
 * directory lies under the per-user application data folder. After wiping and recreating the
 * directory, Run tries these parts in turn: sealing, the key store, the code-based key handoff,
 * two local stores merged by copying files, history limits, tap detection, shortcut binding, the
 * list window, two importers, cloud sync through the in-memory FakeCloud, and install, update and
 * uninstall. Check adds to the shared static counter fails, which Run reads at the end, and Throws
 * and ThrowsAny wrap Check for calls that are expected to fail. Later sections reuse the master
 * key made in the key-store section, so the sections must run in this order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Clipbook
{
    /// <summary>流れを終わりまで動かして通るか見る。</summary>
    static class SelfTest
    {
        /// <summary>
        /// Failures for the whole run; only Check raises it, and Run turns it into the exit code.
        /// </summary>
        static int fails;
        /// <summary>
        /// Prints a fixed-width "ok" or "FAIL" prefix before the label, so the results line up in
        /// the console.
        /// </summary>
        static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "  ok   " : "  FAIL ") + what);
            if (!ok) fails++;
        }
        /// <summary>
        /// Passes if the action throws any exception at all; if the action returns normally, the
        /// check fails.
        /// </summary>
        static void ThrowsAny(Action a, string what)
        {
            try { a(); Check(false, what); } catch (Exception) { Check(true, what); }
        }
        /// <summary>
        /// Stricter than ThrowsAny: only a BoxException counts as a pass. Any other exception
        /// fails, and its type name is added to the label so the wrong kind shows in the output.
        /// </summary>
        static void Throws(Action a, string what)
        {
            try { a(); Check(false, what); }
            catch (BoxException) { Check(true, what); }
            catch (Exception e) { Check(false, what + "（" + e.GetType().Name + "）"); }
        }

        /// <summary>
        /// The directory argument may be relative; it is resolved before any guard or deletion uses
        /// it.
        /// </summary>
        public static int Run(string dir)
        {
            // Swaps console output for a UTF-8 writer with no BOM and with AutoFlush, so the
            // Japanese labels print intact and each result appears at once.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            // The guard below compares path prefixes, so it needs the full path; a relative path
            // would never match the real folder.
            dir = Path.GetFullPath(dir);
            // 本物の置き場では試さない
            string real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipbook");
            // Ordinal, case-insensitive prefix match, because Windows paths ignore case; a hit
            // stops the run before anything is deleted.
            if (dir.StartsWith(real, StringComparison.OrdinalIgnoreCase))
            { Console.WriteLine("本物の置き場では試験しない"); return 2; }
            // Every file is reset to Normal attributes first, because a recursive Directory.Delete
            // throws on a read-only file left by an earlier run.
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
            // Assigns the scratch directory to Log.Dir before any component is created.
            Log.Dir = dir;

            Console.WriteLine("■ 暗号");
            // A fresh random key of Box.KeyLen bytes; the plaintext mixes ASCII and Japanese text
            // so multi-byte UTF-8 goes through the round trip.
            var key = Box.RandomBytes(Box.KeyLen);
            var plain = Encoding.UTF8.GetBytes("TEST-SECRET-ずんだ-1234");
            var sealedB = Box.Seal(key, plain);
            Check(Encoding.UTF8.GetString(Box.Open(key, sealedB)) == "TEST-SECRET-ずんだ-1234", "往復で戻る");
            // Contains searches for both the UTF-8 and the UTF-16 form of the text, so neither
            // encoding may appear in the sealed bytes.
            Check(!Contains(sealedB, "TEST-SECRET-ずんだ-1234"), "暗号の中に平文が無い");
            // Flips the lowest bit of byte 30 in a copy. The sealed output must be at least 31
            // bytes long; otherwise the indexer throws here, before any check runs.
            var tampered = (byte[])sealedB.Clone(); tampered[30] ^= 1;
            // Both opens must fail with BoxException in particular; a different exception type
            // counts as a failure.
            Throws(() => Box.Open(key, tampered), "書き換えたらはじく");
            Throws(() => Box.Open(Box.RandomBytes(Box.KeyLen), sealedB), "別の鍵ではじく");

            Console.WriteLine("■ 鍵の箱");
            // Each KeyStore is tied to its own folder, so pc1 and the stores made later stand for
            // separate machines.
            var ks1 = new KeyStore(Path.Combine(dir, "pc1"));
            // Create returns the master key. Every later section (handoff, stores, sync) reuses
            // this same array.
            var master = ks1.Create("test-password-ずんだ");
            Check(ks1.Unlock("test-password-ずんだ").SequenceEqual(master), "同じパスワードで開く");
            Throws(() => ks1.Unlock("wrong"), "違うパスワードでは開かない");
            // After Rewrap the new password must open the store and the old one must not; the raw
            // key.box file is also searched for the current password's text.
            ks1.Rewrap("test-password-ずんだ", "test-password-2");
            Check(ks1.Unlock("test-password-2").SequenceEqual(master), "包み直したら新しいパスワードで開く");
            Throws(() => ks1.Unlock("test-password-ずんだ"), "包み直したら古いパスワードでは開かない");
            string backup = Path.Combine(dir, "usb"); Directory.CreateDirectory(backup);
            // ExportBackup returns the path of the file it wrote. ImportBackup is given a
            // password, and afterwards ks2 unlocks with that same password.
            string path = KeyStore.ExportBackup(master, backup);
            var ks2 = new KeyStore(Path.Combine(dir, "pc2"));
            Check(ks2.ImportBackup(path, "test-password-ずんだ").SequenceEqual(master), "控えから取り込むと同じ鍵");
            Check(ks2.Unlock("test-password-ずんだ").SequenceEqual(master), "取り込んだ PC で開く");
            // Reads the raw key.box bytes, so the password check looks at exactly what is stored
            // on disk.
            var pc1KeyFile = File.ReadAllBytes(Path.Combine(dir, "pc1", "key.box"));
            Check(!Contains(pc1KeyFile, "test-password-2"), "鍵の箱にパスワードが残っていない");
            // パスワードなしで開く入口
            Check(ks1.TryAuto() == null, "まだ一度も開けていなければ自動では開かない");
            // Before SaveAuto, TryAuto must return null. Once SaveAuto has run, TryAuto must give
            // back the same key on repeated calls.
            ks1.SaveAuto(master);
            Check(ks1.TryAuto() != null && ks1.TryAuto().SequenceEqual(master), "一度開けたら、次からパスワードなしで開く");

            // ---- 置き場の渡しと2台での足し合わせ（手元の倉庫を2個並べて見る）----
            string hrepo = Path.Combine(dir, "handoff-repo");
            {
                // A fresh random handoff code; its form is checked before it is used.
                string code = Handoff.NewCode();
                // The code must be 20 characters, contain no hyphen and come back unchanged from
                // Normalize, so the code as shown can be typed straight back in.
                Check(code.Length == 20 && code.IndexOf('-') < 0 && Handoff.Normalize(code) == code, "番号は「-」なしの20文字＝出た物をそのまま打てる（" + code + " の形・" + code.Length + " 文字）");
                Handoff.Write(hrepo, master, code);
                // The stored file must contain neither the Base64 text of the master key nor its
                // raw bytes.
                Check(!Contains(File.ReadAllBytes(Handoff.PathIn(hrepo)), Convert.ToBase64String(master)) && !ContainsBytes(File.ReadAllBytes(Handoff.PathIn(hrepo)), master), "倉庫に置く物に鍵そのものが無い");
                Check(Handoff.Read(hrepo, code).SequenceEqual(master), "同じ番号で受け取ると同じ鍵");
                // Example: the code lowercased, with a space inserted after the tenth character
                // and spaces around it. Read must normalize all of that back to the original 20
                // characters.
                Check(Handoff.Read(hrepo, " " + code.ToLowerInvariant().Insert(10, " ") + " ").SequenceEqual(master), "小文字・空白で打っても受け取れる");
                // Inserts at 15, then 10, then 5, working from the back so that no insert shifts a
                // later position. The result is four 5-character groups joined by hyphens, 23
                // characters in all.
                Check(Handoff.Read(hrepo, code.Insert(15, "-").Insert(10, "-").Insert(5, "-")).SequenceEqual(master), "前の版の形（5文字ずつ「-」）で打っても受け取れる");
                // A different random code must be rejected with a BoxException, not with some
                // other error.
                Throws(() => Handoff.Read(hrepo, Handoff.NewCode()), "違う番号では受け取れない");
                var ks3 = new KeyStore(Path.Combine(dir, "pc3"));
                // The key received through the handoff is imported under a password, and that
                // password must then unlock pc3.
                Check(ks3.ImportMaster(Handoff.Read(hrepo, code), "test-password-ずんだ").SequenceEqual(master)
                      && ks3.Unlock("test-password-ずんだ").SequenceEqual(master), "受け取った PC でパスワードで開く");
            }

            Console.WriteLine("■ 2台の足し合わせ");
            // Two stores with different PC names stand for two machines that share item files.
            string pcA = Path.Combine(dir, "A"), pcB = Path.Combine(dir, "B");
            // Each store gets its own copy of master, so anything a store does to its array cannot
            // touch master or the other store.
            var a = new Store(pcA, "PCA"); a.Open((byte[])master.Clone());
            var b = new Store(pcB, "PCB"); b.Open((byte[])master.Clone());
            // Marked secret and holding the test plaintext; a later check makes sure this text
            // never appears in any file under pcA.
            var item = new Item { kind = "snippet", name = "メール", folder = "よく使う", text = "TEST-SECRET-ずんだ-1234", secret = true };
            a.Put(item);
            // CopyAll copies only the .cbk files the target lacks, so it acts as a one-way shared
            // folder. Reload then makes B read them.
            CopyAll(pcA, pcB);
            b.Reload();
            Check(b.Get(item.id) != null && b.Get(item.id).text == "TEST-SECRET-ずんだ-1234", "A で足した定型文が B に出る");
            // 同じ物を両方で直す → 新しい方が残り、古い方は消える
            var drift = a.Get(item.id); drift.text = "A-edit"; a.Put(drift);
            // The 5 ms pause separates the two edits in time, so B's edit is the newer one that
            // the check expects to win.
            System.Threading.Thread.Sleep(5);
            var driftB = b.Get(item.id); driftB.text = "B-edit-newer"; b.Put(driftB);
            // Copying both ways leaves both folders with every file; after Reload each store must
            // settle on the same winning version.
            CopyAll(pcA, pcB); CopyAll(pcB, pcA); // 置き場での入れ替え（クラウドの代わり）
            a.Reload(); b.Reload();
            Check(a.Get(item.id).text == "B-edit-newer" && b.Get(item.id).text == "B-edit-newer",
                  "同じ1件を2台で直すと新しい方が残る");
            // Item files are named with the id followed by an underscore. Exactly one match in A
            // means the losing version's file was removed after the merge.
            Check(Directory.GetFiles(pcA, item.id + "_*").Length == 1, "負けた版のファイルは片づく");
            // 別の物を両方で足す → 両方残る
            var x = new Item { kind = "snippet", name = "別", text = "x" }; a.Put(x);
            // x and y are new items added on different machines, so neither conflicts and both
            // must survive the two-way copy.
            var y = new Item { kind = "snippet", name = "別2", text = "y" }; b.Put(y);
            // Two-way copy, then Reload on both stores, the same pattern as the conflict case
            // above.
            CopyAll(pcA, pcB); CopyAll(pcB, pcA); a.Reload(); b.Reload();
            Check(a.Get(y.id) != null && b.Get(x.id) != null, "別の物を2台で足すと両方残る");
            // 消したものは消えたまま（もう片方に残った古い版で戻らない）
            a.Delete(x.id); CopyAll(pcA, pcB); b.Reload();
            // CopyAll never deletes files, so B can learn of the deletion only from a file that A
            // wrote.
            Check(b.Get(x.id) == null, "A で消すと B でも消える");

            Console.WriteLine("■ 履歴");
            // Adds 305 history entries; the check expects exactly 300 to stay visible, so the
            // store keeps no more than 300.
            for (int i = 0; i < 305; i++) a.AddHistory("hist-" + i, null, 0, 0);
            Check(a.Visible().Count(i => i.kind == "history") == 300, "履歴は上限で止まる");
            // The same text is added twice in a row; only one visible entry may hold it.
            a.AddHistory("hist-dup", null, 0, 0); a.AddHistory("hist-dup", null, 0, 0);
            Check(a.Visible().Count(i => i.text == "hist-dup") == 1, "同じ物は重ならない");
            // 置き場に平文が残っていない
            Check(!AnyFileContains(pcA, "TEST-SECRET-ずんだ-1234") && !AnyFileContains(pcA, "hist-dup"), "置き場のどのファイルにも平文が無い");

            // Taps feeds left Ctrl events; each case is a timed sequence, and the check asks
            // whether any Feed call reported a tap.
            Console.WriteLine("■ Ctrl を2回");
            // d=Ctrl を押す・u=Ctrl を離す・それ以外=別のキー。後ろの数字は時刻（ms）。
            Check(Taps(new[] { "d0", "u30", "d150", "u180" }), "2回トンと押すと出る");
            // A single press and release must not fire.
            Check(!Taps(new[] { "d0", "u30" }), "1回では出ない");
            // Another key pressed while Ctrl is held (as in Ctrl+C) spoils that press, so the
            // second tap alone does not fire.
            Check(!Taps(new[] { "d0", "x40", "u60", "d150", "u180" }), "Ctrl+C（ほかのキーと組む）のあとでは出ない");
            // The 570 ms gap between the first release and the second press is too long, while the
            // 120 ms gap in the passing case is short enough.
            Check(!Taps(new[] { "d0", "u30", "d600", "u630" }), "間が空きすぎると出ない");
            // A first press held for 700 ms counts as a long press, not a tap.
            Check(!Taps(new[] { "d0", "u700", "d750", "u780" }), "長押しのあとでは出ない");
            // Repeated key-down events with no key-up (auto-repeat while held) must not break
            // detection.
            Check(Taps(new[] { "d0", "d30", "d60", "u90", "d200", "u230" }), "押しっぱなしの繰り返しが混じっても出る");
            // Another key between the two taps resets the sequence.
            Check(!Taps(new[] { "d0", "u30", "x100", "d150", "u180" }), "1回目と2回目のあいだに別のキーなら出ない");
            {
                // Feed takes a virtual-key code, a down flag, an up flag and a time in ms, and
                // returns the detected key's name or null. 161 and 160 are the Windows codes for
                // right and left Shift, and 65 is the A key.
                var d = new TapDetector();
                d.Feed(161, true, false, 0); d.Feed(161, false, true, 30);
                d.Feed(161, true, false, 150);
                // The second release completes the double tap and names the key.
                Check(d.Feed(161, false, true, 180) == "RShift", "右Shift を2回は「右Shift」");
                d = new TapDetector();
                d.Feed(160, true, false, 0); d.Feed(160, false, true, 30);
                d.Feed(161, true, false, 150);
                // Left and right Shift are tracked separately, so one tap of each is not a double
                // tap.
                Check(d.Feed(161, false, true, 180) == null, "左Shift・右Shift と1回ずつでは出ない（左右は別）");
                // Shift を押している間に別のキー（大文字を打つ）
                d = new TapDetector();
                // A is pressed while left Shift is held, which spoils that Shift press.
                d.Feed(160, true, false, 0); d.Feed(65, true, false, 20);
                d.Feed(160, false, true, 40); d.Feed(160, true, false, 150);
                Check(d.Feed(160, false, true, 180) == null, "Shift＋A（大文字を打つ）のあとでは出ない");
            }

            {
                // Shortcuts keeps its bindings in kdir; a second instance opened on the same
                // folder later reads them back.
                string kdir = Path.Combine(dir, "keys"); Directory.CreateDirectory(kdir);
                var sc = new Shortcuts(kdir);
                // Snip turns a folder name into a target value. "hist" is the history target.
                sc.Set("RShift", Shortcuts.Snip("仕事"));
                // Binding the same key again moves it: the old target is left with no keys.
                sc.Set("RShift", "hist"); // 付け直すと前の所からは消える
                Check(sc.TargetOf("RShift") == "hist" && sc.KeysFor(Shortcuts.Snip("仕事")).Count == 0, "同じキーは1か所だけ（付け直すと前の所から移る）");
                // Binds every key in Shortcuts.All, then tries Alt. Exactly 4 bindings must remain
                // and nothing may be bound to Alt, so keys outside All are ignored.
                foreach (var k in Shortcuts.All) sc.Set(k, Shortcuts.Snip("f" + k));
                sc.Set("Alt", "hist");
                Check(sc.Count == 4 && sc.TargetOf("Alt") == null, "付けられるのは4つのキーだけ（全部で4つまで）");
                // Rename moves every key bound to the old folder target onto the new one.
                sc.Rename(Shortcuts.Snip("fLCtrl"), Shortcuts.Snip("新しい名前")); // フォルダを改名してもキーは付いていく
                // A fresh instance on the same folder must see the renamed binding, which proves
                // the rename was saved.
                Check(new Shortcuts(kdir).TargetOf("LCtrl") == Shortcuts.Snip("新しい名前"), "フォルダの名前を変えるとキーも付いていく・保存される");
            }

            // The form is disposed at the end of the using block; each case calls OpenTarget, then
            // ShowAt, then Hide.
            using (var list = new ListForm())
            {
                list.SetItems(new List<Item>());
                // The target is set before the form is shown, and the form is read for which tab
                // it opened on.
                list.OpenTarget("hist"); list.ShowAt(0, 0);
                bool hist = list.OnHistoryTab; list.Hide();
                list.OpenTarget(null); list.ShowAt(0, 0);
                bool normal = !list.OnHistoryTab; list.Hide();
                list.OpenTarget(Shortcuts.Snip("仕事")); list.ShowAt(0, 0);
                bool snip = !list.OnHistoryTab; list.Hide();
                // Only the history target opens on the history tab; a null target (plain Ctrl
                // double tap) and a folder target do not.
                Check(hist && normal && snip, "キーで履歴を指すと履歴のタブで開き、ふつうの Ctrl を2回・定型文のキーは定型文で開く");
            }

            // Builds three single-record files encoded as Shift_JIS and imports the folder they
            // sit in.
            Console.WriteLine("■ clipnote の取り込み");
            string cn = Path.Combine(dir, "clipsave"); Directory.CreateDirectory(cn);
            // Code page 932 is Shift_JIS.
            var sjis = Encoding.GetEncoding(932);
            // Fields are separated by ";;;". The check expects the part after the number and
            // semicolon to become the name, and the last field to become the text.
            File.WriteAllBytes(Path.Combine(cn, "SAVE0001.cln"), sjis.GetBytes("11111111;;;TEXTDATA;;;001;メール;;;0;;;taro@example.com"));
            File.WriteAllBytes(Path.Combine(cn, "SAVE0002.cln"), sjis.GetBytes("11111111;;;TEXTDATA;;;002;ログイン;;;0;;;Abc12345xyz"));
            // The text itself contains CRLF and ";;;". The check expects everything after the
            // fourth separator to be kept whole.
            File.WriteAllBytes(Path.Combine(cn, "SAVE0003.cln"), sjis.GetBytes("11111111;;;TEXTDATA;;;003;あいさつ;;;0;;;お世話になっております。\r\n;;;の入った文"));
            // Items come back in file order, which the index-based checks below rely on.
            var cbook = Import.Clipnote(cn);
            Check(cbook.Items.Count == 3, "3件とも読める");
            Check(cbook.Items[0].name == "メール" && cbook.Items[0].text == "taro@example.com" && !cbook.Items[0].secret,
                  "メールは印なし・ラベルが名前になる");
            // A single alphanumeric word is treated as a password and marked secret.
            Check(cbook.Items[1].secret, "英数字の1語はパスワードの印");
            Check(cbook.Items[2].text == "お世話になっております。\r\n;;;の入った文" && !cbook.Items[2].secret,
                  "中身の改行と「;;;」がそのまま残る");

            // One importer must handle CSV files with or without a header, with two or three
            // columns, and in UTF-8 or Shift_JIS.
            Console.WriteLine("■ Clibor の取り込み（CSV の形が違っても読む）");
            string cli = Path.Combine(dir, "clibor"); Directory.CreateDirectory(cli);
            // 見出しあり・UTF-8(BOM)・引用符つき
            string withHeader = Path.Combine(cli, "見出しあり.csv");
            // Has a header row and a UTF-8 BOM, and one quoted field that holds a CRLF and a
            // comma.
            File.WriteAllText(withHeader, "グループ,タイトル,定型文\r\nよく使う,メール,taro@example.com\r\nよく使う,住所,\"東京都千代田区1-1\r\n2行目, カンマ入り\"\r\n仕事,ログイン,Pass1234word\r\n", new UTF8Encoding(true));
            var c1 = Import.Clibor(withHeader);
            Check(c1.Items.Count == 3, "見出しありの3件を読む（" + c1.Shape + "）");
            // The quoted field must come back intact, and the group column becomes the folder,
            // with a fixed prefix in front of it.
            Check(c1.Items[1].text == "東京都千代田区1-1\r\n2行目, カンマ入り" && c1.Items[1].folder == "Clibor：よく使う",
                  "「…」の中の改行とカンマ・グループがフォルダに");
            // The single alphanumeric word in the third row is marked secret, and the title column
            // gives the name.
            Check(c1.Items[2].secret && c1.Items[2].name == "ログイン", "英数字の1語はパスワードの印・名前が付く");
            // 見出しなし2列・Shift_JIS
            string twoColumns = Path.Combine(cli, "仕事.csv");
            // No header and two columns (name and text), in Shift_JIS; with no group column, the
            // folder comes from the file name.
            File.WriteAllBytes(twoColumns, sjis.GetBytes("お礼,いつもお世話になっております。ありがとうございました。\r\n署名,山田 花子（コミュニティセンター）\r\n"));
            var c2 = Import.Clibor(twoColumns);
            Check(c2.Items.Count == 2 && c2.Items[0].name == "お礼" && c2.Items[0].text.StartsWith("いつも") && c2.Items[0].folder == "Clibor：仕事",
                  "見出しなし2列・Shift_JIS・フォルダはファイル名（" + c2.Shape + "）");
            // 見出しなし3列（グループ・名前・中身）
            string threeColumns = Path.Combine(cli, "まとめ.csv");
            // No header and three columns; the check expects the importer to take the first column
            // as the group because its values repeat across rows.
            File.WriteAllText(threeColumns, "仕事,あいさつ,本日はよろしくお願いいたします。どうぞよろしく。\r\n仕事,締め,以上、よろしくお願いいたします。失礼いたします。\r\n私用,住所,東京都千代田区1-1 ずんだマンション101号室\r\n私用,電話,090-0000-0000 にご連絡ください\r\n", new UTF8Encoding(false));
            var c3 = Import.Clibor(threeColumns);
            Check(c3.Items.Count == 4 && c3.Items[0].folder == "Clibor：仕事" && c3.Items[0].name == "あいさつ" && c3.Items[3].folder == "Clibor：私用", "見出しなし3列＝グループ・名前・中身を見分ける（" + c3.Shape + "）");
            // 見出しの別の言い方：「定型文グループ名」は「定型文（＝本文）」に化けないこと
            string groupHeader = Path.Combine(cli, "clibor_ct_見出し.csv");
            // The first header is a longer name that begins with the text column's header. The
            // header has four columns but each row has three.
            File.WriteAllText(groupHeader, "定型文グループ名,タイトル,定型文,順番\r\nよく使う,あいさつ,おはようございます。本日もよろしく\r\nよく使う,締め,以上です。よろしくお願いします\r\nよく使う,住所,東京都千代田区1-1\r\nよく使う,電話,090-0000-0000\r\nよく使う,署名,山田 花子\r\n", new UTF8Encoding(true));
            var c4 = Import.Clibor(groupHeader);
            // Five distinct texts prove that the body column was read, not the group column, which
            // holds the same value in every row.
            Check(c4.Items.Count == 5 && c4.Items.Select(i => i.text).Distinct().Count() == 5 && c4.Items[0].name == "あいさつ"
                  && c4.Items[0].folder == "Clibor：よく使う", "「定型文グループ名」の列を中身と取り違えない（" + c4.Shape + "）");

            Console.WriteLine("■ 同期（手元の試しの倉庫）");
            // Passes the master key on so the sync tests use the same key as the local stores.
            SyncTest(dir, master);

            Console.WriteLine("■ 配る（入れる・新しい版に入れ替える）");
            SetupTest(dir);

            // Prints a summary line: either that all checks passed or the number of failures.
            Console.WriteLine(fails == 0 ? "全部通った" : "通らなかった物：" + fails);
            // Exit code 0 when nothing failed, 1 otherwise.
            return fails == 0 ? 0 : 1;
        }

        /// <summary>2台を、クラウドの代わりの部屋（FakeCloud）につなぐ。</summary>
        class FakeCloud : ICloud
        {
            /// <summary>
            /// Rows are keyed by owner hash, "|", and item id, so owners never see each other's
            /// rows.
            /// </summary>
            public readonly Dictionary<string, CloudRow> Rows = new Dictionary<string, CloudRow>();
            /// <summary>
            /// Handoff slots: HandoffPut overwrites a slot and HandoffTake empties it.
            /// </summary>
            public readonly Dictionary<string, byte[]> Slots = new Dictionary<string, byte[]>();
            /// <summary>
            /// Owner hashes allowed through the gate; LinkClaim adds to this set.
            /// </summary>
            public readonly HashSet<string> Licensed = new HashSet<string>();
            /// <summary>
            /// A code placed here can be claimed once by LinkClaim, after which it is gone.
            /// </summary>
            public readonly HashSet<string> Offers = new HashSet<string>(); // hub が番号を渡すと置く物
            public bool Gate;               // 申し込みが済んだ持ち主だけを通すときは true
            /// <summary>申し込みをしていない持ち主はクラウドに行かない。</summary>
            void Gated(string secret) { if (Gate && !Licensed.Contains(Owner(secret))) throw new NeedLicenseException(); }
            /// <summary>
            /// Removes the code from Offers and licenses the caller's owner; a code not on offer,
            /// or one already claimed, returns false.
            /// </summary>
            public bool LinkClaim(string secret, string code)
            {
                if (!Offers.Remove(code)) return false;
                Licensed.Add(Owner(secret));
                return true;
            }
            /// <summary>
            /// Owner is the SHA-256 of the secret as hyphen-separated hex, so every key-derived
            /// secret gets its own partition.
            /// </summary>
            static string Owner(string s) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))); }
            /// <summary>
            /// One counter shared by all owners; each accepted row gets the next value, and Pull
            /// reads by it.
            /// </summary>
            long seq;
            /// <summary>
            /// Stores a row only if it is newer. Example: with ver 3 from "PCA" stored, ver 3 from
            /// "PCB" wins because "PCB" sorts after "PCA", while an equal pair or a lower ver is
            /// skipped. Returns how many rows were accepted.
            /// </summary>
            public int Push(string secret, List<CloudRow> rows)
            {
                Gated(secret);
                int n = 0; string owner = Owner(secret);
                foreach (var r in rows)
                {
                    string key = owner + "|" + r.id; CloudRow cur;
                    if (Rows.TryGetValue(key, out cur) &&
                        (r.ver < cur.ver || (r.ver == cur.ver && string.CompareOrdinal(r.pc, cur.pc) <= 0))) continue;
                    Rows[key] = new CloudRow { id = r.id, ver = r.ver, pc = r.pc, blob = r.blob, seq = ++seq };
                    n++;
                }
                return n;
            }
            /// <summary>
            /// Returns up to 500 of the owner's rows with seq above since, in seq order. last is
            /// the highest seq returned, or since unchanged when nothing is new, so the caller can
            /// page forward.
            /// </summary>
            public List<CloudRow> Pull(string secret, long since, out long last)
            {
                Gated(secret);
                string owner = Owner(secret) + "|";
                var got = Rows.Where(kv => kv.Key.StartsWith(owner) && kv.Value.seq > since)
                              .Select(kv => kv.Value).OrderBy(r => r.seq).Take(500).ToList();
                last = got.Count > 0 ? got.Max(r => r.seq) : since;
                return got;
            }
            public void HandoffPut(string slot, byte[] blob) { Slots[slot] = blob; }
            /// <summary>
            /// Takes and removes the slot's contents, so a second take of the same slot returns
            /// null.
            /// </summary>
            public byte[] HandoffTake(string slot) { byte[] b; if (!Slots.TryGetValue(slot, out b)) return null; Slots.Remove(slot); return b; }
        }

        /// <summary>
        /// Two machines with their own item folders and state files share one FakeCloud; later
        /// parts add a machine with another key and a gated cloud.
        /// </summary>
        static void SyncTest(string dir, byte[] key)
        {
            var cloud = new FakeCloud();
            string dirA = Path.Combine(dir, "cloudA", "items"), dirB = Path.Combine(dir, "cloudB", "items");
            var a = new Store(dirA, "PCA"); a.Open((byte[])key.Clone());
            var b = new Store(dirB, "PCB"); b.Open((byte[])key.Clone());
            // Each CloudSync watches its own item folder and state file and talks to the shared
            // cloud; SetKey gives it the master key.
            var syncA = new CloudSync(dirA, Path.Combine(dir, "cloudA", "state.json"), cloud, null, false); syncA.SetKey(key);
            var syncB = new CloudSync(dirB, Path.Combine(dir, "cloudB", "state.json"), cloud, null, false); syncB.SetKey(key);
            System.Threading.Thread.Sleep(300);
            // A で足した物が、置き場を通って B に届く
            var item = new Item { kind = "snippet", name = "同期", text = "sync-1" };
            a.Put(item);
            // A pushes first and then B pulls, in that order; after Reload, B's store must hold
            // the item.
            syncA.Round(); syncB.Round();
            b.Reload();
            Check(b.Get(item.id) != null && b.Get(item.id).text == "sync-1", "A の定型文が置き場を通って B に届く");
            // B で足した物が、A にも届く
            var item2 = new Item { kind = "snippet", name = "B から", text = "sync-2" };
            b.Put(item2);
            syncB.Round(); syncA.Round();
            a.Reload();
            Check(a.Get(item2.id) != null, "B の定型文が A に届く");
            // 同じ物を A で直す → 置いていった古い版は消える（散らからない）
            item.text = "sync-1 直した"; a.Put(item);
            syncA.Round(); syncB.Round();
            b.Reload();
            // Only one version file for the edited item may remain in B's folder after the sync.
            Check(b.Get(item.id).text == "sync-1 直した" && Directory.GetFiles(dirB, item.id + "_*.cbk").Length == 1, "直した版が届き、古い版は残らない");
            // 消した物は消えたまま（もう片方で戻らない）
            a.Delete(item2.id);
            syncA.Round(); syncB.Round();
            b.Reload();
            Check(b.Get(item2.id) == null, "消した物はもう片方でも消える");
            // 置き場には暗号になった物しか行かない
            Check(!cloud.Rows.Values.Any(r => r.blob != null && Contains(r.blob, "sync-")), "置き場に平文が無い");
            // 持ち主が違う PC にはつながらない
            var syncC = new CloudSync(Path.Combine(dir, "cloudC", "items"), Path.Combine(dir, "cloudC", "state.json"), cloud, null, false);
            syncC.SetKey(Box.RandomBytes(Box.KeyLen));
            System.Threading.Thread.Sleep(300);
            syncC.Round();
            Check(Directory.GetFiles(Path.Combine(dir, "cloudC", "items"), "*.cbk").Length == 0, "違う鍵の PC には何も届かない（持ち主が別）");
            // 手元が空に見えても、置き場の中身は消さない
            int before = cloud.Rows.Values.Count(r => r.blob != null);
            string aside = Path.Combine(dir, "hidden-items");
            Directory.Move(dirA, aside); Directory.CreateDirectory(dirA);
            syncA.Round();
            int after = cloud.Rows.Values.Count(r => r.blob != null);
            Check(before > 0 && after == before, "空に見えても置き場の中身は消さない（" + before + "→" + after + "）");
            Directory.Delete(dirA, true); Directory.Move(aside, dirA);
            // 番号での受け取り（渡す PC は置き場に置く・受け取る PC は番号で取る）
            string code = Handoff.NewCode();
            // The giving side places Pack(key, code) in the slot that SlotOf computes from the
            // code.
            cloud.HandoffPut(CloudSync.SlotOf(code), Handoff.Pack(key, code));
            // The code is lowercased with hyphens turned into spaces; SlotOf must still map it to
            // the same slot.
            var got = cloud.HandoffTake(CloudSync.SlotOf(code.ToLowerInvariant().Replace("-", " ")));
            Check(got != null && Handoff.Unpack(got, code).SequenceEqual(key), "番号で置き場から受け取ると同じ鍵");
            Check(cloud.HandoffTake(CloudSync.SlotOf(code)) == null, "受け取ったら置き場から消える");
            // 合い言葉は鍵から作る（同じ鍵なら同じ・違う鍵なら違う）
            Check(CloudSync.SecretOf(key) == CloudSync.SecretOf((byte[])key.Clone()) && CloudSync.SecretOf(key) != CloudSync.SecretOf(Box.RandomBytes(Box.KeyLen)), "同じ鍵なら同じ合い言葉・違う鍵なら違う");

            // 部屋の扉：申し込みをしていない PC では、クラウドに行かない・手元の物もそのまま。
            // 申し込みが済んだら送る。
            var gated = new FakeCloud { Gate = true };
            // A machine tried against a cloud with Gate set, so Gated throws NeedLicenseException
            // until the owner is licensed.
            string dirG = Path.Combine(dir, "cloudG", "items");
            var g = new Store(dirG, "PCG"); g.Open((byte[])key.Clone());
            var item3 = new Item { kind = "snippet", name = "申し込み前", text = "gate-1" };
            g.Put(item3);
            var syncG = new CloudSync(dirG, Path.Combine(dir, "cloudG", "state.json"), gated, null, false); syncG.SetKey(key);
            System.Threading.Thread.Sleep(300);
            syncG.Round();
            // After a Round against the closed gate: NeedLicense is set, the cloud holds no rows,
            // and the local item is untouched.
            Check(syncG.NeedLicense && gated.Rows.Count == 0 && g.Get(item3.id) != null, "申し込み前は「申し込みが要る」・置き場に送らない・手元はそのまま");
            Check(syncG.Status.Contains("申し込み"), "トレイの同期の行に「申し込みが要ります」");
            // TryLink fails while the code is not among Offers, because LinkClaim finds nothing to
            // remove.
            Check(!syncG.TryLink("0123456789abcdef0123456789abcdef"), "hub が置いていない番号ではつながらない");
            // Once the code is offered, TryLink must succeed and clear NeedLicense.
            gated.Offers.Add("0123456789abcdef0123456789abcdef");
            Check(syncG.TryLink("0123456789abcdef0123456789abcdef") && !syncG.NeedLicense, "hub が置いた番号でつながる");
            System.Threading.Thread.Sleep(300);
            syncG.Round();
            // Exactly one row arrives, because item3 is the only item in this machine's folder.
            Check(gated.Rows.Count == 1 && !syncG.NeedLicense, "つないだら送れる");
        }

        /// <summary>
        /// Covers install, the update feed, applying an update and uninstall, all inside the
        /// scratch directory and a scratch registry key.
        /// </summary>
        static void SetupTest(string dir)
        {
            string root = Path.Combine(dir, "install");
            // 落としてきた物
            string dl = Path.Combine(dir, "dl", "zunda-copipe.exe"); Directory.CreateDirectory(Path.GetDirectoryName(dl));
            // Starts with 0x4D 0x5A, the "MZ" executable header. Byte index 2 serves as a marker:
            // 1 here, 9 in the update.
            File.WriteAllBytes(dl, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            // Install copies the download into root and returns the path of the copy; only the
            // copy counts as installed.
            string dst = Setup.Install(dl, root, false);
            Check(File.Exists(dst) && Setup.IsInstalled(dst, root) && !Setup.IsInstalled(dl, root),
                  "落とした物を置き場に写す・写した先を「入れた物」と見分ける");
            // IsDevBuild is true for a path inside a development tools folder and false for the
            // installed copy.
            Check(Setup.IsDevBuild(@"C:\dev\.agents\tools\clipbook\bin\clipbook.exe") && !Setup.IsDevBuild(dst),
                  "山田さんの開発の版は入れない・入れ替えない");
            // version.json の読み方（版比較・印・落とし先の https の確認）
            Check(Setup.IsNewer("2026.11.12.1", "2026.11.11.3") && !Setup.IsNewer("2026.11.11.3", "2026.11.11.3") && !Setup.IsNewer("x", "2026.11.11.3"),
                  "新しい版の見分け");
            // The feed is JSON with version, sha256 and url fields.
            var feed = Setup.ParseFeed("{\"version\":\"2026.11.12.1\",\"sha256\":\"ab\",\"url\":\"https://updates.example/zunda-copipe/zunda-copipe.exe\"}");
            Check(feed.version == "2026.11.12.1", "version.json を読む");
            // A feed whose url is plain http must be rejected.
            ThrowsAny(() => Setup.ParseFeed("{\"version\":\"1.0\",\"sha256\":\"ab\",\"url\":\"http://example.com/a.exe\"}"), "https でない落とし先は使わない");
            // 差し替えは印が合ったときだけ。前の版は .old に
            byte[] good = new byte[] { 0x4D, 0x5A, 9, 9, 9 };
            // A hash that does not match must throw and leave the installed file as it was (marker
            // still 1).
            ThrowsAny(() => Setup.Apply(dst, good, "00"), "印（sha256）が合わない物は入れない");
            Check(File.ReadAllBytes(dst)[2] == 1, "合わなかったときは前の版のまま");
            // Bytes without the MZ header are rejected even when their hash matches.
            ThrowsAny(() => Setup.Apply(dst, new byte[] { 1, 2 }, Setup.Sha256Hex(new byte[] { 1, 2 })), "exe でない物は入れない");
            // On success the file holds the new bytes (marker 9), and the previous version is left
            // as one ExeName.old* file.
            Setup.Apply(dst, good, Setup.Sha256Hex(good));
            Check(File.ReadAllBytes(dst)[2] == 9 && Directory.GetFiles(root, Setup.ExeName + ".old*").Length == 1, "合う物は入れ替え、前の版は .old に");
            // CleanOld removes the leftover .old files.
            Setup.CleanOld(root);
            Check(Directory.GetFiles(root, Setup.ExeName + ".old*").Length == 0, "前の版の残りを片づける");
            // 消す（アンインストール）。レジストリは捨て場でだけ触る
            Console.WriteLine("■ 消す（アンインストール）");
            // The finally block deletes the whole scratch key tree even if a step throws; a
            // missing key is not an error there.
            try
            {
                // Every registry write goes under this scratch subkey, passed as r, which stands
                // in for the real user root in each Setup call.
                using (var r = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\ZundaCopipeSelfTest"))
                {
                    // 入っていた所（置き場の外＝自分を消しに行かない）に、本体と登録を置く
                    string root2 = Path.Combine(dir, "u-install");
                    Directory.CreateDirectory(root2);
                    string exe = Path.Combine(root2, "zunda-copipe.exe");
                    // The fake installed executable sits outside root, so uninstalling it does not
                    // remove the files under test.
                    File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A, 0, 0 });
                    // サインインで起きるショートカット（ほかのアプリの物には触らない）
                    string startup = Path.Combine(dir, "u-startup");
                    Directory.CreateDirectory(startup);
                    // The app's own shortcut must be removed, and another app's shortcut in the
                    // same folder must stay.
                    File.WriteAllText(Path.Combine(startup, "ずんだコピペ.lnk"), "x");
                    string other = Path.Combine(startup, "ほかのアプリ.lnk");
                    File.WriteAllText(other, "x");
                    // The app's Run value is set next to an unrelated value that must survive the
                    // uninstall.
                    using (var run = r.CreateSubKey(Setup.RunKeyPath)) { run.SetValue(Setup.RunValue, exe); run.SetValue("OtherApp", "keep"); }
                    // A browser native-messaging host key that uninstall is expected to remove.
                    using (var k = r.CreateSubKey("Software\\Google\\Chrome\\NativeMessagingHosts\\com.soldatro.clipbook")) k.SetValue("", "x");
                    // RegisterUninstall writes the entry that the next check reads back.
                    Setup.RegisterUninstall(r, exe);
                    // ［アプリ］の一覧に載る（消すと --uninstall を呼ぶ）
                    string dn, us;
                    // Either value stays null when the uninstall key is missing.
                    using (var k = r.OpenSubKey(Setup.UninstallKeyPath)) { dn = k == null ? null : (string)k.GetValue("DisplayName"); us = k == null ? null : (string)k.GetValue("UninstallString"); }
                    // The uninstall command is the quoted exe path followed by --uninstall.
                    Check(dn == "ずんだコピペ" && us == "\"" + exe + "\" --uninstall", "［アプリ］の一覧に「ずんだコピペ」が載り、消すと --uninstall が呼ばれる");
                    // 残す：登録とショートカットと入口と本体は消えて、定型文と履歴はそのまま
                    string dataKeep = Path.Combine(dir, "u-data-keep"); Directory.CreateDirectory(dataKeep);
                    File.WriteAllText(Path.Combine(dataKeep, "a.cbk"), "x");
                    // Data flag false: registration, shortcut, host key and install folder go, but
                    // the data folder stays.
                    Setup.Uninstall(r, startup, root2, dataKeep, false, 0);
                    // The uninstall entry counts as gone when its key can no longer be opened.
                    bool gone; using (var k = r.OpenSubKey(Setup.UninstallKeyPath)) gone = k == null;
                    bool runOk, otherOk;
                    using (var runKey = r.OpenSubKey(Setup.RunKeyPath)) { runOk = runKey.GetValue(Setup.RunValue) == null; otherOk = (string)runKey.GetValue("OtherApp") == "keep"; }
                    bool childOk; using (var k = r.OpenSubKey("Software\\Google\\Chrome\\NativeMessagingHosts\\com.soldatro.clipbook")) childOk = k == null;
                    Check(gone && runOk && childOk, "消すと［アプリ］の一覧・サインインで起きる登録・Chrome の入口が外れる");
                    Check(otherOk && File.Exists(other) && !File.Exists(Path.Combine(startup, "ずんだコピペ.lnk")),
                          "ほかのアプリの登録とショートカットには触らない");
                    Check(File.Exists(Path.Combine(dataKeep, "a.cbk")), "「残す」を選ぶと定型文と履歴はこの PC に残る");
                    // The install folder may disappear only after Uninstall returns, so this polls
                    // every 300 ms for up to 15 s before checking.
                    var sw = Stopwatch.StartNew(); while (Directory.Exists(root2) && sw.ElapsedMilliseconds < 15000) System.Threading.Thread.Sleep(300);
                    Check(!Directory.Exists(root2), "入れた場所（exe）は消える");
                    // 消す：定型文と履歴も消える
                    string dataDrop = Path.Combine(dir, "u-data-drop"); Directory.CreateDirectory(dataDrop);
                    File.WriteAllText(Path.Combine(dataDrop, "a.cbk"), "x");
                    // Data flag true with a folder that does not exist, so only the data folder's
                    // removal is checked.
                    Setup.Uninstall(r, startup, Path.Combine(dir, "u-none"), dataDrop, true, -1);
                    Check(!Directory.Exists(dataDrop), "「消す」を選ぶと定型文と履歴も消える");
                }
            }
            finally
            {
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\ZundaCopipeSelfTest", false); } catch { }
            }
        }

        /// <summary>
        /// Maps "d", "u" and other letters to Feed calls with code 162 (left Ctrl) down, 162 up, or
        /// 65 down only; the number after the letter is the time in ms. Returns true if any call
        /// reported a tap.
        /// </summary>
        static bool Taps(string[] seq)
        {
            var d = new TapDetector(); bool any = false;
            foreach (var s in seq)
            {
                long t = long.Parse(s.Substring(1));
                if (s[0] == 'd') any |= d.Feed(162, true, false, t) != null;
                else if (s[0] == 'u') any |= d.Feed(162, false, true, t) != null;
                else any |= d.Feed(65, true, false, t) != null; // 別のキー
            }
            return any;
        }

        /// <summary>
        /// Starts the process with no window, reads all of stdout, then drains stderr, waits for
        /// exit and returns stdout.
        /// </summary>
        static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            var p = Process.Start(psi);
            string o = p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        /// <summary>
        /// One-way copy of .cbk files the target lacks, matched by name without regard to case. It
        /// never overwrites or deletes, so the stores must spread changes by writing new files.
        /// </summary>
        static void CopyAll(string from, string to)
        {
            var have = new HashSet<string>(Directory.GetFiles(to, "*.cbk").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            var src = new HashSet<string>(Directory.GetFiles(from, "*.cbk").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            foreach (var n in src)
                if (!have.Contains(n)) File.Copy(Path.Combine(from, n), Path.Combine(to, n));
        }

        /// <summary>
        /// Plain byte-by-byte substring search; an empty needle matches at once.
        /// </summary>
        static bool ContainsBytes(byte[] data, byte[] n)
        {
            for (int i = 0; i + n.Length <= data.Length; i++)
            {
                int j = 0; while (j < n.Length && data[i + j] == n[j]) j++;
                if (j == n.Length) return true;
            }
            return false;
        }
        /// <summary>
        /// Looks for the string encoded as UTF-8 and then as UTF-16 little-endian
        /// (Encoding.Unicode), returning true on the first match.
        /// </summary>
        static bool Contains(byte[] data, string s)
        {
            foreach (var enc in new[] { Encoding.UTF8, Encoding.Unicode })
            {
                var n = enc.GetBytes(s);
                for (int i = 0; i + n.Length <= data.Length; i++)
                {
                    int j = 0; while (j < n.Length && data[i + j] == n[j]) j++;
                    if (j == n.Length) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Searches every file under the folder, subfolders included, with Contains.
        /// </summary>
        static bool AnyFileContains(string dir, string s)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Any(f => Contains(File.ReadAllBytes(f), s));
        }
    }
}
