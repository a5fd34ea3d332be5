/*
 * Reads an MSI log file and collects every line of the form "Property(S): NAME = value" or
 * "Property(C): NAME = value" into a dictionary. IsIncludePropertyMst then decides whether a
 * property belongs in a transform. A property is left out when its name or value matches a vendor
 * exclusion regex, or when its value points into a known custom directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BusinessLayer.Configurations;
using log4net;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace BusinessLayer.Utils
{
    public static class MsiLogParser
    {

        /// <summary>
        /// Matches whole lines case-insensitively. "Property(C): INSTALLDIR = C:\App\" yields name
        /// INSTALLDIR and value "C:\App\". The name is made of word characters only, and the value
        /// is the rest of the line.
        /// </summary>
        static readonly Regex rxProperty = new Regex(@"^Property\([SC]\): (?<name>\w+) = (?<value>.*)$", RegexOptions.Compiled

                                                                                            | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static Dictionary<string, string> GetMsiProperties(string logFilePath)
        {
            var msiProperies = new Dictionary<string, string>();

            try
            {
                // The file is opened through the long-path helper for reading only, and other
                // readers can share it.
                var fileHandle = ZlpIOHelper.CreateFileHandle(logFilePath, CreationDisposition.OpenExisting,  ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read);

                using (FileStream stream = new FileStream(fileHandle, System.IO.FileAccess.Read))
                    using (StreamReader reader = new StreamReader(stream, true))
                    {
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();
                            if (line == null)
                                break;

                            if (rxProperty.IsMatch(line))
                            {
                                Match match = rxProperty.Match(line);

                                string name = match.Groups["name"].Value;
                                string value = match.Groups["value"].Value;

                                // S and C lines share one key, so the last occurrence in the log
                                // sets the stored value.
                                if (msiProperies.ContainsKey(name))
                                    msiProperies[name] = value;
                                else
                                    msiProperies.Add(name, value);
                            }
                        }
                        reader.Close();
                    }
            }
            catch (Exception e)
            {
                // Any failure is logged and the dictionary is returned with the properties read so
                // far, so a partly read log still gives results.
                log.Error(e.Message);                  
                return msiProperies;
            }
            return msiProperies;
        }
    
        /// <summary>
        /// A name matching a Name-type vendor regex, or a value matching a Value-type one, excludes
        /// the property at once.
        /// </summary>
        public static bool IsIncludePropertyMst(string propertyName, string propertyValue, bool useMachineConfig = true)
        {
            if (GeneralConfiguration.MSITemplate.IsVendorProperty(propertyName, MsiTemplate.VendorRegexType.Name)
                || GeneralConfiguration.MSITemplate.IsVendorProperty(propertyValue, MsiTemplate.VendorRegexType.Value))
                return false;
            
            // Uses the current machine's directories unless useMachineConfig is false and a diff
            // file model is loaded; in that case the directories stored in that model are used.
            var customPaths = useMachineConfig || GeneralConfiguration.DiffFileModel == null ? GeneralConfiguration.CurrentMachineCustomDirectories : GeneralConfiguration.DiffFileModel.MachineConfig.CustomDirectories;
            // The value loses its trailing backslashes and is then searched for each FullPath,
            // case-sensitively. Value "C:\Data\App\" with FullPath "C:\Data" is excluded.
            return !customPaths.Any(x => propertyValue.TrimEnd('\\').Contains(x.FullPath));
        }
    }
}
