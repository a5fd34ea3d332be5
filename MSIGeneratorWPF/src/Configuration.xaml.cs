/*
 * A WPF settings window that reads and writes a shared configuration wrapper taken from Pools,
 * which is also its data context. It covers the snapshot, package, profile and exclusion folders,
 * the profile and exclusion list files inside them, and the regular-expression lists. Each time a
 * folder property or the default profile changes, PathCheck checks them again. It flags each
 * missing folder on the wrapper, switches to the tab that holds it, and enables Save only when
 * everything checks out. Buttons create, rename, copy, move or delete files on disk, then refresh
 * the wrapper's lists so the list boxes stay in step. Closing the window asks other open forms to
 * reload their profile and exclusion lists.
 */
using System;
using MSIGeneratorWPF.BAL;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.BAL.Wrappers;
using System.Windows.Input;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths;
using System.Windows.Forms;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using BusinessLayer.Configurations;


namespace MSIGeneratorWPF
{
    public partial class Configuration : Window
    {
        private bool _isLoaded;

        #region constructor
        /// <summary>
        /// Binds the window to the pooled configuration wrapper and subscribes to its changes. It
        /// then runs one validation pass so the error flags and Save state are right before the
        /// user edits anything.
        /// </summary>
        public Configuration()
        {
            try
            {                
                InitializeComponent();
                // The wrapper comes from the pool rather than being created here, so every handler
                // below that calls Pools.GetWrapper works on this same object.
                DataContext = Pools.GetWrapper(FormName.Configuration);
                ConfigurationWrapper_v3_0 wrapper = DataContext as ConfigurationWrapper_v3_0;
                // ProfileFolderSet and ExclusionFolderSet hold the last accepted folder values.
                // The LostFocus and browse handlers compare against them or update them after each
                // move.
                wrapper.ProfileFolderSet = wrapper.ProfileFolder;
                wrapper.ExclusionFolderSet = wrapper.ExclusionFolder;
                // The subscription must come before PathCheck so that later folder edits made
                // through bindings or handlers trigger validation again.
                wrapper.PropertyChanged += WrapperPropertyChanged;
                _isLoaded = false;
                PathCheck();
                // The window's owner is the pooled SelectModeNew form.
                Owner = Pools.Forms[FormName.SelectModeNew];
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the five listed properties affect folder or profile validity, so other property
        /// changes on the wrapper do not trigger PathCheck.
        /// </summary>
        private void WrapperPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null) return;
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
        /// Sets one error flag per folder plus one for the default profile, then ANDs the results
        /// into IsSaveButtonEnabled. Every check runs even after one fails, and each failure moves
        /// TabControl1. The last failing check therefore decides the visible tab. For example, if
        /// the snapshot folder (tab 2) and the package folder (tab 0) are both missing, the tab
        /// ends on 0.
        /// </summary>
        private void PathCheck()
        {
            bool isSaveButtonEnabled = true;
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            // A null, empty or nonexistent path counts as an error here because
            // ZlpDirectoryInfo.Exists is false for it.
            wrapper.IsSnapshotFolderError = new ZlpDirectoryInfo(wrapper.SnapShotFolder).Exists ? false : true;
            isSaveButtonEnabled &= ValidateControlData(wrapper.IsSnapshotFolderError, 2);
            wrapper.IsExclusionFolderError = new ZlpDirectoryInfo(wrapper.ExclusionFolder).Exists ? false : true;
            isSaveButtonEnabled &= ValidateControlData(wrapper.IsExclusionFolderError, 1);
            wrapper.IsProfileFolderError = new ZlpDirectoryInfo(wrapper.ProfileFolder).Exists ? false : true;
            isSaveButtonEnabled &= ValidateControlData(wrapper.IsProfileFolderError, 0);
            // The default profile is not a folder, so only its presence is checked. It shares tab
            // 0 with the profile and package folders.
            wrapper.IsSelectedDefaultProfileError = wrapper.SelectedDefaultProfile == null;
            isSaveButtonEnabled &= ValidateControlData(wrapper.IsSelectedDefaultProfileError, 0);
            wrapper.IsPackageFolderError = new ZlpDirectoryInfo(wrapper.PackageFolder).Exists ? false : true;
            isSaveButtonEnabled &= ValidateControlData(wrapper.IsPackageFolderError, 0);
            // Writing this flag back to the wrapper is what the Save button binding sees. Nothing
            // else in this window changes it.
            wrapper.IsSaveButtonEnabled = isSaveButtonEnabled;
        }

        /// <summary>
        /// Returns true when the condition is clear. When it is set, it returns false and switches
        /// TabControl1 to the given tab as a side effect, so the caller can AND the results
        /// together.
        /// </summary>
        private bool ValidateControlData(bool conditionValue, int tabIndexToSelect)
        {
            if (conditionValue)
            {
                TabControl1.SelectedIndex = tabIndexToSelect;
                return false;
            }
            return true;
        }
        #endregion

        #region Buttons

        /// <summary>
        /// Opens the profile editor in add mode, but only when the profile folder exists on disk.
        /// Otherwise focus goes to the folder text box so the user can fix the path first.
        /// </summary>
        private void btnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ProfileFolder);
            if (!directory.Exists)
            {
                tbProfileFolder.Focus();
            }
            else
            {
                // Clearing SelectedProfile and setting IsAdd tells the ProfileSettings form, which
                // reads the same wrapper, to start a new profile instead of editing one.
                wrapper.SelectedProfile = null;
                wrapper.IsAdd = true;
                Pools.Show(FormName.ProfileSettings);
            }
            return;
        }

