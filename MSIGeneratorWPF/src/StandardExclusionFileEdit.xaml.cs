using System;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The exclusion list editor (FormName.StandardExclusionFileAddEdit). The tab chooses the
    /// resource; the boxes under the list and the add button add an exclusion item of that
    /// resource, which is also how the project editor puts a selected file or key into a list.
    /// </summary>
    public partial class StandardExclusionFileEdit : Window
    {
        public StandardExclusionFileEdit()
        {
            InitializeComponent();
        }

        private void btnSetAdd_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.StandardExclusionFileAddEdit) as StandardExclusionFileAddEditWrapper;
            if (wrapper == null || tab.SelectedIndex < 0)
            {
                return;
            }

            wrapper.Add((ResourceType)tab.SelectedIndex, ActionType.Exclusion, tbSetLocation.Text.Trim(), tbSetName.Text.Trim(), tbSetValue.Text.Trim());
            tbSetLocation.Text = string.Empty;
            tbSetName.Text = string.Empty;
            tbSetValue.Text = string.Empty;
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedItem();
        }

        private void lvItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelectedItem();
        }

        /// <summary>
        /// The item editor works on a copy; OK puts the copy in the item's place.
        /// </summary>
        private void EditSelectedItem()
        {
            var wrapper = Pools.GetWrapper(FormName.StandardExclusionFileAddEdit) as StandardExclusionFileAddEditWrapper;
            if (wrapper == null || wrapper.SelectedItem == null)
            {
                return;
            }

            var editor = new ModifyExclusionItem(wrapper.SelectedItem) { Owner = this };
            editor.ShowDialog();
            if (editor.IsOk)
            {
                wrapper.Replace(wrapper.SelectedItem, editor.Item);
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.StandardExclusionFileAddEdit) as StandardExclusionFileAddEditWrapper;
            if (wrapper == null || wrapper.SelectedItem == null)
            {
                return;
            }

            wrapper.Remove(wrapper.SelectedItem);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.StandardExclusionFileAddEdit);
            if (wrapper != null)
            {
                wrapper.Persist();
            }
            Pools.Close(FormName.StandardExclusionFileAddEdit);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.StandardExclusionFileAddEdit);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Pools.Close(FormName.StandardExclusionFileAddEdit);
        }
    }
}
