using System;

namespace Tordadex.PACE.LicenseChecking
{
    /// <summary>
    /// The licence details read back from a serial key by KeyValidationModel.GetLicenseDetails.
    /// </summary>
    public class RestoredLicenseInfo
    {
        /// <summary>
        /// The order the licence was bought with.
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// "1" trial, "2" freelancer, "3" enterprise, "4" service provider (see
        /// LicenseDetails.LicenseType).
        /// </summary>
        public string LicenseType { get; set; }

        public DateTime LicenseStartDate { get; set; }

        /// <summary>
        /// The last day the licence may be used; null for an unlimited (perpetual) licence.
        /// </summary>
        public DateTime? LicenseEndDate { get; set; }

        /// <summary>
        /// The last day of maintenance. A perpetual licence covers only builds made up to this
        /// day.
        /// </summary>
        public DateTime MaintenanceEndDate { get; set; }

        public string HolderOrganizationName { get; set; }

        public string HolderFirstName { get; set; }

        public string HolderLastName { get; set; }
    }
}
