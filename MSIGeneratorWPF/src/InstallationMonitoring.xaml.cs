/*
 * Runs the snapshot monitoring window and sends the user on to the other forms held in Pools. Its
 * state lives outside the window. The InstallationMonitoringWrapper taken from Pools is the
 * DataContext and receives the label and visibility changes. The static
 * GeneralConfiguration.CurrentMode decides what Next and Back do, and they rewrite it. Cancel and
 * close check Pools.BackgroundWorker; while it is busy, they request cancellation and signal
 * SnapshotMaker.ResetEventCancelled instead of shutting down. AutoClose1 and AutoClose2 copy the
 * application log, search it for the completion message, leave a result.ok or result.failed marker
 * file and call Pools.Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using log4net;
using BusinessLayer.Configurations;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL;
using BusinessLayer.Snapshots;
using BAL = MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for InstallationMonitoring.xaml
    /// </summary>
    public partial class InstallationMonitoring : Window
    {
        /// <summary>
        /// Set to true only by Window_Closed, and only when the window closes while the background
        /// worker is still busy.
        /// </summary>
        public bool isClosed;

        /// <summary>
        /// One logger for the class, named after the declaring type found through reflection.
        /// </summary>
        private static readonly ILog Log = log4net.LogManager.GetLogger(
        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public InstallationMonitoring()
        {
            try
            {
                InitializeComponent();

                // The shared wrapper from Pools becomes the DataContext, so the XAML bindings and
                // the code below act on one object.
                this.DataContext = (Pools.GetWrapper(FormName.InstallationMonitoring));

                var wrapper = this.DataContext as InstallationMonitoringWrapper;


                // SysTracer runs keep their label. Otherwise the label asks for the second
                // snapshot once CurrentMode shows that the first exists, and for the first
                // snapshot in every other mode.
                if (!wrapper.IsSysTracer)
                {
                    wrapper.SnapInfo = GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.FirstSnapShotCreated ? Messages.GetText(BusinessLayer.Common.Messaging.Messages.SNAP2CRT_LABEL) : Messages.GetText(BusinessLayer.Common.Messaging.Messages.SNAP1CRT_LABEL);
                }

                spSnap2Done.Visibility = Visibility.Hidden;

                tbTick1.Visibility = Visibility.Hidden;

                tbSnapTime.Visibility = Visibility.Visible;

                pbProcess.Visibility = Visibility.Visible;

                // Next and Back follow the wrapper's IsSnapShotComplited property, so they unlock
                // only when the wrapper reports the snapshot done. Finish starts disabled and
                // hidden.
                btnNext.SetBinding(IsEnabledProperty, "IsSnapShotComplited");

                btnBack.SetBinding(IsEnabledProperty, "IsSnapShotComplited");

                btnFinish.IsEnabled = false;

                btnFinish.Visibility = Visibility.Hidden;

                LogContextMenuCreator();
            }
            catch(Exception ex)
            {
                // Any failure is shown to the user and skips the rest of the setup, including the
                // log context menu. For example, a pooled wrapper that is not an
                // InstallationMonitoringWrapper becomes null and fails at IsSysTracer.
                MessageBox.Show(ex.Message);    
            }
            

        }

        /// <summary>
        /// With no worker, or an idle one, Cancel only closes the window, and Window_Closed does
        /// the shutdown. While the worker runs, the window stays open: the label returns to the
        /// first-snapshot text, and cancellation is both requested through CancelAsync and
        /// signalled on ResetEventCancelled.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;


            if (Pools.BackgroundWorker == null || (Pools.BackgroundWorker != null && !Pools.BackgroundWorker.IsBusy))
            {
                Close();
            }
            else
            {
                wrapper.SnapInfo = Messages.GetText(BusinessLayer.Common.Messaging.Messages.SNAP1CRT_LABEL);
                
                Pools.BackgroundWorker.CancelAsync();

                SnapshotMaker.ResetEventCancelled.Set();
            }
        }

        /// <summary>
        /// Runs after the window has closed, whatever closed it. The cancellation-pending message
        /// goes to log4net and to index 0 of the wrapper's LogInstallationMonitoring list, so the
        /// newest entry shows first.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Info(Messages.GetText(BusinessLayer.Common.Messaging.Messages.CANCELLATION_PENDING));
            CommonLog commonLog = new CommonLog(FormName.InstallationMonitoring, LogType.Info, Messages.GetText(BusinessLayer.Common.Messaging.Messages.CANCELLATION_PENDING), "");
            BasicWrapper basicWrapper = Pools.Wrappers[FormName.InstallationMonitoring];
            basicWrapper.LogInstallationMonitoring.Insert(0, commonLog);
            // An idle worker leaves nothing to wait for. Both buttons are disabled, CleanUp with 2
            // runs only in SecondSnapShotCreated mode, and Pools.Close is called.
            if (Pools.BackgroundWorker == null || (Pools.BackgroundWorker != null && !Pools.BackgroundWorker.IsBusy))
            {
                
                btnNext.IsEnabled = false;

                btnBack.IsEnabled = false;

                if (GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.SecondSnapShotCreated)
                {
                    SnapshotFacade.CleanUp(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 2);
                }

                Pools.Close();
            }
            else
            {
                // A busy worker is told to stop the same way as in btnCancel_Click. Pools.Close is
                // not called on this path, and isClosed records that the window closed mid-run.
                Pools.BackgroundWorker.CancelAsync();
                SnapshotMaker.ResetEventCancelled.Set();
                btnCancel.IsEnabled = false;
                isClosed = true;
            }   
        }

        /// <summary>
        /// Lets other code trigger the Next step. btnNext_Click never reads its sender or event
        /// arguments, so passing nulls is fine.
        /// </summary>
        public void GoNext() {
            btnNext_Click(null, null);
        }

        /// <summary>
        /// Copies the application log from the current profile's log folder into the snapshot
        /// folder, then writes an empty marker file there. The marker is result.ok when the copy
        /// contains the COMPLETED_OK message and result.failed otherwise. The isOk argument is
        /// overwritten before use, so only the log decides. Pools.Close runs afterwards on every
        /// path, success or failure.
        /// </summary>
        public  void AutoClose1(bool isOk)
        {

            try
            {
               
                string resultOk = Path.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "result.ok");
                string resultFailed = Path.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "result.failed");

                String sCopypath = Path.Combine(ProfileConfiguration.CurrentProfile.PathToLog, GeneralConfiguration.AppLogFileName);

                string sNewPathCopy = Path.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.AppLogFileName);

                // The old copy is deleted first. If MoveOfLockedFile then writes nothing,
                // ReadAllText finds no file and throws, and the catch writes result.failed. An
                // empty or unreadable source log therefore ends in result.failed.
                if (File.Exists(sNewPathCopy))
                {
                    File.Delete(sNewPathCopy);
                }

                MoveOfLockedFile(sCopypath, sNewPathCopy);

                string contentsOfNewLog = File.ReadAllText(sNewPathCopy);

                if (contentsOfNewLog.Contains(Messages.GetText(BusinessLayer.Common.Messaging.Messages.COMPLETED_OK)))
                {
                    isOk = true;

                }
                else
                {
                     isOk = false;
                }

                // File.Create returns an open stream; the empty using block closes it at once,
                // leaving only a zero-length marker.
                using (File.Create(isOk ? resultOk : resultFailed)) 
                { 
                }      

                
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // A second attempt at the failure marker. If that throws too, the error is dropped
                // so that Pools.Close still runs.
                try
                {
                    using (File.Create(Path.Combine(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, "result.failed"))) { }
                }
                catch (Exception)
                {
                }
            }
            Pools.Close();

            

            }

        /// <summary>
        /// Copies filePath to destPath and leaves the source in place. The source is opened with
        /// FileShare.ReadWrite, so it can be read while another process holds it open for writing,
        /// provided that process allows reading. The whole file is held in memory, then written
        /// out. Returns false when reading fails, the file is empty or writing fails, and true only
        /// after the bytes are written.
        /// </summary>
        public static bool MoveOfLockedFile(string filePath, string destPath)
        {
            byte[] buffer;
            try
            {
                using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {

                    int length = (int)file.Length;  // get file length
                    buffer = new byte[length];
                    int count;                      // actual number of bytes read
                    int sum = 0;                    // total number of bytes read

                    // read until Read method returns 0 (end of the stream has been reached)
                    while ((count = file.Read(buffer, sum, length - sum)) > 0)
                    {
                        // Read may return fewer bytes than asked, so the offset advances by count.
                        // Example: a 10-byte file read as 6 and then 4 bytes reaches sum 10, then
                        // Read(buffer, 10, 0) returns 0 and the loop ends. Bytes appended after
                        // Length was taken are not copied.
                        sum += count;
                    }
                    file.Flush();

                }
            }
            catch (Exception ex)
            {
                return false;
            }

            // A zero-length source produces no destination file and a false result.
            if (buffer.Length > 0)
            {
                try
                {
                    // FileMode.Create makes a new file or truncates an existing one, so a stale
                    // copy at destPath is replaced.
                    using (var destFile = new FileStream(destPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        destFile.Write(buffer, 0, buffer.Length);
                        destFile.Flush();
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same steps as AutoClose1, but the log copy and the marker go into the folder of
        /// GeneralConfiguration.DiffFileLocation, which is created if missing. For a location such
        /// as out\diff.xml, the files land in out.
        /// </summary>
        public void AutoClose2(bool isOk)
        {

            try
            {
                string resultOk = Path.Combine(Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation), "result.ok");
                string resultFailed = Path.Combine(Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation), "result.failed");

                if (!Directory.Exists(Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation));
                }

                String sCopypath = Path.Combine(ProfileConfiguration.CurrentProfile.PathToLog, GeneralConfiguration.AppLogFileName);

                string sNewPathCopy = Path.Combine(Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation), GeneralConfiguration.AppLogFileName);

                if (File.Exists(sNewPathCopy))
                {
                    File.Delete(sNewPathCopy);
                }

                MoveOfLockedFile(sCopypath, sNewPathCopy);

                string contentsOfNewLog = File.ReadAllText(sNewPathCopy);

                if (contentsOfNewLog.Contains(Messages.GetText(BusinessLayer.Common.Messaging.Messages.COMPLETED_OK)))
                {
                    isOk = true;

                }
                else
                {
                     isOk = false;
                }

                using (File.Create(isOk ? resultOk : resultFailed)) { }

               
                
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                try
                {
                    // A null or root-only DiffFileLocation makes GetDirectoryName return null, so
                    // Path.Combine throws here as well. The error is swallowed, and only
                    // Pools.Close happens.
                    using (File.Create(Path.Combine(Path.GetDirectoryName(GeneralConfiguration.DiffFileLocation), "result.failed"))) { }
                }
                catch (Exception)
                {
                }
            }
            Pools.Close();


        }

        /// <summary>
        /// Moves on according to CurrentMode; this method sets no mode itself. The default case and
        /// a missing diff file both leave the window as it is.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            switch (GeneralConfiguration.CurrentMode)
            {
                // After the first snapshot, the wrapper is cleared through Snap2Clear, this window
                // hides and WaitingForUserAction takes over.
                case GeneralConfiguration.ModeType.FirstSnapShotCreated:

                    var INSTMONK = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;

                    INSTMONK.SetVisibility("Snap2Clear");


                    Pools.Show(FormName.WaitingForUserAction);

                    // The as-cast and the ?. calls mean that a pooled form of another type simply
                    // gets no layout call.
                    var WFUA = (Pools.Forms[FormName.WaitingForUserAction]) as WaitingForUserAction;

                    // Option "1" and "3" choose the two layouts of the waiting form; any other
                    // value leaves it unchanged.
                    // The wait screen of this version (InstallAndConfigureWindow) lays itself out.
                    if (GeneralConfiguration.Option.CompareTo("1") == 0)
                    {
                        WFUA?.SetVisibility(false);
                    }
                    else if (GeneralConfiguration.Option.CompareTo("3") == 0)
                    {
                        WFUA?.SetVisibility(true);
                    }

                    this.Hide();

                    break;

                // Only Option "3" calls CreateCme on the snapshot folder and
                // InstallationMonitoringWrapper.CreateCmePath(), through a SnapshotFacade built on
                // the wrapper. With any other Option, including null or empty, the window just
                // hides.
                case GeneralConfiguration.ModeType.SecondSnapShotCreated:

                    if (!string.IsNullOrEmpty(GeneralConfiguration.Option) && GeneralConfiguration.Option.CompareTo("3") == 0)
                    {
                        var wrapper = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;

                        if (wrapper != null)
                        {
                            BusinessLayer.Snapshots.SnapshotFacade sf = new BusinessLayer.Snapshots.SnapshotFacade(wrapper);

                            sf.CreateCme(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, InstallationMonitoringWrapper.CreateCmePath());
                        }

                        Pools.Show(FormName.InstallationMonitoring);
                    }

                    this.Hide();

                    break;

                // Only when the diff file exists does the CreateMSI form open and get
                // ObjectsPreset. In silence mode, its create handler then runs at once, after this
                // window hides, with null arguments.
                case GeneralConfiguration.ModeType.DiffFileCreated:
                    if (File.Exists(GeneralConfiguration.DiffFileLocation))
                    {
                        Pools.Show(FormName.CreateMSI);

                        (Pools.Forms[FormName.CreateMSI] as CreateMSI).ObjectsPreset();

                        this.Hide();

                        if (GeneralConfiguration.IsSilenceMode)
                        {

                            (Pools.Forms[FormName.CreateMSI] as CreateMSI).btnCreate_Click(null, null);

                        }

                    }
                    
                    break;

                default:
                    break;


            }

         
        }

        /// <summary>
        /// Back undoes one step, and the else-if order matters. FirstSnapShotCreated is tested
        /// first, so the third branch catches every mode except SysTracerSnapShotCreated and a
        /// SysTracer DiffFileCreated. For example, SecondSnapShotCreated calls CleanUp with 2,
        /// falls back to FirstSnapShotCreated and reopens the waiting form.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;

            if (GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.FirstSnapShotCreated)
            {
                // From the first snapshot, CleanUp with 1 runs and the mode returns to None before
                // the mode picker is shown.
                SnapshotFacade.CleanUp(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 1);

                GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;

                wrapper.SnapInfo = Messages.GetText(BusinessLayer.Common.Messaging.Messages.SNAP1CRT_LABEL);

                wrapper.SetVisibility("Snap1Clear");

                Pools.Show(FormName.SelectMode);

                this.Hide();
            }

            else if (GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.DiffFileCreated && wrapper.IsSysTracer)
            {
                // A SysTracer diff goes back to the start without any CleanUp call.
                GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;

                wrapper.SetVisibility("Snap1Clear");

                Pools.Show(FormName.SelectMode);

                this.Hide();

            }

            else if (GeneralConfiguration.CurrentMode != GeneralConfiguration.ModeType.SysTracerSnapShotCreated)
            {

                wrapper.SetVisibility("Snap2Clear");

                SnapshotFacade.CleanUp(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder, 2);

                GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.FirstSnapShotCreated;

                Pools.Show(FormName.WaitingForUserAction);

                var WFUA = (Pools.Forms[FormName.WaitingForUserAction]) as WaitingForUserAction;

                if (GeneralConfiguration.Option.CompareTo("1") == 0)
                {
                    WFUA?.SetVisibility(false);
                }
                else if (GeneralConfiguration.Option.CompareTo("3") == 0)
                {
                    WFUA?.SetVisibility(true);
                }

                this.Hide();
            }

            else if (GeneralConfiguration.CurrentMode == GeneralConfiguration.ModeType.SysTracerSnapShotCreated)
            {
                // Same reset as btnSecondSnapshot_Click, with no CleanUp call.
                GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;

                wrapper.SetVisibility("Snap1Clear");

                Pools.Show(FormName.SelectMode);

                this.Hide();
            }


        }

        /// <summary>
        /// Calls the CleanUp overload that takes only the folder. It then restores the wrapper's
        /// label, its Snap1Clear visibility and an empty SnapTime for the next run, and returns to
        /// the mode picker.
        /// </summary>
        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            BusinessLayer.Snapshots.SnapshotFacade.CleanUp(BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolder);

            var wrapper = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;

            wrapper.SnapInfo = Messages.GetText(BusinessLayer.Common.Messaging.Messages.SNAP1CRT_LABEL);
            wrapper.SetVisibility("Snap1Clear");
            wrapper.SnapTime = "";

            this.Hide();

            Pools.Show(FormName.SelectMode);      
        }

        /// <summary>
        /// Passes the log file path to Process as FileName with no arguments. EnableRaisingEvents
        /// is false, so no Exited event is raised. An exception from Start is not caught here.
        /// </summary>
        private void cbLog_Click(object sender, RoutedEventArgs e)
        {

            String sCopypath = Path.Combine(ProfileConfiguration.CurrentProfile.PathToLog, GeneralConfiguration.AppLogFileName);

           

            Process pr = new Process
            {

                StartInfo =
                    {
                        FileName = sCopypath,
                            
                    },
                EnableRaisingEvents = false
            };

            pr.Start();
        }


        /// <summary>
        /// Gives ListView_1 a one-item context menu whose click copies the selected log rows. The
        /// Ctrl+C in the header is only text; the key itself is handled in KeyCombinations.
        /// </summary>
        private void LogContextMenuCreator()
        {
            ContextMenu lv_cm = new ContextMenu();
            MenuItem lv_cmItem = new MenuItem();
            lv_cmItem.Header = Messages.GetText(BusinessLayer.Common.Messaging.Messages.LOG_CM) + "            Ctrl+C";
            lv_cmItem.Foreground = System.Windows.Media.Brushes.DarkBlue;
            lv_cmItem.Click += LogMenuItem_Click;
            lv_cm.Items.Add(lv_cmItem);

            ListView_1.ContextMenu = lv_cm;
        }

        /// <summary>
        /// Builds one line per selected CommonLog as Type :: Step, adding " - Description" only
        /// when Description is non-empty. For example, Type Info, Step Snapshot and an empty
        /// Description give "Info :: Snapshot". Nothing is copied when no row is selected, and any
        /// exception, from a non-CommonLog item or from the clipboard, is swallowed.
        /// </summary>
        private void LogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Collections.IList items = ListView_1.SelectedItems;
            try
            {
                StringBuilder myContent = new StringBuilder();
                foreach (CommonLog log in items)
                {
                    myContent.AppendLine(log.Type + " :: " + log.Step + (!string.IsNullOrEmpty(log.Description) ? " - " + log.Description : ""));
                }

                if (!string.IsNullOrEmpty(myContent.ToString()))
                {
                    Clipboard.SetText(myContent.ToString());
                }
            }
            catch (Exception ex)
            {
                

            }
        }

        void KeyCombinations(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+C or Ctrl+Alt+C does not copy.
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.C) 
            {
                LogMenuItem_Click(null, null);
            }
        }


        /// <summary>
        /// Starts over: the mode goes to None, the wrapper gets first-snapshot visibility, then the
        /// mode picker opens. No CleanUp call is made.
        /// </summary>
        private void btnSecondSnapshot_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;

            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;
            
            wrapper.SetVisibility("Snap1Clear");
           
            Pools.Show(FormName.SelectMode);

            this.Hide();
        }

        /// <summary>
        /// Resets the mode as btnSecondSnapshot_Click does. It then opens the mode picker preset to
        /// option 5, with the SysTracer snapshot folder as the second snapshot location.
        /// </summary>
        private void btnCompareSnapshots_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = (Pools.GetWrapper(FormName.InstallationMonitoring)) as InstallationMonitoringWrapper;

            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.None;

            wrapper.SetVisibility("Snap1Clear");

            var sf = Pools.Forms[FormName.SelectMode] as SelectMode;

            if(sf == null)
            {
                // The home screen of this version has no compare option: the compare screen opens instead.
                wrapper.CompareSnapshotsCommand.Execute(null);
                return;
            }

            sf.brbOption4.IsCheckedReal = false;

            sf.brbOption5.IsCheckedReal = true;

            sf.tbSecondSnapshotLocation.Text = BusinessLayer.Common.Configurations.SnapshotConfiguration.SnapShotFolderSysTracer;

            // The tooltip repeats the text, so a long path can be read in full.
            sf.tbSecondSnapshotLocation.ToolTip = sf.tbSecondSnapshotLocation.Text;

            Pools.Show(FormName.SelectMode);

            this.Hide();
        }
    }

}
