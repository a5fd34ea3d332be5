using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
	/// <summary>
	/// Composite key of an ODBC data source attribute: data source identifier plus attribute name.
	/// </summary>
	class ODBCSourceAttributeKey : IEquatable<ODBCSourceAttributeKey>
	{
		private readonly Identifier dataSource;
		private readonly string attribute;
		
		public Identifier DataSource { get { return dataSource; } }
		public string Attribute { get { return attribute; } }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ODBCSourceAttributeKey"/> class.
		/// </summary>
		/// <param name="dataSourceId">The data source identifier.</param>
		/// <param name="attribute">The attribute.</param>
		public ODBCSourceAttributeKey(Identifier dataSourceId, string attribute)
		{
			this.dataSource = dataSourceId;
			this.attribute = attribute;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ODBCSourceAttributeKey"/> class.
		/// </summary>
		/// <param name="record">The record.</param>
		public ODBCSourceAttributeKey(ODBCSourceAttributeRecord record)
		{
			dataSource = record.DataSource_;
			attribute = record.Attribute;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ODBCSourceAttributeKey"/> class.
		/// </summary>
		/// <param name="id">Id of the referenced record as a string in format: "DataSource Attribute".</param>
		public ODBCSourceAttributeKey(string id)
		{
			// Exactly two space-separated parts are accepted, so neither part may contain a space.
			string[] pks = id.Split(' ');
			if (pks.Length != 2)
				throw new ArgumentException("ID should be in format \"DataSource Attribute\"", "id");
			
			this.dataSource = (Identifier)pks[0];
			attribute = pks[1];
		}
		#region IEquatable<ODBCSourceAttributeKey> Members

		/// <summary>
		/// Gets a value indicating whether this instance and a specified ODBCSourceAttributeKey object represent the same component.
		/// </summary>
		/// <param name="other">A object to compare to this instance.</param>
		/// <returns>
		/// 	<c>true</c> if <paramref name="other"/> represents the same object as this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(ODBCSourceAttributeKey other)
		{
			// Equality compares data source and attribute; other must not be null.
			return object.Equals(this.dataSource, other.dataSource) && string.Equals(this.attribute, other.attribute);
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
			return dataSource.GetHashCode() ^ attribute.GetHashCode();
		}
		#endregion
	}
}
