using System.Collections.Generic;

namespace BusinessLayer.ThinAppDiffParser
{
    /// <summary>
    /// The ThinApp settings of a project.
    /// </summary>
    public class ThinAppParams
    {
        /// <summary>
        /// The programs that the ThinApp package starts.
        /// </summary>
        public List<EntryPointModel> EntryPointList { get; set; }
    }
}
