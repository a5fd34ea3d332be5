using System;

namespace BusinessLayer.MsmPool.Exceptions
{
	/// <summary>
	/// Throws when database doesn't contain records
	/// </summary>
	public class MsmPoolCorruptedException : Exception
	{
		/// <summary>
		/// Thrown when the pool database has no records; standard exception constructors.
		/// </summary>
		public MsmPoolCorruptedException()
		{
		}

		public MsmPoolCorruptedException(string message) : base(message)
		{
		}

		public MsmPoolCorruptedException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
