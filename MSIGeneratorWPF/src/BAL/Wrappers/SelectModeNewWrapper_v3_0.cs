/*
 * Drives the application's start screen: its commands open an existing project file, start a
 * snapshot or comparison, or leave the application, and each of these hides this form and shows
 * another through Pools. Every way of opening a project follows the same order: check the file's
 * mutex, set GeneralConfiguration.DiffFileLocation, show CreateMSI_v3_0, hide this form, then
 * record the path in the recent list. That recent list is kept in
 * GeneralConfiguration.LastTenSnaps as paths joined by semicolons, oldest first. SnapShotList
 * shows the same paths newest first and is rebuilt from that string whenever it may have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots;
using log4net;
using MSIGeneratorWPF.Utils;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using Microsoft.Win32;
using System.Windows;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots;
using ZetaLongPaths;
using System.Globalization;
using System.Reflection;

namespace MSIGeneratorWPF.BAL.Wrappers
{
  /// <summary>
  /// View model of the SelectModeNew_v3_0 window; the base class supplies OnPropertyChanged and
  /// ShowUrl.
  /// </summary>
  public class SelectModeNewWrapper_v3_0 : BasicWrapper
  {
    public SelectModeNewWrapper_v3_0()
    {
    }
    #region Commands

    /// <summary>
    /// Each command getter builds a new BaseCommand on every read, so bindings never share one
    /// command instance.
    /// </summary>
    public ICommand SelectModeNewFormIsLoadedCommand
    {
      get { return new BaseCommand(SelectModeNewFormIsLoaded); }
    }

    public ICommand DownLoadNewVersionCommand
    {
      get { return new BaseCommand(DownLoadNewVersion); }
    }

    public ICommand ClosePoolCommand
    {
      get { return new BaseCommand(ClosePool); }
    }

    public ICommand MsiGeneratorInfoCommand
    {
      get { return new BaseCommand(MsiGeneratorInfo); }
    }

    public ICommand CreatePackageInfoCommand
    {
      get { return new BaseCommand(CreatePackageInfo); }
    }

    public ICommand EditPackageInfoCommand
    {
      get { return new BaseCommand(EditPackageInfo); }
    }

    public ICommand CreateSnapshotInfoCommand
    {
      get { return new BaseCommand(CreateSnapshotInfo); }
    }

    public ICommand CompareSnapshotsInfoCommand
    {
      get { return new BaseCommand(CompareSnapshotsInfo); }
    }

    public ICommand CreatePackageCommand
    {
      get { return new BaseCommand(CreatePackage); }
    }

    public ICommand EditPackageCommand
    {
      get { return new BaseCommand(EditPackage); }
    }

    public ICommand EditPackageFromComboBoxCommand
    {
      get { return new BaseCommand(EditPackageFromComboBox); }
    }

    public ICommand CreateSnapshotCommand
    {
      get { return new BaseCommand(CreateSnapshot); }
    }

    public ICommand CompareSnapshotsCommand
    {
      get { return new BaseCommand(CompareSnapshots); }
    }

    public ICommand CreateProjectCommand
    {
      get { return new BaseCommand(CreateProject); }
    }

    public ICommand EditProjectCommand
    {
      get { return new BaseCommand(EditProject); }
    }
    #endregion Commands

    /// <summary>
    /// Both version properties read GeneralConfiguration live and raise no change notification, so
    /// the view sees only the values present when it binds.
    /// </summary>
    public string NewVersionString
    {
      get { return GeneralConfiguration.NewVersionString; }
    }

    public bool IsNewVersionAvailable
    {
      get { return GeneralConfiguration.IsNewVersionAvailable; }
    }

    /// <summary>
    /// The setter raises a change even for the same instance, because UpdateSnapList replaces the
    /// whole collection instead of editing it.
    /// </summary>
    public DispatchedObservableCollection<ZlpFileInfo> SnapShotList
    {
      get { return snapShotList; }
      set
      {
        snapShotList = value;
        OnPropertyChanged(new PropertyChangedEventArgs("SnapShotList"));
      }
    }

    /// <summary>
    /// Holds a key such as "CreatePackageInfo" chosen by the info commands; setting the current
    /// value again raises no event.
    /// </summary>
    public string Info
    {
      get
      {
        return info;
      }
      set
      {
        if (value != info)
        {
          info = value;
          OnPropertyChanged(new PropertyChangedEventArgs("Info"));
        }
      }
    }

    DispatchedObservableCollection<ZlpFileInfo> snapShotList = new DispatchedObservableCollection<ZlpFileInfo>();


    string info = "MsiGeneratorInfo";


    /// <summary>
    /// A changed value is written to the per-user configuration at once, so the panel state
    /// survives a restart.
    /// </summary>
    public bool IsExpandedInfoPanel
    {
      get { return GeneralConfiguration.IsExpandedInfoPanel; }
      set
      {
        if (value != GeneralConfiguration.IsExpandedInfoPanel)
        {
          GeneralConfiguration.IsExpandedInfoPanel = value;
          GeneralConfiguration.SavePerUserConfig();
          OnPropertyChanged("IsExpandedInfoPanel");
        }
      }
    }

    /// <summary>
    /// Close Mutex if any and remove REGISTRY.
    /// </summary>
    public void RemoveRunOnceKey()
    {
      // The mutex is closed before the RunOnce entry is removed; if no mutex was created, only the
      // registry step runs.
      if (GeneralConfiguration.CreatePackageMutex != null)
      {
        GeneralConfiguration.CreatePackageMutex.Close();
      }

      // Opened writable because the value is deleted below; when the key does not exist nothing is
      // removed.
      RegistryKey rgst = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true);
      if (rgst != null)
      {
        string[] values = rgst.GetValueNames();
        // DeleteValue(string) throws if the name is absent, so the name is checked first.
        if (Enumerable.Contains(values, "MsiGenStartup"))
        {
          rgst.DeleteValue("MsiGenStartup");
        }
      }
    }

    /// <summary>
    /// Opens a known project path without a dialog; unlike the other two open paths, it does not
    /// refresh the CreateMSI wrapper's recent projects list.
    /// </summary>
    public void EditPackage(string msiGenProjectPath)
    {
      // check if file is opened.
      if(!GeneralConfiguration.TrySetDiffFileMutex(msiGenProjectPath))
      {
        Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath);
        // On a locked file this form is shown again, so the user is not left with no visible
        // window.
        Pools.Show(FormName.SelectModeNew_v3_0);
        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"), string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath), false, false);
        return;
      }

      RemoveRunOnceKey();
      GeneralConfiguration.DiffFileLocation = msiGenProjectPath;
      Pools.Show(FormName.CreateMSI_v3_0);
      Window currentForm = Pools.Forms[FormName.SelectModeNew_v3_0];
      currentForm.Hide();
      UpdateDataAfterOpenCreateMsiForm(msiGenProjectPath);
    }

    /// <summary>
    /// Moves fullPath to the end of the stored list, the newest position, and drops entries whose
    /// file no longer exists. The match is an exact string comparison, so a path differing only in
    /// letter case is added as a second entry.
    /// </summary>
    public void SetNewestPathOfDiffFileOnTop(string fullPath)
    {
      string strPath = GeneralConfiguration.LastTenSnaps;
      string[] arrPath = strPath.Split(';');
      List<ZlpFileInfo> slst = arrPath.Where(ZlpIOHelper.FileExists).Select(path => new ZlpFileInfo(path)).ToList();

      if (!slst.Any(el => el.FullName == fullPath))
      {
        slst.Add(new ZlpFileInfo(fullPath));
      }
      else
      {
        int index = slst.IndexOf(slst.FirstOrDefault(el => el.FullName == fullPath));
        slst.RemoveAt(index);
        slst.Add(new ZlpFileInfo(fullPath));
      }

      // Keeps only the newest ten entries: with ten stored paths plus one new one, Count is 11 and
      // RemoveRange(0, 1) drops the oldest.
      if (slst.Count > 10)
      {
        slst.RemoveRange(0, slst.Count - 10);
      }

      GeneralConfiguration.LastTenSnaps = string.Join(";", slst.Select(el => el.FullName));

      // The jump list is rebuilt from the entry assembly's location; a failure is only logged, and
      // the configuration is saved either way.
      if (GeneralConfiguration.UpdateJumpList(Assembly.GetEntryAssembly().Location))
      {
        Log.Info(Messages.GetText("JumpListUpdated"));
      }
      else
      {
        Log.Error(Messages.GetText("JumpListError"));
      }

      GeneralConfiguration.SavePerUserConfig();
    }

    /// <summary>
    /// Acts only when the window becomes visible, resetting the snapshot progress and reloading the
    /// recent list each time it reappears.
    /// </summary>
    public void VisibleChange(DependencyPropertyChangedEventArgs args)
    {
      bool val = (bool)args.NewValue;
      if (!val)
      {
        return;
      }

      SnapshotConfiguration.ProgressState.Reset();
      UpdateSnapList();

      GeneralConfiguration.FillPackageTypeInWaitingForUserForm = false;
    }

    /// <summary>
    /// When an earlier open was refused with access denied, it reports the path, clears the flag so
    /// this happens once, and offers the open-file dialog.
    /// </summary>
    void SelectModeNewFormIsLoaded(Object args)
    {
      if (true == GeneralConfiguration.IsAccessDenied)
      {
        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FailedToOpenFile"), string.Format("{0}: {1}", Messages.GetText("FailedToOpenFile"), GeneralConfiguration.PathToFileIsAccessDenied), false, false);
        GeneralConfiguration.IsAccessDenied = false;
        // The cast to object picks the dialog overload of EditPackage, not the one taking a path
        // string.
        EditPackage((object)null);
      }
    }

    /// <summary>
    /// Returns subDirectory if no such folder exists in directory, else the first free suffixed
    /// name: with "Pkg" and "Pkg_1" present the result is "Pkg_2".
    /// </summary>
    public string DefaultNotExistingName(string directory, string subDirectory)
    {
      bool exists = false;
      string name = subDirectory;
      int i = 1;

      // The loop ends once the combined path is not an existing directory; digits are formatted
      // with the invariant culture so names do not depend on locale.
      do
      {
        string path = ZlpPathHelper.Combine(directory, name);
        if (true == ZlpIOHelper.DirectoryExists(path))
        {
          name = subDirectory + "_" + i.ToString(CultureInfo.InvariantCulture);
          ++i;
        }
        else
        {
          exists = true;
        }
      } while (false == exists);

      return name;
    }

    /// <summary>
    /// A busy background worker is asked to cancel, and SnapshotMaker.ResetEventCancelled is set,
    /// before Pools.Close is called.
    /// </summary>
    void ClosePool(Object args)
    {
      if ((null != Pools.BackgroundWorker) && (Pools.BackgroundWorker.IsBusy))
      {
        Pools.BackgroundWorker.CancelAsync();
        SnapshotMaker.ResetEventCancelled.Set();
      }

      Pools.Close();
    }

    void CreateProject(Object args)
    {
    }

    void EditProject(Object args)
    {
    }

    /// <summary>
    /// The five info handlers only switch the Info key that the view uses to choose its description
    /// text.
    /// </summary>
    void MsiGeneratorInfo(Object args)
    {
      Info = "MsiGeneratorInfo";
    }

    void CreatePackageInfo(Object args)
    {
      Info = "CreatePackageInfo";
    }

    void EditPackageInfo(Object args)
    {
      Info = "EditPackageInfo";
    }

    void CreateSnapshotInfo(Object args)
    {
      Info = "CreateSnapshotInfo";
    }

    void CompareSnapshotsInfo(Object args)
    {
      Info = "CompareSnapshotsInfo";
    }

    /// <summary>
    /// Starts packaging by hiding this form and showing the packaging-method selection.
    /// </summary>
    void CreatePackage(Object args)
    {
      Window currentForm = Pools.Forms[FormName.SelectModeNew_v3_0];
      currentForm.Hide();
      Pools.Show(FormName.SelectPackagingMetod);
    }

    /// <summary>
    /// The RunOnce entry is removed before the dialog opens, so it is gone even if the user
    /// cancels. The dialog starts in the last project's location or, when none is set, in the
    /// package folder.
    /// </summary>
    void EditPackage(Object args)
    {
      RemoveRunOnceKey();
      var dlg = new OpenFileDialog
                  {
                    Filter = string.Format("{0}|*.mgp; *.xml|{1}(*.*)|*.*", Messages.GetText("PROJECT_FILES"),
                                           Messages.GetText("ALL_FILES")),
                    CheckFileExists = true,
                    InitialDirectory =
                      string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? GeneralConfiguration.PackageFolder : GeneralConfiguration.DiffFileLocation
                  };
      if (dlg.ShowDialog() == true)
      {
        // The wait cursor is disposed by the using block, so the early return on a locked file
        // also restores it.
        using (new OverrideCursor(Cursors.Wait))
        {
          // check if file is opened.
          string msiGenProjectPath = dlg.FileName;
          if (!GeneralConfiguration.TrySetDiffFileMutex(msiGenProjectPath))
          {
            Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath);
            MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"),
              string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath), false, false);
            return;
          }

          GeneralConfiguration.DiffFileLocation = dlg.FileName;
          Pools.Show(FormName.CreateMSI_v3_0);
          Window currentForm = Pools.Forms[FormName.SelectModeNew_v3_0];
          currentForm.Hide();
          UpdateDataAfterOpenCreateMsiForm(dlg.FileName);

          // Once CreateMSI_v3_0 is shown, its wrapper's recent projects list is refreshed; if no
          // such wrapper exists this step is skipped.
          CreateMSIWrapper_v3_0 createWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
          if (createWrapper == null)
          {
            return;
          }

          createWrapper.UpdateRecentProjectsList();
        }
      }
    }

    /// <summary>
    /// If CreateMSI_v3_0 is flagged as having a problem, it is first returned to its home screen.
    /// The opened path is then moved to the newest position and the list is reloaded.
    /// </summary>
    private void UpdateDataAfterOpenCreateMsiForm(string pathToFile)
    {
      if (true == GeneralConfiguration.CreateMsiNewFormHasProblem)
      {
        CreateMSIWrapper_v3_0 createWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
        if (createWrapper != null)
        {
          createWrapper.HomeScreen(null);
        }
      }

      SetNewestPathOfDiffFileOnTop(pathToFile);

      UpdateSnapList();
    }

    /// <summary>
    /// args is the combo box's selected index and must be a boxed int; -1 means nothing is
    /// selected.
    /// </summary>
    void EditPackageFromComboBox(Object args)
    {
      int tmp = (int)args;

      if (tmp == -1)
      {
        return;
      }

      // A file that has vanished is reported, and the reload removes it from the list because
      // UpdateSnapList keeps only existing files.
      if (!ZlpIOHelper.FileExists(SnapShotList[tmp].FullName))
      {
        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("ProjectFileNotFoundText"), false, false);
        UpdateSnapList();
        return;
      }

      using (new OverrideCursor(Cursors.Wait))
      {
        // check if file is opened.
        string msiGenProjectPath = SnapShotList[tmp].FullName;
        if (!GeneralConfiguration.TrySetDiffFileMutex(msiGenProjectPath))
        {
          Log.WarnFormat(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath);
          MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"),
            string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath), false, false);
          UpdateSnapList();
          return;
        }

        GeneralConfiguration.DiffFileLocation = SnapShotList[tmp].FullName;
        Pools.Show(FormName.CreateMSI_v3_0);
        Window currentForm = Pools.Forms[FormName.SelectModeNew_v3_0];
        currentForm.Hide();
        UpdateDataAfterOpenCreateMsiForm(SnapShotList[tmp].FullName);

        CreateMSIWrapper_v3_0 createWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
        if(createWrapper == null)
        {
          return;
        }

          createWrapper.UpdateRecentProjectsList();
      }
    }

    /// <summary>
    /// Starts a new snapshot named after the machine and the current time. The time parts are not
    /// zero-padded, so hour 9 appears as "9". The .mgsn path is stored in
    /// LastSysTracerSavedSnapshotPath before the monitoring form is shown.
    /// </summary>
    void CreateSnapshot(Object args)
    {
      RemoveRunOnceKey();

      GeneralConfiguration.ProccesStartTime = DateTime.Now;
      string snapFolder = SnapshotConfiguration.SnapShotFolderSysTracer;
      GeneralConfiguration.PackageName = Environment.MachineName + "_" + string.Format("{0}_{1}_{2}_{3}_{4}_{5}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);

      snapFolder = ZlpPathHelper.Combine(snapFolder, GeneralConfiguration.PackageName + ".mgsn");

      GeneralConfiguration.LastSysTracerSavedSnapshotPath = snapFolder;

      InstallationMonitoringWrapper_v3_0 wrap = Pools.GetWrapper(FormName.InstallationMonitoring_v3_0) as InstallationMonitoringWrapper_v3_0;
      // Without the monitoring wrapper it returns after PackageName and the snapshot path are
      // already set, but before IsSysTracer is changed.
      if (wrap == null)
      {
        return;
      }
      GeneralConfiguration.IsSysTracer = true;
      wrap.IsSnapShotComplited = false;

      wrap.ValidatePackageName();

      // The snapshot is started before the monitoring form is shown, and that form's wrapper is
      // passed to the facade.
      SnapshotFacade facade = new SnapshotFacade(wrap);

      //creat snap
      facade.CreateSnapshot(snapFolder, 1, false);

      //Show Form
      Pools.Show(FormName.InstallationMonitoring_v3_0);
      Window currentForm = Pools.Forms[FormName.SelectModeNew_v3_0];
      currentForm.Hide();
    }

    /// <summary>
    /// Comparing only sets IsSysTracer and moves to the waiting form; the snapshots are chosen
    /// there.
    /// </summary>
    void CompareSnapshots(Object args)
    {
      RemoveRunOnceKey();
      GeneralConfiguration.IsSysTracer = true;
      Pools.Show(FormName.WaitingForUserAction);
      Window currentForm = Pools.Forms[FormName.SelectModeNew_v3_0];
      currentForm.Hide();
    }


    /// <summary>
    /// User wrome snapshot1.
    /// </summary>
    /// <returns></returns>
    public bool Snap1Existing()
    {
      // Returns false only when the ContinuedProcess dialog is cancelled or closed, otherwise
      // true. A missing or empty snapshot1.mgsn leads to cleaning the snapshot folder. Confirming
      // the dialog sets ExternalSnapshotTool.Current.Use, and declining deletes the old file.
      string snap1Name = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.mgsn");
      if (false == ZlpIOHelper.FileExists(snap1Name) || new ZlpFileInfo(snap1Name).Length <= 0)
      {
        // Cleen SnapShotFolder and continue
        using (new OverrideCursor(Cursors.Wait))
        {
          ExternalSnapshotTool.Current.CleanUp(SnapshotConfiguration.SnapShotFolder, 0);
          return true;
        }
      }

      SnapshotManager man = new SnapshotManager();

      bool? result = Pools.ShowDialog(FormName.ContinuedProcess);

      if (result.HasValue && true == result.Value)
      {
        ExternalSnapshotTool.Current.Use = true;
        return true;
      }

      if (!result.HasValue)
      {
        //cancel or close button
        return false;
      }

      // Delet existing snapshot
      using (new OverrideCursor(Cursors.Wait))
      {
        try
        {
          ZlpIOHelper.DeleteFile(snap1Name);
        }
        catch
        {
          // A failed delete is logged, and the method still returns true.
          Log.Error("Can't delete existing snapshot: " + snap1Name);
        }
      }

      return true;
    }

    /// <summary>
    /// Reverses the stored order, which is oldest first, so the newest project appears at the top
    /// of the view; only paths of existing files are kept.
    /// </summary>
    private void UpdateSnapList()
    {
      string strPath = GeneralConfiguration.LastTenSnaps;
      string[] arrPath = strPath.Split(';');
      List<ZlpFileInfo> lst = arrPath.Where(ZlpIOHelper.FileExists).Select(path => new ZlpFileInfo(path)).ToList();
      lst.Reverse();
      SnapShotList = new DispatchedObservableCollection<ZlpFileInfo>(lst);
    }

    /// <summary>
    /// Opens the configured download address through the base class's ShowUrl.
    /// </summary>
    void DownLoadNewVersion(Object args)
    {
      ShowUrl(GeneralConfiguration.DownloadProductUrl);
    }
  }
}
