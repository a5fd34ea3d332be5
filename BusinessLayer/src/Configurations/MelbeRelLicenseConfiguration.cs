using System.Globalization;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// The address of the licence server (CoreSvc) that the licence server window asks. It is kept
    /// per user, beside the per-user settings, in the same appSettings layout.
    /// </summary>
    public static class MelbeRelLicenseConfiguration
    {
        private const string ConfigName = "MelbeRelLicense.config";

        static MelbeRelLicenseConfiguration()
        {
            Load();
        }

        /// <summary>
        /// Host name or address of the licence server; null or empty when none is set.
        /// </summary>
        public static string CoreServer { get; set; }

        /// <summary>
        /// Port of the licence server; null when none is set.
        /// </summary>
        public static int? CoreServerPort { get; set; }

        private static string ConfigPath
        {
            get { return ZlpPathHelper.Combine(GeneralConfiguration.PerUserStorage, ConfigName); }
        }

        /// <summary>
        /// Writes the address and the port to the per-user file, replacing what it held. A value
        /// that is not set is written as empty and read back as not set.
        /// </summary>
        public static void Save()
        {
            var settingsFile = new XDocument(
                new XElement("configuration",
                    new XElement("appSettings",
                        new XElement("add", new XAttribute("key", "CoreServer"), new XAttribute("value", CoreServer ?? string.Empty)),
                        new XElement("add", new XAttribute("key", "CoreServerPort"),
                            new XAttribute("value", CoreServerPort.HasValue ? CoreServerPort.Value.ToString(CultureInfo.InvariantCulture) : string.Empty)))));

            if (!ZlpIOHelper.DirectoryExists(GeneralConfiguration.PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(GeneralConfiguration.PerUserStorage);
            }

            settingsFile.Save(ConfigPath);
        }

        /// <summary>
        /// Reads the address and the port from the per-user file; without the file both stay not
        /// set.
        /// </summary>
        private static void Load()
        {
            if (!ZlpIOHelper.FileExists(ConfigPath))
            {
                return;
            }

            var settingsFile = XDocument.Load(ConfigPath);
            XElement configurationElement = settingsFile.Root == null ? null : settingsFile.Root.Element("appSettings");
            if (configurationElement == null) return;

            foreach (var element in configurationElement.Elements("add"))
            {
                var key = element.Attribute("key");
                var value = element.Attribute("value");
                if (key == null || value == null || string.IsNullOrEmpty(value.Value)) continue;

                switch (key.Value)
                {
                    case "CoreServer":
                        CoreServer = value.Value;
                        break;
                    case "CoreServerPort":
                        int port;
                        if (int.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                        {
                            CoreServerPort = port;
                        }
                        break;
                }
            }
        }
    }
}
