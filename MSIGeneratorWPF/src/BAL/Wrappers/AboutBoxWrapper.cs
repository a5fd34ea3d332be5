using System;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;

using MSIGeneratorWPF.Licensing;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class AboutBoxWrapper : BasicWrapper
    {
        private string _product;
        private string _company;
        private string _version;
        private string _copyright;
        private ImageSource _icon;

        public AboutBoxWrapper()
        {
            // The attributes are read once in the constructor; any attribute the assembly lacks
            // leaves its field null, and the exact type match ignores derived attribute types.
            var asm = Assembly.GetExecutingAssembly();
            var objects = asm.GetCustomAttributes(false);
            Type objectType;
            foreach (var oneObject in objects)
            {
                objectType = oneObject.GetType();
                if (objectType.Equals(typeof(AssemblyProductAttribute)))
                {
                    _product = ((AssemblyProductAttribute)oneObject).Product;
                }
                else if (objectType.Equals(typeof(AssemblyCompanyAttribute)))
                {
                    _company = ((AssemblyCompanyAttribute)oneObject).Company;
                }
                else if (objectType.Equals(typeof(AssemblyCopyrightAttribute)))
                {
                    _copyright = ((AssemblyCopyrightAttribute)oneObject).Copyright;
                }
            }

            _version = asm.GetName().Version.ToString(3);
            _icon = null;
        }

        /// <summary>
        /// A new command is built on each read; it opens the configured download URL.
        /// </summary>
        public ICommand DownLoadNewVersionCommand
        {
            get
            {
                return new BaseCommand(DownLoadNewVersion);
            }
        }

        public string NewVersionString
        {
            get
            {
                return GeneralConfiguration.NewVersionString;
            }
        }

        public bool IsNewVersionAvailable
        {
            get
            {
                return GeneralConfiguration.IsNewVersionAvailable;
            }
        }

        public LicenseDetails LicenseDetails
        {
            get
            {
                return TordadexLicense.Details;
            }
        }

        public string Product
        {
            get
            {
                return _product;
            }
        }

        public string Company
        {
            get
            {
                return _company;
            }
        }

        public string Version
        {
            get
            {
                return _version;
            }
        }

        public string Copyright
        {
            get
            {
                return _copyright;
            }
        }

        public ImageSource Icon
        {
            get
            {
                return _icon;
            }
        }

        public string LicenseKey { get; set; }

        /// <summary>
        /// With an invalid key and an unlimited license, the method shows the perpetual restriction
        /// message with the maximum release date and build date in invariant short form (for
        /// example 03/15/2021) and returns false. Any other invalid key returns false with no
        /// message.
        /// </summary>
        public bool SaveLicenseKey()
        {
            if (!KeyValidator.IsValid(LicenseKey) && CurrentConfiguration.HasUnlimitedLicense)
            {
                MsgBoxWPFWrapper.ShowMessage("Perpetual license",
                    string.Format(Messages.GetText("PerpetualRestriction"),
                    CurrentConfiguration.MaxReleaseDate.ToString("d", System.Globalization.CultureInfo.InvariantCulture),
                    GeneralConfiguration.BuildTimeDate.ToString("d", System.Globalization.CultureInfo.InvariantCulture)));

                return false;
            }

            if (!KeyValidator.IsValid(LicenseKey))
            {
                return false;

            }

            // A valid key is stored and saved before the license is re-checked, so it persists
            // even when IsLicensed comes back false.
            GeneralConfiguration.SerialKey = LicenseKey;

            GeneralConfiguration.SavePerUserConfig();

            TordadexLicense.CheckLicense();
            return TordadexLicense.Details.IsLicensed;
        }

        private void DownLoadNewVersion(object args)
        {
            ShowUrl(GeneralConfiguration.DownloadProductUrl);
        }
    }
}
