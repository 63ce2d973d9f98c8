/*
 * Defines the row and license-exception types used by sync, plus an ICloud that calls remote
 * procedures by HTTPS POST with JSON bodies. Each public method maps to one procedure through
 * Call, which posts the arguments and parses the JSON reply into a dictionary. On an HTTP error,
 * Call throws an exception carrying up to 200 characters of the response body. Push and Pull throw
 * NeedLicenseException when the reply has a need key. Blobs travel as Base64, and a null blob
 * stays null in both directions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Clipbook
{
    public class CloudRow
    {
        public string id;      // itemid
        public long ver;       // 版（暦）
        public string pc;      // 版を作った PC
        public byte[] blob;    // null なら空罐（その id をなくす）
        public long seq;       // 取りに来た時だけ付く（次の目当て）
    }

    public class NeedLicenseException : Exception
    {
        public NeedLicenseException() : base("申し込みが要ります") { }
    }

    /// <summary>Supabase 置き場（URL と版だけ。入れ物も鍵も知らない）</summary>
    public class SupabaseCloud : ICloud
    {
        const string Url = "https://project.example/rest/v1/rpc/";
        const string Key = "YOUR_SUPABASE_PUBLISHABLE_KEY";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static SupabaseCloud()
        {
            // Adds TLS 1.2 to the allowed protocols once, before this class sends any request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        static Dictionary<string, object> Call(string fn, object args)
        {
            var req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("CLIPBOOK_CLOUD") ?? Url) + fn);   // CLIPBOOK_CLOUD で別の置き場を指せる
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 30000;
            req.Headers["apikey"] = Key;
            var body = Encoding.UTF8.GetBytes(Json.Serialize(args));
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var r = new System.IO.StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            }
            catch (WebException we)
            {
                string msg = we.Message;
                // Reading the error body is best effort; if it fails, the WebException's own
                // message is used.
                try { if (we.Response != null) using (var r = new System.IO.StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) msg = r.ReadToEnd(); } catch { }
                // Longer messages are cut to their first 200 characters.
                throw new Exception("置き場に届かない：" + (msg.Length > 200 ? msg.Substring(0, 200) : msg));
            }
        }

        public int Push(string secret, List<CloudRow> rows)
        {
            var items = new List<Dictionary<string, object>>();
            foreach (var r in rows)
                items.Add(new Dictionary<string, object> {
                    { "id", r.id },
                    { "ver", r.ver },
                    { "pc", r.pc },
                    { "blob", r.blob == null ? null : Convert.ToBase64String(r.blob) }
                });
            var res = Call("clip_push", new Dictionary<string, object> { { "p_secret", secret }, { "p_items", items } });
            if (res.ContainsKey("need")) throw new NeedLicenseException();
            // Returns the stored count the server reports.
            return Convert.ToInt32(res["stored"]);
        }

        public List<CloudRow> Pull(string secret, long since, out long last)
        {
            var res = Call("clip_pull", new Dictionary<string, object> { { "p_secret", secret }, { "p_since", since } });
            if (res.ContainsKey("need")) throw new NeedLicenseException();
            // last is the server's cursor for the next Pull; each row also carries its own seq.
            last = Convert.ToInt64(res["last"]);
            var list = new List<CloudRow>();
            // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
            // Dictionary<string, object>, hence these casts.
            var rows = (System.Collections.ArrayList)res["rows"];
            foreach (Dictionary<string, object> r in rows)
                list.Add(new CloudRow {
                    id = (string)r["id"],
                    ver = Convert.ToInt64(r["ver"]),
                    pc = (string)r["pc"],
                    seq = Convert.ToInt64(r["seq"]),
                    blob = r["blob"] == null ? null : Convert.FromBase64String((string)r["blob"])
                });
            return list;
        }

        public void HandoffPut(string slot, byte[] blob)
        {
            Call("clip_handoff_put", new Dictionary<string, object> { { "p_slot", slot }, { "p_blob", Convert.ToBase64String(blob) } });
        }
        public byte[] HandoffTake(string slot)
        {
            var res = Call("clip_handoff_take", new Dictionary<string, object> { { "p_slot", slot } });
            // A null blob in the reply means the slot held nothing, and the caller gets null.
            if (res["blob"] == null) return null;
            return Convert.FromBase64String((string)res["blob"]);
        }
        public bool LinkClaim(string secret, string code)
        {
            var res = Call("clip_link_claim", new Dictionary<string, object> { { "p_secret", secret }, { "p_code", code } });
            // Any reply without a true linked value counts as a failed claim.
            return res.ContainsKey("linked") && Convert.ToBoolean(res["linked"]);
        }
    }
}
