/*
 * Msm entry record: package code, name, size, last write time and a settable IMsmPool reference.
 */
using System;

namespace BusinessLayer.MsmPool.Interfaces
{
    public interface IMsmItem
    {
        Guid PackageCode { get; set; }

        string Name { get; set; }

        long Size { get; set; }

        DateTime LastWriteTime { get; set; }

        IMsmPool Pool { get; set; }
    }
}
