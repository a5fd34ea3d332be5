using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Input;
using BusinessLayer.Configurations;
using GalaSoft.MvvmLight.CommandWpf;
using PACE.Common.Logging;
using PACE.Common.MessageBox;

namespace PACE.Common.UI.Feedback
{
    /// <summary>
    /// What the feedback window edits and sends: the user's message and e-mail address. Send keeps
    /// a copy of the report in the data folder and sends it to the support desk (when its account
    /// is configured) or puts it into a new e-mail to the support address.
    /// </summary>
    public abstract class FeedbackViewModel : INotifyPropertyChanged
    {
        private readonly string dataFolder;
        private readonly string logFolder;
        private readonly string supportEmail;
        private readonly string productName;
        private readonly ZendeskCredentials credentials;
        private string message;
        private string email;

        protected FeedbackViewModel(string dataFolder, string logFolder, string supportEmail, string productName, ZendeskCredentials credentials)
        {
            this.dataFolder = dataFolder;
            this.logFolder = logFolder;
            this.supportEmail = supportEmail;
            this.productName = productName;
            this.credentials = credentials;
            SendCommand = new RelayCommand(Send, () => !string.IsNullOrWhiteSpace(Message));
            CancelCommand = new RelayCommand(Close);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Asks the window to close.
        /// </summary>
        public event EventHandler RequestClose;

        /// <summary>
        /// The window title.
        /// </summary>
        public abstract string Title { get; }

        /// <summary>
        /// The text above the input.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// The kind of report, the start of its subject.
        /// </summary>
        protected abstract string Kind { get; }

        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                OnPropertyChanged("Message");
            }
        }

        public string Email
        {
            get { return email; }
            set
            {
                email = value;
                OnPropertyChanged("Email");
            }
        }

        public ICommand SendCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        private string Subject
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", productName, Kind); }
        }

        private void Send()
        {
            string report = BuildReport();
            try
            {
                SaveCopy(report);
                if (credentials != null && credentials.IsComplete)
                {
                    SendToSupportDesk(report);
                }
                else
                {
                    OpenEmail(report);
                }
                Close();
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Sending the {0} failed.", Kind);
                PaceMessageBox.Show(Title, ex.Message, PaceMessageBoxImage.Error);
            }
        }

        private string BuildReport()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(Message);
            text.AppendLine();
            text.AppendLine("E-mail: " + Email);
            text.AppendLine("Product: " + productName);
            text.AppendLine("Version: " + typeof(FeedbackViewModel).Assembly.GetName().Version);
            text.AppendLine("OS: " + Environment.OSVersion);
            text.AppendLine("Logs: " + logFolder);
            return text.ToString();
        }

        private void SaveCopy(string report)
        {
            Directory.CreateDirectory(dataFolder);
            string fileName = string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd_HHmmss}.txt", Kind.Replace(' ', '_'), DateTime.Now);
            File.WriteAllText(Path.Combine(dataFolder, fileName), report);
        }

        /// <summary>
        /// Opens a request on the support desk through its REST interface (POST
        /// api/v2/requests.json, signed in as "user/token").
        /// </summary>
        private void SendToSupportDesk(string report)
        {
            string json = string.Format(CultureInfo.InvariantCulture,
                "{{\"request\":{{\"requester\":{{\"name\":{0},\"email\":{0}}},\"subject\":{1},\"comment\":{{\"body\":{2}}}}}}}",
                JsonString(string.IsNullOrEmpty(Email) ? credentials.User : Email), JsonString(Subject), JsonString(report));
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Authorization] = "Basic " +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.User + "/token:" + credentials.Token));
                client.UploadString(credentials.Url.TrimEnd('/') + "/api/v2/requests.json", "POST", json);
            }
        }

        private void OpenEmail(string report)
        {
            string mailto = string.Format(CultureInfo.InvariantCulture, "mailto:{0}?subject={1}&body={2}",
                supportEmail, Uri.EscapeDataString(Subject), Uri.EscapeDataString(report));
            Process process = Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
            if (process != null)
            {
                process.Close();
            }
        }

        private static string JsonString(string value)
        {
            StringBuilder json = new StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '"':
                        json.Append("\\\"");
                        break;
                    case '\\':
                        json.Append("\\\\");
                        break;
                    default:
                        if (c < ' ')
                        {
                            json.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            json.Append(c);
                        }
                        break;
                }
            }
            return json.Append('"').ToString();
        }

        private void Close()
        {
            EventHandler handler = RequestClose;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
