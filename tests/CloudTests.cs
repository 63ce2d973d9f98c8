/*
 * Runs the built cloud server as a child process on a free loopback port, points the program's
 * cloud address at it, and checks the sync client against it. One fixture instance is shared by
 * every test in the class, so offers and claims made by one test stay on the same server for the
 * others. The tests follow the order the client needs. A key is set, an offer is made on the
 * server, one key claims the offer's code, and only then do rounds move items between two data
 * folders. A handoff slot is also checked to give its packed key back exactly once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Clipbook.Tests
{
    /// <summary>The stand-in store (stubs/cloud) started on a free port; the program reaches it through CLIPBOOK_CLOUD.</summary>
    public class CloudFixture : IDisposable
    {
        /// <summary>
        /// Base URL ending in a slash; the hub page path and the RPC path are both appended to it.
        /// </summary>
        public readonly string Address;
        readonly Process p;

        public CloudFixture()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the child
            // process can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            p = H.Start(Path.Combine(H.Bin, "cloud-standin.exe"), Address);
            // Reading the first output line blocks until the server reports that it is listening,
            // so no test reaches it before it is ready.
            Assert.StartsWith("listening", p.StandardOutput.ReadLine());
            // Set for this whole test process, so the program classes the tests create in-process
            // pick up the address.
            Environment.SetEnvironmentVariable("CLIPBOOK_CLOUD", Address + "rest/v1/rpc/");
        }

        /// <summary>The test's own call for the sign-in and billing pages: offers a code that links once.</summary>
        public void Offer(string code)
        {
            // A claim with this code can succeed only after this call.
            using (var w = new WebClient()) w.UploadString(Address + "hub/offer", "{\"code\":\"" + code + "\"}");
        }

        /// <summary>
        /// The variable is cleared before the server is stopped, so later test classes do not
        /// inherit an address that no longer answers.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("CLIPBOOK_CLOUD", null); H.Kill(p); }
    }

    public class CloudTests : IClassFixture<CloudFixture>
    {
        readonly CloudFixture cloud;
        public CloudTests(CloudFixture f) { cloud = f; }

        /// <summary>
        /// Each store gets its own copy of the key, so whatever Open does to the array cannot touch
        /// the key the test passes on to CloudSync and the other store.
        /// </summary>
        static Store NewStore(string dir, string pc, byte[] key)
        {
            var s = new Store(Path.Combine(dir, "items"), pc);
            s.Open((byte[])key.Clone());
            return s;
        }

        static CloudSync NewSync(string dir, byte[] key)
        {
            var s = new CloudSync(Path.Combine(dir, "items"), Path.Combine(dir, "state.json"), new SupabaseCloud(), null, false);
            s.SetKey(key);
            Thread.Sleep(1500);     // SetKey's own round
            return s;
        }

        [Fact]
        public void WithoutASubscriptionNothingIsStored()
        {
            var key = Box.RandomBytes(64);
            var dir = H.Temp();
            // The item is written before any sync exists, so the first round has something it
            // would upload if allowed.
            NewStore(dir, "PCA", key).Put(new Item { kind = "snippet", name = "n", text = "まだ送らない" });
            var sync = NewSync(dir, key);
            sync.Round();
            // Without a claimed offer, the round reports that a license is needed instead of
            // uploading.
            Assert.True(sync.NeedLicense);
            Assert.Contains("申し込み", sync.Status);
            var api = new SupabaseCloud();
            // A claim succeeds only for an offered code, and only once: after this key claims
            // offer-1, the same code with a fresh key is refused.
            Assert.False(api.LinkClaim(CloudSync.SecretOf(key), "never-offered"));
            cloud.Offer("offer-1");
            Assert.True(api.LinkClaim(CloudSync.SecretOf(key), "offer-1"));
            Assert.False(api.LinkClaim(CloudSync.SecretOf(Box.RandomBytes(64)), "offer-1"));
            long last;
            // Pulling from version 0 asks for everything stored for this key; the empty result
            // shows the earlier round stored nothing.
            Assert.Empty(api.Pull(CloudSync.SecretOf(key), 0, out last));
        }

        [Fact]
        public void LinkedPcsPassAddsEditsAndDeletes()
        {
            var key = Box.RandomBytes(64);
            string dirA = H.Temp(), dirB = H.Temp();
            Store a = NewStore(dirA, "PCA", key), b = NewStore(dirB, "PCB", key);
            CloudSync syncA = NewSync(dirA, key), syncB = NewSync(dirB, key);
            cloud.Offer("offer-2");
            // Only A claims the offer; B shares the key, and the final NeedLicense check shows the
            // link covers B too.
            Assert.True(syncA.TryLink("offer-2"));
            Thread.Sleep(1500);
            // A uploads, B downloads and writes files, and Reload makes B's already open store
            // read those files again.
            Action pass = () => { syncA.Round(); syncB.Round(); b.Reload(); };

            var it = new Item { kind = "snippet", name = "同期", text = "一" };
            a.Put(it);
            pass();
            Assert.Equal("一", b.Get(it.id).text);
            it.text = "二"; a.Put(it);
            pass();
            Assert.Equal("二", b.Get(it.id).text);
            // The edit must replace B's file for the item rather than add a second one beside it.
            Assert.Single(Directory.GetFiles(Path.Combine(dirB, "items"), it.id + "_*.cbk"));
            a.Delete(it.id);
            pass();
            Assert.Null(b.Get(it.id));
            Assert.False(syncB.NeedLicense);
        }

        [Fact]
        public void HandoffIsTakenOnceWithTheTypedCode()
        {
            var key = Box.RandomBytes(64);
            var api = new SupabaseCloud();
            string code = Handoff.NewCode();
            api.HandoffPut(CloudSync.SlotOf(code), Handoff.Pack(key, code));
            // The code is padded with spaces, lowercased and split by a space after its tenth
            // character, so the take works only if SlotOf and Unpack both ignore case and spaces;
            // Insert throws if the code is shorter than ten characters.
            string typed = " " + code.ToLowerInvariant().Insert(10, " ") + " ";
            Assert.Equal(key, Handoff.Unpack(api.HandoffTake(CloudSync.SlotOf(typed)), typed));
            // The first take empties the slot, so even the exact code now finds nothing.
            Assert.Null(api.HandoffTake(CloudSync.SlotOf(code)));
        }
    }
}
