/*
 * Code-behind for the profile settings window. It keeps no state of its own: every handler reads
 * and changes the shared wrapper that Pools returns for FormName.ProfileSettings, which is also
 * the window's DataContext. Saving checks the profile name, persists the wrapper, updates the
 * configuration wrapper's add/copy flags or its profile list, refreshes the CreateMSI profile list
 * and closes through Pools. Other handlers prepare the wrappers of child forms before showing
 * them, pick template files and log folders, and keep dependent checkboxes consistent.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using ZetaLongPaths;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using System.Windows;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF 
{
	public partial class ProfileSettings : Window
	{
		public ProfileSettings()
		{
			try
			{
				InitializeComponent();
                // Bindings and handlers work on the same wrapper object from Pools. If
                // initialisation fails, only the message is shown and the window object is still
                // created.
                this.DataContext = Pools.GetWrapper(FormName.ProfileSettings);                
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as BasicWrapper;
            if (wrapper == null)
            {
                return;
            }

            // Hide every indicator first so that only the current failure shows. Each failing
            // check below makes the image visible plus exactly one text.
            imgValidation.Visibility = System.Windows.Visibility.Hidden;
            tbValidation.Visibility = System.Windows.Visibility.Hidden;
            tbNameIsEmpty.Visibility = System.Windows.Visibility.Hidden;
            tbDubl.Visibility = System.Windows.Visibility.Hidden;

            var settings = wrapper as ProfileSettingsWrapper;

            if (string.IsNullOrEmpty(settings.ProfileName))
            {
                imgValidation.Visibility = System.Windows.Visibility.Visible;
                tbNameIsEmpty.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            // Any character other than underscore, ASCII letters, digits, period, colon or space
            // makes Match succeed. "Setup 1.0" passes, while "Setup-1" fails on the hyphen.
            Regex regex = new Regex(@"[^_a-zA-Z0-9\.: ]");
            if (regex.Match(settings.ProfileName).Success)
            {
                imgValidation.Visibility = Visibility.Visible;
                tbValidation.Visibility = Visibility.Visible;
                return;
            }

            var conf = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            // add becomes true only when conf is non-null, and then folder is taken from conf. So
            // the duplicate scan always runs over conf.ProfileFolder, never over ProfilePath.
            bool add = false; string folder = settings.ProfilePath;
            if (conf != null)
            {
                add = conf.IsAdd || conf.IsCopy;
                folder = conf.ProfileFolder;
            }
            if (add)
            {
                // Duplicate names are checked only in add or copy mode. Both sides are lowercased,
                // so the name "Default" collides with an existing "default.PROFILE".
                foreach (var file in ZlpIOHelper.GetFiles(folder, "*.profile"))
                {
                    var l0 = file.Name.ToLower();
                    var l1 = (settings.ProfileName + ".profile").ToLower();
                    if (l0.CompareTo(l1) == 0)
                    {
                        imgValidation.Visibility = System.Windows.Visibility.Visible;
                        tbDubl.Visibility = System.Windows.Visibility.Visible;
                        return;
                    }
                }
            }
             
            // Persist runs before the configuration wrapper is touched, so its flags and list
            // change only after the settings are saved.
            wrapper.Persist();
                
            ConfigurationWrapper_v3_0 confWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            if (confWrapper != null)
            {
                // After a successful add or copy, both mode flags are cleared. Otherwise this is
                // an edit, and a renamed profile has its entry in Profiles updated in place.
                if (confWrapper.IsCopy || confWrapper.IsAdd)
                {
                    confWrapper.IsCopy = false;
                    confWrapper.IsAdd = false;
                }
                else
                {
                    if (
                        confWrapper.SelectedProfile != null &&
                        confWrapper.SelectedProfile.Name.CompareTo(
                            (wrapper as ProfileSettingsWrapper).ProfileName) != 0)
                    {
                        // The entry is found by the selected profile's old name. First throws
                        // InvalidOperationException if no entry in Profiles has that name.
                        Profile profile =
                            confWrapper.Profiles.First(p => p.Name == confWrapper.SelectedProfile.Name);
                        profile.Name = (wrapper as ProfileSettingsWrapper).ProfileName;
                        profile.Path = (wrapper as ProfileSettingsWrapper).ProfilePath;
                    }
                }
            }
            
            // Refresh the main form's list so that a new or renamed profile appears, then release
            // this form.
            var mainWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            mainWrapper.UpdateProfileList();
            Pools.Close(FormName.ProfileSettings);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clear both flags so that the next opening of the settings form does not start in add
            // or copy mode.
            ConfigurationWrapper_v3_0 confWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            if (confWrapper != null)
            {
                confWrapper.IsCopy = false;
                confWrapper.IsAdd = false;
            }
            Pools.Close(FormName.ProfileSettings);
        }

		private void btnHelp_Click(object sender, RoutedEventArgs e)
		{
		}

		private void btAddProperty_Click(object sender, RoutedEventArgs e)
		{
            var wrapper = Pools.GetWrapper(FormName.PropertyAddEdit) as PropertyAddEditWrapper;
			if (wrapper == null)
			{
				return;
			}

            // IsNew tells the add/edit form to create a property rather than change one.
            wrapper.IsNew = true;
            Pools.Show(FormName.PropertyAddEdit);
		}

		private void btEditProperty_Click(object sender, RoutedEventArgs e)
		{
            var wrapper = Pools.GetWrapper(FormName.PropertyAddEdit) as PropertyAddEditWrapper;
            if (wrapper == null)
			{
				return;
			}

            var settingWrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (settingWrapper == null)
			{
				return;
			}

            if (settingWrapper.SelectedProperty == null)
			{
				return;
			}

            // Edit pre-fills name and value from the selected property. With no selection, the
            // child form never opens.
            wrapper.IsNew = false;
            wrapper.Name = settingWrapper.SelectedProperty.Name;
            wrapper.Value = settingWrapper.SelectedProperty.Value;
            Pools.Show(FormName.PropertyAddEdit);
		}

		private void btRemoveProperty_Click(object sender, RoutedEventArgs e)
		{
			// Confirmation comes first, with Yes as the default button. Texts come from Messages
			// by key.
			MessageBoxResult result = MessageBox.Show(Messages.GetText("CONFIRMATIO_REQUEST"), Messages.GetText("WARNING"),
			                                          MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
			if (result != MessageBoxResult.Yes)
			{
				return;
			}

            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (wrapper == null)
			{
				return;
			}

            	// Removes whatever SelectedProperty currently refers to.
            	wrapper.Properties.Remove(wrapper.SelectedProperty);
		}

		private void btnSelectMSITemplate_Click(object sender, RoutedEventArgs e)
		{
			var wrapper = Pools.Wrappers[FormName.ProfileSettings] as ProfileSettingsWrapper;
			if (wrapper == null)
			{
				return;
			}

			// Starts from the folder of the current template. It falls back to the Templates
			// folder under the application base when that folder is empty or not rooted, for
			// example a relative path such as "a\b.msi".
			var initialDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(wrapper.BasicMSIPath);
			if (string.IsNullOrEmpty(initialDirectory) || (!System.IO.Path.IsPathRooted(initialDirectory)))
			{
				initialDirectory = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
			}

            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = Messages.GetText("MSI_FOLDER"),
                InitialDirectory = initialDirectory,
                Filter = @"Template Files (*.msi, *.wsi)|*.msi;*.wsi|All Files|*.*"
            };
			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}

			try
			{
                // The wrapper's setter may reject the chosen file with ApplicationException. The
                // user then sees the formatted file name message and the path is not assigned.
                wrapper.BasicMSIPath = dialog.FileName;
			}
			catch (ApplicationException)
			{
				MessageBox.Show(string.Format(Messages.GetText("EXCEPTION_FILENAMEFORMAT"), dialog.FileName), Messages.GetText("APP_NAME"), MessageBoxButton.OK);
			}
		}

		private void btnSelectLogFile_Click(object sender, RoutedEventArgs e)
		{
			var wrapper = Pools.Wrappers[FormName.ProfileSettings] as ProfileSettingsWrapper;
			if (wrapper == null)
			{
				return;
			}

			// The current log path is used as the starting folder. An empty value falls back to
			// the application base directory.
			var initialDirectory = wrapper.PathToLog;
			if (string.IsNullOrEmpty(initialDirectory))
			{
				initialDirectory = AppDomain.CurrentDomain.BaseDirectory;
			}

			System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
                                        {
                                            ShowNewFolderButton = true,
                                            Description = Messages.GetText("LOG_FOLDER"),
                                            SelectedPath = initialDirectory
                                        };
			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}

			wrapper.PathToLog = dialog.SelectedPath;
		}

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing by the title bar releases the form through Pools, the same way the buttons
            // do.
            Pools.Close(FormName.ProfileSettings);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var wrapper = Pools.Wrappers[FormName.ProfileSettings] as ProfileSettingsWrapper;
            if (wrapper == null)
            {
                return;
            }

            // Shortcut type 2 disables all three exclusion checkboxes and unchecks any that are
            // set. Other types re-enable them but do not restore earlier checks.
            if (wrapper.SelectedAdvertizingShortcutType == 2)
            {
                cbExclDesktop.IsEnabled = false;
                if (wrapper.ExcludeDesktop) cbExclDesktop.IsChecked = false;
                cbExclQuickLaunch.IsEnabled = false;
                if (wrapper.ExcludeQuickLaunch) cbExclQuickLaunch.IsChecked = false;
                cbExclUninstall.IsEnabled = false;
                if (wrapper.ExcludeUninstall) cbExclUninstall.IsChecked = false;
            }
            else
            {
                cbExclDesktop.IsEnabled = true;
                cbExclQuickLaunch.IsEnabled = true;
                cbExclUninstall.IsEnabled = true;
            }
        }

        private void cbMIME_Checked(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.Wrappers[FormName.ProfileSettings] as ProfileSettingsWrapper;
            if (wrapper == null)
            {
                return;
            }

            // Checking MIME forces Extension on. Together with the Verb and Extension handlers
            // this keeps the rule that MIME or Verb imply Extension.
            if (!wrapper.Extension)
            {
                cbExtension.IsChecked = true;
            }
        }

        private void cbVerb_Checked(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.Wrappers[FormName.ProfileSettings] as ProfileSettingsWrapper;
            if (wrapper == null)
            {
                return;
            }

            // Same rule as for MIME: a verb needs the extension checkbox on.
            if (!wrapper.Extension)
            {
                cbExtension.IsChecked = true;
            }
        }

        private void cbExtension_Unchecked(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.Wrappers[FormName.ProfileSettings] as ProfileSettingsWrapper;
            if (wrapper == null)
            {
                return;
            }

            // Unchecking Extension clears Verb and MIME, which enforces the same dependency in the
            // other direction.
            if (wrapper.Verb)
            {
                cbVerb.IsChecked = false;
            }

            if (wrapper.MIME)
            {
                cbMIME.IsChecked = false;
            }
        }

        private void btShortcutRegExp_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (wrapper != null)
            {
                var regWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
                if (regWrapper != null)
                {
                    // The list form receives the shortcut regex collection and is set to shortcut
                    // mode. It is shown even if either wrapper is missing, in which case it keeps
                    // whatever it held before.
                    regWrapper.RegExps = wrapper.ShortcutRegExps;
                    regWrapper.FormType = RegExpType.Shortcuts;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        private void btSortProperty_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (wrapper == null)
            {
                return;
            }

            // Sorting is done entirely by the wrapper.
            wrapper.SortProperty();
        }

        private void tbAdmImg_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the label toggles its checkbox. Convert.ToBoolean turns a null
            // (indeterminate) state into false, so that state becomes checked.
            var isChecked = Convert.ToBoolean(this.cbAdmImg.IsChecked);
            this.cbAdmImg.IsChecked = ! isChecked;
        }

        private void ButtonAddMsmLocationOnClick(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (wrapper != null)
            {
                // A null selection signals that the location form should add a new entry.
                wrapper.SelectedMsmPoolLocation = null;
            }
            Pools.Show(FormName.MsmPoolLocationAddEdit);
        }

        private void ButtonEditMsmLocationOnClick(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (wrapper != null)
            {
                // Editing hands the selected location to the form through SelectEditItem. If
                // nothing is selected, that value is null.
                wrapper.SelectEditItem = wrapper.SelectedMsmPoolLocation;
            }
            Pools.Show(FormName.MsmPoolLocationAddEdit);
        }

        private void ButtonDeleteMsmPoolOnClick(object sender, RoutedEventArgs e)
        {
            var wrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (wrapper != null)
            {
                if (wrapper.SelectedMsmPoolLocation != null)
                {
                    // Deletion happens only when a location is selected and the user answers OK.
                    MsgBoxWPFWrapper.Result res = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("MSMPOOL_DELETE_WARNING_TITLE"), Messages.GetText("MSMPOOL_DELETE_WARNING"));
                    if (res.ButtonClicked == MessageBoxResult.OK)
                        wrapper.MsmPoolList.Remove(wrapper.SelectedMsmPoolLocation);
                }
            }
        }
	}
}
