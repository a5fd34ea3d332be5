using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.NetConn
{
    /// <summary>
    /// Represent network adapter settings in diff model.
    /// </summary>
    [XmlRoot("netAdapter")]
    public class NetworkAdapter : BasicItem
    {
        /// <summary>
        /// Gets or sets adapter presentation in Mac format.
        /// </summary>
        [XmlAttribute("mac")]
        public string Mac { get; set; }

        /// <summary>
        /// Gets or sets adapter PNP CD.
        /// </summary>
        /// <remarks>
        /// Plug-n-Play device CD.
        /// Gives an ability to identify PnPEntity device.
        /// </remarks>
        [XmlAttribute("pnpDeviceId")]
        public string PnpDeviceId { get; set; }

        /// <summary>
        /// Gets or sets adapter production name.
        /// </summary>
        [XmlAttribute("productName")]
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets adapter service Name.
        /// </summary>
        [XmlAttribute("serviceName")]
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets adapter GUID.
        /// </summary>
        /// <remarks>
        /// Visible ever. Not defined for not connected, deleted etc. Matches with SettingId. 
        /// </remarks>
        [XmlAttribute("GUID")]
        public string GuidString { get; set; }

        /// <summary>
        /// Gets or sets adapter GUID.
        /// </summary>
        [XmlIgnore]
        public System.Guid Guid
        {
            get
            {
                System.Guid guid = System.Guid.Empty;
                if (!string.IsNullOrEmpty(this.GuidString))
                {
                    System.Guid.TryParse(this.GuidString, out guid);
                }

                return guid;
            }

            set
            {
                this.GuidString = value.ToString().ToUpper();
            }
        }

        /// <summary>
        /// Gets or sets adapter creation class name.
        /// </summary>
        /// <remarks>Equals 'Win32_NetworkAdapter' always.</remarks>
        [XmlAttribute("creationClassName")]
        public string CreationClassName { get; set; }

        /// <summary>
        /// Gets or sets adapter index from WMI.
        /// </summary>
        /// <remarks>
        /// Class instance new property on the host computer. Unique.
        /// Works for enabled/disabled/not activated network adapters.
        /// </remarks>
        [XmlAttribute("index")]
        public uint Index { get; set; }

        /// <summary>
        /// Gets or sets adapter description from WMI.
        /// </summary>
        [XmlAttribute("description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets adapter interface index.
        /// </summary>
        /// <remarks>
        /// Only defined for kernel-level network adapter internet protocol (IP) interfaces,
        /// Service implementations, and miniport network adapter drivers.
        /// </remarks>
        [XmlAttribute("interfaceIndex")]
        public string InterfaceIndex { get; set; }

        /// <summary>
        /// Gets or sets adapter full name (WMI2).
        /// </summary>
        [XmlAttribute("nameFull")]
        public string FullName { get; set; }

        /// <summary>
        /// Gets or sets adapter connection GUID.
        /// </summary>
        /// <remarks>Attribute 'netConnectionID'. Equals to Guid for connected adapter.</remarks>
        [XmlAttribute("netConnectionID")]
        public string NetConnectionID { get; set; }
    }
}
