using System;
using System.Collections.ObjectModel;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    /// <summary>
    /// The dialog that sets the path of a directory in the captured changes. Like the captured
    /// directory rows, the new row is Modified; a row of the same directory is replaced.
    /// </summary>
    internal class AddNewDirectoryViewModel : AddNewPropertyViewModel
    {
        public AddNewDirectoryViewModel(ObservableCollection<PropertyItem> directories, Action<PropertyItem> onAdded)
            : base(directories, onAdded, "directory", ItemCapturedState.Modified)
        {
        }
    }
}
