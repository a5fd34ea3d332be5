/*
 * Caches facts about the running system: the OS version, the processor architecture, an XML
 * template loaded from Templates\msi_template.xml under the application base directory, and a list
 * of registry paths. Each property loads on first read. The OS version and system type come
 * together from WMI queries that SnapshotConfiguration supplies by name. The registry paths come
 * from the template, or from built-in Uninstall keys when the template yields none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using ZetaLongPaths;

namespace BusinessLayer.Common.Utils
{
    public static class SystemData
    {
        private static string _systemType;
        private static long _osVersion;
        private static XContainer _msiTemplate;
        private static List<string> _programPropertyPath;

        public static string SystemType
        {
            get
            {
                if (_systemType == null)
                    SetSystemData();
                return _systemType;
            }
            private set
            {
                _systemType = value;
            }
        }

        public static long OsVersion
        {
            get
            {
                // The check is on _systemType because SetSystemData fills both fields. Once a
                // system type exists, the version is not queried again.
                if (_systemType == null)
                    SetSystemData();
                return _osVersion;
            }
            private set
            {
                _osVersion = value;
            }
        }

        public static XContainer MsiTemplate
        {
            get
            {
                if (_msiTemplate == null)
                    SetMsiTemplate();
                return _msiTemplate;
            }
            set
            {
                _msiTemplate = value;
            }
        }

        public static List<string> ProgramPropertyPath
        {
            get
            {
                if (_programPropertyPath == null)
                    SetProgramPropertyPath();
                return _programPropertyPath;
            }
            set
            {
                _programPropertyPath = value;
            }
        }

        public static void SetProgramPropertyPath()
        {
            _programPropertyPath = new List<string>();
            // Reading MsiTemplate here loads the template file if it is not loaded yet.
            if (MsiTemplate != null)
            {
                IEnumerable<XElement> elements = MsiTemplate.Descendants("program_property");

                // The path attribute of each program_property element is stored in lower case.
                // Elements without that attribute are skipped.
                foreach (XAttribute xAttribute in elements.Select(path => path.Attribute("path"))
                    .Where(propertyPath => propertyPath != null))
                    _programPropertyPath.Add(xAttribute.Value.ToLower());
            }
            // On "x64" systems the Wow6432Node key is listed before the native key. Both are
            // lower-cased like the template paths.
            if (_programPropertyPath.Count == 0)
            {
                if (SystemType.Equals("x64"))
                    _programPropertyPath.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall".ToLower());

                _programPropertyPath.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall".ToLower());
            }
        }

        public static void SetMsiTemplate()
        {
            // The previous template element is detached from its document. If the file is then
            // missing, the field still refers to that detached element.
            if (_msiTemplate != null)
                _msiTemplate.Remove();

            string pathToTemplate = ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), "msi_template.xml");

            if (!ZlpIOHelper.FileExists(pathToTemplate))
                return;

            XDocument doc;
            using (var reader = new XmlTextReader(pathToTemplate))
            {
                // With no resolver, the reader fetches no external DTDs or entities.
                reader.XmlResolver = null;
                doc = XDocument.Load(reader, LoadOptions.None);
                reader.Close();
            }

            if (doc.Root != null) _msiTemplate = doc.Root;
        }

        private static void SetSystemData()
        {
            #region Set System type

            ManagementObjectSearcher searcher;
            // The query text is the Select of the entry named "WQLOperatingSystem". Without one,
            // the version defaults to 6.
            IEnumerable<SnapshotConfiguration.WmiSelect> wmiSelect = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo("WQLOperatingSystem") == 0);

            if (wmiSelect.Count() > 0)
            {
                searcher = new ManagementObjectSearcher(wmiSelect.FirstOrDefault().Select);
                // If several objects come back, the last one with a Version wins. If none has a
                // Version, the version stays 0.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj["Version"] != null)
                        OsVersion = OsVersionCalc(queryObj["Version"].ToString(), 6);
                }
            }
            else
                OsVersion = 6;


            wmiSelect = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo("WQLComputerSystem") == 0);

            if (wmiSelect.Count() > 0)
            {
                searcher = new ManagementObjectSearcher(wmiSelect.FirstOrDefault().Select);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The first three characters, lower-cased, form the type, e.g. "x64-based PC"
                    // gives "x64". A missing value gives "x86".
                    if (queryObj["SystemType"] == null)
                        _systemType = "x86";
                    else
                        _systemType = queryObj["SystemType"].ToString().Substring(0, 3).ToLower();
                }
            }
            else
                _systemType = "x86";
            #endregion
        }

        /// <summary>
        /// Быдлокод, но надо как-то определять версию ОС
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static long OsVersionCalc(string value, long defValue)
        {
            // Encodes the version as major × 256 + minor, e.g. "6.1.7601" gives 6 × 256 + 1 =
            // 1537. A missing minor counts as 0. A part that is not a number, or that lies outside
            // Int16, gives defValue.
            long result;
            var szVersion = value.Split('.');
            
            if (szVersion.Count() > 0)
            {
                var szMajor = szVersion[0];
                var szMinor = (szVersion.Count() > 1) ? szVersion[1] : "0";
                try
                {
                    result = Convert.ToInt16(szMajor) * 256 + Convert.ToInt16(szMinor);
                }
                catch (Exception)
                {
                    result = defValue;
                }

            }
            else
                result = defValue;

            return result;
        }
    }
}
