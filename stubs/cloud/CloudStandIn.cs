// Stand-in for the online store (the Supabase RPC functions that SupabaseCloud calls), which this
// machine can't reach. A small working replacement that keeps its state in memory.
// Start: mono cloud-standin.exe http://127.0.0.1:18080/   then point the program at it with
// CLIPBOOK_CLOUD=http://127.0.0.1:18080/rest/v1/rpc/
// Its licence gate answers unpaid: only POST {address}hub/offer {"code": …}, a test's own call that
// stands for the sign-in and billing pages, offers a code that clip_link_claim can use once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Clipbook.Cloud
{
    static class Program
    {
        class Row { public string id, pc, blob; public long ver, seq; }

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly Dictionary<string, Dictionary<string, Row>> rows = new Dictionary<string, Dictionary<string, Row>>();
        static readonly Dictionary<string, string> slots = new Dictionary<string, string>();
        static readonly HashSet<string> linked = new HashSet<string>(), offers = new HashSet<string>();
        static long seq;

        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: cloud-standin.exe http://127.0.0.1:PORT/"); return 2; }
            string prefix = args[0].EndsWith("/") ? args[0] : args[0] + "/";
            string root = new Uri(prefix).AbsolutePath;
            var l = new HttpListener();
            l.Prefixes.Add(prefix);
            l.Start();
            Console.WriteLine("listening " + prefix);
            while (true)
            {
                var ctx = l.GetContext();
                int status = 200;
                object ans;
                try
                {
                    string body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    var req = Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                    string path = ctx.Request.Url.AbsolutePath;
                    ans = ctx.Request.HttpMethod == "POST" && path.StartsWith(root) ? Answer(path.Substring(root.Length), req) : null;
                    if (ans == null) { status = 404; ans = new Dictionary<string, object> { { "error", "no such function" } }; }
                }
                catch (Exception e) { status = 400; ans = new Dictionary<string, object> { { "error", e.Message } }; }
                var b = Encoding.UTF8.GetBytes(Json.Serialize(ans));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        }

        static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; }

        static object Answer(string fn, Dictionary<string, object> a)
        {
            var ans = new Dictionary<string, object>();
            string secret = S(a, "p_secret");
            switch (fn)
            {
                case "rest/v1/rpc/clip_push":
                    if (!linked.Contains(secret ?? "")) { ans["need"] = true; break; }
                    Dictionary<string, Row> mine;
                    if (!rows.TryGetValue(secret, out mine)) rows[secret] = mine = new Dictionary<string, Row>();
                    int n = 0;
                    foreach (Dictionary<string, object> it in (System.Collections.ArrayList)a["p_items"])
                    {
                        var r = new Row { id = S(it, "id"), pc = S(it, "pc"), blob = S(it, "blob"), ver = Convert.ToInt64(it["ver"]) };
                        Row cur;
                        if (mine.TryGetValue(r.id, out cur) && (r.ver < cur.ver || (r.ver == cur.ver && string.CompareOrdinal(r.pc, cur.pc) <= 0))) continue;
                        r.seq = ++seq;
                        mine[r.id] = r; n++;
                    }
                    ans["stored"] = n;
                    break;
                case "rest/v1/rpc/clip_pull":
                    if (!linked.Contains(secret ?? "")) { ans["need"] = true; break; }
                    long since = Convert.ToInt64(a["p_since"]);
                    Dictionary<string, Row> have;
                    var got = rows.TryGetValue(secret, out have) ? have.Values.Where(r => r.seq > since).OrderBy(r => r.seq).Take(500).ToList() : new List<Row>();
                    ans["rows"] = got.Select(r => new Dictionary<string, object> { { "id", r.id }, { "ver", r.ver }, { "pc", r.pc }, { "seq", r.seq }, { "blob", r.blob } }).ToList();
                    ans["last"] = got.Count > 0 ? got.Max(r => r.seq) : since;
                    break;
                case "rest/v1/rpc/clip_handoff_put":
                    slots[S(a, "p_slot")] = S(a, "p_blob");
                    ans["ok"] = true;
                    break;
                case "rest/v1/rpc/clip_handoff_take":
                    string blob; string slot = S(a, "p_slot") ?? "";
                    ans["blob"] = slots.TryGetValue(slot, out blob) && slots.Remove(slot) ? blob : null;
                    break;
                case "rest/v1/rpc/clip_link_claim":
                    bool ok = secret != null && offers.Remove(S(a, "p_code") ?? "");
                    if (ok) linked.Add(secret);
                    ans["linked"] = ok;
                    break;
                case "hub/offer":
                    offers.Add(S(a, "code"));
                    ans["ok"] = true;
                    break;
                default: return null;
            }
            return ans;
        }
    }
}
