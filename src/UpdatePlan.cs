/*
 * Describes what an update pass must change: the files to fetch, the paths to delete and whether
 * the launcher itself is outdated. It also gives the total download size and whether there is
 * anything to do at all.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seltevel.Launcher
{
    internal sealed class UpdatePlan
    {
        public Manifest Manifest;
        public readonly List<ManifestFile> Needed = new List<ManifestFile>();
        public readonly List<string> ToDelete = new List<string>();
        public bool LauncherOutdated;

        public long Bytes
        {
            get
            {
                // Files that share a hash are counted once, so two listed copies of the same 10 MB
                // content add 10 MB, not 20.
                long total = Needed.GroupBy(f => f.Sha256).Sum(g => g.First().Size);
                return total + (LauncherOutdated ? Manifest.LauncherSize : 0);
            }
        }

        public bool Any
        {
            get { return LauncherOutdated || Needed.Count > 0 || ToDelete.Count > 0; }
        }
    }
}
