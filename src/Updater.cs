/*
 * Keeps the game folder in step with the update list. It fetches the list and its signature from
 * the update server and refuses a list that does not verify. Plan compares every listed file with
 * the folder, reusing a file's hash from the checked state while its size and write time are
 * unchanged. ApplyAsync downloads what is needed, several files at a time, and checks each
 * download's size and hash before it replaces a file; ReplaceLauncherAsync does the same for the
 * launcher's own executable and keeps the running copy as <exe>.old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevel.Launcher
{
    // The update list does not carry the publisher's signature.
    internal sealed class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }
    }

    internal sealed class Updater : IDisposable
    {
        public readonly string GameDir;
        public readonly string ExePath;
        private readonly string updateBase;
        private readonly string statePath;
        private readonly HttpClient http = new HttpClient();
        /// <summary>
        /// The checked state: full path to the size, last write time (UTC ticks) and SHA-256 the
        /// file had when it was last hashed.
        /// </summary>
        private readonly Dictionary<string, Tuple<long, long, string>> state =
            new Dictionary<string, Tuple<long, long, string>>();

        public Updater(string gameDir, string exePath)
        {
            GameDir = gameDir;
            ExePath = exePath;
            // SELTEVEL_UPDATE_BASE points runs and tests at an update server on this machine.
            updateBase = (Environment.GetEnvironmentVariable("SELTEVEL_UPDATE_BASE") ?? Config.UpdateBase).TrimEnd('/') + "/";
            statePath = Path.Combine(gameDir, "launcher.state");
            // One line a file: size, ticks, hash, then the path, which may hold spaces.
            if (File.Exists(statePath))
                foreach (var line in File.ReadAllLines(statePath))
                {
                    var f = line.Split(new[] { ' ' }, 4);
                    state[f[3]] = Tuple.Create(long.Parse(f[0]), long.Parse(f[1]), f[2]);
                }
        }

        public async Task<Manifest> FetchAsync(CancellationToken token)
        {
            byte[] list = await GetAsync("manifest", token);
            byte[] signature = await GetAsync("manifest.sig", token);
            if (!Manifest.Verify(list, signature))
                throw new SignatureException("The update list is not signed by the publisher.");
            return Manifest.Parse(list);
        }

        private async Task<byte[]> GetAsync(string name, CancellationToken token)
        {
            using (var response = await http.GetAsync(updateBase + name, token))
                return await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        }

        public UpdatePlan Plan(Manifest manifest, Action<int, int> progress, CancellationToken token)
        {
            var plan = new UpdatePlan { Manifest = manifest };
            int all = manifest.Files.Count;
            progress(0, all);
            for (int n = 0; n < all; n++)
            {
                token.ThrowIfCancellationRequested();
                var f = manifest.Files[n];
                string full = Manifest.Local(GameDir, f.Path);
                // A keep file is the player's to change once it is there.
                if (!File.Exists(full) || !f.Keep && (new FileInfo(full).Length != f.Size || Hash(full) != f.Sha256))
                    plan.Needed.Add(f);
                progress(n + 1, all);
            }
            plan.ToDelete.AddRange(manifest.Delete.Where(d => File.Exists(Manifest.Local(GameDir, d))));
            plan.LauncherOutdated = Hash(ExePath) != manifest.LauncherSha256;
            return plan;
        }

        private string Hash(string full)
        {
            var info = new FileInfo(full);
            long ticks = info.LastWriteTimeUtc.Ticks;
            Tuple<long, long, string> known;
            if (state.TryGetValue(full, out known) && known.Item1 == info.Length && known.Item2 == ticks)
                return known.Item3;
            string hash;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(full))
                hash = Hex(sha.ComputeHash(file));
            state[full] = Tuple.Create(info.Length, ticks, hash);
            return hash;
        }

        private static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        public void SaveState()
        {
            File.WriteAllLines(statePath, state.Select(e =>
                e.Value.Item1 + " " + e.Value.Item2 + " " + e.Value.Item3 + " " + e.Key));
        }

        public void ForgetState()
        {
            state.Clear();
            File.Delete(statePath);
        }

        public async Task ApplyAsync(UpdatePlan plan, Action<long> progress, CancellationToken token)
        {
            // Each content is downloaded once, however many listed files share its hash.
            using (var slots = new SemaphoreSlim(4))
                await Task.WhenAll(plan.Needed.GroupBy(f => f.Sha256).Select(async same =>
                {
                    await slots.WaitAsync(token);
                    try
                    {
                        var targets = same.Select(f => Manifest.Local(GameDir, f.Path)).ToList();
                        string fresh = targets[0] + ".new";
                        await DownloadAsync(same.Key, same.First().Size, fresh, progress, token);
                        foreach (var copy in targets.Skip(1))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(copy));
                            File.Copy(fresh, copy, true);
                        }
                        Move(fresh, targets[0]);
                    }
                    finally { slots.Release(); }
                }));
            foreach (var d in plan.ToDelete)
                File.Delete(Manifest.Local(GameDir, d));
        }

        public async Task ReplaceLauncherAsync(Manifest manifest, Action<long> progress, CancellationToken token)
        {
            await DownloadAsync(manifest.LauncherSha256, manifest.LauncherSize, ExePath + ".new", progress, token);
            Move(ExePath, ExePath + ".old");
            File.Move(ExePath + ".new", ExePath);
        }

        // Moves a file over another, replacing it.
        private static void Move(string source, string target)
        {
            File.Delete(target);
            File.Move(source, target);
        }

        // Writes files/<sha256> to path, or throws InvalidDataException and writes nothing when
        // the download differs from the list.
        private async Task DownloadAsync(string sha256, long size, string path, Action<long> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var response = await http.GetAsync(updateBase + "files/" + sha256, HttpCompletionOption.ResponseHeadersRead, token))
            using (var sha = SHA256.Create())
            {
                long got = 0;
                var buffer = new byte[81920];
                using (var input = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                using (var output = File.Create(path))
                    for (int n; (n = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0; got += n)
                    {
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        await output.WriteAsync(buffer, 0, n, token);
                        progress(n);
                    }
                sha.TransformFinalBlock(buffer, 0, 0);
                if (got != size || Hex(sha.Hash) != sha256)
                {
                    File.Delete(path);
                    throw new InvalidDataException("A download does not match the update list: " + Path.GetFileNameWithoutExtension(path) + ".");
                }
            }
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
