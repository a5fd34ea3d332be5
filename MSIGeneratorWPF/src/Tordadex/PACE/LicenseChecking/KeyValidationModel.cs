using System;

namespace Tordadex.PACE.LicenseChecking
{
    /// <summary>
    /// Reads the licence details out of a stored serial key.
    /// </summary>
    public static class KeyValidationModel
    {
        /// <summary>
        /// Returns the licence details that the serial key holds, or throws when the key is not a
        /// key of this licence scheme; callers (TordadexLicense) treat any exception as an
        /// invalid key.
        /// The encoding of these keys is not part of this source tree: nothing in it shows how a
        /// key carries the order, licence type, dates and holder. So no key can be read here and
        /// every key is refused, which leaves the program unlicensed, with the trial limits.
        /// </summary>
        public static RestoredLicenseInfo GetLicenseDetails(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("No license key was given.", "key");
            }

            throw new FormatException("The license key is not in a format this build can read.");
        }
    }
}
