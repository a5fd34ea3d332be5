/*
 * Pool membership for an item: the Guids of its msms and its IMsmPool.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.MsmPool.Interfaces
{
    public interface IMsmPoolItem
    {
        List<Guid> Msms { get; set; }

        IMsmPool Pool { get; set; }
    }
}
