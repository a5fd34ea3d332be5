/*
 * Dialog for adding or editing one name/value Property in the ProfileSettings wrapper's Properties
 * list, bound to the PropertyAddEdit wrapper from Pools. Save checks the entered name and value,
 * then either adds a new Property or overwrites SelectedProperty. Every exit path closes the form
 * through Pools.Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for PropertyAddEdit.xaml
    /// </summary>
    public partial class PropertyAddEdit
    {
        public PropertyAddEdit()
        {
            try
            {
                InitializeComponent();
                // A failure here only shows its message, and the constructor still completes
                // without a DataContext.
                DataContext = Pools.GetWrapper(FormName.PropertyAddEdit);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
           
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.PropertyAddEdit);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        { 
            tbName.Focus();
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            // Without a ProfileSettings wrapper nothing is checked or saved, and the form just
            // closes.
            if (wrapper != null)
            {
                PropertyAddEditWrapper propWrapper = Pools.GetWrapper(FormName.PropertyAddEdit) as PropertyAddEditWrapper;
                if (string.IsNullOrEmpty(propWrapper.Name.Trim()) || string.IsNullOrEmpty(propWrapper.Value.Trim()))
                {
                    tbIsEmpty.Visibility = Visibility.Visible;
                    tbIsExists.Visibility = Visibility.Collapsed;

                    spError.Visibility = Visibility.Visible;
                    return;
                }
                // Names compare case-insensitively after uppercasing. The blank checks use trimmed
                // text, but the untrimmed values are the ones saved.
                IEnumerable<Property> equals = wrapper.Properties.Where(el => el.Name.ToUpper().CompareTo(propWrapper.Name.ToUpper()) == 0);
                
                // A new name must match no existing one. An edit is rejected when its single match
                // is not the selected property: renaming "A" to "b" while "B" exists fails, but
                // renaming "A" to "a" passes.
                if ((propWrapper.IsNew && equals.Count() > 0)
                    || (!propWrapper.IsNew && equals.Count() == 1 && wrapper.SelectedProperty.Name.ToUpper().CompareTo(propWrapper.Name.ToUpper()) != 0))
                {
                    tbIsEmpty.Visibility = Visibility.Collapsed;
                    tbIsExists.Visibility = Visibility.Visible;

                    spError.Visibility = Visibility.Visible;
                    return;
                }
                spError.Visibility = Visibility.Collapsed;
                
                
                if (propWrapper.IsNew)
                {
                    wrapper.Properties.Add(new Property(propWrapper.Name, propWrapper.Value));
                }
                else
                {
                    wrapper.SelectedProperty.Name = propWrapper.Name;
                    wrapper.SelectedProperty.Value = propWrapper.Value;
                }
            }
            Pools.Close(FormName.PropertyAddEdit);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Pools.Close(FormName.PropertyAddEdit);
        }
    }
}
