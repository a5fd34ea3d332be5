/*
 * Exposes license and evaluation state to bindable views. It computes evaluation days from the
 * entry assembly file's creation time and wraps the shared TordadexLicense details. It re-raises
 * the license object's changes as its own property names so bindings refresh. Callers can also
 * force a refresh of the summary and day captions through UpdateLicenseMessage. The Configuration
 * dialog is opened through a command.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using Tordadex.PACE.LicenseChecking;
using PACE.Common.Logging;
using MSIGeneratorWPF.BAL;
using MessageBox = PACE.Common.MessageBox.PaceMessageBox;

namespace MSIGeneratorWPF.Licensing
{
    public class ProductDetails : INotifyPropertyChanged
    {
        private const int EvaluationPeriodDays = 30;

        /// <summary>
        /// Summary length before truncation; a longer summary becomes 40 characters plus "...", so
        /// 43 in total.
        /// </summary>
        private const int MaxLength = 40;

        private LicenseDetails _licenseDetails;

        public ProductDetails()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // The evaluation days and the license subscription are set up only when an entry
            // assembly exists.
            if (entryAssembly != null)
            {
                FileInfo fileInfo = new FileInfo(entryAssembly.Location);
                // Example: a file created 12.9 days ago gives a span whose Days is 12, so 18 days
                // are left. After 45 days the value is -15, which makes IsEvaluation false.
                TimeSpan evaluativePeriodSpan = (DateTime.UtcNow - fileInfo.CreationTimeUtc);
                EvaluationDaysLeft = (EvaluationPeriodDays - evaluativePeriodSpan.Days);
                _licenseDetails = TordadexLicense.Details;
                // Subscribes to the shared license details so that changes there are forwarded
                // through Details_PropertyChanged.
                _licenseDetails.PropertyChanged += Details_PropertyChanged;
            }
        }

        public bool IsNewVersionAvailable
        {
            get
            {
                return GeneralConfiguration.IsNewVersionAvailable;
            }
        }

        /// <summary>
        /// Command that will show a dialog with the product configuration options
        /// </summary>
        public System.Windows.Input.ICommand ConfigurationCommand
        {
            // A new command instance is created on each read.
            get { return new BaseCommand(ConfigurationForm); }
        }

        /// <summary>
        /// Updates information related to the License
        /// </summary>
        public void UpdateLicenseMessage()
        {
            // Forces bound views to re-read both captions, because neither raises change
            // notifications on its own.
            FirePropertyChanged("LicenseSummary");
            FirePropertyChanged("DayLeft");
        }

        /// <summary>
        /// Event handler for license details changing
        /// </summary>
        /// <param name="sender">License details object</param>
        /// <param name="e">Contains type of properties changing action</param>
        private void Details_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change in license status affects the derived flags, so their names are raised
                // instead of the source name.
                case "IsLicensed":
                    FirePropertyChanged("IsBuyNowPageSet");
                    FirePropertyChanged("IsEvaluation");
                    break;
                // A change to the holder name or the quantity alters the formatted summary.
                case "REG_NAME":
                case "QUANTITY":
                    FirePropertyChanged("LicenseSummary");
                    break;
            }
        }

        /// <summary>
        /// Reference to license details object
        /// </summary>
        public LicenseDetails LicenseDetails
        {
            get
            {
                return _licenseDetails;
            }
        }

        /// <summary>
        /// Short summary of the license with the first letters of the license holder name 
        /// </summary>
        public string LicenseSummary
        {
            get
            {
                // A null holder name is formatted as an empty string, so the summary template is
                // always filled.
                string summary = string.Format(Messages.GetText("LICENSE_SUMMARY_ONE"),
                    _licenseDetails.HolderName ?? string.Empty);
                if (summary.Length > MaxLength)
                {
                    return new string(summary.Take(MaxLength).ToArray()) + "...";
                }

                return summary;
            }
        }

        public string DayLeft
        {
            get
            {
                // Picks the singular message only for exactly one day; zero, negative and larger
                // counts use the plural message.
                return LicenseDetails.DaysLeft == 1
                    ? Messages.GetText("LICENSE_DAY_LEFT")
                    : Messages.GetText("LICENSE_DAYS_LEFT");
            }
        }

        public int EvaluationDaysLeft { get; set; } 

        public string EvaluationDaysLeftMessage { get; set; } 

        public bool IsEvaluation
        {
            get
            {
                // Requires both remaining days and no license, so an expired or licensed product
                // is not treated as an evaluation.
                return (EvaluationDaysLeft > 0) && !_licenseDetails.IsLicensed;
            }
        }

        public bool IsLicensed
        {
            get
            {
                return _licenseDetails.IsLicensed;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void FirePropertyChanged(string proertyName)
        {
            // Skips raising when there are no subscribers.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(proertyName));
            }
        }

        private void ConfigurationForm(object args)
        {
            Pools.Show(FormName.Configuration);
        }
    }
}
