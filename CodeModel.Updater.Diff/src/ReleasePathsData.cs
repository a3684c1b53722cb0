using System.Collections.Generic;

namespace CodeModel.Updater.Diff
{
    /// <summary>
    /// The release list the update server serves: one entry per released version.
    /// </summary>
    public class ReleasePathsData
    {
        public List<ReleasePath> Paths { get; set; } = new List<ReleasePath>();
    }

    public class ReleasePath
    {
        public decimal Version { get; set; }
    }
}
