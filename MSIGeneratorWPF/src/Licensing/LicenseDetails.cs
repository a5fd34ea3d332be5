/*
 * Builds and caches license information from the serial key stored in GeneralConfiguration.
 * TordadexLicense parses the key, checks whether the license is active, and passes the result into
 * a single shared LicenseDetails. If the key is invalid or inactive, it swaps in a fresh, empty
 * instance. Details re-parses only when the stored key differs from the last one parsed, while
 * CheckLicense always re-parses and also updates CurrentConfiguration.IsLicensed. LicenseDetails
 * treats a null RestoredLicenseInfo as "not licensed" and turns the restored fields into display
 * strings and day counts for binding.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using Tordadex.PACE.LicenseChecking;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.Licensing
{
    public static class TordadexLicense
    {
        /// <summary>
        /// Shared instance returned by Details. A valid key updates it in place, while an invalid
        /// key replaces it, so bindings made to the old instance get no notification of that
        /// change.
        /// </summary>
        static LicenseDetails _details;
        /// <summary>
        /// Key behind the current _details. It starts as null, so if SerialKey is also null,
        /// Details skips parsing and returns an empty, unlicensed instance.
        /// </summary>
        static string lastParsedKey;

        /// <summary>
        /// Treats any exception thrown while parsing the key as a malformed key. The exception is
        /// logged as a warning and the method returns false.
        /// </summary>
        public static bool IsLicenseStructureValid( string key )
        {
            try
            {
                KeyValidationModel.GetLicenseDetails( key );
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log( LogLevel.Warning, ex, "Invalid license key was entered!" );
                return false;
            }
        }

        public static bool IsLicenseStructureValidAndLicenseIsActive( string key )
        {
            RestoredLicenseInfo restoredLicenseInfo;

            try
            {
                restoredLicenseInfo = KeyValidationModel.GetLicenseDetails( key );
            }
            catch (Exception ex )
            {
                Logger.Log( LogLevel.Warning, ex, "Invalid license key was entered!" );
                return false;
            }

            // Activity is judged against two configured dates, DateForLicensing and BuildTimeDate,
            // not against the system clock read here.
            return KeyValidationHelper.IsLicenseActive( restoredLicenseInfo, GeneralConfiguration.DateForLicensing, GeneralConfiguration.BuildTimeDate );
        }

        public static LicenseDetails Details
        {
            get
            {
                if (_details == null)
                    _details = new LicenseDetails();

                if (!string.Equals( lastParsedKey, GeneralConfiguration.SerialKey ))
                {
                    lastParsedKey = GeneralConfiguration.SerialKey;

                    // The key is parsed twice on the valid path: once inside the check, and once
                    // more to get the info.
                    if (IsLicenseStructureValidAndLicenseIsActive( GeneralConfiguration.SerialKey ))
                    {
                        RestoredLicenseInfo restoredLicenseInfo =
                            KeyValidationModel.GetLicenseDetails( GeneralConfiguration.SerialKey );

                        _details.SetRestoredLicenseInfo( restoredLicenseInfo );
                    }
                    else
                    {
                        _details = new LicenseDetails();
                    }
                }

                return _details;
            }
        }

        /// <summary>
        /// Validates the stored serial key again, even when it has not changed since the last
        /// check (DateForLicensing may have moved on), and passes the result to
        /// CurrentConfiguration.IsLicensed.
        /// </summary>
        public static void CheckLicense()
        {
            // Recording the key here means a later Details call with the same key returns this
            // result without parsing again.
            lastParsedKey = GeneralConfiguration.SerialKey;

            if (IsLicenseStructureValidAndLicenseIsActive( lastParsedKey ))
            {
                if (_details == null)
                    _details = new LicenseDetails();

                _details.SetRestoredLicenseInfo( KeyValidationModel.GetLicenseDetails( lastParsedKey ) );
            }
            else
            {
                _details = new LicenseDetails();
            }

            // Reads IsLicensed after the branch, so a rejected key always sets the flag to false.
            CurrentConfiguration.IsLicensed = _details.IsLicensed;
        }

    }

    public class LicenseDetails : INotifyPropertyChanged
    {
        static DateTimeFormatInfo dateTimeFormatInfo;
        static string formatString;
        RestoredLicenseInfo restoredLicenseInfo;

        const int MaxNameLength = 50;

        /// <summary>
        /// new DateTimeFormatInfo() is culture-independent. Its "/" separator turns each '/' in
        /// formatString into a literal slash, so the string properties show two-digit day and month
        /// and a four-digit year, whatever the current culture is.
        /// </summary>
        static LicenseDetails()
        {
            dateTimeFormatInfo = new DateTimeFormatInfo();
            formatString = "dd/MM/yyyy";

            dateTimeFormatInfo = new DateTimeFormatInfo();
            dateTimeFormatInfo.DateSeparator = "/";
        }

        public LicenseDetails()
        {
        }

        /// <summary>
        /// Null is accepted and makes IsLicensed false. LicenseType, MaintenanceLeft and ValidTo
        /// are not announced here, so bindings to them do not refresh on this call.
        /// </summary>
        public void SetRestoredLicenseInfo( RestoredLicenseInfo licenseInfoToSet )
        {
            restoredLicenseInfo = licenseInfoToSet;

            RaisePropertyChanged( "OrderId" );
            RaisePropertyChanged( "LicenseStartDate" );
            RaisePropertyChanged( "LicenseStartDateString" );
            RaisePropertyChanged( "IsLicensed" );
            RaisePropertyChanged( "DaysLeft" );
            RaisePropertyChanged( "SubscriptionDays" );
            RaisePropertyChanged( "LicenseEndDate" );
            RaisePropertyChanged( "LicenseEndDateString" );
            RaisePropertyChanged( "HolderName" );
            RaisePropertyChanged( "NumberInOrder" );
            RaisePropertyChanged( "MaintenanceEndDate" );
            RaisePropertyChanged( "MaintenanceEndDateString" );
            RaisePropertyChanged( "IsUnlimited" );
        }

        public string LicenseType
        {
            get
            {
                if (restoredLicenseInfo == null)
                    return string.Empty;

                // The maintenance span is divided by 350 using integer division. For example, 730
                // days gives 2, which takes the multiple-year text, while 300 days gives 0, which
                // is shown as 1.
                int yearLicense = (MaintenanceEndDate - LicenseStartDate).Days / 350;
                string maintenanceYear = string.Format( "{0} {1} {2}", yearLicense == 0 ? 1 : yearLicense, yearLicense > 1 ? Messages.GetText( "AboutWindowMultipleYear" ) : Messages.GetText( "AboutWindowSingleYear" ), Messages.GetText( "AboutWindowMaintenance" ) );

                switch (restoredLicenseInfo.LicenseType)
                {
                    case "1":
                        if (!restoredLicenseInfo.LicenseEndDate.HasValue)
                        {
                            return Messages.GetText( "AboutWindowUnknownLicenseType" );
                        }
                        else
                        {
                            // A trial's length is rounded to the nearest multiple of 10, with a
                            // remainder of 5 rounding down. For example, 34 becomes 30, 35 becomes
                            // 30, and 36 becomes 40. The "-days trial" text is fixed English and
                            // does not come from Messages.
                            int days = (restoredLicenseInfo.LicenseEndDate.Value - LicenseStartDate).Days;


                            int left = days % 10;
                            int trialDays = left <= 5 ? days - left : days + (10 - left);

                            return string.Format( "{0}-days trial", trialDays );
                        }
                    case "2":
                        return string.Format( "{0} ({1})", Messages.GetText( "AboutWindowFreelancerLicenseType" ), maintenanceYear );
                    case "3":
                        return string.Format( "{0} ({1})", Messages.GetText( "AboutWindowEnterpriseLicenseType" ), maintenanceYear );
                    case "4":
                        return string.Format( "{0} ({1})", Messages.GetText( "AboutWindowServiceProviderLicenseType" ), maintenanceYear );
                    default:
                        return Messages.GetText( "AboutWindowUnknownLicenseType" );
                }
            }
        }

        /// <summary>
        /// This is filled only for licenses without an end date. Without license info,
        /// MaintenanceEndDate is DateTime.MinValue, so the count comes out negative. Any count of 1
        /// or less, including 0 and negatives, takes the singular word.
        /// </summary>
        public string MaintenanceLeft
        {
            get
            {
                if (IsUnlimited)
                {
                    int days = (this.MaintenanceEndDate - GeneralConfiguration.DateForLicensing).Days;
                    return string.Format( "{0} {1}", days, days > 1 ? Messages.GetText( "AboutWindowMultipleDays" ) : Messages.GetText( "AboutWindowSingleDay" ) );
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string ValidTo
        {
            get
            {
                // When IsUnlimited is false, both the info and its LicenseEndDate are present, so
                // reading .Value cannot hit a missing end date.
                if (!IsUnlimited)
                {
                    int days = (this.LicenseEndDate.Value - GeneralConfiguration.DateForLicensing).Days;
                    return string.Format( "{0} ({1} {2} {3})", this.LicenseEndDateString, days, days > 1 ? Messages.GetText( "AboutWindowMultipleDays" ) : Messages.GetText( "AboutWindowSingleDay" ), Messages.GetText( "AboutWindowLeftMessage" ) );
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string OrderId
        {
            get
            {
                return restoredLicenseInfo?.OrderId ?? string.Empty;
            }
        }

        public DateTime LicenseStartDate
        {
            get
            {
                return restoredLicenseInfo?.LicenseStartDate ?? DateTime.MinValue;
            }
        }

        public string LicenseStartDateString
        {
            get
            {
                // The ?. short-circuits the whole chain, so missing info gives an empty string
                // instead of a formatted DateTime.MinValue.
                return restoredLicenseInfo?.LicenseStartDate.ToString( formatString, dateTimeFormatInfo ) ?? string.Empty;
            }
        }

        public DateTime? LicenseEndDate
        {
            get
            {
                return restoredLicenseInfo?.LicenseEndDate;
            }
        }

        public string LicenseEndDateString
        {
            get
            {
                return restoredLicenseInfo?.LicenseEndDate?.ToString( formatString, dateTimeFormatInfo ) ?? string.Empty;
            }
        }

        public string HolderName
        {
            get
            {
                // With no info this yields " ( )". Any result longer than 50 characters is cut to
                // 50 characters plus "...", which makes 53 characters.
                string holderName = string.Format( "{0} ({1} {2})",
                    restoredLicenseInfo?.HolderOrganizationName ?? string.Empty,
                    restoredLicenseInfo?.HolderFirstName ?? string.Empty,
                    restoredLicenseInfo?.HolderLastName ?? string.Empty );

                if (holderName.Length > MaxNameLength)
                    return holderName.Substring( 0, MaxNameLength ) + "...";
                else
                    return holderName;
            }
        }

        public DateTime MaintenanceEndDate
        {
            get
            {
                return restoredLicenseInfo?.MaintenanceEndDate ?? DateTime.MinValue;
            }
        }

        public string MaintenanceEndDateString
        {
            get
            {
                return restoredLicenseInfo?.MaintenanceEndDate.ToString( formatString, dateTimeFormatInfo ) ?? string.Empty;
            }
        }

        public bool IsUnlimited
        {
            get
            {
                // Missing info also counts as unlimited, which is why MaintenanceLeft runs and
                // ValidTo stays empty when unlicensed.
                return restoredLicenseInfo == null || !restoredLicenseInfo.LicenseEndDate.HasValue;
            }
        }

        public int SubscriptionDays
        {
            get
            {
                if (restoredLicenseInfo == null)
                    return 0;
                else
                    return (this.MaintenanceEndDate - this.LicenseStartDate).Days;
            }
        }

        public bool IsLicensed
        {
            get
            {
                return restoredLicenseInfo != null;
            }
        }

        /// <summary>
        /// Days from DateForLicensing to the maintenance end. The count goes negative once that
        /// date has passed.
        /// </summary>
        public int DaysLeft
        {
            get
            {
                if (restoredLicenseInfo == null)
                    return 0;
                else
                    return (this.MaintenanceEndDate - GeneralConfiguration.DateForLicensing).Days;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void RaisePropertyChanged( string propertyName )
        {
            // Copying the delegate to a local first avoids a race where the last handler
            // unsubscribes between the null check and the call.
            PropertyChangedEventHandler changedEvent = PropertyChanged;
            if (changedEvent != null)
                changedEvent( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
