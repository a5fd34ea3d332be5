/*
 * Shows a dialog that runs the locked-file scan on a background worker, reports its progress, and
 * lets the user retry or cancel. Loading starts a pass through the pooled wrapper's Updating
 * method. When that pass completes, the window closes if nothing is locked or failed; otherwise
 * Retry is enabled and runs the wrapper's Retry pass. The _cancel and _success flags control
 * closing: OnClosing refuses every close until one of them is set. Window_Closed then reads
 * _cancel to decide between marking the copy as cancelled and saving the wrapper's results.
 */
namespace MSIGeneratorWPF
{
    using System;
    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.ComponentModel;
    using BusinessLayer.TreeProcessing.ImportExport;
    using MSIGeneratorWPF.BAL;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Threading;
    using System.Windows.Threading;
    using Microsoft.VisualBasic;
    using System.Runtime.InteropServices;

    public partial class LockedFileList : Window, IProgressContext, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Replaced by a new instance on each pass, so Window_Closed cancels whichever worker is
        /// current.
        /// </summary>
        BackgroundWorker worker;
        bool _cancel = false;
        bool _success = false;

        /// <summary>
        /// The Close command ID and the enable flags for the window's system menu, used with
        /// EnableMenuItem in Window_Loaded.
        /// </summary>
        const int SC_CLOSE = 0xF060;
        const int MF_GRAYED = 0x00000001;
        const int MF_DISABLED = 0x00000002;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr hMenu, int wIDEnableItem, int wEnable);

        /// <summary>
        /// Fetched from the pool in a field initializer, which runs before the constructor body
        /// sets DataContext from the same pool entry.
        /// </summary>
        MSIGeneratorWPF.BAL.Wrappers.LockedFileListWrapper wrapper = Pools.GetWrapper(FormName.LockedFileList) as MSIGeneratorWPF.BAL.Wrappers.LockedFileListWrapper;

        #region Constructor

        public LockedFileList()
        {
            try
            {
                InitializeComponent();
                // Stores the creating thread's dispatcher for the IProgressContext property.
                LockedFilesFormDispatcher = Dispatcher.CurrentDispatcher;
                DataContext = Pools.GetWrapper(FormName.LockedFileList);
            }
            catch (Exception ex)
            {
                // Any construction error is shown in a message box and not rethrown.
                MessageBox.Show(ex.Message);
            }
        }

        #endregion

        #region Owned (IProgressContext) Properties

        public Dispatcher LockedFilesFormDispatcher { get; set; }

        #endregion

        #region Overrides

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            // Blocks every close, including the title-bar button, until either Cancel or a
            // successful pass has set its flag.
            if (!_cancel && !_success)
                e.Cancel = true;
        }

        #endregion

        #region Events Handling

        private void Window_Closed(object sender, EventArgs e)
        {
            // user cancelled
            if (_cancel)
            {
                MSIGeneratorWPF.BAL.Wrappers.LockedFileListWrapper.CopyCancelsed = true;
            }
            else
            {
                // Results are saved only when the window closed after success, because the cancel
                // branch skips this.
                wrapper.Save();

                MSIGeneratorWPF.BAL.Wrappers.LockedFileListWrapper.CopyCancelsed = false;
                if (Pools.GetWrapper(FormName.CreateMSI) is MSIGeneratorWPF.BAL.Wrappers.CreateMSIWrapper createMSI)
                    createMSI.PresetDiffFileValues();
            }

            // Runs on both the cancel and success paths. CancelAsync only sets a pending flag on
            // the current worker, which the wrapper was given in Updating or Retry.
            TLocalDrives.FilesProcessed_Reset();

            worker.CancelAsync();
            Pools.Close(FormName.LockedFileList);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancel = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            // Disables the Close item of the system menu. The window handle is available once
            // Loaded fires, so this is done here rather than in the constructor.
            EnableMenuItem(GetSystemMenu(helper.Handle, false), SC_CLOSE, MF_DISABLED);
            btnRetry.IsEnabled = false;

            worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, args) =>
            {
                // For example, 0 locked files and 0 errors sets _success, so OnClosing lets this
                // Close() through without showing Retry.
                if (wrapper.LockedFiles.Count == 0 && wrapper.Errlist.Count == 0)
                {
                    _success = true;
                    Close();
                    return;
                }
                btnRetry.IsEnabled = true;

                // In silent or auto mode, Retry starts without a click. Its handler ignores the
                // sender and arguments, so nulls are passed.
                if (BusinessLayer.Configurations.GeneralConfiguration.IsSilenceMode || BusinessLayer.Configurations.GeneralConfiguration.AutoMode)
                {
                    btnRetry_Click(null, null);
                }
            });
            worker.DoWork += new DoWorkEventHandler((s, args) =>
            {
                wrapper.Updating(this, worker);
            });
            worker.RunWorkerAsync();
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            btnRetry.IsEnabled = false;
            worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, args) =>
            {
                // After a retry, success is judged by the wrapper's LockedUncheckedFilesCount, not
                // by the locked-file and error lists checked after the first pass.
                if (wrapper.LockedUncheckedFilesCount == 0)
                {
                    _success = true;
                    Close();
                }
                btnRetry.IsEnabled = true;
            });
            worker.DoWork += new DoWorkEventHandler((s, args) => { wrapper.Retry(this, worker); });
            worker.RunWorkerAsync();
        }

        #endregion

        #region CheckBox Handling

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                // A click on a row that is part of the selection applies its new checked state to
                // every selected LockedFile. A click on an unselected row changes nothing here.
                if (ListView_1.SelectedItems.Contains(checkBox.DataContext))
                {
                    foreach (LockedFile item in ListView_1.SelectedItems)
                        item.IsIncl = checkBox.IsChecked.Value;
                }
            }
        }

        #endregion

        #region IProgressContext Implementation

        public void UpdateProgress(double progress)
        {
            // Called from the worker thread. The update is queued to the window's dispatcher at
            // Background priority, so the progress bar is set on the UI thread without blocking
            // the worker.
            Dispatcher.BeginInvoke(
                   DispatcherPriority.Background,
                   new SendOrPostCallback((param0) =>
                   {
                       pbProcess.SetValue(ProgressBar.ValueProperty, progress);
                   }), null);
        }

        #endregion

    }
}
