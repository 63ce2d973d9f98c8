using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Clipbook
{
    /// <summary>Chrome の直す画面から来る頼みの口。1行の JSON で聞いて、1行の JSON で答える。</summary>
    internal class PipeServer
    {
        readonly string name;
        readonly Func<Dictionary<string, object>, Dictionary<string, object>> handle;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Thread thread;
        volatile bool stopped;

        public PipeServer(string dataDir, Func<Dictionary<string, object>, Dictionary<string, object>> handle)
        {
            // Program.Main の錠と同じ印。違う置き場の物どうしは出会わない
            name = "ZundaClipbook-" + Path.GetFullPath(dataDir).ToLowerInvariant().GetHashCode().ToString("x");
            this.handle = handle;
            thread = new Thread(Serve) { IsBackground = true, Name = "pipe" };
            thread.Start();
        }

        void Serve()
        {
            while (!stopped)
            {
                try
                {
                    using (var s = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                    {
                        s.WaitForConnection();
                        if (stopped) return;
                        var r = new StreamReader(s, new UTF8Encoding(false));
                        var w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true };
                        string line;
                        while (!stopped && (line = r.ReadLine()) != null) w.WriteLine(Answer(line));
                    }
                }
                catch (Exception e) { Log.Write("パイプ：" + e.GetType().Name); if (!stopped) Thread.Sleep(200); }
            }
        }

        string Answer(string line)
        {
            try { return json.Serialize(handle(json.Deserialize<Dictionary<string, object>>(line))); }
            catch (Exception e)
            {
                // 頼みの中身は書かない
                Log.Write("パイプの頼みに答えられなかった：" + e.GetType().Name);
                return json.Serialize(new Dictionary<string, object> { { "error", e.Message } });
            }
        }

        public void Stop()
        {
            stopped = true;
            // 待っている WaitForConnection を起こす
            try { using (var c = new NamedPipeClientStream(".", name, PipeDirection.InOut)) c.Connect(500); } catch { }
            thread.Join(2000);
        }
    }
}
