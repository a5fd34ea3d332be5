/*
 * Holds the bindable state of a message box with a countdown: title, message, remaining-time text
 * and three buttons. Assigning Button1, Button2 or Button3 copies that button's text, visibility
 * and default flag into separate properties, and each of these raises PropertyChanged under its
 * own name. StartTimer sets a deadline ActionDelaySec seconds ahead and starts a one-second timer.
 * Tick then shows the time left and, once the deadline has passed, calls GoDefault on the
 * MessageBoxShow form held in Pools. StopTimer must follow StartTimer, since it disposes the timer
 * that StartTimer creates.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;

    using BusinessLayer.Configurations;
    using BusinessLayer.DiffModel;

    /// <summary>
    /// Wrapper class for MessageBoxShow
    /// </summary>
    public class MessageBoxShowWrapper : BasicWrapper
    {
        #region Constructors and Destructors

        /// <summary>
        ///  Initializes a new instance of the MessageBoxShowWrapper class.
        /// </summary>
        public MessageBoxShowWrapper()
        {
        }
        #endregion

        #region Fields

        private string _title;
        private string _message;
        /// <summary>
        /// Remaining time as hh:mm:ss text, written by Tick.
        /// </summary>
        private string _processTime;
        /// <summary>
        /// Last ButtonInfo assigned. Its parts are copied into the three Cb1 fields below, which
        /// are what the other properties expose.
        /// </summary>
        private ButtonInfo _cb1;
        private string _cb1Text;
        private Visibility _cb1Visibility;
        private bool _cb1Def;
        private ButtonInfo _cb2;
        private string _cb2Text;
        private Visibility _cb2Visibility;
        private bool _cb2Def;
        private ButtonInfo _cb3;
        private string _cb3Text;
        private Visibility _cb3Visibility;
        private bool _cb3Def;
        /// <summary>
        /// Deadline set by StartTimer; Tick compares the current time with it.
        /// </summary>
        private DateTime _endTime;
        /// <summary>
        /// Created by StartTimer and null before that.
        /// </summary>
        private Timer _timer;
        #endregion

        #region Public Properties

        public string Title
        {
            get
            {
                return this._title;
            }

            set
            {
                this._title = value;
                // The string passed must equal the property name; otherwise the change is
                // announced under another name. The same holds for every setter below.
                this.OnPropertyChanged(new PropertyChangedEventArgs("Title"));
            }
        }

        public string Message
        {
            get
            {
                return this._message;
            }

            set
            {
                this._message = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Message"));
            }
        }

        public string ProcessTime
        {
            get
            {
                return this._processTime;
            }

            set
            {
                this._processTime = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("ProcessTime"));
            }
        }

        public ButtonInfo Button1
        {
            get
            {
                return this._cb1;
            }

            // Button1 raises no PropertyChanged of its own. Only Cb1Text, Cb1Visibility and Cb1Def
            // announce the change, and the same pattern applies to Button2 and Button3.
            set
            {
                this._cb1 = value;
                this.Cb1Text = value.Content;
                this.Cb1Visibility = value.Visibility;
                this.Cb1Def = value.IsDefault;
            }
        }

        public string Cb1Text
        {
            get
            {
                return this._cb1Text;
            }

            set
            {
                this._cb1Text = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb1Text"));
            }
        }

        public Visibility Cb1Visibility
        {
            get
            {
                return this._cb1Visibility;
            }

            set
            {
                this._cb1Visibility = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb1Visibility"));
            }
        }

        public bool Cb1Def
        {
            get
            {
                return this._cb1Def;
            }

            set
            {
                this._cb1Def = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb1Def"));
            }
        }

        public ButtonInfo Button2
        {
            get
            {
                return this._cb2;
            }

            set
            {
                this._cb2 = value;
                this.Cb2Text = value.Content;
                this.Cb2Visibility = value.Visibility;
                this.Cb2Def = value.IsDefault;
            }
        }

        public string Cb2Text
        {
            get
            {
                return this._cb2Text;
            }

            set
            {
                this._cb2Text = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb2Text"));
            }
        }

        public Visibility Cb2Visibility
        {
            get
            {
                return this._cb2Visibility;
            }

            set
            {
                this._cb2Visibility = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb2Visibility"));
            }
        }

        public bool Cb2Def
        {
            get
            {
                return this._cb2Def;
            }

            set
            {
                this._cb2Def = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb2Def"));
            }
        }

        public ButtonInfo Button3
        {
            get
            {
                return this._cb3;
            }

            set
            {
                this._cb3 = value;
                this.Cb3Text = value.Content;
                this.Cb3Visibility = value.Visibility;
                this.Cb3Def = value.IsDefault;
            }
        }

        public string Cb3Text
        {
            get
            {
                return this._cb3Text;
            }

            set
            {
                this._cb3Text = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb3Text"));
            }
        }

        public Visibility Cb3Visibility
        {
            get
            {
                return this._cb3Visibility;
            }

            set
            {
                this._cb3Visibility = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb3Visibility"));
            }
        }

        public bool Cb3Def
        {
            get
            {
                return this._cb3Def;
            }

            set
            {
                this._cb3Def = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Cb3Def"));
            }
        }
        #endregion

        #region Public Methods

        public void StartTimer()
        {
            // For example, an ActionDelaySec of 10 puts the deadline 10 seconds from now.
            _endTime = DateTime.Now.AddSeconds(GeneralConfiguration.ActionDelaySec);
            // Tick first runs after 1000 ms and then every 1000 ms on a thread-pool thread, so
            // PropertyChanged is raised off the UI thread. The "go" state is not read by Tick.
            _timer = new Timer(this.Tick, "go", 1000, 1000);
        }

        public void StopTimer()
        {
            // Disposing stops further ticks. _timer is null until StartTimer has run.
            _timer.Dispose();
        }
        #endregion

        #region Methods

        private void Tick(object data)
        {
            // While the deadline is ahead, for example with 9.6 s left, TimeSpan.ToString gives
            // 00:00:09.6000000, and its first 8 characters, 00:00:09, become ProcessTime.
            if (_endTime.CompareTo(DateTime.Now) > 0)
            {
                var diff = _endTime.Subtract(DateTime.Now);
                this.ProcessTime = diff.ToString().Substring(0, 8);
                return;
            }

            // After the deadline the timer keeps running, so GoDefault is called on every later
            // tick until StopTimer disposes it. Nothing happens while no MessageBoxShow form is
            // registered.
            var wrapper = Pools.Forms[FormName.MessageBoxShow] as MessageBoxShow;
            if (wrapper == null)
            {
                return;
            }

            wrapper.GoDefault();
        }
        #endregion
    }
}
