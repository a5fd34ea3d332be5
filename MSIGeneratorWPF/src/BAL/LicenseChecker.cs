using System;
using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Licensing;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The licence step of a build: the build's worker waits on the CreateMSI wrapper's licence
    /// event and then reads LicenseFormWrapper.IsCancel, so this step decides whether the build
    /// may go on.
    /// </summary>
    public static class LicenseChecker
    {
        /// <summary>
        /// Validates the stored serial key again, counts the package's items against the trial
        /// limits (LicenseFormWrapper.UpdateRestrictions, which also sets IsCancel) and calls
        /// showLicenseWindow, which opens the licence window or clears IsCancel. The waiting build
        /// is released once the licence window is closed, or at once when none is open; a package
        /// still over the trial limits without a licence is then cancelled, whichever button
        /// closed the window. If a step throws, nothing is released and the exception goes on to
        /// the caller, which then starts no build.
        /// </summary>
        public static void CheckLicense(Action showLicenseWindow)
        {
            TordadexLicense.CheckLicense();

            var licenseFormWrapper = Pools.GetWrapper(FormName.LicenseForm) as LicenseFormWrapper;
            if (licenseFormWrapper != null)
            {
                licenseFormWrapper.UpdateRestrictions();
            }

            showLicenseWindow();

            Window licenseForm;
            if (Pools.Forms.TryGetValue(FormName.LicenseForm, out licenseForm) && licenseForm.IsVisible)
            {
                // Continue or Cancel in the window sets IsCancel before it closes.
                licenseForm.Closed += (sender, e) => ReleaseBuild(licenseFormWrapper);
            }
            else
            {
                ReleaseBuild(licenseFormWrapper);
            }
        }

        /// <summary>
        /// Whether the package that licenseFormWrapper counted is over a trial limit.
        /// </summary>
        public static bool IsOverLimits(LicenseFormWrapper licenseFormWrapper)
        {
            return licenseFormWrapper != null &&
                   (licenseFormWrapper.IncludedFilesOverLimit || licenseFormWrapper.IncludedRegistriesOverLimit ||
                    licenseFormWrapper.IncludedShortcutsOverLimit || licenseFormWrapper.IncludedPermissionsOverLimit ||
                    licenseFormWrapper.IncludedMsmOverLimit);
        }

        /// <summary>
        /// Sets the licence events that the build workers of the open editors wait on; an editor
        /// whose wrapper does not exist has no build waiting. The over-limit flags read false
        /// once a licence is active, so only an unlicensed package over the limits is cancelled.
        /// </summary>
        private static void ReleaseBuild(LicenseFormWrapper licenseFormWrapper)
        {
            if (IsOverLimits(licenseFormWrapper))
            {
                LicenseFormWrapper.IsCancel = true;
            }

            BasicWrapper wrapper;
            if (Pools.Wrappers.TryGetValue(FormName.CreateMSI, out wrapper) && wrapper is CreateMSIWrapper createMsiWrapper)
            {
                createMsiWrapper.CheckForLicenseResetEvent.Set();
                createMsiWrapper.CheckForLicenseResetEventNewDesign.Set();
            }

            if (Pools.Wrappers.TryGetValue(FormName.CreateMSI_v3_0, out wrapper) && wrapper is CreateMSIWrapper_v3_0 createMsiWrapperNewDesign)
            {
                createMsiWrapperNewDesign.CheckForLicenseResetEventNewDesign.Set();
            }
        }
    }
}
