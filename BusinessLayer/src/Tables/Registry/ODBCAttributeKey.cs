using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
	/// <summary>
	/// Composite key of an ODBC driver attribute: driver identifier plus attribute name.
	/// </summary>
	class ODBCAttributeKey : IEquatable<ODBCAttributeKey>
	{
		private readonly Identifier driver;
		private readonly string attribute;
		
		public Identifier Driver { get { return driver; } }
		public string Attribute { get { return attribute; } }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ODBCAttributeKey"/> class.
		/// </summary>
		/// <param name="driverId">The driver identifier.</param>
		/// <param name="attribute">The attribute.</param>
		public ODBCAttributeKey(Identifier driverId, string attribute)
		{
			this.driver = driverId;
			this.attribute = attribute;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ODBCAttributeKey"/> class.
		/// </summary>
		/// <param name="record">The record.</param>
		public ODBCAttributeKey(ODBCAttributeRecord record)
		{
			driver = record.Driver_;
			attribute = record.Attribute;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ODBCAttributeKey"/> class.
		/// </summary>
		/// <param name="id">Id of the referenced record as a string in format: "Driver Attribute".</param>
		public ODBCAttributeKey(string id)
		{
			// Exactly two space-separated parts are accepted, so neither part may contain a space.
			string[] pks = id.Split(' ');
			if (pks.Length != 2)
				throw new ArgumentException("ID should be in format \"Driver Attribute\"", "id");
			
			this.driver = (Identifier)pks[0];
			attribute = pks[1];
		}
		#region IEquatable<ODBCAttributeKey> Members

		/// <summary>
		/// Gets a value indicating whether this instance and a specified ODBCAttributeKey object represent the same component.
		/// </summary>
		/// <param name="other">A object to compare to this instance.</param>
		/// <returns>
		/// 	<c>true</c> if <paramref name="other"/> represents the same object as this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(ODBCAttributeKey other)
		{
			// Equality compares driver and attribute; other must not be null.
			return object.Equals(this.driver, other.driver) && string.Equals(this.attribute, other.attribute);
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
			return driver.GetHashCode() ^ attribute.GetHashCode();
		}
		#endregion
	}
}
