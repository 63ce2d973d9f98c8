using System;
using System.IO;

namespace Clipbook
{
    /// <summary>clipbook.log に1行ずつ書く。中身（定型文・履歴の文）は書かない。</summary>
    internal static class Log
    {
        public static string Dir;
        static readonly object gate = new object();

        public static void Write(string text)
        {
            try
            {
                var d = Dir;
                if (d == null) return;
                lock (gate) File.AppendAllText(Path.Combine(d, "clipbook.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch { }   // 書けなくても止めない
        }
    }
}
