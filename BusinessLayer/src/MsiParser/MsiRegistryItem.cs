/*
 * Holds one registry entry read from an MSI package: its root, key, value name, value text and
 * owning component, plus an origin that records where the entry came from. Key, Name and Value are
 * fixed at construction. The Resolved counterparts stay settable so later code can fill them in.
 * FullPath joins a root abbreviation and the key with a backslash.
 */
namespace BusinessLayer.MsiParser
{
    public class MsiRegistryItem : Interfaces.IMsiRegistryItem
    {
        /// <summary>
        /// For entries from the registry table, the origin is built with RegistryTable as its
        /// source and the id as its only key.
        /// </summary>
        public MsiRegistryItem(string id, MSILayer.RegistryRoots root, string key, string name, string value, string component)
        {
            Origin = new MsiRegistryOrigin(RegistrySourceType.RegistryTable, id);
            Root = root;
            Key = key;
            Name = name;
            Value = value;
            ComponentId = component;
        }

        public MsiRegistryItem(MsiRegistryOrigin origin, MSILayer.RegistryRoots root, string key, string name, string value, string component)
        {
            Origin = origin;
            Root = root;
            Key = key;
            Name = name;
            Value = value;
            ComponentId = component;
        }

        public string FullPath
        {
            get
            {
                // RootToString is called with its default per-machine flag, so a UserRoot item
                // maps to HKLM; for example, Key Software\App yields HKLM\Software\App.
                return RootToString(Root) + "\\" + Key;
            }

        }

        public MSILayer.RegistryRoots Root { get; private set; }
        public string Key { get; private set; }
        public string ResolvedKey { get; set; }
        public string Name { get; private set; }
        public string ResolvedName { get; set; }
        public string Value { get; private set; }
        public string ResolvedValue { get; set; }
        public string ComponentId { get; private set; }
        public MsiRegistryOrigin Origin { get; private set; }

        private static string RootToString(MSILayer.RegistryRoots root, bool isPerMachineSetup = true)
        {
            switch (root)
            {
                // Any root outside the five handled values throws InvalidEnumArgumentException,
                // and FullPath therefore throws too.
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("root", (int)root, typeof(MSILayer.RegistryRoots));
                case MSILayer.RegistryRoots.UserRoot:
                    // UserRoot maps to HKCU only when the setup is not per-machine.
                    if (!isPerMachineSetup)
                        return "HKCU";

                    return "HKLM";

                case MSILayer.RegistryRoots.HKCR:
                    return "HKCR";
                case MSILayer.RegistryRoots.HKCU:
                    return "HKCU";
                case MSILayer.RegistryRoots.HKLM:
                    return "HKLM";
                case MSILayer.RegistryRoots.HKU:
                    return "HKU";

            }
        }
    }
}
