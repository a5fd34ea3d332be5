using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.NetConn
{
    /// <summary>
    /// Represent network connection in diff model.
    /// </summary>
    [XmlRoot("netConnection")]
    public class NetworkConnection : BasicItem
    {
        /// <summary>
        /// Gets or sets a value indicating whether connection is persistent.
        /// Persistent connection is better known as reconnectable.
        /// </summary>
        [XmlAttribute("persistent")]
        public bool Persistent { get; set; }

        /// <summary>
        /// Gets or sets remote path of the shaded resource.
        /// </summary>
        [XmlAttribute("remotePath")]
        public string RemotePath { get; set; }

        /// <summary>
        /// Gets or sets resource type.
        /// </summary>
        /// <remarks>Resource type (disk or print share)</remarks>
        [XmlAttribute("resourceType")]
        public string ResourceType { get; set; }
    }
}
