using System;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{
    /// <summary>
    /// Describes service in diff model.
    /// </summary>
    [XmlRoot("service")]
    public class Service : BasicItem
    {
        /// <summary>
        /// Describes all possible service control events in install/uninstall stages.
        /// </summary>
        [Flags]
        public enum ServiceControlEvent : short
        {
            /// <summary> Automatic determining event. </summary>
            Auto = 2 << 7,

            None = 0,

            /// <summary> Service starts on installation. </summary>
            Start = 1,

            /// <summary> Service stops on installation. </summary>
            Stop = 2,

            /// <summary> Deprecated. Reserved event. </summary>
            [Obsolete("Reserved value")]
            Reserved = 4,

            /// <summary> Service is deleted on installation. </summary>
            Delete = 8,

            /// <summary> Service starts on uninstallation. </summary>
            UninstallStart = 16,

            /// <summary> Service stops on uninstallation. </summary>
            UninstallStop = 32,

            /// <summary> Deprecate. Reserved event. </summary>
            [Obsolete("Reserved value")]
            UninstallReserved = 64,

            /// <summary> Service is deleted on uninstallation. </summary>
            UninstallDelete = 128,
        }

        /// <summary>
        /// Service start mode enumerator.
        /// </summary>
        public enum StartModeType
        {
            /// <summary> Start by boot type. </summary>
            Boot = 0,

            /// <summary> Start by system type. </summary>
            System,

            /// <summary> Start by auto type. </summary>
            Auto,

            /// <summary> Start by manual type. </summary>
            Manual,

            /// <summary> Start by disabled type. </summary>
            Disabled,

            /// <summary> Start by unknown type. </summary>
            Unknown,

            /// <summary> The snapshot gave no start mode. </summary>
            DoesNotExist
        }

        /// <summary>
        /// Start error control enumerator.
        /// </summary>
        public enum ErrorControlType
        {
            /// <summary> Ignore error type. </summary>
            Ignore = 0,

            /// <summary> Normal error type. </summary>
            Normal,

            /// <summary> Severe error type. </summary>
            Severe,

            /// <summary> Critical error type. </summary>
            Critical,

            /// <summary> Unknown error type. </summary>
            Unknown
        }

        public Service()
        {
            Event = ServiceControlEvent.Auto;
        }

        /// <summary>
        /// Gets or sets service type.
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets service display name
        /// </summary>
        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets service path.
        /// </summary>
        [XmlAttribute("pathName")]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets service start mode.
        /// </summary>
        [XmlAttribute("startMode")]
        public StartModeType StartMode { get; set; }

        /// <summary>
        /// Gets or sets user's name for service.
        /// </summary>
        [XmlAttribute("startName")]
        public string StartName { get; set; }

        /// <summary>
        /// Gets or sets service error control type.
        /// </summary>
        [XmlAttribute("errorControl")]
        public ErrorControlType ErrorControl { get; set; }

        /// <summary>
        /// Gets or sets service description.
        /// </summary>
        [XmlAttribute("description")]
        public string Description { get; set; }

        /// <summary>
        /// Could the service be paused.
        /// </summary>
        [XmlAttribute("acceptPause")]
        public bool AcceptPause { get; set; }

        /// <summary>
        /// Could the service be stopped.
        /// </summary>
        [XmlAttribute("acceptStop")]
        public bool AcceptStop { get; set; }

        /// <summary>
        /// Gets or sets service caption.
        /// </summary>
        [XmlAttribute("caption")]
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets service CreationClassName.
        /// </summary>
        [XmlAttribute("creationClassName")]
        public string CreationClassName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether service is started with ability to interact with desktop.
        /// </summary>
        [XmlAttribute("desktopInteract")]
        public bool DesktopInteract { get; set; }

        /// <summary>
        /// Gets or sets the service install date.
        /// </summary>
        [XmlAttribute("installDate")]
        public string InstallDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the service is started.
        /// </summary>
        [XmlAttribute("started")]
        public bool Started { get; set; }

        /// <summary>
        /// Gets or sets the service state.
        /// </summary>
        [XmlAttribute("state")]
        public string ServiceState { get; set; }

        /// <summary>
        /// Gets or sets service ID.
        /// </summary>
        /// <value>A unique service identificator.</value>
        [XmlAttribute("tagId")]
        public uint TagID { get; set; }

        /// <summary>
        /// Gets or sets service control event flags.
        /// </summary>
        /// <value>Very flags set for cpecific service control events.</value>
        [XmlAttribute("event")]
        public ServiceControlEvent Event { get; set; }

        /// <summary>
        /// Gets or sets a string list of dependencies the service depended on.
        /// </summary>
        [XmlAttribute("dependencies")]
        public string Dependencies { get; set; }

        /// <summary>
        /// Gets or sets service old path after migration process.
        /// </summary>
        [XmlAttribute("pathName1")]
        public string OldPath { get; set; }

        /// <summary>
        /// Gets or sets service start mode after migration process.
        /// </summary>
        [XmlAttribute("startMode1")]
        public string OldStartMode { get; set; }

        /// <summary>
        /// Gets or sets user's name for service after migration process.
        /// </summary>
        [XmlAttribute("startName1")]
        public string OldStartName { get; set; }
    }
}
