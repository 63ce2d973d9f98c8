/*
 * Keeps a local folder of sealed .cbk item files in step with a remote store reached through an
 * ICloud, one Round at a time. A one-second timer, Kick, or Touch followed by a tick starts a
 * Round. Each Round pushes files not yet in the known list, sends empty rows for ids that vanished
 * locally, then pulls rows after the saved cursor and writes or deletes files to match. The known
 * list and cursor persist as JSON in the state file, written through a .tmp file. Rounds do
 * nothing until SetKey supplies a secret, and the running flag, set under gate, allows only one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Clipbook
{
    public class CloudSync
    {
        /// <summary>
        /// Local files larger than this many bytes are skipped when collecting rows to push.
        /// </summary>
        public const int MaxBlob = 400000;
        public const string Hub = "https://zunda-hub.example";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Persisted sync state. since is the pull cursor handed back to Pull, and known holds file
        /// names already sent or received, which is how a round tells new local files from removed
        /// ones.
        /// </summary>
        class State
        {
            public long since;     // 置き場の暦の、見たところ
            public List<string> known = new List<string>();  // ファイル名で置く（名前に持ち主が入っている）
        }

        readonly string dir, stateFile;
        readonly ICloud cloud;
        readonly Action reload;
        readonly SynchronizationContext ui;
        readonly Timer timer;

        volatile string secret;        // null = 鍵が閉じている
        volatile bool dirty;
        volatile bool running;
        volatile bool stopped;
        /// <summary>
        /// TickCount milliseconds. Touch sets dirtyAt, and each Round sets lastPull when it starts;
        /// Tick measures both against the current count.
        /// </summary>
        long dirtyAt, lastPull;
        string lastErr;
        State st;
        readonly object gate = new object();

        public CloudSync(string itemsDir, string stateFile, ICloud cloud, Action onPulled, bool startTimer = true)
        {
            this.dir = itemsDir; this.stateFile = stateFile; this.cloud = cloud;
            this.reload = onPulled;
            // Captured so the reload and license callbacks are posted back to the constructing
            // thread's context; with no current context a default one is used, which posts to the
            // thread pool.
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            // A missing or unreadable state file starts from an empty State, so the first round
            // treats every local file as new and pulls from cursor 0.
            try { st = File.Exists(stateFile) ? Json.Deserialize<State>(File.ReadAllText(stateFile)) : null; }
            catch { st = null; }
            if (st == null) st = new State();
            // Ticks every second after a one-second delay; passing false leaves all rounds to Kick
            // or direct Round calls.
            if (startTimer) timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        /// <summary>主から、置き場のための秘密を作る（置き場はこれしか知らない）</summary>
        public static string SecretOf(byte[] master)
        {
            var key = new byte[32];
            // Uses bytes 32 to 63 of master as the HMAC key, so master needs at least 64 bytes.
            // The result is 64 lowercase hex characters of an HMAC over a fixed label, and the
            // copied key bytes are wiped before returning.
            Buffer.BlockCopy(master, 32, key, 0, 32);
            using (var h = new HMACSHA256(key))
            {
                var s = BitConverter.ToString(h.ComputeHash(Encoding.ASCII.GetBytes("zunda-copipe-owner-v1")))
                    .Replace("-", "").ToLowerInvariant();
                Array.Clear(key, 0, key.Length);
                return s;
            }
        }

        /// <summary>
        /// Setting a key queues a round at once on the thread pool.
        /// </summary>
        public void SetKey(byte[] master) { secret = SecretOf(master); Kick(); }
        public void ClearKey() { secret = null; }
        public bool Connected { get { return secret != null; } }
        public string Status
        {
            get
            {
                // Checks run in order: a closed key wins over the license state, which wins over
                // the last error, and before the first good round the status reads as connecting.
                if (secret == null) return "同期：鍵が閉じています";
                if (NeedLicense) return "同期：申し込みが要ります（この PC の中ではそのまま使えます）";
                if (lastErr != null) return "同期：うまくいっていません（" + lastErr + "）";
                if (lastOk == DateTime.MinValue) return "同期：つなぎ中";
                return "同期：" + lastOk.ToString("HH:mm:ss") + " にそろえました";
            }
        }
        public volatile bool NeedLicense;
        public Action OnNeedLicense;
        bool toldNeed;
        DateTime lastOk = DateTime.MinValue;

        /// <summary>出すたびに呼ぶ（しばらくしたら送る）</summary>
        public void Touch() { dirty = true; dirtyAt = Environment.TickCount; }
        /// <summary>
        /// Extra kicks are harmless: a Round that finds another one running returns false at once.
        /// </summary>
        public void Kick() { ThreadPool.QueueUserWorkItem(_ => Round()); }
        /// <summary>
        /// After Stop both Tick and Round return without work; a round already in progress still
        /// finishes.
        /// </summary>
        public void Stop() { stopped = true; if (timer != null) timer.Dispose(); }

        public int PullEveryMs = 5000;

        /// <summary>
        /// Timer callback. &amp;&amp; binds tighter than ||, so a round starts when a change is
        /// more than 800 ms old (collapsing bursts of Touch calls) or when the last pull is older
        /// than PullEveryMs.
        /// </summary>
        void Tick()
        {
            if (stopped || secret == null) return;
            long now = Environment.TickCount;

            // 申し込みが要る時：鍵の輪を毎秒、回しに行かない。1 分に 1 度だけ見に行く
            if (NeedLicense) { if (now - lastPull > 60000) Round(); return; }

            if (dirty && now - dirtyAt > 800 || now - lastPull > PullEveryMs)
                Round();
        }

        // 名前の読み：{itemid}_{version}_{pc}
        static bool ParseName(string file, out string id, out long ver, out string pc)
        {
            id = null; ver = 0; pc = null;
            // Splits the name without its extension on underscores. The first part is the id, the
            // second must parse as a long, and the rest is rejoined as pc, so a1_17_MY_PC.cbk
            // gives id a1, ver 17, pc MY_PC. Fewer than three parts fails.
            var parts = Path.GetFileNameWithoutExtension(file).Split('_');
            if (parts.Length < 3) return false;
            id = parts[0];
            pc = string.Join("_", parts, 2, parts.Length - 2);
            return long.TryParse(parts[1], out ver);
        }

        /// <summary>
        /// 一回ぶん。上げる、取る、わからないのは何もしない（次の回に回す）。
        /// 戻り値：どれか来たか
        /// </summary>
        public bool Round()
        {
            lock (gate)
            {
                // The check and set of running happen together under gate; finally clears the
                // flag.
                if (running || stopped || secret == null) return false;
                running = true;
            }
            bool changed = false;
            try
            {
                var s = secret;
                // dirty is cleared before any work, so a Touch during this round schedules another
                // one.
                lastPull = Environment.TickCount; dirty = false;
                Directory.CreateDirectory(dir);

                var files = Directory.GetFiles(dir, "*.cbk").Select(Path.GetFileName).ToList();
                // Case-insensitive working copy of known; it is edited through the round and only
                // saved if the round reaches the end.
                var before = new HashSet<string>(st.known, StringComparer.OrdinalIgnoreCase);

                // 空っぽで見えた時は、送らない（手元の置き場をここで空にしてしまわないか）
                if (files.Count == 0 && before.Count > 0)
                    throw new Exception("手元の置き場が空に見える＝送らない（次の回にもう一度見る）");

                // 新しく出来た分を送る
                var push = new List<CloudRow>();
                foreach (var f in files)
                {
                    // Names already known are not pushed again. Unparseable, oversized or non-CBK1
                    // files stay unknown and are looked at again every round.
                    if (before.Contains(f)) continue;
                    string id; long ver; string pc;
                    if (!ParseName(f, out id, out ver, out pc)) continue;
                    if (new FileInfo(Path.Combine(dir, f)).Length > MaxBlob) continue;
                    var b = File.ReadAllBytes(Path.Combine(dir, f));
                    if (b.Length < 4 || Encoding.ASCII.GetString(b, 0, 4) != "CBK1") continue;
                    push.Add(new CloudRow { id = id, ver = ver, pc = pc, blob = b });
                }
                // 消えた分 → id を空罐にしてゆく（手元になくなった id だけ。ver は今の暦）
                var idsHere = new HashSet<string>(files.Select(f => { string id; long v; string pc; return ParseName(f, out id, out v, out pc) ? id : ""; }));
                // An id counts as gone only when no local file of any version carries it. Each
                // gone id gets a single row with a null blob, version Store.Now() and this
                // machine's name as pc.
                var goneIds = new HashSet<string>();
                foreach (var f in before)
                {
                    string id; long v; string pc;
                    if (!ParseName(f, out id, out v, out pc)) continue;
                    if (idsHere.Contains(id)) continue;
                    if (!goneIds.Add(id)) continue;        // 同じ id は一度だけ（同じ ver で入ると、向こうが捨てる）
                    push.Add(new CloudRow { id = id, ver = Store.Now(), pc = Environment.MachineName, blob = null });
                }
                // Sends batches of 100, so 250 rows go out as 100, 100 and 50. A failure here
                // skips saving state, and the same rows are sent again next round.
                for (int i = 0; i < push.Count; i += 100)
                    cloud.Push(s, push.Skip(i).Take(100).ToList());

                // After the push, pushed names become known, and every known name of a gone id is
                // dropped.
                foreach (var r in push) if (r.blob != null) before.Add(r.id + "_" + r.ver + "_" + r.pc + ".cbk");
                before.RemoveWhere(k => { string id; long v; string pc; return ParseName(k, out id, out v, out pc) && goneIds.Contains(id); });
                // 取りに行く
                for (int guard = 0; guard < 50; guard++)     // 500 行ずつ、多くても 50 回まで
                {
                    long last;
                    // Returns the rows after st.since plus the new cursor in last. The cursor
                    // advances after each batch but reaches disk only when the round ends.
                    var rows = cloud.Pull(s, st.since, out last);
                    foreach (var r in rows)
                    {
                        // 名前の部品にフォルダの区切りや使えない字があるものは、手元に置かない
                        if (string.IsNullOrEmpty(r.id) || !IsNamePart(r.id)) continue;
                        if (r.blob == null)
                        {
                            // 空罐：その id の手元をなくす（向こうで消えた）
                            foreach (var hit in Directory.GetFiles(dir, r.id + "_*.cbk"))
                            {
                                // Only local versions no newer than the removal's version are
                                // deleted, so a copy written after the removal survives it.
                                string id; long v; string pc;
                                // A file that can't be deleted is skipped, not counted as a
                                // change, and stays known so it is not pushed again.
                                if (ParseName(hit, out id, out v, out pc) && v <= r.ver)
                                    try { File.Delete(hit); changed = true; } catch { }
                            }
                            // Drops this id's known names whose files no longer exist; survivors
                            // stay known.
                            before.RemoveWhere(k => k.StartsWith(r.id + "_", StringComparison.OrdinalIgnoreCase) && !File.Exists(Path.Combine(dir, k)));
                            continue;
                        }
                        // pc also becomes part of the file name, so it gets the same character
                        // check as id.
                        if (!IsNamePart(r.pc)) continue;
                        var name = r.id + "_" + r.ver + "_" + r.pc + ".cbk";
                        var path = Path.Combine(dir, name);
                        // A file already under this name is left as is. New blobs go to .tmp and
                        // are then moved in, so an interrupted write never holds the final name.
                        if (!File.Exists(path))
                        {
                            File.WriteAllBytes(path + ".tmp", r.blob);
                            if (File.Exists(path)) File.Delete(path);
                            File.Move(path + ".tmp", path);
                            changed = true;
                        }
                        before.Add(name);
                    }
                    st.since = last;
                    if (rows.Count < 500) break;
                }

                // 手元にもう無いものは、知らないものから外す
                var namesAfter = new HashSet<string>(Directory.GetFiles(dir, "*.cbk").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
                // 同じ id の別の版が手元にある時だけ外す
                var idsAfter = IdsOf(namesAfter);
                // For example, if known holds x_5_A.cbk and only x_7_B.cbk exists now, x_5_A is
                // dropped. A known name whose id has no local file at all stays, so the next round
                // sends a removal row for it.
                before.RemoveWhere(k => !namesAfter.Contains(k) && idsAfter.Contains(IdOf(k)));
                st.known = before.ToList();
                // Written to .tmp, then the old file is deleted and the new one moved into place.
                File.WriteAllText(stateFile + ".tmp", Json.Serialize(st));
                if (File.Exists(stateFile)) File.Delete(stateFile);
                File.Move(stateFile + ".tmp", stateFile);

                lastErr = null;
                // Only a round that got this far clears the error and the license flag.
                lastOk = DateTime.Now; NeedLicense = false;
                // The reload callback is posted to the captured context only when a local file was
                // written or deleted.
                if (changed && reload != null) ui.Post(_ => reload(), null);
            }
            catch (NeedLicenseException)
            {
                // dirty stays set so local changes are retried later, and Tick drops to one round
                // a minute while NeedLicense is true.
                NeedLicense = true;
                lastErr = null;
                dirty = true;
                if (!toldNeed)          // ログに一度だけ書く
                {
                    toldNeed = true;
                    Log.Write("同期：申し込みが要る");
                    // The callback is copied to a local before the null check and then posted to
                    // the captured context.
                    var f = OnNeedLicense; if (f != null) ui.Post(_ => f(), null);
                }
            }
            catch (Exception e) { lastErr = e.Message; Log.Write("同期に失敗：" + e.Message); }
            finally { running = false; }
            // Reports whether any local file was written or deleted, including when the round
            // failed after doing so.
            return changed;
        }

        /// <summary>申し込みの receipt／受領印を渡して、置き場ごと解く（通れば true）</summary>
        public bool TryLink(string code)
        {
            // Needs an open key. A successful claim resets both license flags, so a later refusal
            // is logged and reported again, and then a new round is queued.
            var s = secret; if (s == null) return false;
            if (!cloud.LinkClaim(s, code)) return false;
            NeedLicense = false; toldNeed = false;
            Kick();
            return true;
        }

        static bool IsNamePart(string s)
        {
            // Rejects strings containing characters that are invalid in file names, which include
            // path separators.
            return s == null || s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        static string IdOf(string name)
        {
            string id; long v; string pc;
            // Unparseable names map to the empty string.
            return ParseName(name, out id, out v, out pc) ? id : "";
        }
        static HashSet<string> IdsOf(HashSet<string> names) { return new HashSet<string>(names.Select(IdOf)); }

        // 受け渡しの箱のなまえ（slot）を、札から作る
        public static string SlotOf(string code)
        {
            // Hex SHA-256 of a fixed label plus the normalized code, so any device holding the
            // same code derives the same slot name.
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("zunda-copipe-slot-v1:" + Handoff.Normalize(code))))
                    .Replace("-", "").ToLowerInvariant();
        }
    }
}
