using System.ComponentModel;
using System.Windows.Controls;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Permissions;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The editor's Permissions tab: the files, folders and registry keys whose access rules the
    /// capture found changed, with their rules, and how the package applies them.
    /// </summary>
    public class PermissionsTabWrapper : BasicWrapper
    {
        private int selectedApplyToMsi;

        public PermissionsTabWrapper(DiffFile diffModel)
        {
            FileSystemPermissions = new DispatchedObservableCollection<PermissionItem>();
            RegistryPermissions = new DispatchedObservableCollection<PermissionItem>();

            if (diffModel.Permissions != null)
            {
                foreach (var item in diffModel.Permissions.IObjects)
                {
                    if (item.Type == PermissonType.RegKey)
                    {
                        RegistryPermissions.Add(new PermissionItem(item));
                    }
                    else
                    {
                        FileSystemPermissions.Add(new PermissionItem(item));
                    }
                }
            }

            selectedApplyToMsi = ProfileConfiguration.CurrentProfile.ApplyToMsiType;
        }

        public DispatchedObservableCollection<PermissionItem> FileSystemPermissions { get; private set; }

        public DispatchedObservableCollection<PermissionItem> RegistryPermissions { get; private set; }

        /// <summary>
        /// How the package applies the permissions (an index of
        /// ProfileConfiguration.ApplyToMsiTexts); saving the project stores it in the profile.
        /// </summary>
        public int SelectedApplyToMsi
        {
            get { return selectedApplyToMsi; }
            set
            {
                if (selectedApplyToMsi != value)
                {
                    selectedApplyToMsi = value;
                    OnPropertyChanged("SelectedApplyToMsi");
                }
            }
        }

        /// <summary>
        /// Sorts one of the tab's lists by the column's property; a second click on the same column
        /// reverses the order. Returns the new direction for the column's arrow.
        /// </summary>
        public ListSortDirection? Sort(string propertyName, ListView listView)
        {
            return CreateMsiViewModelHelper.SortListView(listView, propertyName);
        }
    }
}
