/*
 * Builds an MST transform for a vendor MSI by running four table steps in order: parse the MSI
 * (optionally with an install log), parse the diff file, fill the tables with properties, and
 * persist the transform. The first BuildMst stores its arguments in static fields and runs these
 * steps on the shared BackgroundWorker in Pools. The DoWork handler reads those fields and checks
 * for cancellation after each step, and the completed handler resets the Create MSI window. The
 * second BuildMst runs the same steps synchronously in silent mode after loading configuration
 * from a profile and the MSI summary info. Both overloads log errors and never throw to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Reflection;
using System.Windows;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Tables;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Utils;
using log4net;
using MSIGeneratorWPF.BAL.Wrappers;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL
{
    public class MstMaker
    {
        /// <summary>
        /// Logger named after the declaring type, shared by both build paths.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// These fields carry the asynchronous call's arguments into the DoWork handler on the
        /// worker thread, so a later call to BuildMst overwrites them for any run still reading
        /// them.
        /// </summary>
        private static string originalMsiPath;
        private static string resultMstPath;
        private static string logFileToParse;
        private static Dictionary<string, string> properties;

        /// <summary>
        /// Returns as soon as the worker is started; errors during the build reach the completed
        /// handler through e.Error, while this catch only sees setup failures.
        /// </summary>
        public static void BuildMst(string origMsiPath, string mstFilePath, string logToParse = null,
            Dictionary<string, string> propList = null)
        {
            logFileToParse = logToParse;

            try
            {
                originalMsiPath = origMsiPath;
                resultMstPath = mstFilePath;
                properties = propList;

                // A new worker replaces the one in Pools on every call; DoWork and the completed
                // handler read Pools.BackgroundWorker for CancellationPending and IsBusy rather
                // than the sender.
                Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerBuildMstDoWork;
                Pools.BackgroundWorker.RunWorkerAsync();
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerBuildMstRunWorkerCompleted;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Synchronous path used without the window: it forces silence mode and the MST package
        /// type, and any exception is logged and swallowed, so the caller gets no success signal.
        /// </summary>
        public static void BuildMst(string profilePath, string diffFileLocation, string msiFileName, string mstFileName, string logToParse = null,
            Dictionary<string, string> propList = null)
        {
            try
            {
                GeneralConfiguration.IsSilenceMode = true;
                GeneralConfiguration.PackageType = PackageType.Mst;

                // Without a profile path, the previously configured profiles folder and default
                // profile name stay in effect.
                if (!string.IsNullOrEmpty(profilePath))
                {
                    GeneralConfiguration.ProfilesFolder =
                        ZlpPathHelper.GetDirectoryPathNameFromFilePath(profilePath);

                    GeneralConfiguration.DefaultProfileName =
                        FileSystemHelper.GetFileNameWithoutExtension(profilePath);
                }

                GeneralConfiguration.DiffFileLocation = diffFileLocation;
                GeneralConfiguration.VendorMsiFileName = msiFileName;
                // MsiFileName holds the output MST name here, while VendorMsiFileName holds the
                // input package.
                GeneralConfiguration.MsiFileName = mstFileName;

                // The package is opened only to read its summary info; a null facade or a
                // non-success error aborts before any configuration or table work.
                using (var facade = MSILayer.Facade.CreateFacade(msiFileName, true))
                {
                    if (facade == null)
                    {
                        throw new Exception(string.Format(Messages.GetText("FAILED_OPEN_MSI"), msiFileName));
                    }

                    MSILayer.SummaryInfo summary;
                    var error = facade.GetSummaryInfo(out summary);
                    if (error != MSILayer.MSIERROR.ERROR_SUCCESS)
                    {
                        throw new Exception("Couldn't read summary info from Vendor MSI");
                    }

                    GeneralConfiguration.ActualSummaryInfo = summary;
                    facade.Dispose();
                }

                // The profile must be made current before the diff configuration is loaded and the
                // tables are parsed.
                var profile = new ProfileConfiguration(GeneralConfiguration.DefaultProfileName);
                ProfileConfiguration.SetCurrentPropfile(profile);
                TargetConfig.Load(GeneralConfiguration.DiffFileLocation);

                var fileSystemManager = new MonitoringFile();
                // Both files are marked as already copied with TempPath equal to OriginalPath, so
                // they are used in place; logToParse may be null, giving a log entry with null
                // paths.
                var msiFileDesc = new FileSystemMonitor.FoundFile { IsMsi = true, IsCopied = true, OriginalPath = msiFileName, TempPath = msiFileName };
                var logFileDesc = new FileSystemMonitor.FoundFile { IsMsi = false, IsCopied = true, OriginalPath = logToParse, TempPath = logToParse };

                fileSystemManager.FoundMsiFile = msiFileDesc;
                fileSystemManager.FoundLogFile = logFileDesc;
                fileSystemManager.LoadProperties(true);
                // The disabled features found by LoadProperties are copied into a new set in the
                // shared temp configuration.
                GeneralConfiguration.Temp.DisabledFeatures = new HashSet<string>(fileSystemManager.DisabledFeatures);

                // Passing null for the worker arguments runs each step with no worker, so nothing
                // here can cancel it.
                var tablesManager = new TablesManager();
                tablesManager.ParseMsi(msiFileName, null, null, logToParse);
                tablesManager.Parse(diffFileLocation, null, null);
                tablesManager.Fill(null, propList);
                tablesManager.PersistMst(msiFileName, mstFileName, null);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs after DoWork ends; because DoWork rethrows its exceptions, e.Error is set for
        /// failures and e.Cancelled for license or user cancellation.
        /// </summary>
        private static void BackgroundWorkerBuildMstRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // DoWork logs and rethrows its exceptions, so both cancellation and a failed build
            // take this branch.
            if (e.Cancelled || (e.Error != null))
            {
                // The failure reset only happens when the registered form is a CreateMSI;
                // otherwise a failed run continues to the steps below, where the mode change is
                // still guarded.
                if (Pools.Forms[FormName.CreateMSI] is CreateMSI)
                {
                    var wndCreateMsi = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                    if (wndCreateMsi == null)
                    {
                        return;
                    }

                    // After a failure Cancel stays enabled and Close disabled; the AppV button
                    // always follows UseAppV.
                    wndCreateMsi.btnBack.IsEnabled = true;
                    wndCreateMsi.btnCreate.IsEnabled = true;
                    wndCreateMsi.btnCreateAppV.IsEnabled = wndCreateMsi.UseAppV;
                    wndCreateMsi.btnClose.IsEnabled = false;
                    wndCreateMsi.btnCancel.IsEnabled = true;

                    wndCreateMsi.GroupBox_1.IsEnabled = true;
                    wndCreateMsi.GroupBox_2.IsEnabled = true;
                    wndCreateMsi.gbMSICreation.Visibility = Visibility.Collapsed;

                    // In auto or silent mode the window closes with false to signal failure.
                    if (GeneralConfiguration.AutoMode || GeneralConfiguration.IsSilenceMode)
                    {
                        wndCreateMsi.AutoClose(false);
                    }

                    return;
                }
            }
            Pools.GetWrapper(FormName.CreateMSI).IsEnabled = !Pools.BackgroundWorker.IsBusy;

            // The mode becomes MstCreated only for a run that was neither cancelled nor failed.
            if (!e.Cancelled && e.Error == null) GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.MstCreated;

            if (Pools.Forms[FormName.CreateMSI] is CreateMSI)
            {
                var wndCreateMsi = Pools.Forms[FormName.CreateMSI] as CreateMSI;
                if (wndCreateMsi == null)
                {
                    return;
                }

                // After success the buttons swap: Close is enabled and Cancel is disabled.
                wndCreateMsi.btnClose.IsEnabled = true;
                wndCreateMsi.btnCancel.IsEnabled = false;
                wndCreateMsi.btnCreate.IsEnabled = true;
                wndCreateMsi.btnCreateAppV.IsEnabled = wndCreateMsi.UseAppV;
                wndCreateMsi.btnBack.IsEnabled = true;

                wndCreateMsi.GroupBox_1.IsEnabled = true;
                wndCreateMsi.GroupBox_2.IsEnabled = true;
                wndCreateMsi.gbMSICreation.Visibility = Visibility.Collapsed;

                if (GeneralConfiguration.AutoMode || GeneralConfiguration.IsSilenceMode)
                {
                    // In auto or silent mode every .msi and .cab file next to the vendor MSI is
                    // copied into the output folder, overwriting existing files; the empty catch
                    // skips a file that fails so the rest are still copied.
                    foreach (ZlpFileInfo fileName in ZlpIOHelper.GetFiles(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.VendorMsiFileName)))
                    {
                        var ext = ZlpPathHelper.GetExtension(fileName.FullName);

                        if (ext.Equals(".msi", StringComparison.OrdinalIgnoreCase) ||
                            (ext.Equals(".cab", StringComparison.OrdinalIgnoreCase)))
                        {
                            var combinePath = ZlpPathHelper.Combine(
                                ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName),
                                ZlpPathHelper.GetFileNameFromFilePath(fileName.FullName));

                            try
                            {
                                ZlpIOHelper.CopyFile(fileName.FullName, combinePath, true);
                            }
                            catch { }
                        }
                    }
                    
                    wndCreateMsi.AutoClose(true);
                }
            }

            // For the new design the running flag is cleared and the diff file is marked
            // unchanged, whatever the result.
            if (GeneralConfiguration.NewDesigned)
            {
                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
                if (createMsiWrapper != null)
                {
                    createMsiWrapper.CreatePackageIsRunning = false;
                    DiffFile.IsChanged = false;
                }
            }

            var s = new SoundPlayer();
            s.Play();
        }

        /// <summary>
        /// Runs on the worker thread, so it touches shared state only through Pools and the static
        /// fields.
        /// </summary>
        private static void BackgroundWorkerBuildMstDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Blocks until the license check event for the active design is set; only one of
                // the two waits applies, chosen by NewDesigned.
                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                var createMsiWrapperNewDesign = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
                if (createMsiWrapper != null)
                {
                    if (!GeneralConfiguration.NewDesigned)
                    {
                        createMsiWrapper.CheckForLicenseResetEvent.Wait();
                    }
                }

                if (createMsiWrapperNewDesign != null)
                {
                    if (GeneralConfiguration.NewDesigned)
                    {
                        createMsiWrapperNewDesign.CheckForLicenseResetEventNewDesign.Wait();
                    }
                }

                // A cancelled license dialog ends the run before any parsing.
                if (LicenseFormWrapper.IsCancel)
                {
                    e.Cancel = true;
                    return;
                }

                if (createMsiWrapper != null)
                {
                    if (!GeneralConfiguration.NewDesigned)
                    {
                        createMsiWrapper.IsEnabled = !Pools.BackgroundWorker.IsBusy;
                    }
                }

                // The diff configuration is reloaded on every run, and the worker is passed to
                // each step; the CancellationPending check after each step means a cancel request
                // takes effect only between steps.
                TargetConfig.Load(GeneralConfiguration.DiffFileLocation);
                var tablesManager = new TablesManager();
                tablesManager.ParseMsi(originalMsiPath, null, Pools.BackgroundWorker, logFileToParse);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.Parse(GeneralConfiguration.DiffFileLocation, null, Pools.BackgroundWorker);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.Fill(Pools.BackgroundWorker, properties);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // A cancel request during PersistMst still marks the run cancelled, even if the
                // transform was already written.
                tablesManager.PersistMst(originalMsiPath, resultMstPath, Pools.BackgroundWorker);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                }
            }
            catch (MsiColumnNotFoundException msiCol)
            {
                // A missing column is logged with the package path and table name, and the run
                // counts as failed.
                log.Error(string.Format(Messages.GetText("COLUMN_NOT_FOUND_IN_MSI"), msiCol.MsiPath, msiCol.Table));
                throw;
            }
            catch (Exception ex)
            {
                // Rethrowing puts the exception into e.Error, so the completed handler takes its
                // failure branch.
                log.Error(ex.Message, ex);
                throw;
            }
        }
    }
}
