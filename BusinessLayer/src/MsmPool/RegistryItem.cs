/*
 * Base for registry keys and values held in a module pool. It keeps the full path, the modules
 * that contain the item, its parent key and its owning pool. Key and RootKey are derived lazily
 * from FullPath and cached on first read.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.MsmPool.Interfaces;
using MSILayer;

namespace BusinessLayer.MsmPool
{
    public abstract class RegistryItem : IRegistryItem
    {

        protected RegistryItem()
        {
            Msms = new List<Guid>();
        }

        #region IRegistryItem Members

        public List<Guid> Msms { get; set; }

        /// <summary>
        /// Unless set explicitly, the key is the path after the first separator.
        /// "HKLM\Software\Vendor" gives "Software\Vendor", and a path with no separator is returned
        /// whole. The cached value is not refreshed if FullPath changes later.
        /// </summary>
        public string Key
        {
            get
            {
                if (string.IsNullOrEmpty(key))
                {
                    int pos = FullPath.IndexOf('\\');
                    if (pos != -1)
                        key = FullPath.Substring(pos + 1, FullPath.Length - pos - 1);
                    else
                        key = FullPath;
                }
                return key;
            }
            set
            {
                key = value;
            }
        }

        public string FullPath { get; set; }

        /// <summary>
        /// Maps the first path segment, short or long form in any case, to a root. For example,
        /// "HKEY_CURRENT_USER\..." gives HKCU. Only a recognised root is cached.
        /// </summary>
        public RegistryRoots RootKey
        {
            get
            {
                if (!isRootKeyCalculated)
                {
                    var split = FullPath.Split('\\');
                    var root = split[0].ToLowerInvariant();
                    if (root.Equals("hklm", StringComparison.InvariantCultureIgnoreCase) ||
                        root.Equals("hkey_local_machine", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isRootKeyCalculated = true;
                        rootKey = RegistryRoots.HKLM;
                        return rootKey;
                    }
                    if (root.Equals("hkcu", StringComparison.InvariantCultureIgnoreCase) ||
                        root.Equals("hkey_current_user", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isRootKeyCalculated = true;
                        rootKey = RegistryRoots.HKCU;
                        return rootKey;
                    }
                    if (root.Equals("hkcr", StringComparison.InvariantCultureIgnoreCase) ||
                        root.Equals("hkey_classes_root", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isRootKeyCalculated = true;
                        rootKey = RegistryRoots.HKCR;
                        return rootKey;
                    }
                    if (root.Equals("hku", StringComparison.InvariantCultureIgnoreCase) ||
                        root.Equals("hkey_users", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isRootKeyCalculated = true;
                        rootKey = RegistryRoots.HKU;
                        return rootKey;
                    }
                    // An unrecognised root is not cached, so every later read throws again.
                    throw new ArgumentException("Wrong root key name");
                }
                return rootKey;
            }
        }

        public IRegistryKeyItem Parrent { get; set; }

        public bool HasParrent
        {
            get { return Parrent != null; }
        }

        public IMsmPool Pool { get; set; }

        private bool isRootKeyCalculated;

        private RegistryRoots rootKey;

        private string key;
        #endregion
    }
}
