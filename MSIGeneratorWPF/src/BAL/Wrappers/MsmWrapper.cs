/*
 * Holds static state shared by the merge module dialogs: three click flags and one collection of
 * found MSM items. The static constructor creates the collection once, so all callers share the
 * same list.
 */
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class MsmWrapper : BasicWrapper
    {
        public static bool DisableClicked { get; set; }
        public static bool IgnoreClicked { get; set; }
        public static bool ApplyClicked { get; set; }

        public static DispatchedObservableCollection<FoundMsmItem> MsmItems { get; set; }

        static MsmWrapper()
        {
            MsmItems = new DispatchedObservableCollection<FoundMsmItem>();
        }
    }
}
