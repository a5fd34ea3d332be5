using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The base of the view-models behind the windows: change notification, saving the settings
    /// and opening links.
    /// </summary>
    public class BasicWrapper : INotifyPropertyChanged
    {
        /// <summary>
        /// The log4net logger the wrappers write their errors to.
        /// </summary>
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BasicWrapper));

        private bool isEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Whether the window's controls accept input; the wrappers turn it off while a
        /// background job runs.
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        /// <summary>
        /// The process log that the window lists while a long job runs (capture, build); the
        /// newest line is inserted first.
        /// </summary>
        public DispatchedObservableCollection<CommonLog> LogInstallationMonitoring { get; } = new DispatchedObservableCollection<CommonLog>();

        public void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Saves the per-user program settings; wrappers that edit more save that after this.
        /// </summary>
        public virtual void Persist()
        {
            GeneralConfiguration.SavePerUserConfig();
        }

        /// <summary>
        /// Opens a web page or mail link with the program the shell has for it.
        /// </summary>
        protected void ShowUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            try
            {
                Process process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                if (process != null)
                {
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Can't open {0}", url);
            }
        }

        /// <summary>
        /// The path of the first file dropped on the window (args: the drop's DragEventArgs or its
        /// data); empty when no file was dropped.
        /// </summary>
        protected string BaseDragFunctionality(object args)
        {
            DragEventArgs dragEventArgs = args as DragEventArgs;
            IDataObject data = dragEventArgs != null ? dragEventArgs.Data : args as IDataObject;
            string[] files = data != null && data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;
            return files != null && files.Length > 0 ? files[0] : string.Empty;
        }

        /// <summary>
        /// Tells the user that a folder could not be created, with the reason the system gave.
        /// </summary>
        protected void CreatingDirectoryErrorHandle(Win32Exception exception)
        {
            Logger.Log(LogLevel.Error, exception, "Can't create a folder");
            MsgBoxWPFWrapper.ShowMessage(Messages.GetText("createmsi_gbCantCreateMSIPath"), exception.Message);
        }
    }
}
