// Stand-in for the App-V 5 Sequencer SDK (Microsoft.ApplicationVirtualization.Packaging.Utility): ExclusionList.
using System.Collections.Generic;

namespace Microsoft.ApplicationVirtualization.Packaging.Utility
{
    /// <summary>Paths that PreparePackage leaves out of the package.</summary>
    public class ExclusionList
    {
        public ExclusionList(IEnumerable<string> paths)
        {
            this.Paths = new List<string>(paths);
        }

        internal List<string> Paths { get; private set; }
    }
}
