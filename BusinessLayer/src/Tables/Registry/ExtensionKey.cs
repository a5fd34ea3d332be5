using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Composite key of a Verb record: extension plus verb, both plain strings.
    /// </summary>
    class VerbKey : IEquatable<VerbKey>
    {       
        private readonly string extension;
        private readonly string verb;

        public string Extension { get { return extension; } }
        public string Verb { get { return verb; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerbKey"/> class.
        /// </summary>
        /// <param name="extensionId">The extension identifier.</param>
        /// <param name="verbId">The verb identifier.</param>
        public VerbKey(string extensionId, string verbId)
        {
            this.extension = extensionId;
            verb = verbId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerbKey"/> class.
        /// </summary>
        /// <param name="record">The record.</param>
        public VerbKey(VerbRecord record)
        {
            extension = record.Extension_;
            verb = record.Verb;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerbKey"/> class.
        /// </summary>
        /// <param name="id">Id of the referenced record as a string in format: "Extension Verb".</param>
        public VerbKey(string id)
        {
            // Exactly two space-separated parts are accepted; a verb or extension containing a
            // space cannot be parsed back from this form.
            string[] pks = id.Split(' ');
            if (pks.Length != 2)
                throw new ArgumentException("ID should be in format \"Extension Verb\"", "id");

            extension = pks[0];
            verb = pks[1];
        }
        #region IEquatable<VerbKey> Members

        /// <summary>
        /// Gets a value indicating whether this instance and a specified VerbKey object represent the same verb.
        /// </summary>
        /// <param name="other">A object to compare to this instance.</param>
        /// <returns>
        /// 	<c>true</c> if <paramref name="other"/> represents the same object as this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(VerbKey other)
        {
            // Equality compares extension and verb; other must not be null.
            return extension == other.extension && verb == other.verb;
        }
        #endregion

        #region Object overrides

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // XOR is symmetric, so extension "a" with verb "b" hashes the same as extension "b"
            // with verb "a", but the two do not compare equal.
            return extension.GetHashCode() ^ verb.GetHashCode();
        }
        #endregion
    }
    /// <summary>
    /// Composite key of a TypeLib record: library id, component and language.
    /// </summary>
    class TypeLibKey : IEquatable<TypeLibKey>
    {
        private readonly string libid;
        private readonly Identifier component;
        private readonly string language;

        /// <summary>
        /// Gets the type library ID registered for this record's component.
        /// </summary>
        public string LibId { get { return libid; } }

        public Identifier Component { get { return component; } }
        public string Language { get { return language; } }


        /// <summary>
        /// Initializes a new instance of the <see cref="TypeLibKey"/> class.
        /// </summary>
        /// <param name="libidGuid">The type library GUID.</param>
        /// <param name="languageId">The language.</param>
        /// <param name="componentId">The component identifier.</param>
        public TypeLibKey(string libidGuid, string languageId, Identifier componentId) {
            // Argument order here is libid, language, component, while the string form below is
            // libid, component, language.
            libid = libidGuid;
            language = languageId;
            component = componentId;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TypeLibKey"/> class.
        /// </summary>
        /// <param name="record">The record.</param>
        public TypeLibKey(TypeLibRecord record)
        {
            libid = record.LibID;
            language = record.Language;
            component = record.Component_;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeLibKey"/> class.
        /// </summary>
        /// <param name="id">Id of the referenced record as a string in format: "LibId Component_ Language".</param>
        public TypeLibKey(string id)
        {
            // String form is "LibId Component Language", a different order from the record-based
            // constructor parameters; keep both in step when changing either.
            string[] pks = id.Split(' ');
            if (pks.Length != 3)
                throw new ArgumentException("ID should be in format \"LibId Component Language\"", "id");

            libid = pks[0];
            component = new Identifier(pks[1], false);
            language = pks[2];
        }
        #region IEquatable<TypeLibKey> Members

        /// <summary>
        /// Gets a value indicating whether this instance and a specified TypeLibKey object represent the same registry key.
        /// </summary>
        /// <param name="other">A object to compare to this instance.</param>
        /// <returns>
        /// 	<c>true</c> if <paramref name="other"/> represents the same object as this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(TypeLibKey other)
        {
            // Equality compares library id, language and component; other must not be null.
            return libid == other.libid && language == other.language && component == other.component;
        }
        #endregion
        #region Object overrides

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // All three fields must be non-null for hashing; because the combination is XOR, the
            // order of parts does not affect the result.
            return libid.GetHashCode() ^ component.GetHashCode() ^ language.GetHashCode();
        }
        #endregion
    }
    /// <summary>
    /// Composite key of an Extension record: extension text plus component identifier.
    /// </summary>
    class ExtensionKey : IEquatable<ExtensionKey>
    {
        private readonly string extension;
        private readonly Identifier component;
        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionKey"/> class.
        /// </summary>
        /// <param name="extensionId">The extension.</param>
        /// <param name="componentId">The component identifier.</param>
        public ExtensionKey(string extensionId, Identifier componentId)
        {
            extension = extensionId;
            component = componentId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionKey"/> class.
        /// </summary>
        /// <param name="record">The extension registry record.</param>
        public ExtensionKey(ExtensionRecord record)
        {
            extension = record.Extension;
            component = record.Component_;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtensionKey"/> class.
        /// </summary>
        /// <param name="id">Id of the referenced record as a string in format: "Extension_ Component_".</param>
        public ExtensionKey(string id)
        {
            // Exactly two space-separated parts are accepted, so the extension text must not
            // contain a space.
            string[] pks = id.Split(' ');
            if (pks.Length != 2)
                throw new ArgumentException("ID should be in format \"extension component\"", "id");

            extension = pks[0];
            component = new Identifier(pks[1], false);
        }
        public string Extension { get { return extension; } }
        public Identifier Component { get { return component; } }
        #region IEquatable<ExtensionKey> Members

        /// <summary>
        /// Gets a value indicating whether this instance and a specified ExtensionKey object represent the same component.
        /// </summary>
        /// <param name="other">A object to compare to this instance.</param>
        /// <returns>
        /// 	<c>true</c> if <paramref name="other"/> represents the same object as this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(ExtensionKey other)
        {
            // Equality compares extension and component; other must not be null.
            return extension == other.extension && component == other.component;
        }
        #endregion

        #region Object overrides

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // Both fields must be non-null, otherwise hashing throws NullReferenceException.
            return extension.GetHashCode() ^ component.GetHashCode();
        }
        #endregion
    }
}
