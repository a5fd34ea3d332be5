using System.IO;
using BusinessLayer.TreeProcessing.ImportExport;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// One captured shortcut (a parsed ".lnk" file) in the editor's shortcut list. Whether it goes
    /// into the package is the include state of its ".lnk" file in the Files tab, so the row only
    /// shows it; the editor asks the rows to re-read IsChecked after an include or exclude.
    /// </summary>
    public class ShortcutItem : BasicItemWrapper
    {
        private readonly TShortcut shortcut;

        public ShortcutItem(TShortcut shortcut)
        {
            this.shortcut = shortcut;
        }

        /// <summary>
        /// The name of the ".lnk" file without its extension.
        /// </summary>
        public string Name
        {
            get { return Path.GetFileNameWithoutExtension(shortcut.LnkFile.Name); }
        }

        /// <summary>
        /// The folder that holds the ".lnk" file.
        /// </summary>
        public string Folder
        {
            get { return shortcut.LnkFile.ParentDirectory == null ? string.Empty : shortcut.LnkFile.ParentDirectory.FullPath; }
        }

        public string Target
        {
            get { return shortcut.Target; }
        }

        public bool IsChecked
        {
            get { return shortcut.LnkFile.IsIncluded; }
        }
    }
}
