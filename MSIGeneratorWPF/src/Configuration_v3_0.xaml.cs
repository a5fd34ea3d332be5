/*
 * Runs the code-behind of a settings window whose controls bind to a ConfigurationWrapper_v3_0
 * taken from the Pools registry. Every handler fetches that same shared wrapper again instead of
 * keeping it in a field. PathCheck checks that the snapshot, profile, exclusion-list and package
 * folders exist; it runs at construction and whenever the wrapper reports a change to one of those
 * properties, and it sets the error flags and the save-button state. Browse buttons and focus loss
 * on the folder text boxes switch a folder and offer to copy or move existing content. Profile and
 * exclusion-list buttons create, rename, delete or open editors, and Ok/Apply validate two numeric
 * boxes before calling Persist.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Controls;
using MSIGeneratorWPF.BAL.Wrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using ZetaLongPaths;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths.Native;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for Configuration.xaml
    /// </summary>
    public partial class Configuration_v3_0 : Window
    {
        #region Constructors
        /// <summary>
        /// constructor
        /// </summary>
        public Configuration_v3_0()
        {
            // Access-denied errors are passed on to whoever opens the window. Any other exception
            // from the setup below is caught and dropped, and the window keeps whatever steps
            // completed before it.
            try
            {
                InitializeComponent();

                // The wrapper comes from the shared Pools registry, so this window and every
                // handler below work on the same instance. The as-cast yields null if the registry
                // holds a different type.
                DataContext = Pools.GetWrapper(FormName.Configuration_v3_0);
                ConfigurationWrapper_v3_0 wrapper = DataContext as ConfigurationWrapper_v3_0;

                // The *Set properties record the folder values that count as already committed.
                // tbExclusionFolder_LostFocus compares its text box against ExclusionFolderSet to
                // decide whether anything changed, and the folder-switching handlers update these
                // after a switch.
                wrapper.ProfileFolderSet = wrapper.ProfileFolder;
                wrapper.ExclusionFolderSet = wrapper.ExclusionFolder;

                // Subscribing before the first PathCheck means later edits to the watched folder
                // properties re-run validation. The subscription is made on the pooled wrapper,
                // not on this window.
                wrapper.PropertyChanged += new PropertyChangedEventHandler(WrapperPropertyChanged);

                // Runs validation once so the error flags and the save-button state are correct
                // before the user touches anything.
                PathCheck();

                // Makes the window owned by the form pooled under SelectModeNew_v3_0.
                Owner = Pools.Forms[FormName.SelectModeNew_v3_0];
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }
        #endregion Constructors

        #region Event Handlers

        /// <summary>
        /// Re-validates only for the five property names listed below; any other change, and a null
        /// argument, is ignored. The names must match the strings the wrapper raises exactly,
        /// because this is a plain string switch.
        /// </summary>
        private void WrapperPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "SnapShotFolder":
                case "PackageFolder":
                case "ProfileFolder":
                case "SelectedDefaultProfile":
                case "ExclusionFolder":
                    PathCheck();
                    break;
            }
        }

        /// <summary>
        /// Recomputes every folder error flag and the save-button state. Each check sets a flag on
        /// the wrapper and, if it failed, switches TabControl1 to the given tab index. The checks
        /// run in a fixed order, so the tab left selected belongs to the last failing check.
        /// Example: snapshot folder missing (tab 2) and exclusion folder missing (tab 1),
        /// everything else fine, ends on tab 1. isOk is and-ed with every result, so one failure
        /// disables saving.
        /// </summary>
        private void PathCheck()
        {
            bool isOk = true;

            // Looked up from Pools each time; if the registry holds no wrapper of the expected
            // type, there is nothing to validate.
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (wrapper == null)
            {
                return;
            }

            // ZlpDirectoryInfo from ZetaLongPaths is used so paths beyond the classic Windows
            // length limit can be checked. A missing folder sets the error flag.
            wrapper.IsSnapshotFolderError = !(new ZlpDirectoryInfo(wrapper.SnapShotFolder).Exists);
            isOk &= ValidateControlData(wrapper.IsSnapshotFolderError, 2);

            wrapper.IsExclusionFolderError = !(new ZlpDirectoryInfo(wrapper.ExclusionFolder).Exists);
            isOk &= ValidateControlData(wrapper.IsExclusionFolderError, 1);

            wrapper.IsProfileFolderError = !(new ZlpDirectoryInfo(wrapper.ProfileFolder).Exists);
            isOk &= ValidateControlData(wrapper.IsProfileFolderError, 0);

            // The default profile is checked only for presence, not for a file on disk. A null
            // selection counts as an error and sends the user to tab 0, like the profile and
            // package folders.
            wrapper.IsSelectedDefaultProfileError = wrapper.SelectedDefaultProfile == null;
            isOk &= ValidateControlData(wrapper.IsSelectedDefaultProfileError, 0);

            wrapper.IsPackageFolderError = !(new ZlpDirectoryInfo(wrapper.PackageFolder).Exists);
            isOk &= ValidateControlData(wrapper.IsPackageFolderError, 0);
            
            // Saving is enabled only when all five checks passed.
            wrapper.IsSaveButtonEnabled = isOk;
        }

        /// <summary>
        /// Returns true when no error is flagged. On an error it selects the given tab so the
        /// offending field becomes visible, and returns false so the caller's and-accumulation
        /// records the failure.
        /// </summary>
        private bool ValidateControlData(bool conditionValue, int tabIndexToSelect)
        {
            if (conditionValue)
            {
                this.TabControl1.SelectedIndex = tabIndexToSelect;
                return false;
            }

            return true;
        }

        /// <summary>
        /// handles the click on the add profile button
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            // Add, copy, edit and remove all require the profile folder to exist. If it does not,
            // focus goes to the folder text box and nothing else happens.
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(configWrapper.ProfileFolder);
            if (!directory.Exists)
            {
                this.tbProfileFolder.Focus();
                return;
            }
            // Clearing the selection and setting IsAdd = true puts the shared wrapper in add mode.
            // Both are set before the ProfileSettings form is shown, since it opens right after.
            configWrapper.SelectedProfile = null;
            configWrapper.IsAdd = true;
            Pools.Show(FormName.ProfileSettings);
        }

        /// <summary>
        /// handles the click on the Ok button
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs in order: the two numeric text boxes, then the default profile. The
            // first failure stops the save.
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            // Empty or whitespace-only text is accepted. Otherwise Convert.ToInt32 must succeed:
            // "12a" throws FormatException and "5000000000" throws OverflowException, being beyond
            // Int32. Either one focuses the box, reveals spFileSizeError and aborts. The parsed
            // value is discarded; only the check matters.
            if (!String.IsNullOrEmpty(tbMaxIniFileSize.Text.Trim()))
            {
                try
                {
                    Convert.ToInt32(tbMaxIniFileSize.Text.Trim());
                }
                catch (Exception)
                {
                    tbMaxIniFileSize.Focus();
                    spFileSizeError.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
            }

            // Same Int32 check for the registry string limit box. It reveals the same
            // spFileSizeError panel as the INI file size check.
            if (!String.IsNullOrEmpty(tbMaxRegStringVal.Text.Trim()))
            {
                try
                {
                    Convert.ToInt32(tbMaxRegStringVal.Text.Trim());
                }
                catch (Exception)
                {
                    tbMaxRegStringVal.Focus();
                    spFileSizeError.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
            }

            // Without a default profile nothing is saved and the window stays open; no message is
            // shown here.
            if (configWrapper.SelectedDefaultProfile == null)
            {
                return;
            }

            // Persist is called through the IConfigurationWrapper interface on the same pooled
            // object. Unlike the as-casts above, this direct cast throws if the pooled object does
            // not implement it.
            IConfigurationWrapper config = (IConfigurationWrapper)Pools.GetWrapper(FormName.Configuration_v3_0);
            config.Persist();

            // With RestartOnExit set, a new process is started from this executable's path and
            // then the no-argument Pools.Close is called, instead of closing only this form as in
            // the else branch. A failed start only shows a message; the close still happens.
            if (configWrapper.RestartOnExit == true)
            {
                try
                {
                    Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                }
                catch
                {
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), string.Format(Messages.GetText("RestartAppError"), Messages.GetText("APP_NAME")));
                }
                Pools.Close();
            }
            else
            {
                // Without a restart, only this form is closed through Pools.
                Pools.Close(FormName.Configuration_v3_0);
            }
        }


        /// <summary>
        /// handles the click on the Apply button
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply runs the same checks and Persist as Ok, but it leaves the window open and
            // never restarts.
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            if (!String.IsNullOrEmpty(tbMaxIniFileSize.Text.Trim()))
            {
                try
                {
                    Convert.ToInt32(tbMaxIniFileSize.Text.Trim());
                }
                catch (Exception)
                {
                    tbMaxIniFileSize.Focus();
                    spFileSizeError.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
            }

            if (!String.IsNullOrEmpty(tbMaxRegStringVal.Text.Trim()))
            {
                try
                {
                    Convert.ToInt32(tbMaxRegStringVal.Text.Trim());
                }
                catch (Exception)
                {
                    tbMaxRegStringVal.Focus();
                    spFileSizeError.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
            }
            if (configWrapper.SelectedDefaultProfile == null)
            {
                return;
            }

            IConfigurationWrapper config = (IConfigurationWrapper)Pools.GetWrapper(FormName.Configuration_v3_0);
            config.Persist();
        }

        /// <summary>
        /// handles the click on the Cancel button
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without calling Persist. Edits already written to the shared wrapper through
            // bindings are not undone here.
            Pools.Close(FormName.Configuration_v3_0);
        }

        /// <summary>
        /// handles the click on the copy profile button
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnCopyProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(configWrapper.ProfileFolder);
            if (!directory.Exists)
            {
                this.tbProfileFolder.Focus();
                return;
            }
            // Copy mode sets only IsCopy and leaves IsAdd and SelectedProfile as they are. The
            // copy button is enabled only while lbProfiles has a selection.
            configWrapper.IsCopy = true;
            Pools.Show(FormName.ProfileSettings);
        }

        /// <summary>
        /// handles the click on the edit profile button)
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnEditProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(configWrapper.ProfileFolder);
            if (!directory.Exists)
            {
                this.tbProfileFolder.Focus();
                return;
            }

            // Edit mode clears both IsCopy and IsAdd, so flags left over from an earlier copy or
            // add do not carry into the ProfileSettings form.
            configWrapper.IsCopy = false;
            configWrapper.IsAdd = false;
            Pools.Show(FormName.ProfileSettings);
        }

        /// <summary>
        /// handles the click on the remove profile button
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnRemoveProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(configWrapper.ProfileFolder);
            if (!directory.Exists)
            {
                this.tbProfileFolder.Focus();
                return;
            }

            // With nothing selected there is nothing to delete. This check comes after the folder
            // check, so a missing folder still moves focus first.
            if (configWrapper.SelectedProfile == null)
            {
                return;
            }

            // Deletion needs an explicit OK in the confirmation box; any other button leaves the
            // profile alone.
            MsgBoxWPFWrapper.Result result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"), Messages.GetText("CONFIRMATIO_REQUEST"), isCancel: true);
            if (result.ButtonClicked != MessageBoxResult.OK)
            {
                return;
            }
            // The file is deleted from disk first and only then removed from the Profiles
            // collection, so if DeleteFile throws, the list entry stays.
            ZlpIOHelper.DeleteFile(configWrapper.SelectedProfile.Path);
            configWrapper.Profiles.Remove(configWrapper.SelectedProfile);
        }

        /// <summary>
        /// handles the click on the Rename exclusion list button)
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnRenameExc_Click(object sender, RoutedEventArgs e)
        {
            // Rename needs a wrapper and a selected exclusion list. The exclusion folder must also
            // exist; otherwise the gbWarnExclPath warning is shown and focus moves to the folder
            // box.
            ConfigurationWrapper_v3_0 confWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if ((confWrapper == null) || (confWrapper.SelectedExcList == null))
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(confWrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = System.Windows.Visibility.Visible;
                this.tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = System.Windows.Visibility.Collapsed;
            // IsAdd is cleared so the shared wrapper is not left in add mode while renaming.
            confWrapper.IsAdd = false;
            // ValueEdit opens modally, prefilled with the current name. Its result comes back
            // through the static GeneralConfiguration.EditedValue, not from the dialog object.
            var valueEdit = new ValueEdit(Messages.GetText("RENEXLLIST_TITLE"), Messages.GetText("RENEXLLIST_LABEL"), confWrapper.SelectedExcList.Name, Messages.GetText("valueedit_btnSave"))
            {
                IsFileNameChecked = true,
                IsExclNameChecked = true,
                Owner = this
            };
            var res = valueEdit.ShowDialog();
            // Cancel, closing the dialog (a null or false result) and an empty edited value all
            // abort without touching anything.
            if (!res.HasValue || !res.Value || string.IsNullOrEmpty(GeneralConfiguration.EditedValue))
            {
                return;
            }
            string name = GeneralConfiguration.EditedValue;
            // A trailing .exl in any letter case is stripped, and the extension is re-added in
            // lower case. Example: "Drivers.EXL" gives name "Drivers" and fileName "Drivers.exl";
            // typing "Drivers" gives the same result.
            if (name.ToLower().EndsWith(".exl"))
            {
                name = name.Substring(0, name.Length - ".exl".Length);
            }
            string fileName = name + ".exl";

            // Finds the list entry by its current name. First throws InvalidOperationException if
            // no entry matches.
            ExcList excList = confWrapper.ExcLists.First(exlList => (exlList.Name == confWrapper.SelectedExcList.Name));
            ZlpDirectoryInfo directory1 = new ZlpDirectoryInfo(confWrapper.SelectedExcList.Path);
            // The new path keeps the directory of the old file and swaps only the file name.
            string newFulFileName = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(confWrapper.SelectedExcList.Path), fileName);
            // The move happens only if the paths differ when case is ignored. Example: renaming
            // "c:\f\drivers.exl" to "Drivers.exl" compares equal, so nothing moves on disk, but
            // Path and Name below still take the new spelling.
            if (newFulFileName.ToLower().CompareTo(excList.Path.ToLower()) != 0)
            {
                ZlpIOHelper.MoveDirectory(directory1.FullName, newFulFileName);
            }
            excList.Path = newFulFileName;
            excList.Name = name;
            // EditedValue is reset so the next dialog that reads it does not pick up this name.
            GeneralConfiguration.EditedValue = "";
        }

        /// <summary>
        /// handles the click on the delete exclusion list button)
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnRemoveExc_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation comes first, before the wrapper and folder checks, so the user is asked
            // even when the folder turns out to be missing.
            MsgBoxWPFWrapper.Result result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"), Messages.GetText("CONFIRMATIO_REQUEST"), isCancel: true);
            if (result.ButtonClicked != MessageBoxResult.OK)
            {
                return;
            }
            ConfigurationWrapper_v3_0 confWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            if (confWrapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(confWrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = System.Windows.Visibility.Visible;
                this.tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = System.Windows.Visibility.Collapsed;
            // As with profiles, the file is deleted before the entry leaves ExcLists.
            ZlpIOHelper.DeleteFile(confWrapper.SelectedExcList.Path);
            confWrapper.ExcLists.Remove(confWrapper.SelectedExcList);
        }

        /// <summary>
        /// handles the click on the edit exclusion list button)
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnEditExc_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 confWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (confWrapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(confWrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = System.Windows.Visibility.Visible;
                this.tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = System.Windows.Visibility.Collapsed;
            // This handler passes no data itself; the current selection stays in the shared
            // wrapper's SelectedExcList.
            Pools.Show(FormName.StandardExclusionFileAddEdit);
        }

        /// <summary>
        /// On close, dependent wrappers refresh so they see profile or exclusion-list changes made
        /// here. The create-MSI application wrapper reloads its profile list, and the
        /// waiting-for-user-action context reloads its exclusion lists. Each refresh is skipped
        /// when its wrapper is not in Pools, and the form is then closed through Pools.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            CreateMSIWrapper_v3_0 createMSIWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            if (createMSIWrapper != null && createMSIWrapper.ApplicationWrapper != null)
            {
                createMSIWrapper.ApplicationWrapper.UpdateProfileList();
            }

            WaitingForUserActionWrapper waitingActionWrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;

            if (waitingActionWrapper != null)
            {
                waitingActionWrapper.Context.UpdateExcList();
            }
            Pools.Close(FormName.Configuration_v3_0);
        }

        /// <summary>
        /// Moves one file or directory, repeating the attempt until it succeeds or the user picks
        /// Cancel. isok means "keep trying": it is cleared after a successful move or on Cancel.
        /// Each failure shows the PACKAGE_CANT_MOVE text formatted with the old path and the
        /// exception message, with Retry as the default button. A cancelled move is abandoned
        /// silently, and no exception is passed on.
        /// </summary>
        private void MoveFileOrDirectory(string oldPath, string newPath, bool isFile = true)
        {
            bool isok = true;
            while (isok)
            {
                try
                {
                    if (isFile)
                    {
                        ZlpIOHelper.MoveFile(oldPath, newPath);
                    }
                    else
                    {
                        ZlpIOHelper.MoveDirectory(oldPath, newPath);
                    }
                    isok = false;
                }
                catch (Exception ex)
                {
                    Forms.DialogResult result = Forms.MessageBox.Show(String.Format(Messages.GetText("PACKAGE_CANT_MOVE"), oldPath, ex.Message), 
                                                                      Messages.GetText("APP_NAME"),
                                                                      Forms.MessageBoxButtons.RetryCancel,
                                                                      Forms.MessageBoxIcon.Exclamation,
                                                                      Forms.MessageBoxDefaultButton.Button1);
                    if (result == Forms.DialogResult.Cancel)
                    {
                        isok = false;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the btnSelectSnapshotFolder control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnSelectSnapshotFolder_Click(object sender, RoutedEventArgs e)
        {
            // The browse handlers index Pools.Wrappers directly instead of calling GetWrapper,
            // then use the as-cast to guard against a non-matching type.
            ConfigurationWrapper_v3_0 configWrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            // An empty setting starts the dialog at a Packages folder under the application base
            // directory; a non-empty one starts at the current value.
            string path = configWrapper.SnapShotFolder;
            if (string.IsNullOrEmpty(path))
            {
                path = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            }

            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("SNAP_FOLDER"),
                SelectedPath = path
            };

            // Any result other than OK leaves the setting unchanged.
            if (folderDialog.ShowDialog() != Forms.DialogResult.OK)
            {
                return;
            }

            // Moving content is considered only when the path actually changed, the old folder
            // exists, and it holds .mgsn files either directly or in the setup-capture subfolder.
            // Otherwise the new folder is simply adopted.
            if (!string.Equals(configWrapper.SnapShotFolder, folderDialog.SelectedPath))
            {
                if (ZlpIOHelper.DirectoryExists(configWrapper.SnapShotFolder) &&
                    (ZlpIOHelper.GetFiles(configWrapper.SnapShotFolder, "*.mgsn").Any() ||
                     ZlpIOHelper.GetFiles(ZlpPathHelper.Combine(configWrapper.SnapShotFolder, SnapshotConfiguration.SetupCaptureFolderName), "*.mgsn").Any()))
                {
                    // The move happens only after OK in the prompt. Declining still switches the
                    // setting to the new folder below, and the old snapshots stay where they are.
                    MsgBoxWPFWrapper.Result result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("MoveSnapShotMessage"), isCancel:true);

                    if (result.ButtonClicked == MessageBoxResult.OK)
                    {
                        // The setup-capture subfolder moves as a whole, and only if the
                        // destination has no folder of that name yet, so an existing one is never
                        // merged or overwritten.
                        string oldSetupCaptureFolderPath = ZlpPathHelper.Combine(configWrapper.SnapShotFolder, SnapshotConfiguration.SetupCaptureFolderName);
                        string newSetupCaptureFolderPath = ZlpPathHelper.Combine(folderDialog.SelectedPath, SnapshotConfiguration.SetupCaptureFolderName);
                        if (ZlpIOHelper.DirectoryExists(oldSetupCaptureFolderPath) &&
                            !ZlpIOHelper.DirectoryExists(newSetupCaptureFolderPath))
                        {
                            MoveFileOrDirectory(oldSetupCaptureFolderPath, newSetupCaptureFolderPath, false);
                        }

                        // Top-level .mgsn files move one at a time, and any whose name already
                        // exists in the new folder is left in the old one. Example: the old folder
                        // has a.mgsn and b.mgsn and the new folder already has b.mgsn; only a.mgsn
                        // moves.
                        foreach (var file in ZlpIOHelper.GetFiles(configWrapper.SnapShotFolder, "*.mgsn"))
                        {
                            string fileName = ZlpPathHelper.GetFileNameFromFilePath(file.FullName);
                            string newPathName = ZlpPathHelper.Combine(folderDialog.SelectedPath, fileName);
                            if (!ZlpIOHelper.FileExists(newPathName))
                            {
                                MoveFileOrDirectory(file.FullName, newPathName, true);
                            }
                        }
                    }
                }
            }

            // The new path is stored first, and then it is created on disk if missing.
            configWrapper.SnapShotFolder = folderDialog.SelectedPath;
            if (!ZlpIOHelper.DirectoryExists(configWrapper.SnapShotFolder))
            {
                ZlpIOHelper.CreateDirectory(configWrapper.SnapShotFolder);
            }
        }
        /// <summary>
        /// Handles the Click event of the btnSelectProfilesFolder control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnSelectProfilesFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            string path = configWrapper.ProfileFolder;
            if (string.IsNullOrEmpty(path))
            {
                // An empty setting starts the dialog at a Profiles folder under the application
                // base directory.
                path = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            }
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("PROF_FOLDER"),
                SelectedPath = path
            };

            if (folderDialog.ShowDialog() != Forms.DialogResult.OK)
            {
                return;
            }

            // String.CompareTo is culture-aware and case-sensitive, so a path that differs only in
            // letter case counts as a change. Transfer is offered only when at least one profile
            // is currently listed.
            if (configWrapper.ProfileFolder.CompareTo(folderDialog.SelectedPath) != 0)
            {
                if (configWrapper.Profiles.Count > 0)
                {
                    MessageBoxResult result = MessageBox.Show(Messages.GetText("PROF_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                                                              MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Profiles are copied, not moved, so the originals stay in the old folder.
                        // A file is copied only when no file with that name exists in the new
                        // folder, so the overwrite flag never replaces anything here.
                        foreach (ZlpFileInfo fileInfo in ZlpIOHelper.GetFiles(configWrapper.ProfileFolder, @"*.profile"))
                        {
                            if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(folderDialog.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName))))
                            {
                                ZlpIOHelper.CopyFile(fileInfo.FullName, ZlpPathHelper.Combine(folderDialog.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName)), true);
                            }
                        }
                    }
                }
            }

            // The new folder is committed to both ProfileFolder and ProfileFolderSet. The
            // remembered default profile name is cleared so no default carries over from the old
            // folder, and the profile list is reloaded from the new location.
            configWrapper.ProfileFolder = folderDialog.SelectedPath;

            configWrapper.ProfileFolderSet = configWrapper.ProfileFolder;
            GeneralConfiguration.DefaultProfileName = "";
            configWrapper.UpdateProfiles();
        }

        /// <summary>
        /// Handles the Click event of the btnOSSelectExcFilesFolder control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnOSSelectExcFilesFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            string path = configWrapper.ExclusionFolder;
            if (string.IsNullOrEmpty(path))
            {
                // An empty setting starts the dialog at a Filters folder under the application
                // base directory.
                path = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            }
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("OSEXCL_FOLDER"),
                SelectedPath = path
            };

            if (folderDialog.ShowDialog() != Forms.DialogResult.OK)
            {
                return;
            }

            // Same rules as for the profile folder. Exclusion lists (.exl) are copied, never
            // moved, and only when the prompt is answered Yes, at least one list was known, and
            // the file name is free in the new folder.
            if (configWrapper.ExclusionFolder.CompareTo(folderDialog.SelectedPath) != 0)
            {
                if (configWrapper.ExcLists.Count > 0)
                {
                    MessageBoxResult result = MessageBox.Show(Messages.GetText("OSEXCL_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                                                              MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        foreach (ZlpFileInfo fileInfo in ZlpIOHelper.GetFiles(configWrapper.ExclusionFolder, @"*.exl"))
                        {
                            if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(folderDialog.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName))))
                            {
                                ZlpIOHelper.CopyFile(fileInfo.FullName, ZlpPathHelper.Combine(folderDialog.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName)), true);
                            }
                        }
                    }
                }
               
            }

            // After committing, the missing-folder warning is hidden and the exclusion lists
            // reload from the new folder.
            configWrapper.ExclusionFolder = folderDialog.SelectedPath;

            configWrapper.ExclusionFolderSet = configWrapper.ExclusionFolder;
            gbWarnExclPath.Visibility = System.Windows.Visibility.Collapsed;
            configWrapper.UpdateExcList();
        }

        /// <summary>
        /// Handles the Click event of the appended files regular expression button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnAppendedFilesRegExp_Click(object sender, RoutedEventArgs e)
        {
            // The RegularExpressionList form is shown even if either wrapper lookup fails. In that
            // case its wrapper keeps whatever list and FormType it had before.
            ConfigurationWrapper_v3_0 configWrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (configWrapper != null)
            {
                RegularExpressionListWrapper wrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;

                if (wrapper != null)
                {
                    // The appended-files list is assigned with FormType AppendedFiles. The same
                    // form serves the INI-file and app-setting lists, each with its own FormType.
                    wrapper.RegExps = configWrapper.AppendedFileRegExps;
                    wrapper.FormType = RegExpType.AppendedFiles;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        /// <summary>
        /// Handles the Click event of the INI files regular expression button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnIniFilesRegExp_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (configWrapper != null)
            {
                RegularExpressionListWrapper wrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;

                if (wrapper != null)
                {
                    // Same hand-over for the INI-file expressions, with FormType IniFiles.
                    wrapper.RegExps = configWrapper.IniFileRegExps;
                    wrapper.FormType = RegExpType.IniFiles;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        /// <summary>
        /// handles the click on the Create Exclusion Button)
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event data</param>
        private void btnAddExc_Click(object sender, RoutedEventArgs e)
        {
            // Create uses the same folder check as rename and delete. It then clears the selection
            // and sets add mode on the wrapper before asking for a name.
            ConfigurationWrapper_v3_0 confWapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            if (confWapper == null)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(confWapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = System.Windows.Visibility.Visible;
                this.tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = System.Windows.Visibility.Collapsed;

            confWapper.SelectedExcList = null;
            confWapper.IsAdd = true;
            var valueEdit = new ValueEdit(Messages.GetText("CRTEXLLIST_TITLE"), Messages.GetText("CRTEXLLIST_LABEL"), "", Messages.GetText("MessageBtnCreate"))
                                {
                                    IsFileNameChecked = true,
                                    IsExclNameChecked = true,
                                    Owner = this
                                };
            var res = valueEdit.ShowDialog();
            if (!res.HasValue || !res.Value || string.IsNullOrEmpty(GeneralConfiguration.EditedValue))
            {
                return;
            }
            string name = GeneralConfiguration.EditedValue;
            // Extension handling matches rename: "Base.exl" and "Base" both produce name "Base"
            // and file Base.exl.
            if (name.ToLower().EndsWith(".exl"))
            {
                name = name.Substring(0, name.Length - ".exl".Length);
            }
            string fileName = name + ".exl";

            // The new list starts as a minimal XML document: a declaration, then an excl_incl root
            // with priority 0 that holds one empty items element.
            XDocument emptyDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            XElement root = new XElement("excl_incl", new XAttribute("priority", "0"));
            root.Add(new XElement("items"));
            emptyDoc.AddFirst(root);

            // The file is created through a ZetaLongPaths native handle so long paths work.
            // CreateAlways replaces any existing file of that name, and the share flags allow
            // other readers and writers while the handle is open.
            using (SafeFileHandle handle = ZlpIOHelper.CreateFileHandle(ZlpPathHelper.Combine(confWapper.ExclusionFolder, fileName), CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll, ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write))
            {
                using (var fs = new FileStream(handle, System.IO.FileAccess.Write))
                {
                    // The document is written through a FileStream on that handle. Disposing the
                    // stream, and then leaving the handle's using block, releases the file.
                    emptyDoc.Save(fs);
                    fs.Close();
                }
                // The lists are reloaded from disk so the new file appears, and the new entry is
                // then selected by its stripped name so the editor opened next works on it. First
                // throws if the reload did not pick it up.
                confWapper.UpdateExcList();
                confWapper.SelectedExcList = confWapper.ExcLists.First(exlList => exlList.Name == name);

                GeneralConfiguration.EditedValue = "";
                Pools.Show(FormName.StandardExclusionFileAddEdit);
            }
        }

        /// <summary>
        /// Handles the SelectionChanged event of the lbProfiles control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void lbProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit and copy are enabled exactly while lbProfiles has a selection.
            this.btnEditProfile.IsEnabled = (null != lbProfiles.SelectedItem);
            this.btnCopyProfile.IsEnabled = (null != lbProfiles.SelectedItem);
        }

        /// <summary>
        /// Handles the SelectionChanged event of the lbExcLists control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void lbExcLists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit, rename and remove for exclusion lists follow the lbExcLists selection the same
            // way.
            this.btnEditExc.IsEnabled = (null != lbExcLists.SelectedItem);
            this.btnRenameExc.IsEnabled = (null != lbExcLists.SelectedItem);
            this.btnRemoveExc.IsEnabled = (null != lbExcLists.SelectedItem);
        }


        #endregion Event Handlers

        /// <summary>
        /// Handles the LostFocus event of the tbExclusionFolder control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void tbExclusionFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            // Applies a folder typed into the box once focus leaves it.
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            // Text equal to the last committed folder (ExclusionFolderSet) means no change, so
            // nothing happens.
            if (tbExclusionFolder.Text.CompareTo(configWrapper.ExclusionFolderSet) == 0)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(tbExclusionFolder.Text);
            // For a folder that does not exist, the warning is shown and focus is pulled back into
            // the box, so leaving it again re-runs this check.
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = System.Windows.Visibility.Visible;
                this.tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = System.Windows.Visibility.Collapsed;

            // Unlike the browse button, this path shows the copy prompt whether or not any lists
            // are known. The new path is committed afterwards regardless of the answer.
            MessageBoxResult result = MessageBox.Show(Messages.GetText("OSEXCL_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                                                      MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                foreach (ZlpFileInfo fileInfo in ZlpIOHelper.GetFiles(configWrapper.ExclusionFolder, @"*.exl"))
                {
                    if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(tbExclusionFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName))))
                    {
                        ZlpIOHelper.CopyFile(fileInfo.FullName, ZlpPathHelper.Combine(tbExclusionFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName)), true);
                    }
                }
            }
            
            configWrapper.ExclusionFolder = tbExclusionFolder.Text;
            configWrapper.ExclusionFolderSet = configWrapper.ExclusionFolder;
            configWrapper.UpdateExcList();
        }

        private void tbProfileFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.GetWrapper(FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            // The profile box is compared against ProfileFolder itself, not ProfileFolderSet. A
            // missing folder only moves focus back, with no warning panel.
            if (tbProfileFolder.Text.CompareTo(configWrapper.ProfileFolder) == 0)
            {
                return;
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(tbProfileFolder.Text);
            if (!directory.Exists)
            {
                this.tbProfileFolder.Focus();
                return;
            }

            MessageBoxResult result = MessageBox.Show(Messages.GetText("PROF_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                                                      MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Same copy-if-absent rule as the browse button, reading .profile files from the
                // current folder before it is replaced.
                foreach (ZlpFileInfo fileInfo in ZlpIOHelper.GetFiles(configWrapper.ProfileFolder, @"*.profile"))
                {
                    if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(tbProfileFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName))))
                    {
                        ZlpIOHelper.CopyFile(fileInfo.FullName, ZlpPathHelper.Combine(tbProfileFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(fileInfo.FullName)), true);
                    }
                }
            }

            // Commits the typed folder, records it as the set value and reloads the profiles. The
            // default profile name is left as it was.
            configWrapper.ProfileFolder = tbProfileFolder.Text;
            configWrapper.ProfileFolderSet = configWrapper.ProfileFolder;
            configWrapper.UpdateProfiles();
        }

        private void tbPermissions_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the label text toggles the check box. IsChecked is bool?, and negating null
            // yields null, so an indeterminate box stays indeterminate.
            cbPermissions.IsChecked = !cbPermissions.IsChecked;
        }

        private void tbMonitoringMsi_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same label toggle for the MSI monitoring check box.
            cbMonitoringMsi.IsChecked = !cbMonitoringMsi.IsChecked;
        }

        private void btnSelectPackageFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 configWrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (configWrapper == null)
            {
                return;
            }

            string path = configWrapper.PackageFolder;
            if (string.IsNullOrEmpty(path))
            {
                // An empty setting starts the dialog at a Packages folder under the application
                // base directory.
                path = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            }

            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("PACKAGE_BROWSE"),
                SelectedPath = path
            };

            if (folderDialog.ShowDialog() != Forms.DialogResult.OK)
            {
                return;
            }

            // Package folders are moved, not copied, only when the path changed, the old folder
            // exists and has at least one subdirectory, and the user answers Yes.
            if (!(configWrapper.PackageFolder.CompareTo(folderDialog.SelectedPath) == 0))
            {
                if (ZlpIOHelper.DirectoryExists(configWrapper.PackageFolder))
                {
                    if (ZlpIOHelper.GetDirectories(configWrapper.PackageFolder).Count() != 0)
                    {
                        MessageBoxResult result = MessageBox.Show(Messages.GetText("PACKAGES_MOVE"), Messages.GetText("APP_NAME"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            foreach (ZlpDirectoryInfo dirInfo in ZlpIOHelper.GetDirectories(configWrapper.PackageFolder))
                            {
                                // The package folder name is the text after the last backslash of
                                // its full path; for example, "C:\Pkgs\App1" gives "App1". A
                                // package whose name is already taken in the new folder stays in
                                // the old one.
                                string packageFolderName = dirInfo.FullName.Substring(dirInfo.FullName.LastIndexOf(@"\") + 1);
                                string newPathName = ZlpPathHelper.Combine(folderDialog.SelectedPath, packageFolderName);
                                if (!ZlpIOHelper.DirectoryExists(newPathName))
                                {
                                    // Same retry-until-success-or-Cancel loop as
                                    // MoveFileOrDirectory, written out inline for directories.
                                    bool isok = true;
                                    while (isok)
                                    {
                                        try
                                        {
                                            ZlpIOHelper.MoveDirectory(dirInfo.FullName, newPathName);
                                            isok = false;
                                        }
                                        catch (System.Exception ex)
                                        {
                                            Forms.DialogResult result1 = Forms.MessageBox.Show(String.Format(Messages.GetText("PACKAGE_CANT_MOVE"), dirInfo, ex.Message),
                                                                      Messages.GetText("APP_NAME"),
                                                                      Forms.MessageBoxButtons.RetryCancel,
                                                                      Forms.MessageBoxIcon.Exclamation,
                                                                      Forms.MessageBoxDefaultButton.Button1);
                                            if (result1 == Forms.DialogResult.Cancel)
                                            {
                                                isok = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }

            // The new folder is stored and created if it does not exist, whether or not any
            // packages were moved.
            configWrapper.PackageFolder = folderDialog.SelectedPath;
            if (!ZlpIOHelper.DirectoryExists(configWrapper.PackageFolder))
            {
                ZlpIOHelper.CreateDirectory(configWrapper.PackageFolder);
            }
        }

        private void btnShortcutExc_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Hands the app-setting expressions to the shared RegularExpressionList wrapper with
        /// FormType AppSetting, then shows the form even if either lookup failed.
        /// </summary>
        private void btnAppSettingRegExp_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.Wrappers[FormName.Configuration_v3_0] as ConfigurationWrapper_v3_0;

            if (wrapper != null)
            {
                RegularExpressionListWrapper wrapper1 = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;

                if (wrapper1 != null)
                {
                    wrapper1.RegExps = wrapper.AppSettingRegExps;
                    wrapper1.FormType = RegExpType.AppSetting;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }
    }
}
