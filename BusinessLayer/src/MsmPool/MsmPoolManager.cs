/*
 * Creates a module pool and loads it at once, so callers receive a ready pool.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer.MsmPool
{
    public static class MsmPoolManager
    {
        #region Static Methods

        public static MsmPool GetMsmPool(String msmPoolPath, String msmPoolCache, List<MachineDirectory> machineSpecificDirectories)
        {
            var result = new MsmPool(msmPoolPath, msmPoolCache, machineSpecificDirectories);
            result.Load();

            return result;
        }

        /// <summary>
        /// Same as the overload above, with String.Empty passed as the cache path.
        /// </summary>
        public static MsmPool GetMsmPool(String msmPoolPath, List<MachineDirectory> machineSpecificDirectories)
        {
            return GetMsmPool(msmPoolPath, String.Empty, machineSpecificDirectories);
        }

        #endregion
    }
}
