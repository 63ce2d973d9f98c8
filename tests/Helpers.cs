/*
 * Shared helpers for the test classes: scratch folders, starting the built binaries under Mono
 * with redirected output and an optional substitute home, polling, and walking Windows Forms
 * control trees. Run reads both output pipes to their end before waiting for exit and returns the
 * two outputs joined. Answer and Find let the form tests fill in modal dialogs that block the
 * calling code until they close. Test parallelization is off for the whole assembly, so the
 * process-wide environment variable set by CloudFixture is never seen by tests running at the same
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Clipbook.Tests
{
    /// <summary>Starts the built programs as processes, as a user does, and makes scratch folders.</summary>
    static class H
    {
        /// <summary>
        /// The test assembly's own output folder, where the built programs are expected to sit
        /// beside it.
        /// </summary>
        public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Exe { get { return Path.Combine(Bin, "clipbook.exe"); } }

        public static string Temp()
        {
            // Named with the first eight hex digits of a GUID; these helpers never remove the
            // folders.
            var d = Path.Combine(Path.GetTempPath(), "clipbook-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>mono EXE ARGS; home, when given, stands in for the user's home folder.</summary>
        public static Process Start(string exe, string args, string home = null)
        {
            // The exe path is quoted so spaces survive; args are passed as given, so callers quote
            // their own paths.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Bin,
            };
            // Lets native libraries placed next to the binaries load.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
            if (home != null)
            {
                psi.EnvironmentVariables["HOME"] = home;
                // With these unset, programs that follow the XDG base-directory rules fall back to
                // folders under the new HOME.
                psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
                psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            }
            return Process.Start(psi);
        }

        public static string Run(string args, out int code, string home = null, int ms = 60000)
        {
            using (var p = Start(Exe, args, home))
            {
                // stderr is read asynchronously while stdout is read to its end, so a full stderr
                // pipe cannot stall the child while the test waits on stdout.
                var err = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(ms), "still running: " + args);
                code = p.ExitCode;
                // stdout comes first, then stderr.
                return o + err.Result;
            }
        }

        public static bool WaitFor(Func<bool> ok, int ms)
        {
            var sw = Stopwatch.StartNew();
            // Checks every 200 ms; one more check after the deadline lets a condition met during
            // the last sleep still count.
            while (sw.ElapsedMilliseconds < ms) { if (ok()) return true; Thread.Sleep(200); }
            return ok();
        }

        public static string LogOf(string dir)
        {
            var f = Path.Combine(dir, "clipbook.log");
            // A missing file, or one that cannot be read, gives an empty string.
            try { return File.Exists(f) ? File.ReadAllText(f) : ""; } catch (IOException) { return ""; }
        }

        /// <summary>A data folder with a key that opens by itself (KeyStore.Create, then SaveAuto).</summary>
        public static string Keyed(out byte[] key)
        {
            var dir = Temp();
            var ks = new KeyStore(dir);
            // The box is created with the password "pw"; SaveAuto then stores the key so it opens
            // without asking.
            key = ks.Create("pw");
            ks.SaveAuto(key);
            return dir;
        }

        /// <summary>Answers, on the UI thread, each modal window with that title as it opens, as a user would.</summary>
        public static System.Windows.Forms.Timer Answer(string title, Action<System.Windows.Forms.Form> act)
        {
            var seen = new HashSet<System.Windows.Forms.Form>();
            // A Windows Forms timer ticks on the UI thread only while a message loop runs, and a
            // modal dialog's own loop provides one.
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                // OpenForms is copied with ToList because act may close forms and change it; seen
                // makes each dialog get answered once, though it stays open across several ticks.
                foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                    if (f.Visible && f.Text == title && seen.Add(f)) act(f);
            };
            t.Start();
            return t;
        }

        public static T Find<T>(System.Windows.Forms.Control c, Func<T, bool> ok = null) where T : System.Windows.Forms.Control
        {
            // Depth-first: each control is checked before its children, the first match in that
            // order is returned, and null comes back when nothing matches.
            foreach (System.Windows.Forms.Control x in c.Controls)
            {
                var t = x as T;
                if (t != null && (ok == null || ok(t))) return t;
                var d = Find(x, ok);
                if (d != null) return d;
            }
            return null;
        }

        public static void Kill(Process p)
        {
            // InvalidOperationException is ignored; after Kill, the wait lasts at most five
            // seconds.
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch (InvalidOperationException) { }
        }
    }
}
