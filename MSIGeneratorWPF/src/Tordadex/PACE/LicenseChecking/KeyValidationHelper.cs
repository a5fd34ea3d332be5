using System;

namespace Tordadex.PACE.LicenseChecking
{
    /// <summary>
    /// Decides whether restored licence details are in force.
    /// </summary>
    public static class KeyValidationHelper
    {
        /// <summary>
        /// A licence is active when the licensing date (the latest of the internet time, the build
        /// date and the system's own files, see GeneralConfiguration.CheckEarliestDate) is not
        /// before its start. A licence with an end date is active up to and including that day. A
        /// perpetual licence (no end date) never expires, but covers only builds made before its
        /// maintenance ended.
        /// </summary>
        public static bool IsLicenseActive(RestoredLicenseInfo info, DateTime dateForLicensing, DateTime buildTimeDate)
        {
            if (info == null)
            {
                return false;
            }

            if (dateForLicensing.Date < info.LicenseStartDate.Date)
            {
                return false;
            }

            if (info.LicenseEndDate.HasValue)
            {
                return dateForLicensing.Date <= info.LicenseEndDate.Value.Date;
            }

            return buildTimeDate.Date <= info.MaintenanceEndDate.Date;
        }
    }
}
