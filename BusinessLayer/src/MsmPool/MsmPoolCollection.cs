/*
 * Combines several module pools, one per configured path, behind a single interface. Load rebuilds
 * the pool list from the paths and invalidates the cached module list. Msms and the Find methods
 * then query every loaded pool in path order and concatenate the results, keeping any duplicates.
 * Each path's pool database is the msm_db.xml file inside that folder.
 */
using System.Collections.Generic;
using System.Reflection;
using BusinessLayer.Common.Messaging;
using BusinessLayer.MsmPool.Exceptions;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;
using log4net;

namespace BusinessLayer.MsmPool
{
    public class MsmPoolCollection : IMsmPoolCollection
    {
        private const string Msmdbname = "msm_db.xml";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<IMsmPool> pools;
        private readonly List<string> poolsPaths;
        private readonly MachineConfiguration machineConfiguration;
        /// <summary>
        /// Flattened module list; null means it must be rebuilt from the pools on the next read.
        /// </summary>
        private List<IMsmItem> msms;

        public MsmPoolCollection(List<string> paths, MachineConfiguration machineConfig)
        {
            pools = new List<IMsmPool>();
            poolsPaths = paths;
            machineConfiguration = machineConfig;
        }

        #region IMsmPoolCollection Members

        /// <summary>
        /// Built on the first read after Load. Changes made afterwards through the live Pools list
        /// are not reflected until Load runs again.
        /// </summary>
        public List<IMsmItem> Msms
        {
            get
            {
                if (msms == null)
                {
                    msms = new List<IMsmItem>();
                    foreach (IMsmPool msmPool in pools)
                        msms.AddRange(msmPool.Msms);
                }
                return msms;
            }
        }

        public List<IMsmPool> Pools
        {
            get { return pools; }
        }

        /// <summary>
        /// Each pool is searched in turn, so matches appear grouped by pool in path order.
        /// </summary>
        public List<IFileItem> FindFiles(System.Predicate<IFileItem> predicate)
        {
            List<IFileItem> result = new List<IFileItem>();
            foreach (IMsmPool msmPool in pools)
                result.AddRange(msmPool.FindFiles(predicate));
            return result;
        }

        public List<IFileItem> FindFiles(string fullPath)
        {
            List<IFileItem> result = new List<IFileItem>();
            foreach (IMsmPool msmPool in pools)
                result.AddRange(msmPool.FindFiles(fullPath));
            return result;
        }

        public List<IRegistryItem> FindRegistries(System.Predicate<IRegistryItem> predicate)
        {
            List<IRegistryItem> result = new List<IRegistryItem>();
            foreach (IMsmPool msmPool in pools)
                result.AddRange(msmPool.FindRegistries(predicate));
            return result;
        }

        public List<IRegistryItem> FindRegistries(string fullPath)
        {
            List<IRegistryItem> result = new List<IRegistryItem>();
            foreach (IMsmPool msmPool in pools)
                result.AddRange(msmPool.FindRegistries(fullPath));
            return result;
        }

        /// <summary>
        /// Clears the previous pools first, so reloading does not duplicate them. Exception types
        /// other than the two caught here propagate and stop the loop, keeping the pools already
        /// added.
        /// </summary>
        public void Load()
        {
            pools.Clear();
            foreach (string poolpath in poolsPaths)
            {
                // For example, "D:\Pool\" gives "D:\Pool\msm_db.xml"; trimming avoids a doubled
                // separator.
                string configPath = poolpath.TrimEnd('\\') + "\\" + Msmdbname;
                MsmPool msmPool = new MsmPool(poolpath, configPath, machineConfiguration.CustomDirectories);
                try
                {
                    msmPool.Load();
                    // A pool that loads but has no modules is only logged and left out.
                    if (msmPool.Msms.Count == 0)
                        Log.WarnFormat(Messages.GetText("MSMPOOL_EMPTY"), poolpath);
                    else
                        pools.Add(msmPool);
                }
                catch (MsmPoolCorruptedException)
                {
                    // A corrupted pool is logged and left out entirely.
                    Log.WarnFormat(Messages.GetText("MSMPOOL_CORRUPTED"), poolpath);
                }
                catch (MsmPoolCacheCorruptedException )
                {
                    // A corrupted cache is only a warning: the pool is still kept, with whatever
                    // Load managed to read.
                    Log.WarnFormat(Messages.GetText("MSMPOOLCACHE_CORRUPTED"), poolpath);
                    pools.Add(msmPool);
                }
            }
            // Forces Msms to rebuild from the new pool list.
            msms = null;
        }

        #endregion
    }
}
