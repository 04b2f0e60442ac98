/*
 * Turns the downloaded update list into a Manifest and checks every value it carries. Verify
 * checks an RSA-PSS SHA-256 signature over the raw bytes against a built-in public key. Parse is a
 * separate step that reads the line-based text, checks hashes and paths as it goes, and rejects a
 * list for another game or one missing its version, start program or launcher hash. Local then
 * maps each checked relative path to a full path and refuses any path that would land outside the
 * game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Seltevel.Launcher
{
    // The signed list of files the game uses: the game version, how to start it, the launcher's own
    // hash and size, the files to fetch or keep, and the files to delete.
    internal sealed class Manifest
    {
        /// <summary>
        /// Byte count from the launcher line; UpdatePlan.Bytes adds it to the download total when
        /// the launcher is outdated.
        /// </summary>
        public long LauncherSize;

        // The whole list, signed.
        public static bool Verify(byte[] manifest, byte[] signature)
        {
            // VerifyData returns false rather than throwing when the signature does not match
            // these exact bytes, so any change to the list fails, even a changed line ending.
            using (var key = new RSACng())
            {
                key.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(
                        "rd8zZ3+aZhzWTQgtInFUNGZWVPoX8YqGFawwJ6Rb1sQ3duRq53wFrlc9" +
                        "d/uXqOy2T+CWES0Ta1BfhzUkFuYxXs+mil3DITVPd4rLRecHiqrM4qYB" +
                        "REutQ/PHc/Z59RP3jNdJ97WVccZ9et7jefi4d8YXQJpq++51sgAayrxy" +
                        "DzAM2QwdBuMocpFbdclGEsDYKoL7T6QGwAKjFoMxdQ/Ur4pDGHq71dV+" +
                        "iVhrClwFJt+1osKvhYAMSXfRuEt3vDiq4Z4R+I5wBXcMMTNO/3F0qCZm" +
                        "uZnlF5XXzlWs1SmO19p85wkNGRiEdM49Qm6HhXNnlC7a9bB1QylwzmdiDCWe" +
                        "GHwEJ7OLxIZU9rB7ETJVG2f+cRL0WFpkUMViBNZQARPyotWHXARKDNDzIIZ+" +
                        "UVj8i5j3FtXC5ep0Kd4LWntM3Um7GU6B5AJxG31N8Ljkv1skGI8yYuPUCxdK" +
                        "woU4FUs3EUA6QPPVqR8dlv1q/EbOuQ+FY9QfDazNdlu/ibKdSlBt"),
                    Exponent = Convert.FromBase64String("AQAB")
                });
                return key.VerifyData(manifest, signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
        }

        // Reads the list.
        public static Manifest Parse(byte[] bytes)
        {
            var m = new Manifest();
            // Lines are split on the newline alone and each loses a trailing carriage return, so
            // LF and CRLF lists read the same. The first line must be exactly the header.
            var lines = Encoding.UTF8.GetString(bytes).Split('\n');
            if (lines.Length == 0 || lines[0].TrimEnd('\r') != "seltevel-manifest 1")
                throw new InvalidDataException("not an update list");

            for (int n = 1; n < lines.Length; n++)
            {
                var line = lines[n].TrimEnd('\r');
                if (line.Length == 0) continue;
                // The tag runs to the first space. A line with no space is all tag with an empty
                // rest: "game" alone sets Game to empty, which later fails the Game check.
                int space = line.IndexOf(' ');
                string tag = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1);
                switch (tag)
                {
                    // A repeated tag overwrites the earlier value for these single fields, while
                    // file, keep and delete lines add up instead.
                    case "game": m.Game = rest; break;
                    case "version": m.Version = rest; break;
                    case "start": m.StartExe = CheckPath(rest); break;
                    case "args": m.StartArgs = rest; break;
                    case "launcher":
                        // The line must have exactly two space-separated parts. long.Parse throws
                        // its own FormatException or OverflowException on a bad size, not
                        // InvalidDataException.
                        var parts = rest.Split(' ');
                        if (parts.Length != 2) throw new InvalidDataException("launcher line");
                        m.LauncherSha256 = CheckHash(parts[0]);
                        m.LauncherSize = long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "file":
                    case "keep":
                        // The split stops at three parts, so the path, which is the last field,
                        // may itself contain spaces: a hash, then 1024, then "data/my map.pak"
                        // reads as those three values.
                        var f = rest.Split(new[] { ' ' }, 3);
                        if (f.Length != 3) throw new InvalidDataException("file line");
                        m.Files.Add(new ManifestFile
                        {
                            Sha256 = CheckHash(f[0]),
                            Size = long.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture),
                            Path = CheckPath(f[2]),
                            Keep = tag == "keep"
                        });
                        break;
                    case "delete": m.Delete.Add(CheckPath(rest)); break;
                    default: continue; // lets the format grow
                }
            }
            // StartArgs may stay empty, but the other four must be set. Game must name this
            // launcher's own game, so a validly signed list for another game is refused.
            if (m.Game != Config.Game || m.Version.Length == 0 || m.StartExe.Length == 0 ||
                m.LauncherSha256.Length == 0)
                throw new InvalidDataException("incomplete update list");
            return m;
        }

        private static string CheckHash(string h)
        {
            // The hash must be exactly 64 lowercase hex digits, the length of a SHA-256 digest
            // written in hex. Uppercase digits are rejected.
            if (h.Length != 64) throw new InvalidDataException("hash");
            foreach (char c in h)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) throw new InvalidDataException("hash");
            return h;
        }

        // Relative paths only, so a signed list cannot name a file outside the game folder.
        public static string CheckPath(string p)
        {
            // Paths use forward slashes only. A leading slash, any backslash, a drive colon or a
            // doubled slash ends the check.
            if (p.Length == 0 || p.Length > 240 || p.StartsWith("/") || p.Contains("\\") || p.Contains(":") ||
                p.Contains("//")) throw new InvalidDataException("path " + p);
            // Each segment must be non-empty, must not be . or .., and may not end in a dot or a
            // space, which Windows would silently trim. A trailing slash leaves an empty last
            // segment and is rejected too.
            foreach (var part in p.Split('/'))
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" "))
                    throw new InvalidDataException("path " + p);
            // Control characters and the characters Windows forbids in file names are refused.
            // "bin/TClient.exe" passes, while "data/../x" already failed at the segment check.
            foreach (char c in p)
                if (c < ' ' || c == '<' || c == '>' || c == '"' || c == '|' || c == '?' || c == '*')
                    throw new InvalidDataException("path " + p);
            return p;
        }

        public string Game = "";
        public string Version = "";
        public string LauncherSha256 = "";
        public string StartExe = "";
        public string StartArgs = "";
        public readonly List<ManifestFile> Files = new List<ManifestFile>();
        public readonly List<string> Delete = new List<string>();

        // Where a listed path sits on disk.
        public static string Local(string gameDir, string relative)
        {
            // Slashes become the system's separator (a backslash on Windows) and GetFullPath
            // resolves the combined path. The prefix test appends a separator so that a sibling
            // such as C:\Game2 does not pass for C:\Game, and it ignores case as Windows paths do.
            var full = Path.GetFullPath(Path.Combine(gameDir, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(gameDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("path outside the game folder: " + relative);
            return full;
        }
    }

    /// <summary>
    /// One file line: its listed hash and size, the checked relative path, and whether it came from
    /// a keep line rather than a file line.
    /// </summary>
    internal sealed class ManifestFile
    {
        public string Path;
        public string Sha256;
        public long Size;
        public bool Keep;
    }
}
