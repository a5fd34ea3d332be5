using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using BusinessLayer.DiffModel;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The editor's Shortcuts tab: the shortcuts found among the captured files.
    /// </summary>
    public class ShortcutTabWrapper : BasicWrapper
    {
        private readonly DiffFile diffModel;

        public ShortcutTabWrapper(DiffFile diffModel, BasicWrapper owner)
        {
            this.diffModel = diffModel;
            ShortcutList = new DispatchedObservableCollection<ShortcutItem>();
            foreach (var shortcut in diffModel.LocalDrives.GetShortcuts())
            {
                ShortcutList.Add(new ShortcutItem(shortcut));
            }
        }

        public DispatchedObservableCollection<ShortcutItem> ShortcutList { get; private set; }

        /// <summary>
        /// Whether the project has a drive at all; the editor raises it when a drive is created.
        /// </summary>
        public bool IsAnyShortcutDrive
        {
            get { return diffModel.LocalDrives.Drives.Any(); }
        }

        /// <summary>
        /// Sorts the shortcut list by the column's property; a second click on the same column
        /// reverses the order. Returns the new direction for the column's arrow.
        /// </summary>
        public ListSortDirection? Sort(string propertyName, ListView listView)
        {
            return CreateMsiViewModelHelper.SortListView(listView, propertyName);
        }
    }
}
