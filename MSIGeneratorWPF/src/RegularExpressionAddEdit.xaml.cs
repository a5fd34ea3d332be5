/*
 * Provides a dialog that adds or edits one regular-expression rule and stores it in one of several
 * rule lists held by other pooled form wrappers. The dialog's own fields come from the wrapper
 * pooled under RegularExpressionAddEdit. The list form's wrapper supplies FormType, which picks
 * the target list on either the configuration wrapper or the profile-settings wrapper. Save first
 * takes the selected rule out of that list, then appends a new RegularExpression built from the
 * dialog's choices and closes the dialog through Pools.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Controls;
using MSIGeneratorWPF.BAL.Wrappers;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for RegularExpressionAddEdit.xaml
    /// </summary>
    public partial class RegularExpressionAddEdit : Window
    {
        public RegularExpressionAddEdit()
        {
            try
            {
                InitializeComponent();

                // The DataContext is the same pooled instance that btnSave_Click reads back, so
                // values typed into bound controls reach Save through data binding rather than
                // through control lookups.
                DataContext = Pools.GetWrapper(FormName.RegularExpressionAddEdit);
                // The inclusion/exclusion choice is hidden for file-type rules because their
                // constructor call in btnSave_Click takes no ActionType.
                var wrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
                // When the list wrapper is not pooled, the cast yields null and spInclusion keeps
                // the visibility set in XAML.
                if (wrapper != null && wrapper.FormType != RegExpType.FileExtension)
                {
                    spInclusion.Visibility = Visibility.Visible;
                }                
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller still gets a window, possibly
                // without its DataContext set.
                MessageBox.Show(ex.Message);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only releases the pooled dialog, so the selected rule stays in its list
            // unchanged.
            Pools.Close(FormName.RegularExpressionAddEdit);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // A rule text that fails validation blocks saving, and nothing is removed from the
            // lists.
            if(RegexpTextBox.HasError)
                return;
            // The "as" casts give null when a wrapper is absent or of another type, and every
            // later use checks for that null. A missing configuration or profile-settings wrapper
            // therefore skips both the removal and the add for its rule types.
            var fileTypeWrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            var configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            var listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
            if (listWrapper != null)
            {
                // Editing is done as remove-then-add: the selected rule is taken out of its list
                // here, and a new one is appended below.
                var wrapper = Pools.GetWrapper(FormName.RegularExpressionAddEdit) as RegularExpressionAddEditWrapper;
                // With nothing selected in the list form, the dialog acts as an add and nothing is
                // removed.
                if (listWrapper.SelectedRegExp != null && (wrapper == null || !string.IsNullOrWhiteSpace(wrapper.RegExp)))
                {
                    // A FormType outside these five cases matches nothing, so no list is changed
                    // here.
                    switch (listWrapper.FormType)
                    {
                        case RegExpType.AppSetting:
                            if (configWrapper != null) configWrapper.AppSettingRegExps.Remove(listWrapper.SelectedRegExp);
                            break;
                        case RegExpType.FileExtension:
                            if (fileTypeWrapper != null) fileTypeWrapper.FileTypesRegExp.Remove(listWrapper.SelectedRegExp);
                            break;
                        case RegExpType.Shortcuts:
                            if (fileTypeWrapper != null) fileTypeWrapper.ShortcutRegExps.Remove(listWrapper.SelectedRegExp);
                            break;
                        case RegExpType.IniFiles:
                            if (configWrapper != null) configWrapper.IniFileRegExps.Remove(listWrapper.SelectedRegExp);
                            break;
                        case RegExpType.AppendedFiles:
                                if (configWrapper != null) configWrapper.AppendedFileRegExps.Remove(listWrapper.SelectedRegExp);
                            break;
                    }
                }

                if (wrapper != null)
                {
                    // An empty value skips the removal above, so an edit returns here with the
                    // old rule still in the list.
                    if (string.IsNullOrEmpty(wrapper.RegExp) || string.IsNullOrEmpty(wrapper.RegExp.Trim()))
                    {
                        // The text comes from Messages under the key No_value_for_RegExp, while
                        // the first argument is a fixed string.
                        MsgBoxWPFWrapper.ShowMessage("No value name for RegExp", Messages.GetText("No_value_for_RegExp"), false, false, null, null, null, null, null, null, null, null);
                        return; 
                    }
                    // listWrapper.FormType picks the target list, while the RegularExpression gets
                    // its type from the combo index cast to RegExpType.
                    switch (listWrapper.FormType)
                    {
                        case RegExpType.AppSetting:
                            // The constructor arguments are the type, the action name, the
                            // applied-to name, the rule text and the description. Each name comes
                            // from the combo index read as an enum value. For example,
                            // SelectedIncl 0 gives the name of ActionType's member with value 0,
                            // and an index with no matching member gives null.
                            if (configWrapper != null)
                                configWrapper.AppSettingRegExps.Add(
                                    new RegularExpression((RegExpType)wrapper.SelectedRegExpType,
                                                          Enum.GetName(typeof(ActionType), wrapper.SelectedIncl),
                                                          Enum.GetName(typeof(AppliedToTypeForAppSetting),
                                                                       wrapper.SelectedAppliedTo), wrapper.RegExp,
                                                          wrapper.Description));
                            break;
                        case RegExpType.FileExtension:
                            // File-type rules use the four-argument constructor with no action
                            // name, which matches the inclusion panel being left hidden for this
                            // form type.
                            if (fileTypeWrapper != null)
                                fileTypeWrapper.FileTypesRegExp.Add(
                                    new RegularExpression((RegExpType)wrapper.SelectedRegExpType,
                                                          Enum.GetName(typeof(AppliedToTypeForFileExtension),
                                                                       wrapper.SelectedAppliedTo), wrapper.RegExp,
                                                          wrapper.Description));
                            break;
                        case RegExpType.Shortcuts:
                            // Shortcuts resolve the applied-to text by position in the
                            // value-sorted array from GetValues, not by numeric value. An index
                            // past the last member throws IndexOutOfRangeException instead of
                            // giving null, as GetName would.
                            if (fileTypeWrapper != null)
                                fileTypeWrapper.ShortcutRegExps.Add(
                                    new RegularExpression((RegExpType)wrapper.SelectedRegExpType,
                                                          Enum.GetName(typeof(ActionType), wrapper.SelectedIncl),
                                                          Enum.GetValues(typeof(AppliedToTypeForShotcuts)).GetValue(
                                                              wrapper.SelectedAppliedTo).ToString(), wrapper.RegExp,
                                                          wrapper.Description));
                            break;
                        case RegExpType.IniFiles:
                            // INI-file rules take their applied-to names from
                            // AppliedToTypeForSnapFiles, the same enum used for appended files
                            // below.
                            if (configWrapper != null)
                                configWrapper.IniFileRegExps.Add(
                                    new RegularExpression((RegExpType)wrapper.SelectedRegExpType,
                                                          Enum.GetName(typeof(ActionType), wrapper.SelectedIncl),
                                                          Enum.GetName(typeof(AppliedToTypeForSnapFiles),
                                                                       wrapper.SelectedAppliedTo), wrapper.RegExp,
                                                          wrapper.Description));
                            break;
                        case RegExpType.AppendedFiles:
                            // This mirrors the IniFiles case except that the target is
                            // AppendedFileRegExps.
                            if (configWrapper != null)
                                configWrapper.AppendedFileRegExps.Add(
                                                new RegularExpression((RegExpType)wrapper.SelectedRegExpType,
                                                                Enum.GetName(typeof(ActionType), wrapper.SelectedIncl),
                                                                Enum.GetName(typeof(AppliedToTypeForSnapFiles),
                                                                        wrapper.SelectedAppliedTo), wrapper.RegExp,
                                                                wrapper.Description));
                            break;
                    }

                    // Closing happens only after a successful add; the empty-value path above
                    // returns with the dialog still open.
                    Pools.Close(FormName.RegularExpressionAddEdit);
                }
            }
        }

        /// <summary>
        /// Closing through the title bar releases the pooled dialog in the same way as Cancel, and
        /// the lists are left unchanged.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Pools.Close(FormName.RegularExpressionAddEdit);
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the regular-expression reference in the default browser; events are not needed
            // because the process is never tracked.
            var prc = new System.Diagnostics.Process
                          {
                              EnableRaisingEvents = false,
                              StartInfo = { FileName = "http://msdn.microsoft.com/en-us/library/az24scfc.aspx" }
                          };
            // With the framework's default shell execution, the URL opens in the registered
            // browser, and the started process is not waited on.
            prc.Start();
        }
    }
}
