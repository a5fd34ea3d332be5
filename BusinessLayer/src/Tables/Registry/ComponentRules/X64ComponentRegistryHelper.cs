/*
 * Moves registry records of a 64-bit source that still use the default component onto per-root
 * 64-bit components. Each record's root picks a component name, and the identifier derived from
 * that name decides whether a component must first be created under TARGETDIR with the
 * RegistryKeyPath and Win64 attributes.
 */
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.ComponentRules
{
    class X64ComponentRegistryHelper
    {
        public static void SetX64Component(Identifier component, IEnumerable<RegistryRecord> records)
        {
            if (!DB.IsSourceX64) return;
        }

        public static void SetDefaultRegistryComponents()
        {
            if (!DB.IsSourceX64) return;
            
            // Records under Wow6432Node are skipped, so only default-component keys outside the
            // 32-bit view are moved.
            var records = DB.Registry.Values
                .Where(reg => !reg.IsUnderWow6432Node && reg.Component_.Equals(RegistryBase.DefaultComponentId));
            
            foreach (var reg in records)
            {
                var comKey = GetRegistryComponentVirtualKey(reg);
                var comKeyId = RegistryBase.GetIdentifier(comKey);
                // Records with the same root produce the same identifier, so each component is
                // created once and reused.
                if (!DB.Component.ContainsKey(comKeyId))
                {
                    // The identifier returned by AddRecord replaces the derived one for the
                    // assignment below.
                    comKeyId = DB.Component.AddRecord(comKey, Identifier.TARGETDIR, reg.Registry);
                    var com = DB.Component[comKeyId];
                    com.Attributes |= ComponentAttributes.RegistryKeyPath;
                    com.Attributes |= ComponentAttributes.Win64;
                }
                
                reg.Component_ = comKeyId;
            }
        }

        private static string GetRegistryComponentVirtualKey(RegistryRecord reg)
        {
            // Any root other than HKCR or HKCU keeps this name, while HKCU takes its name from the
            // current profile.
            var result = "LocalMachine_x64";
            switch (reg.Root)
            {
                case RegistryRoots.HKCR:
                    result = "Classes_x64";
                    break;
                case RegistryRoots.HKCU:
                    result = ProfileConfiguration.CurrentProfile.UserPartX64ComponentName;
                    break;
            }
            return result;
        }
    }
}
