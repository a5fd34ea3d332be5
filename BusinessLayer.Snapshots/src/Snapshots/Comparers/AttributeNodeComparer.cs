using System.Collections.Generic;
using System.Xml.Linq;
using System;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
    /// <summary>
    /// Defines methods to support the equality comparison of nodes by a list of attributes.
    /// Two nodes count as unchanged when every attribute of the list has the same value in both.
    /// </summary>
    internal class AttributeNodeComparer : IEqualityComparer<XElement>
    {
        private readonly string[] comparedAttributes;

        protected AttributeNodeComparer(params string[] comparedAttributes)
        {
            this.comparedAttributes = comparedAttributes;
        }

        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first  object to compare.</param>
        /// <param name="y">The second  object to compare.</param>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(XElement x, XElement y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            // A missing attribute reads as an empty string on both sides. String == is ordinal and
            // case-sensitive.
            foreach (var attributeName in comparedAttributes)
            {
                string value1 = x.Attribute(attributeName) != null ? x.Attribute(attributeName).Value : "";
                string value2 = y.Attribute(attributeName) != null ? y.Attribute(attributeName).Value : "";
                if (value1 != value2)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a hash code for the specified node.
        /// </summary>
        /// <param name="obj">The node for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns>
        public int GetHashCode(XElement obj)
        {
            // A null node hashes to 0 instead of throwing.
            if (Object.ReferenceEquals(obj, null)) return 0;

            // Every non-null node must carry an id attribute, or this throws
            // NullReferenceException.
            return obj.Attribute("id").Value.GetHashCode();
        }
    }

    /// <summary>
    /// A file counts as unchanged when its size and its last write time ("md", written with
    /// SnapshotManager.LastWriteFormat) are the same in both snapshots; the content is not read.
    /// </summary>
    internal class FileNodeComparer : AttributeNodeComparer
    {
        public FileNodeComparer() : base("size", "md") { }
    }

    /// <summary>
    /// A mapped network drive counts as unchanged when it still points to the same remote location.
    /// </summary>
    internal class MappedNetworkDriveNodeComparer : AttributeNodeComparer
    {
        public MappedNetworkDriveNodeComparer() : base("location") { }
    }

    /// <summary>
    /// A network adapter counts as unchanged when its MAC address, product, service and connection
    /// name are the same; indexes that Windows may renumber are not compared.
    /// </summary>
    internal class NetworkAdapterNodeComparer : AttributeNodeComparer
    {
        public NetworkAdapterNodeComparer() : base("mac", "productName", "serviceName", "netConnectionID") { }
    }

    /// <summary>
    /// A network connection counts as unchanged when its remote path, resource type and persistence
    /// are the same.
    /// </summary>
    internal class NetworkConnectionNodeComparer : AttributeNodeComparer
    {
        public NetworkConnectionNodeComparer() : base("remotePath", "resourceType", "persistent") { }
    }

    /// <summary>
    /// A printer driver counts as unchanged when its driver, configuration, data and dependent files
    /// and its print monitor are the same.
    /// </summary>
    internal class PrinterDriverNodeComparer : AttributeNodeComparer
    {
        public PrinterDriverNodeComparer() : base("driverPath", "configFile", "dataFile", "dependentFiles", "monitorName") { }
    }

    /// <summary>
    /// A printer counts as unchanged when its driver, port, print processor and share name are the
    /// same; which printer is the default is not compared.
    /// </summary>
    internal class PrinterNodeComparer : AttributeNodeComparer
    {
        public PrinterNodeComparer() : base("driverName", "portName", "printProcessor", "shareName") { }
    }
}
