/*
 * Code-behind for a window that lists the regular expressions of one category, with a wrapper
 * fetched from Pools as its data context. Selection changes enable or disable the action buttons
 * and keep a private mirror of the selected rows. Remove deletes those rows from a collection on
 * the profile-settings or configuration wrapper, chosen by the wrapper's FormType. Add and Edit
 * open the add/edit form, and Test runs the selected pattern against the text box. Header clicks
 * hand sorting to the CreateMSI wrapper, and Cancel or closing releases the form through
 * Pools.Close.
 */
namespace MSIGeneratorWPF
{
    using MSIGeneratorWPF.BAL;
    using MSIGeneratorWPF.BAL.Wrappers;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using BusinessLayer.Common.Messaging;
    using log4net;
    using System.Reflection;
    using BusinessLayer.Common;

    public partial class RegularExpressionList : Window
    {
        private static readonly ILog Log = (MethodInfo.GetCurrentMethod().DeclaringType != null) ? LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType) : LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Mirrors the ListView's multi-selection from the AddedItems/RemovedItems deltas in
        /// lvRegExps_SelectionChanged; btnRemove_Click reads it. It starts empty.
        /// </summary>
        private readonly List<RegularExpression> listSelectedItems = new List<RegularExpression>();
        public RegularExpressionList()
        {
            try
            {
                InitializeComponent();
                // The handlers below look the wrapper up again through Pools.GetWrapper rather
                // than reading DataContext.
                this.DataContext = Pools.GetWrapper(FormName.RegularExpressionList);
                RegularExpressionListWrapper wrapper = this.DataContext as RegularExpressionListWrapper;
                if (wrapper == null)
                {
                    // A missing or wrongly typed wrapper throws an exception with no message,
                    // which the catch shows in a message box; the constructor then returns
                    // normally, leaving the window without its wrapper.
                    throw new Exception();
                }
                else
                {
                    // Only these three categories widen the gvcIncl column to 100; the others keep
                    // the width set in XAML.
                    if (wrapper.FormType == RegExpType.Shortcuts ||
                        wrapper.FormType == RegExpType.IniFiles ||
                        wrapper.FormType == RegExpType.AppendedFiles)
                    {
                        this.gvcIncl.Width = 100;
                    }
                }
                
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            
        }

        /// <summary>
        /// Only column-header clicks do anything. The sort key comes from the column's
        /// DisplayMemberBinding path, or else from the Name of the Grid at the root of its cell
        /// template; for example, a binding with Path "RegExp" gives sortBy "RegExp".
        /// </summary>
        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            var listView = sender as ListView;
            // ignore clicking on group expander
            if (e.OriginalSource is ToggleButton)
                return;

            if (e.OriginalSource is GridViewColumnHeader)
            {
                var header = e.OriginalSource as GridViewColumnHeader;

                if (header == null)
                    return;
                if (header.Column == null)
                    return;

                Binding b = header.Column.DisplayMemberBinding as Binding;
                Grid g = null;
                if (header.Column.CellTemplate != null)
                {
                    // LoadContent builds a fresh copy of the template only so that its root
                    // element's name can be read.
                    g = header.Column.CellTemplate.LoadContent() as Grid;
                }
                                
                string sortBy = string.Empty;
                if (b != null)
                {
                    sortBy = b.Path.Path;
                }
                else if (g != null)
                {
                    sortBy = g.Name;
                }

                // Columns with neither a binding nor a named Grid root are not sortable.
                if (string.IsNullOrEmpty(sortBy))
                    return;

                CreateMSIWrapper_v3_0 _createMSIWrapper_v3 = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
                RegularExpressionListWrapper _regExpListWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;

                if (_createMSIWrapper_v3 == null || _regExpListWrapper == null)
                    return;

                // The arrow and the sort are delegated to the CreateMSI wrapper, with this list
                // wrapper's Sort passed in; if either wrapper is missing from the pool, the click
                // is ignored.
                _createMSIWrapper_v3.ShowSortingArrow(header, listView, sortBy, _regExpListWrapper.Sort);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.RegularExpressionList);
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            RegularExpressionListWrapper _wpf = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
            if (_wpf == null || _wpf.SelectedRegExp == null)
            {
                return;
            }

            try
            {
                // An invalid pattern makes the Regex constructor throw, and the catch shows the
                // error text. The match is unanchored against the trimmed input, so "\.ini"
                // succeeds on "setup.ini.bak".
                Regex _regexp = new Regex(_wpf.SelectedRegExp.RegExp);
                if (_regexp.Match(this.tbTest.Text.Trim()).Success)
                {
                    // Success shows only the OK text; the other two branches show either the
                    // warning icon and text or the error text. All three make the result group
                    // visible.
                    this.imgWarn.Visibility = Visibility.Collapsed;
                    this.tbWarn.Visibility = Visibility.Collapsed;
                    this.tbError.Visibility = Visibility.Collapsed;
                    this.tbOk.Visibility = Visibility.Visible;
                    this.gbTestResult.Visibility = Visibility.Visible;
                }
                else
                {
                    this.imgWarn.Visibility = Visibility.Visible;
                    this.tbWarn.Visibility = Visibility.Visible;
                    this.tbError.Visibility = Visibility.Collapsed;
                    this.tbOk.Visibility = Visibility.Collapsed;
                    this.gbTestResult.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // The localized format string receives the exception message as its argument.
                RegularExpressionList.Log.WarnFormat(Messages.GetText("REGEXPLIST_TEST"), ex.Message);
                this.imgWarn.Visibility = Visibility.Collapsed;
                this.tbWarn.Visibility = Visibility.Collapsed;
                this.tbError.Visibility = Visibility.Visible;
                this.tbOk.Visibility = Visibility.Collapsed;
                this.gbTestResult.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Pools.Close(FormName.RegularExpressionList);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Ask the user if he were really wants to continue.
            MsgBoxWPFWrapper.Result result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("Delete"),
                                                                          Messages.GetText("CONFIRMATIO_REQUEST"),
                                                                          false,
                                                                          true,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
            // Only Cancel aborts; any other button result goes on to delete.
            if (result.ButtonClicked == MessageBoxResult.Cancel)
            {
                return;
            }

            // Either wrapper may be null, in which case the cases that need it skip removal
            // silently.
            ProfileSettingsWrapper _frm = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            ConfigurationWrapper_v3_0 _configFrm = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            RegularExpressionListWrapper _wpf = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;

            if (_wpf == null)
            {
                return;
            }
            // A copy is taken because removing a selected item from a collection bound to the list
            // can raise SelectionChanged, which edits listSelectedItems while it is being
            // enumerated.
            List<RegularExpression> _selected = new List<RegularExpression>(this.listSelectedItems);
            // AppSetting, IniFiles and AppendedFiles live on the configuration wrapper, while
            // FileExtension and Shortcuts live on the profile-settings wrapper. Any other FormType
            // removes nothing.
            switch (_wpf.FormType)
            {
                case RegExpType.AppSetting:
                    if (_configFrm != null)
                    {
                        foreach (RegularExpression _regexp in _selected)
                        {
                            _configFrm.AppSettingRegExps.Remove(_regexp);
                        }
                    }
                    break;
                case RegExpType.FileExtension:
                    if (_frm != null)
                    {
                        foreach (RegularExpression _regexp in _selected)
                        {
                            _frm.FileTypesRegExp.Remove(_regexp);
                        }
                    }
                    break;
                case RegExpType.Shortcuts:
                    if (_frm != null)
                    {
                        foreach (RegularExpression _regexp in _selected)
                        {
                            _frm.ShortcutRegExps.Remove(_regexp);
                        }
                    }
                    break;
                case RegExpType.IniFiles:
                    if (_configFrm != null)
                    {
                        foreach (RegularExpression _regexp in _selected)
                        {
                            _configFrm.IniFileRegExps.Remove(_regexp);
                        }
                    }
                    break;
                case RegExpType.AppendedFiles:
                    if (_configFrm != null)
                    {
                        foreach (RegularExpression _regexp in _selected)
                        {
                            _configFrm.AppendedFileRegExps.Remove(_regexp);
                        }
                    }
                    break;
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            RegularExpressionListWrapper _lwrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
            if (_lwrapper != null)
            {
                // Clearing the selection means the add/edit form is not handed the current row;
                // Edit leaves SelectedRegExp set.
                _lwrapper.SelectedRegExp = null;
            }
            Pools.Show(FormName.RegularExpressionAddEdit);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            Pools.Show(FormName.RegularExpressionAddEdit);
        }

        private void lvRegExps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The buttons depend only on whether anything is selected. Test acts on the wrapper's
            // SelectedRegExp, and Remove acts on the whole mirrored selection.
            if (this.lvRegExps.SelectedItem == null)
            {
                this.btnTest.IsEnabled = false;
                this.btnEdit.IsEnabled = false;
                this.btnRemove.IsEnabled = false;
            }
            else
            {
                this.btnTest.IsEnabled = true;
                this.btnEdit.IsEnabled = true;
                this.btnRemove.IsEnabled = true;
            }

            // Applying both deltas keeps listSelectedItems equal to the ListView's selection
            // across single, extended and programmatic changes.
            if (e.AddedItems.Count > 0)
            {
                foreach (RegularExpression _item in e.AddedItems)
                {
                    this.listSelectedItems.Add(_item);
                }
            }

            if (e.RemovedItems.Count > 0)
            {
                foreach (RegularExpression _item in e.RemovedItems)
                {
                    // List.Remove deletes only the first matching entry and does nothing if the
                    // item is absent.
                    this.listSelectedItems.Remove(_item);
                }
            }

        }
    }
}
