/*
 * Modal dialog that edits one named text value and checks it on every keystroke. The value must be
 * non-empty and at most 60 characters. Depending on the public flags, it may also be limited to a
 * fixed character set or have to avoid clashing with an existing .exl file in the configuration
 * wrapper's exclusion folder. Save stays disabled and a tooltip icon shows the reason while any
 * check fails. On Save, the trimmed text goes to GeneralConfiguration.EditedValue and DialogResult
 * becomes true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for ValueEdit.xaml
    /// </summary>
    public partial class ValueEdit : Window
    {
        /// <summary>
        /// Callers set these after construction to switch on the character check and the
        /// exclusion-name check.
        /// </summary>
        public bool IsFileNameChecked = false;
        public bool IsExclNameChecked = false;
        /// <summary>
        /// The starting value, trimmed and lowercased, so that keeping the original name while
        /// editing is not reported as a clash.
        /// </summary>
        private string _name = "";

        public ValueEdit(string header, string valName, string valText, string okButtonName = "Ok")
        {
            _name = valText.Trim().ToLower();
            InitializeComponent();
            Title = Messages.GetText("APP_NAME") + ": " + header;
            tbValueName.Text = valName;
            validableBox.Text = valText;
            btnSave.Content = okButtonName;
            if (string.IsNullOrEmpty(validableBox.Text))
            {
                btnSave.IsEnabled = false;
                validationIcon.ToolTip = Messages.GetText("exclnotempty");
                validationIcon.Visibility = Visibility.Visible;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            // The result is handed back through GeneralConfiguration.EditedValue rather than a
            // property of the dialog.
            GeneralConfiguration.EditedValue = validableBox.Text.Trim(); 
            Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Close();
        }

        private void ValidableBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Checks run in this order: empty, then over 60 characters, both on the untrimmed
            // text, then the optional checks on the trimmed text.
            if (string.IsNullOrEmpty(validableBox.Text))
            {
                btnSave.IsEnabled = false;
                validationIcon.ToolTip = Messages.GetText("exclnotempty");
                validationIcon.Visibility = Visibility.Visible;
            }
            else if (validableBox.Text.Length > 60)
            {
                btnSave.IsEnabled = false;
                validationIcon.ToolTip = Messages.GetText("exclMaxLength");
                validationIcon.Visibility = Visibility.Visible;
            }                
            else
            {
                var text = validableBox.Text.Trim();
                if (IsFileNameChecked)
                {
                    // Allowed characters are underscore, ASCII letters, digits, dot, colon and
                    // space, so "a-b" matches on '-' and disables Save.
                    var reg = new System.Text.RegularExpressions.Regex("[^_a-zA-Z0-9\\.: ]");
                    var match = reg.Match(text);

                    if (match.Success)
                    {
                        btnSave.IsEnabled = false;
                        validationIcon.ToolTip = Messages.GetText("valueedit_tbValidation");
                        validationIcon.Visibility = Visibility.Visible;
                        
                        return;
                    }
                }
                if (IsExclNameChecked)
                {
                    var isFound = false;
                    var wrapper =
                        Pools.GetWrapper(FormName.Configuration_v3_0) as
                        ConfigurationWrapper_v3_0;
                    // Without the configuration wrapper, the button and icon keep whatever state
                    // the previous keystroke left.
                    if (wrapper == null)
                    {
                        return;
                    }
                    // The clash check runs when adding, or when the text differs from the original
                    // ignoring case; renaming "Foo" to "foo" skips it.
                    if (wrapper.IsAdd || (!wrapper.IsAdd && _name.CompareTo(text.ToLower()) != 0))
                    {
                        var files = ZlpIOHelper.GetFiles(wrapper.ExclusionFolder, "*.exl");
                        foreach (var file in files)
                        {
                            // Names are compared ignoring case with the text plus ".exl", so
                            // "Common" clashes with a file named Common.EXL.
                            if (file.Name.ToLower().CompareTo((text + ".exl").ToLower()) == 0)
                            {
                                isFound = true;
                                break;
                            }
                        }
                        if (isFound)
                        {
                            btnSave.IsEnabled = false;
                            validationIcon.ToolTip = Messages.GetText("valueedit_tbExclName"); 
                            validationIcon.Visibility = Visibility.Visible;
                            return;
                        }
                        // Once a check finds no clash, IsAdd is cleared on the shared wrapper, so
                        // later keystrokes compare against _name as an edit.
                        wrapper.IsAdd = false;
                    }
                }
                // Reached only when every enabled check has passed.
                btnSave.IsEnabled = true;
                validationIcon.Visibility = Visibility.Collapsed;
            }
        }
    }

    
}