        /// <summary>
        /// Validates the two numeric text boxes, requires a default profile, persists the wrapper,
        /// then either restarts the application or closes just this window.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            // An empty or whitespace-only box is accepted as is. Only non-empty text must parse as
            // Int32.
            if (!String.IsNullOrEmpty(tbMaxIniFileSize.Text.Trim()))
            {
                try
                {
                    // Convert.ToInt32 throws on text like "12kb" and on out-of-range values like
                    // "3000000000", so the catch branch handles both. The parsed value is
                    // discarded; the bound property keeps whatever the binding wrote.
                    Convert.ToInt32(tbMaxIniFileSize.Text.Trim());
                }
                catch (Exception)
                {
                    tbMaxIniFileSize.Focus();
                    // Both numeric boxes share the same spFileSizeError panel, so the message does
                    // not tell which field failed. Focus shows which one.
                    spFileSizeError.Visibility = Visibility.Visible;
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
                    spFileSizeError.Visibility = Visibility.Visible;
                    return;
                }
            }
            // Without a default profile nothing is saved and no message is shown. PathCheck
            // already flags this case through IsSelectedDefaultProfileError.
            if (wrapper.SelectedDefaultProfile == null)
            {
                return;
            }
            // Persist runs before any restart so the new process starts with the saved settings.
            Pools.GetWrapper(FormName.Configuration).Persist();
            if (wrapper.RestartOnExit)
            {
                try
                {
                    // Starts a new instance of the running executable, located through the current
                    // process's main module.
                    System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                }
                catch
                {
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                        String.Format(Messages.GetText("RestartAppError"), Messages.GetText("APP_NAME")),
                        false, false);
                }
                // The parameterless Pools.Close is called after a restart attempt, even when the
                // attempt failed and the error message was shown. This differs from the else
                // branch, which closes only the Configuration form.
                Pools.Close();
            }
            else
            {
                Pools.Close(FormName.Configuration);
            }
            return;
        }

        /// <summary>
        /// Runs the same validation and Persist as btnOk_Click but leaves the window open and never
        /// restarts.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            if (!String.IsNullOrEmpty(tbMaxIniFileSize.Text.Trim()))
            {
                try
                {
                    Convert.ToInt32(tbMaxIniFileSize.Text.Trim());
                }
                catch (Exception)
                {
                    tbMaxIniFileSize.Focus();
                    spFileSizeError.Visibility = Visibility.Visible;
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
                    spFileSizeError.Visibility = Visibility.Visible;
                    return;
                }
            }
            if (wrapper.SelectedDefaultProfile == null)
            {
                return;
            }
            Pools.GetWrapper(FormName.Configuration).Persist();
        }

        /// <summary>
        /// Closes the Configuration form through Pools without calling Persist.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.Configuration);
        }

        /// <summary>
        /// Same folder guard as add, but IsCopy is set instead of IsAdd. The current
        /// SelectedProfile is kept, so ProfileSettings receives the profile to copy.
        /// </summary>
        private void btnCopyProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ProfileFolder);
            if (!directory.Exists)
            {
                tbProfileFolder.Focus();
            }
            else
            {
                wrapper.IsCopy = true;
                Pools.Show(FormName.ProfileSettings);
            }
            return;
        }

        /// <summary>
        /// Edit mode is chosen by leaving both IsAdd and IsCopy as they are and keeping the current
        /// SelectedProfile.
        /// </summary>
        private void btnEditProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ProfileFolder);
            if (!directory.Exists)
            {
                tbProfileFolder.Focus();
            }
            else
            {
                Pools.Show(FormName.ProfileSettings);
            }
            return;
        }

        /// <summary>
        /// Deletes the selected profile's file and then removes it from the bound collection.
        /// Nothing happens without a selection, an existing profile folder and an OK on the
        /// confirmation box.
        /// </summary>
        private void btnRemoveProfile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null || wrapper.SelectedProfile == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ProfileFolder);
            if (!directory.Exists)
            {
                tbProfileFolder.Focus();
                return;
            }
            // The last two arguments to ShowMessage differ from the restart-error call, and the
            // result is checked for OK, so this box offers a choice to cancel.
            var result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"), 
                Messages.GetText("CONFIRMATIO_REQUEST"), false, true);
            if (result.ButtonClicked != MessageBoxResult.OK)
                return;
            // The file is deleted before the list entry is removed. The list therefore shows the
            // profile until the file call returns.
            ZlpIOHelper.DeleteFile(wrapper.SelectedProfile.Path);
            wrapper.Profiles.Remove(wrapper.SelectedProfile);
        }

        /// <summary>
        /// Renames the selected exclusion list through a ValueEdit dialog. The entered name is
        /// normalized to end in ".exl", and the entry's Path and Name in ExcLists are updated.
        /// </summary>
        private void btnRenameExc_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 confWrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (confWrapper == null || confWrapper.SelectedExcList == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(confWrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = Visibility.Visible;
                tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = Visibility.Hidden;
            // IsAdd is cleared so shared state does not say add mode while a rename is in
            // progress.
            confWrapper.IsAdd = false;
            ValueEdit edit = new ValueEdit(Messages.GetText("RENEXLLIST_TITLE"), Messages.GetText("RENEXLLIST_LABEL"), 
                confWrapper.SelectedExcList.Name, Messages.GetText("valueedit_btnSave"))
            {
                IsFileNameChecked = true,
                IsExclNameChecked = true,
                Owner = this
            };
            // ShowDialog returns null or false on cancel. The new name is read from the static
            // GeneralConfiguration.EditedValue, not from the dialog object, so an empty value also
            // counts as cancel.
            bool? b = edit.ShowDialog();
            if (b == null || !(bool)b || string.IsNullOrEmpty(GeneralConfiguration.EditedValue))
                return;
            string exlName = GeneralConfiguration.EditedValue;
            // Removes one trailing ".exl" in any letter case before adding it back. "Base.EXL"
            // becomes "Base" and then "Base.exl", so no doubled extension is written.
            if (exlName.ToLower().EndsWith(".exl"))
                exlName = exlName.Substring(0, exlName.Length - ".exl".Length);
            string exlFileName = exlName + ".exl";
            if (confWrapper != null)
            {
                ExcList selectedExc = confWrapper.ExcLists.First(exlList => exlList.Name == confWrapper.SelectedExcList.Name);
                if (selectedExc != null)
                {
                    ZlpDirectoryInfo exlList = new ZlpDirectoryInfo(confWrapper.SelectedExcList.Path);

                    // The new path stays in the same directory as the old file; only the file name
                    // changes.
                    string newPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(confWrapper.SelectedExcList.Path), exlFileName);
                    // The comparison ignores case, so a rename that only changes case ("base" to
                    // "Base") skips the disk move and only updates the stored Name and Path.
                    if (newPath.ToLower().CompareTo(selectedExc.Path.ToLower()) != 0)
                        ZlpIOHelper.MoveDirectory(exlList.FullName, newPath);
                    selectedExc.Path = newPath;
                    selectedExc.Name = exlName;
                    // Clearing the static EditedValue keeps the next ValueEdit user from seeing
                    // this name.
                    GeneralConfiguration.EditedValue = "";
                }
            }
        }

        /// <summary>
        /// Asks for confirmation first, then deletes the selected exclusion list file and removes
        /// it from ExcLists. If the exclusion folder is missing, the warning panel is shown
        /// instead.
        /// </summary>
        private void btnRemoveExc_Click(object sender, RoutedEventArgs e)
        {
            var result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"),
                Messages.GetText("CONFIRMATIO_REQUEST"), false, true);
            if (result.ButtonClicked != MessageBoxResult.OK)
                return;
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = Visibility.Visible;
                tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = Visibility.Hidden;
            // As with profiles, the file is deleted before the entry leaves the bound collection.
            ZlpIOHelper.DeleteFile(wrapper.SelectedExcList.Path);
            wrapper.ExcLists.Remove(wrapper.SelectedExcList);
        }


        /// <summary>
        /// Opens the exclusion editor for the current SelectedExcList once the exclusion folder is
        /// confirmed to exist.
        /// </summary>
        private void btnEditExc_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = Visibility.Visible;
                tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = Visibility.Hidden;
            Pools.Show(FormName.StandardExclusionFileAddEdit);
        }

        /// <summary>
        /// Other pooled forms may cache profile and exclusion lists, so they are told to reload
        /// before this form is released from the pool. A form that is not present in the pool is
        /// skipped.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            var cmsiWrapper = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSIWrapper;
            if (cmsiWrapper != null && cmsiWrapper.ApplicationWrapper != null)
                cmsiWrapper.ApplicationWrapper.UpdateProfileList();
            var wroaWrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            if (wroaWrapper != null)
                wroaWrapper.Context.UpdateExcList();
            Pools.Close(FormName.Configuration);
        }

        /// <summary>
        /// Moves a file or directory and keeps retrying while the user picks Retry after a failure.
        /// Cancel gives up on that item without throwing, so callers continue with their next item.
        /// </summary>
        private void MoveFileOrDirectory(string oldPath, string newPath, bool isFile = true)
        {
            bool exc = true;
            // exc stays true until a move succeeds or the user cancels. Each failed attempt shows
            // a Retry/Cancel box that includes the path and the exception message.
            while (exc)
            {
                try
                {
                    if (isFile)
                        ZlpIOHelper.MoveFile(oldPath, newPath);
                    else
                        ZlpIOHelper.MoveDirectory(oldPath, newPath);
                    exc = false;
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(String.Format(Messages.GetText("PACKAGE_CANT_MOVE"), oldPath, ex.Message), Messages.GetText("APP_NAME"),
                        System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    if (result == System.Windows.Forms.DialogResult.Cancel)
                        exc = false;
                }
            }
        }

        /// <summary>
        /// Lets the user pick a new snapshot folder. If the old folder holds snapshots, it offers
        /// to move them before switching, and it creates the new folder when it is missing.
        /// </summary>
        private void btnSelectSnapshotFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            string defaultDir = wrapper.SnapShotFolder;
            // When no folder is set yet, the browser starts at a "Packages" folder under the
            // application base directory.
            if (String.IsNullOrEmpty(defaultDir))
                defaultDir = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("SNAP_FOLDER"),
                SelectedPath = defaultDir
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // Snapshots are offered for moving only when the folder really changed (an ordinal
            // string compare), the old folder exists, and *.mgsn files sit either directly in it
            // or in its setup-capture subfolder.
            if (!String.Equals(wrapper.SnapShotFolder, dlg.SelectedPath) && ZlpIOHelper.DirectoryExists(wrapper.SnapShotFolder) &&
                (ZlpIOHelper.GetFiles(wrapper.SnapShotFolder, "*.mgsn").Any()
                || ZlpIOHelper.GetFiles(ZlpPathHelper.Combine(wrapper.SnapShotFolder, BusinessLayer.Common.Configurations.SnapshotConfiguration.SetupCaptureFolderName), "*.mgsn").Any()))
            {
                var result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("MoveSnapShotMessage"), false, true);
                if (result.ButtonClicked == MessageBoxResult.OK)
                {
                    // The setup-capture subfolder moves as a whole and only when the target has
                    // none. An existing target subfolder leaves the old one untouched.
                    var scOldPath = ZlpPathHelper.Combine(wrapper.SnapShotFolder, BusinessLayer.Common.Configurations.SnapshotConfiguration.SetupCaptureFolderName);
                    var scNewPath = ZlpPathHelper.Combine(dlg.SelectedPath, BusinessLayer.Common.Configurations.SnapshotConfiguration.SetupCaptureFolderName);
                    if (ZlpIOHelper.DirectoryExists(scOldPath) && !ZlpIOHelper.DirectoryExists(scNewPath))
                        MoveFileOrDirectory(scOldPath, scNewPath, false);
                    // Only top-level *.mgsn files are moved one by one. The setup-capture
                    // subfolder was already handled as a whole above.
                    foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(wrapper.SnapShotFolder, "*.mgsn"))
                    {
                        var filename = ZlpPathHelper.GetFileNameFromFilePath(file.FullName);
                        var newPath = ZlpPathHelper.Combine(dlg.SelectedPath, filename);
                        // A snapshot whose name already exists in the new folder is skipped and
                        // stays in the old folder, so nothing is overwritten.
                        if (!ZlpIOHelper.FileExists(newPath))
                            MoveFileOrDirectory(file.FullName, newPath);
                    }
                }
            }
            // The folder setting changes even if the user declined the move or some moves were
            // cancelled. Setting it raises SnapShotFolder, which triggers PathCheck.
            wrapper.SnapShotFolder = dlg.SelectedPath;
            if (!ZlpIOHelper.DirectoryExists(wrapper.SnapShotFolder))
            {
                ZlpIOHelper.CreateDirectory(wrapper.SnapShotFolder);
            }
        }

        /// <summary>
        /// Switches the profile folder, optionally copying *.profile files into the new one, then
        /// reloads the profile list from the new location.
        /// </summary>
        private void btnSelectProfilesFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            string defaultDir = wrapper.ProfileFolder;
            if (String.IsNullOrEmpty(defaultDir))
                defaultDir = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("PROF_FOLDER"),
                SelectedPath = defaultDir
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // The copy prompt appears only when the path differs and the wrapper currently lists
            // at least one profile.
            if (wrapper.ProfileFolder.CompareTo(dlg.SelectedPath) != 0 && wrapper.Profiles.Count > 0)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(Messages.GetText("PROF_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // Files are copied, not moved, so the old folder keeps its profiles. A file
                    // whose name already exists in the target is skipped, which makes the
                    // overwrite flag have no effect here.
                    foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(wrapper.ProfileFolder, "*.profile"))
                        if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(dlg.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(file.FullName))))
                            ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(dlg.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(file.FullName)), true);
                }
            }
            wrapper.ProfileFolder = dlg.SelectedPath;
            wrapper.ProfileFolderSet = wrapper.ProfileFolder;
            // The default profile name is reset because it may not exist in the new folder.
            // UpdateProfiles then rebuilds the list from the new location.
            GeneralConfiguration.DefaultProfileName = "";
            wrapper.UpdateProfiles();
        }

        /// <summary>
        /// Works the same way as the profile folder switch but for *.exl exclusion lists: copy on
        /// request, store the path, record it as the accepted value, and reload ExcLists.
        /// </summary>
        private void btnOSSelectExcFilesFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            string defaultDir = wrapper.ExclusionFolder;
            if (String.IsNullOrEmpty(defaultDir))
                defaultDir = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("OSEXCL_FOLDER"),
                SelectedPath = defaultDir
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            if (wrapper.ExclusionFolder.CompareTo(dlg.SelectedPath) != 0 && wrapper.ExcLists.Count > 0)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(Messages.GetText("OSEXCL_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(wrapper.ExclusionFolder, "*.exl"))
                        if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(dlg.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(file.FullName))))
                            ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(dlg.SelectedPath, ZlpPathHelper.GetFileNameFromFilePath(file.FullName)), true);
                }
            }
            wrapper.ExclusionFolder = dlg.SelectedPath;
            // Updating ExclusionFolderSet keeps tbExclusionFolder_LostFocus from treating this
            // value as a new edit and asking again.
            wrapper.ExclusionFolderSet = wrapper.ExclusionFolder;
            gbWarnExclPath.Visibility = Visibility.Hidden;
            wrapper.UpdateExcList();
        }

        /// <summary>
        /// Hands the appended-file pattern list to the shared RegularExpressionList wrapper and
        /// marks its type, then shows that form. The form is shown even if either wrapper is
        /// missing.
        /// </summary>
        private void btnAppendedFilesRegExp_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 confWrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (confWrapper != null)
            {
                RegularExpressionListWrapper regExpWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
                if (regExpWrapper != null)
                {
                    // The list object itself is assigned, not a copy made here, so edits in the
                    // regex form go straight into the configuration wrapper's list.
                    regExpWrapper.RegExps = confWrapper.AppendedFileRegExps;
                    regExpWrapper.FormType = RegExpType.AppendedFiles;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        /// <summary>
        /// Same as the appended-files button, but for the INI file pattern list with the IniFiles
        /// type.
        /// </summary>
        private void btnIniFilesRegExp_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 confWrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (confWrapper != null)
            {
                RegularExpressionListWrapper regExpWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
                if (regExpWrapper != null)
                {
                    regExpWrapper.RegExps = confWrapper.IniFileRegExps;
                    regExpWrapper.FormType = RegExpType.IniFiles;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        /// <summary>
        /// Creates a new empty exclusion list file from a name the user types, reloads the list,
        /// selects the new entry, and opens it in the exclusion editor.
        /// </summary>
        private void btnAddExc_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(wrapper.ExclusionFolder);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = Visibility.Visible;
                tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = Visibility.Hidden;
            // SelectedExcList is cleared and IsAdd set before the dialog, so a cancelled dialog
            // leaves the wrapper in add mode with no selection.
            wrapper.SelectedExcList = null;
            wrapper.IsAdd = true;
            ValueEdit edit = new ValueEdit(Messages.GetText("CRTEXLLIST_TITLE"), Messages.GetText("CRTEXLLIST_LABEL"), "", Messages.GetText("MessageBtnCreate"))
            {
                IsFileNameChecked = true,
                IsExclNameChecked = true,
                Owner = this
            };
            bool? b = edit.ShowDialog();
            if (b == null || !(bool)b || string.IsNullOrEmpty(GeneralConfiguration.EditedValue))
                return;
            // The same ".exl" normalization as rename: "Web" and "web.EXL" both give a file named
            // with a single ".exl" ending.
            string exlName = GeneralConfiguration.EditedValue;
            if (exlName.ToLower().EndsWith(".exl"))
                exlName = exlName.Substring(0, exlName.Length - ".exl".Length);
            string exlFileName = exlName + ".exl";
            // The new file holds a UTF-8 standalone XML declaration, a root element excl_incl with
            // priority="0", and one empty items child.
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            XElement root = new XElement("excl_incl", new XAttribute("priority", "0"));
            root.Add(new XElement("items"));
            doc.AddFirst(root);
            // CreateAlways replaces any existing file with the same name in the exclusion folder,
            // so typing an existing list's name empties that list.
            SafeFileHandle sfHandle = ZlpIOHelper.CreateFileHandle(ZlpPathHelper.Combine(wrapper.ExclusionFolder, exlFileName),
                ZetaLongPaths.Native.CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericAll,
                ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write);
            // The FileStream wraps the long-path handle from ZetaLongPaths. Disposing the stream
            // at the end of the using block also closes that handle.
            using (var XF = new FileStream(sfHandle, FileAccess.Write))
            {
                doc.Save(XF);
                XF.Close();
            }
            wrapper.UpdateExcList();
            // UpdateExcList must run first so the new file is in ExcLists. First then finds it by
            // the normalized name without the extension.
            wrapper.SelectedExcList = wrapper.ExcLists.First(exlList => exlList.Name == exlName);
            GeneralConfiguration.EditedValue = "";
            Pools.Show(FormName.StandardExclusionFileAddEdit);
        }

        #endregion

        #region Event related Stuff

        /// <summary>
        /// Edit and copy need a selected profile, so their buttons follow the list selection.
        /// Remove is guarded inside its handler instead.
        /// </summary>
        private void lbProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnEditProfile.IsEnabled = (lbProfiles.SelectedItem != null);
            btnCopyProfile.IsEnabled = (lbProfiles.SelectedItem != null);
        }

        /// <summary>
        /// Edit, rename and remove all act on the selected exclusion list, so all three are enabled
        /// only while one is selected.
        /// </summary>
        private void lbExcLists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnEditExc.IsEnabled = (lbExcLists.SelectedItem != null);
            btnRenameExc.IsEnabled = (lbExcLists.SelectedItem != null);
            btnRemoveExc.IsEnabled = (lbExcLists.SelectedItem != null);
        }

        /// <summary>
        /// Handles a typed exclusion folder path when the box loses focus. It ignores the value if
        /// it is unchanged and warns and refocuses if the folder does not exist. Otherwise it
        /// offers to copy the *.exl files there, then adopts the path and reloads.
        /// </summary>
        private void tbExclusionFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            // This compares against ExclusionFolderSet, the last accepted value, rather than the
            // bound ExclusionFolder.
            if (tbExclusionFolder.Text.CompareTo(wrapper.ExclusionFolderSet) == 0)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(tbExclusionFolder.Text);
            if (!directory.Exists)
            {
                gbWarnExclPath.Visibility = Visibility.Visible;
                tbExclusionFolder.Focus();
                return;
            }
            gbWarnExclPath.Visibility = Visibility.Hidden;
            // Unlike the browse button, this prompt appears even when ExcLists is empty.
            MessageBoxResult result = System.Windows.MessageBox.Show(Messages.GetText("OSEXCL_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(wrapper.ExclusionFolder, "*.exl"))
                    if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(tbExclusionFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(file.FullName))))
                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(tbExclusionFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(file.FullName)), true);
            }
            wrapper.ExclusionFolder = tbExclusionFolder.Text;
            wrapper.ExclusionFolderSet = wrapper.ExclusionFolder;
            wrapper.UpdateExcList();
        }

        /// <summary>
        /// The profile-folder version of the typed-path handler. It has no warning panel: a missing
        /// folder just pulls focus back to the box.
        /// </summary>
        private void tbProfileFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            // This compares against ProfileFolder itself, not ProfileFolderSet.
            if (tbProfileFolder.Text.CompareTo(wrapper.ProfileFolder) == 0)
                return;
            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(tbProfileFolder.Text);
            if (!directory.Exists)
            {
                tbProfileFolder.Focus();
                return;
            }
            MessageBoxResult result = System.Windows.MessageBox.Show(Messages.GetText("PROF_FOLDER_MOVE"), Messages.GetText("APP_NAME"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(wrapper.ProfileFolder, "*.profile"))
                    if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(tbProfileFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(file.FullName))))
                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(tbProfileFolder.Text, ZlpPathHelper.GetFileNameFromFilePath(file.FullName)), true);
            }
            wrapper.ProfileFolder = tbProfileFolder.Text;
            wrapper.ProfileFolderSet = wrapper.ProfileFolder;
            wrapper.UpdateProfiles();
        }

        /// <summary>
        /// Clicking the text next to the checkbox toggles it the way clicking the box would.
        /// </summary>
        private void tbPermissions_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A checked or unchecked box flips. An indeterminate (null) box stays null, because a
            // null bool? cannot be negated.
            cbPermissions.IsChecked = cbPermissions.IsChecked != null ? !(bool)cbPermissions.IsChecked : (bool?)null;
        }

        private void tbMonitoringMsi_MouseDown(object sender, MouseButtonEventArgs e)
        {
            cbMonitoringMsi.IsChecked = cbMonitoringMsi.IsChecked != null ? !(bool)cbMonitoringMsi.IsChecked : (bool?)null;
        }

        /// <summary>
        /// Switches the package folder, optionally moving each package subdirectory with a
        /// Retry/Cancel loop, then creates the new folder if it is missing.
        /// </summary>
        private void btnSelectPackageFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 wrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (wrapper == null)
                return;
            string defaultDir = wrapper.PackageFolder;
            if (String.IsNullOrEmpty(defaultDir))
                defaultDir = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = Messages.GetText("PACKAGE_BROWSE"),
                SelectedPath = defaultDir
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // The move is offered only when the path differs, the old folder exists and it
            // contains at least one subdirectory. Loose files in it are never moved.
            if (wrapper.PackageFolder.CompareTo(dlg.SelectedPath) != 0 && ZlpIOHelper.DirectoryExists(wrapper.PackageFolder) &&
                ZlpIOHelper.GetDirectories(wrapper.PackageFolder).Any())
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(Messages.GetText("PACKAGES_MOVE"), Messages.GetText("APP_NAME"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    foreach (ZlpDirectoryInfo dir in ZlpIOHelper.GetDirectories(wrapper.PackageFolder))
                    {
                        // The directory name is the text after the last backslash. For
                        // "D:\Pkgs\App1" this is "App1", which is then joined to the new folder.
                        string dirName = dir.FullName.Substring(dir.FullName.LastIndexOf("\\") + 1);

                        // A package whose name already exists in the target is skipped and left in
                        // the old folder.
                        if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.Combine(dlg.SelectedPath, dirName)))
                        {
                            bool exc = true;
                            // This is the same retry loop as MoveFileOrDirectory, written inline.
                            // Cancel skips only this package and the foreach goes on with the next
                            // one.
                            while (exc)
                            {
                                try
                                {
                                    ZlpIOHelper.MoveDirectory(dir.FullName, ZlpPathHelper.Combine(dlg.SelectedPath, dirName));
                                    exc = false;
                                }
                                catch (Exception ex)
                                {
                                    System.Windows.Forms.DialogResult dlgResult = System.Windows.Forms.MessageBox.Show(String.Format(Messages.GetText("PACKAGE_CANT_MOVE"), dir, ex.Message), Messages.GetText("APP_NAME"),
                                        System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                                    if (dlgResult == System.Windows.Forms.DialogResult.Cancel)
                                        exc = false;
                                }
                            }
                        }
                    }
                }
            }
            // As with snapshots, the new path is stored whatever the outcome of the moves. Setting
            // PackageFolder triggers PathCheck.
            wrapper.PackageFolder = dlg.SelectedPath;

            if (!ZlpIOHelper.DirectoryExists(wrapper.PackageFolder))
            {
                ZlpIOHelper.CreateDirectory(wrapper.PackageFolder);
            }
        }

        private void btnShortcutExc_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Same as the other regex buttons, for the app-setting pattern list with the AppSetting
        /// type.
        /// </summary>
        private void btnAppSettingRegExp_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationWrapper_v3_0 confWrapper = Pools.Wrappers[FormName.Configuration] as ConfigurationWrapper_v3_0;
            if (confWrapper != null)
            {
                RegularExpressionListWrapper regExpWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
                if (regExpWrapper != null)
                {
                    regExpWrapper.RegExps = confWrapper.AppSettingRegExps;
                    regExpWrapper.FormType = RegExpType.AppSetting;
                }
            }
            Pools.Show(FormName.RegularExpressionList);
        }
        #endregion

    }
}
