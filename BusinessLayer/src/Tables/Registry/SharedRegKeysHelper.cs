/*
 * Decides whether a registry key counts as shared, using the shared_keys_list in the MSI template,
 * and reads whether registry data is added as 64-bit. The constructor loads the list once.
 * IsShared then picks the longest configured prefix of the normalized key path and returns that
 * entry's flag, and it treats keys that no entry covers as shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Common.Utils;
using log4net;

namespace BusinessLayer.Tables.Registry
{
    class SharedRegKeysHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<SpecialKey> specialKeys = new List<SpecialKey>();

        public SharedRegKeysHelper()
        {
            Initialize();
        }

        public bool IsShared(string keyPath)
        {
            // Removing the \wow6432node\ segment lets a 32-bit view path match the same entries as
            // its 64-bit counterpart.
            string checkKey = keyPath.ToLowerInvariant().Replace(@"\wow6432node\", @"\");

            // Longest prefix wins: with entries ...\microsoft (shared) and ...\microsoft\windows
            // nt\currentversion (not shared), the key ...\windows nt\currentversion\fonts matches
            // both and gets false. Matching is on plain text, so an entry also covers any name
            // that merely starts with it.
            var specialKey = specialKeys.Where(key1 => checkKey.StartsWith(key1.Key, StringComparison.InvariantCultureIgnoreCase))
                .Select(key => new { key, len = key.Key.Length })
                .OrderByDescending(a => a.len)
                .Select(a => a.key)
                .FirstOrDefault();

            if (specialKey == null)
            {
                return true;
            }
            return specialKey.IsShared;
        }

        public bool AddAs64BitRegistry { get; private set; }

        /// <summary>
        /// Throws ApplicationException if SystemData.MsiTemplate has not been set, so the template
        /// must be loaded before construction. AddAs64BitRegistry stays true unless
        /// add_as_x64_registry parses as a boolean.
        /// </summary>
        private void Initialize()
        {
            var msiTemplate = SystemData.MsiTemplate;
            if (msiTemplate == null)
            {
                throw new ApplicationException("SystemData.MsiTemplate is not initialized");
            }

            //in msi_template we search for registry\shared_keys_list
            var listElement = msiTemplate.Element("registry") != null ? msiTemplate.Element("registry").Element("shared_keys_list") : null;

            if (listElement == null)
            {
                _log.Debug("There is no information about shared keys in msi_template.xml skipping all shared keys checks");
                AddAs64BitRegistry = true;
                return;
            }

            AddAs64BitRegistry = true;
            bool add64BitResult;
            if (listElement.Attribute("add_as_x64_registry") != null && bool.TryParse(listElement.Attribute("add_as_x64_registry").Value, out add64BitResult))
            {
                AddAs64BitRegistry = add64BitResult;
            }

            foreach (var keyElement in listElement.Elements("key"))
            {
                // Key elements without a shared attribute are ignored, and any shared value other
                // than true, in any letter case, counts as not shared.
                var sharedAttribute = keyElement.Attribute("shared");
                if (sharedAttribute != null)
                {
                    specialKeys.Add(new SpecialKey(keyElement.Value, sharedAttribute.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase)));
                }
            }
        }

        /// <summary>
        /// special keys like \microsoft\windows nt\currentversion and their subkeys should not be marked as shared
        /// as they mislead InstallShield when using reinstall mode and installation fails without error.
        /// </summary>
        public class SpecialKey
        {
            public SpecialKey(string key, bool isShared)
            {
                Key = key;
                IsShared = isShared;
            }
            public string Key { get; private set; }
            public bool IsShared { get; private set; }
        }
    }
}
