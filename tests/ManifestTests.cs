/*
 * Unit tests for Manifest parsing, path checks, signature checks and UpdatePlan totals. Each test
 * calls the static members directly on bytes built in memory or on a temp path, so no server is
 * used and no files are written. H1 to H3 fill the hash slots in the lists, and List builds list
 * bytes from lines.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Seltevel.Launcher.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// Three distinct 64-character lowercase hex strings, the length and case of a SHA-256 hex
        /// hash; the full-list test expects Parse to accept them, and the refusal theory
        /// upper-cases one to break it.
        /// </summary>
        internal static readonly string H1 = new string('a', 64), H2 = new string('b', 64), H3 = new string('c', 64);

        /// <summary>
        /// Joins the lines with a bare LF and adds no trailing newline, unlike the CRLF list in
        /// ParseReadsAFullCrlfList, so both line endings get exercised.
        /// </summary>
        internal static byte[] List(params string[] lines)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", lines));
        }

        [Fact]
        public void ParseReadsAFullCrlfList()
        {
            // CRLF endings, a blank line, an unknown tag and a trailing empty line are all mixed
            // in; the asserts expect Parse to skip the blank and unknown lines and keep the space
            // inside "data/my map.pak".
            var m = Manifest.Parse(Encoding.UTF8.GetBytes(string.Join("\r\n",
                "seltevel-manifest 1", "game " + Config.Game, "version 1.2", "start bin/TClient.exe",
                "args 203.0.113.10 4816 1", "launcher " + H1 + " 300", "", "future tag ignored",
                "file " + H2 + " 1024 data/my map.pak", "keep " + H3 + " 7 settings.ini",
                "delete old/gone.dat", "delete old/too.dat", "")));
            Assert.Equal("1.2", m.Version);
            Assert.Equal("bin/TClient.exe", m.StartExe);
            Assert.Equal("203.0.113.10 4816 1", m.StartArgs);
            Assert.Equal(H1, m.LauncherSha256);
            Assert.Equal(300, m.LauncherSize);
            // Only file and keep lines become entries, in list order; the delete lines fill Delete
            // instead.
            Assert.Equal(2, m.Files.Count);
            Assert.Equal("data/my map.pak", m.Files[0].Path);
            Assert.Equal(1024, m.Files[0].Size);
            Assert.False(m.Files[0].Keep);
            Assert.True(m.Files[1].Keep);
            Assert.Equal(new[] { "old/gone.dat", "old/too.dat" }, m.Delete);
        }

        /// <summary>
        /// Each case breaks one rule in an otherwise minimal list: format 2, another game, no
        /// version, no start, no launcher, a launcher without size, a file without path, an
        /// uppercase file hash, a non-hex launcher hash, and a start path leaving the folder.
        /// </summary>
        [Theory]
        [InlineData("seltevel-manifest 2\ngame {0}\nversion 1\nstart a.exe\nlauncher {1} 1")]
        [InlineData("seltevel-manifest 1\ngame other\nversion 1\nstart a.exe\nlauncher {1} 1")]
        [InlineData("seltevel-manifest 1\ngame {0}\nstart a.exe\nlauncher {1} 1")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nlauncher {1} 1")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nstart a.exe")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nstart a.exe\nlauncher {1}")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nstart a.exe\nlauncher {1} 1\nfile {1} 1")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nstart a.exe\nlauncher {1} 1\nfile {2} 1 a")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nstart a.exe\nlauncher ABC 1")]
        [InlineData("seltevel-manifest 1\ngame {0}\nversion 1\nstart ../a.exe\nlauncher {1} 1")]
        public void ParseRefusesBadLists(string list)
        {
            // {0} is the configured game name, {1} the lowercase hash and {2} that same hash
            // upper-cased, so letter case is the only fault in the case that uses {2}.
            var text = string.Format(list, Config.Game, H1, H1.ToUpperInvariant());
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Each path must be refused: empty, rooted, backslash, drive-relative, an empty segment,
        /// dot segments, a segment ending in a dot or a space, a trailing slash, and characters
        /// such as ? or tab.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/etc/passwd")]
        [InlineData("bin\\a.exe")]
        [InlineData("C:x")]
        [InlineData("a//b")]
        [InlineData("a/../b")]
        [InlineData("./a")]
        [InlineData("a./b")]
        [InlineData("a /b")]
        [InlineData("a/")]
        [InlineData("a?b")]
        [InlineData("a\tb")]
        public void CheckPathRefusesUnsafePaths(string path)
        {
            Assert.Throws<InvalidDataException>(() => Manifest.CheckPath(path));
        }

        [Fact]
        public void LocalKeepsPathsInsideTheGameFolder()
        {
            // Forward-slash list paths map onto the platform separator under dir. The last refusal
            // covers a sibling folder whose name merely starts with "game", which a plain
            // string-prefix test on the resolved path would let through.
            var dir = Path.Combine(Path.GetTempPath(), "game");
            Assert.Equal(Path.Combine(dir, "bin", "a b.exe"), Manifest.Local(dir, "bin/a b.exe"));
            Assert.Throws<InvalidDataException>(() => Manifest.Local(dir, "../x"));
            Assert.Throws<InvalidDataException>(() => Manifest.Local(dir, "../game2/x"));
        }

        [Fact]
        public void VerifyRefusesSignaturesThatDoNotMatch()
        {
            // Every signature here must give false, not an exception: empty, 384 zero bytes, 384
            // bytes of 0xff, and 385 bytes.
            var list = List("seltevel-manifest 1");
            Assert.False(Manifest.Verify(list, new byte[0]));
            Assert.False(Manifest.Verify(list, new byte[384]));
            Assert.False(Manifest.Verify(list, Enumerable.Repeat((byte)0xff, 384).ToArray()));
            Assert.False(Manifest.Verify(list, new byte[385]));
        }

        [Fact]
        public void PlanCountsSharedContentOnceAndTheLauncher()
        {
            // Bytes counts each distinct hash once. The two H1 entries give 10, H2 adds 20 for 30,
            // and an outdated launcher adds LauncherSize 5 for 35. Any turns true from a delete
            // alone, and from an outdated launcher alone.
            var plan = new UpdatePlan { Manifest = new Manifest { LauncherSize = 5 } };
            Assert.False(plan.Any);
            plan.ToDelete.Add("x");
            Assert.True(plan.Any);
            plan.Needed.Add(new ManifestFile { Sha256 = H1, Size = 10 });
            plan.Needed.Add(new ManifestFile { Sha256 = H1, Size = 10 });
            plan.Needed.Add(new ManifestFile { Sha256 = H2, Size = 20 });
            Assert.Equal(30, plan.Bytes);
            plan.LauncherOutdated = true;
            Assert.Equal(35, plan.Bytes);
            Assert.True(new UpdatePlan { LauncherOutdated = true, Manifest = plan.Manifest }.Any);
        }
    }
}
