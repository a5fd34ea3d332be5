using System;

namespace BusinessLayer.MsmPool.Exceptions
{
	/// <summary>
	/// throws when Msm Pool cache is corrupted
	/// </summary>
	public class MsmPoolCacheCorruptedException : Exception
	{
		/// <summary>
		/// Thrown when the Msm Pool cache is found corrupted; standard exception constructors.
		/// </summary>
		public MsmPoolCacheCorruptedException()
		{
		}

		public MsmPoolCacheCorruptedException(string message) : base(message)
		{
		}

		public MsmPoolCacheCorruptedException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
