/*
 * Integration tests that run Updater against a temporary game folder and a small HTTP server on
 * the loopback address. The server serves bytes keyed by request path and records every path it is
 * asked for. Helpers write and read files relative to the folder and build list entries whose size
 * and hash come from a string. They also publish content under the path that downloads request.
 * Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Seltevel.Launcher.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder and
        /// never sees another test's files or launcher.state.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly Server server = new Server();

        public UpdaterTests()
        {
            // This must be set before NewUpdater runs, because the Updater constructor reads the
            // variable once and keeps the resulting base URL.
            Environment.SetEnvironmentVariable("SELTEVEL_UPDATE_BASE", server.Base);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Produces the same lowercase hex form as Updater.Hex, so its values compare equal to the
        /// hashes that Plan and DownloadAsync compute.
        /// </summary>
        private static string Sha(string content)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
        }

        private static ManifestFile Entry(string path, string content, bool keep = false)
        {
            // Size is the string length, which equals the UTF-8 byte count only because every
            // content used here is ASCII.
            return new ManifestFile { Path = path, Size = content.Length, Sha256 = Sha(content), Keep = keep };
        }

        private string Write(string relative, string content)
        {
            var path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private string Read(string relative)
        {
            return File.ReadAllText(Path.Combine(dir, relative));
        }

        private void Serve(string content)
        {
            // Publishes content under files/<hash>, the path DownloadAsync requests. The
            // damaged-download test writes Files directly so that a hash maps to other bytes.
            server.Files["files/" + Sha(content)] = Encoding.UTF8.GetBytes(content);
        }

        private Updater NewUpdater()
        {
            // The launcher path lies inside the test folder, so Plan hashes, and
            // ReplaceLauncherAsync replaces, a file the test itself wrote.
            return new Updater(dir, Path.Combine(dir, "Launcher.exe"));
        }

        [Fact]
        public void PlanFindsWhatDiffersFromTheList()
        {
            Write("Launcher.exe", "launcher 1");
            Write("same.dat", "same");
            Write("hash.dat", "abcd");
            Write("size.dat", "abc");
            Write("keep.ini", "mine");
            Write("old/gone.dat", "x");
            var m = new Manifest { LauncherSha256 = Sha("launcher 2") };
            // Each entry hits one case. same.dat matches, and hash.dat has the right size but
            // another hash. size.dat differs in size, and new/missing.dat is absent. keep.ini
            // exists, so its content is left alone. keep2.ini is absent, so it is still needed.
            m.Files.AddRange(new[] { Entry("same.dat", "same"), Entry("hash.dat", "abce"), Entry("size.dat", "abcd"),
                Entry("new/missing.dat", "new"), Entry("keep.ini", "default", true), Entry("keep2.ini", "default", true) });
            // old/never.dat does not exist, so only old/gone.dat reaches ToDelete.
            m.Delete.AddRange(new[] { "old/gone.dat", "old/never.dat" });
            var reports = new List<string>();
            using (var u = NewUpdater())
            {
                var plan = u.Plan(m, (done, all) => reports.Add(done + "/" + all), CancellationToken.None);
                Assert.Same(m, plan.Manifest);
                Assert.Equal(new[] { "hash.dat", "size.dat", "new/missing.dat", "keep2.ini" }, plan.Needed.Select(f => f.Path));
                Assert.Equal(new[] { "old/gone.dat" }, plan.ToDelete);
                Assert.True(plan.LauncherOutdated);
                // Progress reports 0/all before the first file, then once after each file, giving
                // all+1 reports; an empty list still yields the single 0/0.
                Assert.Equal(new[] { "0/6", "1/6", "2/6", "3/6", "4/6", "5/6", "6/6" }, reports);

                reports.Clear();
                Assert.False(u.Plan(new Manifest { LauncherSha256 = Sha("launcher 1") }, (done, all) => reports.Add(done + "/" + all),
                    CancellationToken.None).LauncherOutdated);
                Assert.Equal(new[] { "0/0" }, reports);
                // An already cancelled token makes Plan throw at the first file, before any file
                // is hashed.
                Assert.Throws<OperationCanceledException>(() => u.Plan(m, delegate { }, new CancellationToken(true)));
            }
        }

        [Fact]
        public void CheckedStateIsReusedUntilForgotten()
        {
            Write("Launcher.exe", "launcher");
            var path = Write("a.dat", "good");
            // A fixed write time lets the test restore it after changing the content, so both size
            // and ticks still match the saved state.
            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, time);
            var m = new Manifest { LauncherSha256 = Sha("launcher") };
            m.Files.Add(Entry("a.dat", "good"));
            using (var u = NewUpdater())
            {
                Assert.Empty(u.Plan(m, delegate { }, CancellationToken.None).Needed);
                u.SaveState();
            }
            // Same size and write time: the saved hash stands for the file.
            File.WriteAllText(path, "evil");
            File.SetLastWriteTimeUtc(path, time);
            using (var u = NewUpdater())
            {
                // This second Updater loads the launcher.state that SaveState wrote, so Plan takes
                // the stored hash and accepts "evil" as the listed content.
                Assert.Empty(u.Plan(m, delegate { }, CancellationToken.None).Needed);
                // ForgetState clears the in-memory state and deletes launcher.state, so the next
                // Plan hashes the file anew and finds it needed.
                u.ForgetState();
                Assert.Single(u.Plan(m, delegate { }, CancellationToken.None).Needed);
            }
            // A fresh Updater finds no launcher.state on disk, hashes the file itself, and again
            // needs it.
            using (var u = NewUpdater())
                Assert.Single(u.Plan(m, delegate { }, CancellationToken.None).Needed);
        }

        [Fact]
        public async Task ApplyDownloadsEachContentOnceThenDeletes()
        {
            Serve("shared content");
            Serve("other");
            Write("a.dat", "old");
            Write("gone.dat", "x");
            var plan = new UpdatePlan { Manifest = new Manifest() };
            // a.dat and sub/dir/b.dat share a hash, so ApplyAsync downloads that content once to
            // a.dat.new. It then copies it to sub/dir/b.dat, creating the folders, and moves it
            // onto a.dat.
            plan.Needed.AddRange(new[] { Entry("a.dat", "shared content"), Entry("sub/dir/b.dat", "shared content"), Entry("c.dat", "other") });
            plan.ToDelete.Add("gone.dat");
            // Interlocked.Add is needed because up to four downloads report progress at the same
            // time.
            long reported = 0;
            using (var u = NewUpdater())
                await u.ApplyAsync(plan, n => Interlocked.Add(ref reported, n), CancellationToken.None);
            // Bytes counts shared content once: 14 bytes for "shared content" plus 5 for "other"
            // makes 19, which must equal the bytes reported.
            Assert.Equal(plan.Bytes, reported);
            Assert.Equal("shared content", Read("a.dat"));
            Assert.Equal("shared content", Read("sub/dir/b.dat"));
            Assert.Equal("other", Read("c.dat"));
            // The listing shows that gone.dat was deleted and that no .new file was left behind.
            Assert.Equal(new[] { "a.dat", "c.dat", "sub" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n));
            // One request per distinct hash.
            Assert.Equal(2, server.Hits.Count);
        }

        [Fact]
        public async Task ADamagedDownloadLeavesTheFileAlone()
        {
            // The served bytes have the same length as "good" but a different hash, so only the
            // hash check can catch them.
            server.Files["files/" + Sha("good")] = Encoding.UTF8.GetBytes("evil");
            Write("a.dat", "old");
            var plan = new UpdatePlan { Manifest = new Manifest() };
            plan.Needed.Add(Entry("a.dat", "good"));
            using (var u = NewUpdater())
                await Assert.ThrowsAsync<InvalidDataException>(() => u.ApplyAsync(plan, delegate { }, CancellationToken.None));
            // DownloadAsync deletes a.dat.new before throwing, and a.dat is only replaced after a
            // download passes, so the old content stays and no stray file remains.
            Assert.Equal("old", Read("a.dat"));
            Assert.Equal(new[] { "a.dat" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
        }

        [Fact]
        public async Task ReplaceLauncherKeepsTheRunningCopyAsOld()
        {
            Write("Launcher.exe", "launcher 1");
            // A .old file is already present, so this shows that Move deletes it before renaming
            // the running copy.
            Write("Launcher.exe.old", "launcher 0");
            Serve("launcher 2");
            // LauncherSize 10 is the length of "launcher 2", which DownloadAsync checks along with
            // the hash.
            var m = new Manifest { LauncherSha256 = Sha("launcher 2"), LauncherSize = 10 };
            using (var u = NewUpdater())
                await u.ReplaceLauncherAsync(m, delegate { }, CancellationToken.None);
            Assert.Equal("launcher 2", Read("Launcher.exe"));
            Assert.Equal("launcher 1", Read("Launcher.exe.old"));
        }

        [Fact]
        public async Task FetchRefusesAMissingOrUnsignedList()
        {
            using (var u = NewUpdater())
            {
                // Nothing is published yet, so the server answers 404 and EnsureSuccessStatusCode
                // throws HttpRequestException.
                await Assert.ThrowsAsync<HttpRequestException>(() => u.FetchAsync(CancellationToken.None));
                server.Files["manifest"] = ManifestTests.List("seltevel-manifest 1", "game " + Config.Game, "version 1",
                    "start TClient.exe", "launcher " + ManifestTests.H1 + " 1");
                // The list is well formed but its signature cannot match, so Verify returns false
                // and FetchAsync throws SignatureException without parsing the list.
                server.Files["manifest.sig"] = new byte[384];
                await Assert.ThrowsAsync<SignatureException>(() => u.FetchAsync(CancellationToken.None));
            }
        }

        // An update server on 127.0.0.1 that serves Files by path and records each request.
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// Keys are request paths without the leading slash, which Serve strips before looking
            /// them up.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Serve adds to this list under a lock on the list itself.
            /// </summary>
            public readonly List<string> Hits = new List<string>();
            public readonly string Base;
            private readonly HttpListener listener = new HttpListener();

            public Server()
            {
                // Binding to port 0 lets the operating system choose a free port; the port is
                // read, then released so HttpListener can claim it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Base = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Base);
                listener.Start();
                Serve();
            }

            /// <summary>
            /// Declared async void so the constructor can start the accept loop without awaiting
            /// it; that one loop answers requests in turn.
            /// </summary>
            private async void Serve()
            {
                try
                {
                    for (;;)
                    {
                        var c = await listener.GetContextAsync();
                        byte[] body;
                        lock (Hits) Hits.Add(c.Request.Url.AbsolutePath);
                        // Substring(1) drops the leading slash so the path matches a Files key;
                        // any unknown path gets a 404 with an empty body.
                        if (Files.TryGetValue(c.Request.Url.AbsolutePath.Substring(1), out body))
                            c.Response.OutputStream.Write(body, 0, body.Length);
                        else
                            c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch (Exception) { } // stopped
            }

            public void Dispose()
            {
                // Closing the listener makes the pending GetContextAsync throw, and the catch in
                // Serve then ends the loop.
                listener.Close();
            }
        }
    }
}
