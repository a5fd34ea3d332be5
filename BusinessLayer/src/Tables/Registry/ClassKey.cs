using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Composite key of a Class record: CLSID, context and component, all three required non-null
    /// for hashing.
    /// </summary>
    class ClassKey : IEquatable<ClassKey>
    {
        private readonly string clsid;
        private readonly Identifier component;
        private readonly Identifier context;

        /// <summary>
        /// Gets CLSID registered for this record's component.
        /// </summary>
        public string Clsid { get { return clsid; } }

        public Identifier Component { get { return component; } }
        public Identifier Context { get { return context; } }


        /// <summary>
        /// Initializes a new instance of the <see cref="ClassKey"/> class.
        /// </summary>
        /// <param name="clsidGuid">The CLSID GUID.</param>
        /// <param name="contextId">The context identifier.</param>
        /// <param name="componentId">The component identifier.</param>
        public ClassKey(string clsidGuid, Identifier contextId, Identifier componentId)
        {
            clsid = clsidGuid;
            context = contextId;
            component = componentId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClassKey"/> class.
        /// </summary>
        /// <param name="record">The record.</param>
        public ClassKey(ClassRecord record)
        {
            clsid = record.CLSID;
            context = record.Context;
            component = record.Component_;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClassKey"/> class.
        /// </summary>
        /// <param name="id">Id of the referenced record as a string in format: "CLSID Context_ Component_".</param>
        public ClassKey(string id)
        {
            // Parts are split on single spaces, so none of the three values may contain a space; a
            // double space yields an empty part and fails the count.
            string[] pks = id.Split(' ');
            if (pks.Length != 3)
                throw new ArgumentException("ID should be in format \"clsid context component\"", "id");

            clsid = pks[0];
            context = new Identifier(pks[1], false);
            component = new Identifier(pks[2], false);
        }

        #region IEquatable<ClassKey> Members

        /// <summary>
        /// Equality is decided by comparing CLSID, context and component; a null other is not equal.
        /// </summary>
        public bool Equals(ClassKey other)
        {
            if (ReferenceEquals(other, null))
                return false;
            return clsid == other.clsid && object.Equals(context, other.context) && object.Equals(component, other.component);
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// XOR of the three part hashes; swapping context and component gives the same hash, but
        /// such keys do not compare equal.
        /// </summary>
        public override int GetHashCode()
        {
            return clsid.GetHashCode() ^ context.GetHashCode() ^ component.GetHashCode();
        }

        #endregion
    }
}
