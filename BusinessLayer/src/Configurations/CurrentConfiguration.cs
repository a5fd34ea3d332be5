using System;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Licence state of the running program, shared by the windows that build packages. Nothing
    /// here is stored; the values are set again by every licence check.
    /// </summary>
    public static class CurrentConfiguration
    {
        /// <summary>
        /// True while the stored serial key is a valid, active licence. False (the default) means
        /// the program runs unlicensed, with the trial limits.
        /// </summary>
        public static bool IsLicensed { get; set; }

        /// <summary>
        /// True when the last key checked by KeyValidator is an unlimited (perpetual) licence.
        /// </summary>
        public static bool HasUnlimitedLicense { get; set; }

        /// <summary>
        /// The latest build date that the last checked perpetual key covers.
        /// </summary>
        public static DateTime MaxReleaseDate { get; set; }
    }
}
