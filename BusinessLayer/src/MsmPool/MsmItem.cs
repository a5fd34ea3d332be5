/*
 * Plain data record for one pool module: its package code GUID, name, size, last write time and
 * owning pool.
 */
using System;
using BusinessLayer.MsmPool.Exceptions;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
	public class MsmItem : IMsmItem
	{
		#region Properties

		public Guid PackageCode { get; set; }
		public string Name { get; set; }
		public long Size { get; set; }
		public DateTime LastWriteTime { get; set; }
		public IMsmPool Pool { get; set; }

		#endregion
	}
}
