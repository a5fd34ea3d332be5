using System;
using System.Threading;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Backs the dialog that asks whether to go on with the snapshot found from an earlier run. It
    /// counts down ActionDelaySec seconds from the moment the dialog is there; when the time is up
    /// the dialog takes its default answer, so an unattended run does not stop at it.
    /// </summary>
    public class ContinuedProcessWrapper : BasicWrapper
    {
        private ContinuedProcess currentWindow;
        private DateTime endTime;
        private string processTime;

        /// <summary>
        /// A System.Threading timer: Tick runs on a thread-pool thread.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// The dialog; setting it starts the countdown.
        /// </summary>
        public ContinuedProcess CurrentWindow
        {
            get { return currentWindow; }
            set
            {
                currentWindow = value;
                StopTimer();
                endTime = DateTime.Now.AddSeconds(GeneralConfiguration.ActionDelaySec);
                timer = new Timer(Tick, null, 1000, 1000);
            }
        }

        /// <summary>
        /// The time left, as hh:mm:ss.
        /// </summary>
        public string ProcessTime
        {
            get { return processTime; }
            set
            {
                if (value != processTime)
                {
                    processTime = value;
                    OnPropertyChanged("ProcessTime");
                }
            }
        }

        public void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void Tick(object data)
        {
            TimeSpan left = endTime.Subtract(DateTime.Now);
            if (left > TimeSpan.Zero)
            {
                ProcessTime = left.ToString(@"hh\:mm\:ss");
                return;
            }

            StopTimer();
            ContinuedProcess window = currentWindow;
            if (window != null)
            {
                window.Dispatcher.BeginInvoke(new Action(window.GoDefault));
            }
        }
    }
}
