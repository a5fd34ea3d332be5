using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.NetConn
{
    /// <summary>
    /// Class describes connections and adapters in diff model.
    /// </summary>
    [XmlRoot("networkConnectionsAndAdapters")]
    public class NetworkConnectionsAndAdapters
    {
        public NetworkConnectionsAndAdapters()
        {
            Connections = new List<NetworkConnection>();
            Adapters = new List<NetworkAdapter>();
        }

        /// <summary>
        /// Gets or sets network connections list.
        /// </summary>
        [XmlElement("netConnection")]
        public List<NetworkConnection> Connections { get; set; }

        /// <summary>
        /// Gets or sets network adapters list.
        /// </summary>
        [XmlElement("netAdapter")]
        public List<NetworkAdapter> Adapters { get; set; }
    }
}
