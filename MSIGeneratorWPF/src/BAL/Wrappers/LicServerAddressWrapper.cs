/*
 * Exposes the license core server address and port, kept in MelbeRelLicenseConfiguration, for
 * binding, and checks the license against that server. Setting the address or port does not re-run
 * the check, so callers invoke CheckLicense afterwards. CheckLicense first resets its flags,
 * contacts the server only when both address and port are present, and then fills the licensed
 * state, customer name and expiry text. It finishes by raising change notifications for every
 * stored and computed flag. Persist writes the configuration back through
 * MelbeRelLicenseConfiguration.Save.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using BusinessLayer.Configurations;
using hdn.Lic;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// This form allows to view/update license.
    /// </summary>
    public class LicServerAddressWrapper : BasicWrapper
    {
        public LicServerAddressWrapper()
        {
            Licensed = false;
            ServerResponded = false;
            LicensedTo = string.Empty;
            Expires = string.Empty;
        }

        /// <summary>
        /// Reads and writes go straight to the shared configuration object, so every reader sees
        /// the new value at once, but it is stored only when Persist runs.
        /// </summary>
        public string ServerAddress
        {
            get => MelbeRelLicenseConfiguration.CoreServer;
            set
            {
                MelbeRelLicenseConfiguration.CoreServer = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ServerAddress"));
            }
        }

        public int? ServerPort
        {
            get => MelbeRelLicenseConfiguration.CoreServerPort;
            set
            {
                MelbeRelLicenseConfiguration.CoreServerPort = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ServerPort"));
            }
        }

        public bool Licensed { get; private set; }
        public bool ServerResponded { get; private set; }
        public string LicensedTo { get; private set; }
        public string Expires { get; private set; }
        public bool Expired { get; private set; }
        /// <summary>
        /// True only after a server has answered and reported no license; before any check both
        /// flags are false, so this stays false.
        /// </summary>
        public bool NotLicensed => !Licensed && ServerResponded == true;
        public bool NotServerResponded => !ServerResponded;
        /// <summary>
        /// Separates "configured but no answer" from "not configured": with an empty address or a
        /// null port this stays false even though ServerResponded is false.
        /// </summary>
        public bool ServerInaccessible => !String.IsNullOrEmpty(ServerAddress) && ServerPort.HasValue && !ServerResponded;

        public bool CheckLicense()
        {
            // Reset first so that a skipped or failed check reports not responded and not licensed
            // instead of the previous result.
            Licensed = false;
            ServerResponded = false;

            try
            {
                // Without both an address and a port no call is made, and the flags keep the false
                // values set above.
                if (!String.IsNullOrEmpty(ServerAddress) && ServerPort.HasValue)
                {
                    ILicInfo licInfo = Lic.CreateByCoreSvc(ServerAddress, ServerPort.Value);
                    // A null result is treated the same as no answer from the server.
                    if (licInfo != null)
                    {
                        ServerResponded = true;
                        // The server answering is enough for ServerResponded; being licensed is
                        // decided per product.
                        Licensed = licInfo.IsLicensed(Lic.ProdDef.MSIGen);

                        if (Licensed)
                        {
                            LicensedTo = licInfo.CustomerName;

                            var cul = CultureInfo.CurrentUICulture;
                            try
                            {
                                var shortdatepattern = cul.DateTimeFormat.ShortDatePattern;
                            }
                            catch (NotSupportedException)
                            {
                            }

                            var expDate = licInfo.ExpDate(ProdDomID.MSIGen);
                            
                            // Whatever date comes back, both branches show "-" and keep Expired
                            // false.
                            if (expDate.Equals(default(DateTime)))
                            {
                                Expires = "-";
                                Expired = false;
                            }
                            else
                            {
                                Expires = "-";
                                Expired = false;
                            }
                            // Expired is notified only on this licensed path, so a check that ends
                            // unlicensed does not refresh it.
                            OnPropertyChanged(new PropertyChangedEventArgs("Expired"));
                        }
                        else
                        {
                            LicensedTo = string.Empty;
                            Expires = string.Empty;
                        }
                    }
                }
            }
            catch
            {
            }

            // These notifications sit after the try block, so they are still raised when the
            // server call throws and the empty catch swallows it. The computed properties
            // (ServerInaccessible, NotLicensed, NotServerResponded) have no setters, so they must
            // be notified here to refresh.
            OnPropertyChanged(new PropertyChangedEventArgs("ServerResponded"));
            OnPropertyChanged(new PropertyChangedEventArgs("Licensed"));
            OnPropertyChanged(new PropertyChangedEventArgs("ServerInaccessible"));
            OnPropertyChanged(new PropertyChangedEventArgs("LicensedTo"));
            OnPropertyChanged(new PropertyChangedEventArgs("Expires"));
            OnPropertyChanged(new PropertyChangedEventArgs("NotLicensed"));
            OnPropertyChanged(new PropertyChangedEventArgs("NotServerResponded"));

            return Licensed;
        }

        /// <summary>
        /// Base persistence runs first, then the license configuration is saved.
        /// </summary>
        public override void Persist()
        {
            base.Persist();

            MelbeRelLicenseConfiguration.Save();
        }
    }
}
