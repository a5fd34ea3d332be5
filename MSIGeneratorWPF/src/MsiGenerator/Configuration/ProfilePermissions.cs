using MsiGenerator.Configuration.Enums;

namespace MsiGenerator.Configuration
{
    /// <summary>
    /// How a package installs the captured permissions: the template (.inf) file, its component
    /// and folder, and the custom action that applies it.
    /// </summary>
    public class ProfilePermissions
    {
        public string PermissionCustomActionName { get; set; }

        public string PermissionComponentName { get; set; }

        public string PermissionInfFileLocation { get; set; }

        public string PermissionInfFileName { get; set; }

        /// <summary>
        /// When set, the template file name is not asked for: the package build names it.
        /// </summary>
        public bool UseIniFileGeneration { get; set; }

        public ApplyToMsiType SelectedApplyToMsi { get; set; }

        public CustomActionPosition SelectedPermissionCaPosition { get; set; }
    }
}
