/*
 * Turns a captured Windows service into a row of the MSI ServiceInstall table. AddRecord(string)
 * reads the service's values from the HKLM Services key in the captured registry table, while the
 * longer AddRecord overload takes them as arguments and searches for the component that owns the
 * service file; both mark the service's registry rows for removal. The static properties read
 * shared static state (KeyRecords, ImagePathRecord, FromName, ServiceRegistryKey), which
 * AddRecord(string) sets, so they refer to whichever service that call named last. Fill pushes
 * edits from the diff model back into those registry rows, and Parse loads an existing
 * ServiceInstall table from a parsed MSI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Services
{
    /// <summary>
    /// Per-service state lives in static fields, so each AddRecord(string) call replaces what the
    /// previous one left, and one service is handled at a time.
    /// </summary>
    internal class ServiceInstallBase : IdentifierTable<ServiceInstallRecord>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        /// A deferred LINQ query, not a list: each enumeration rescans DB.Registry and reads
        /// ServiceRegistryKey afresh, so changing that field later changes what this yields. It
        /// covers the service key and all of its subkeys under HKLM.
        /// </summary>
        public static IEnumerable<RegistryRecord> KeyRecords;
        /// <summary>
        /// The ImagePath value found once by the last AddRecord(string) call. When it is null,
        /// Arguments is empty and no registry-based row is built.
        /// </summary>
        public static RegistryRecord ImagePathRecord;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Splits an ImagePath into the executable and the rest. The path is either a quoted run
        /// from the first to the last quote, or a run without spaces or quotes. For example, "C:\My
        /// Svc\svc.exe" -k net, with the quotes, gives that quoted path and the args -k net.
        /// </summary>
        public static readonly Regex ArgsRe = new Regex("(?<path>(?:^\".+\"|^[^\" ]+))\\s*(?<args>.*$)");

        public override string TableName { get { return "ServiceInstall"; } }

        /// <summary>
        /// Plain service name from the last AddRecord(string) call. It is used in generated
        /// property names and in the ServiceType error messages.
        /// </summary>
        public static string FromName;
        /// <summary>
        /// Lower-cased full key of the current service. Both AddRecord overloads and
        /// MarkRegistryToRemove set it, and KeyRecords reads it on every enumeration.
        /// </summary>
        public static string ServiceRegistryKey;

        public Identifier AddRecord(string fromName)
        {
            // The returned key, not fromName, identifies the row. FromName keeps the plain name
            // for the shared static properties.
            Identifier key = NewUniqueKey(fromName);
            FromName = fromName;
            // The key is lower-cased, and the filter below lower-cases the registry keys too, so
            // the match ignores case. Subkeys such as ...\Services\Name\Parameters are included,
            // but not another service whose name begins with this one.
            ServiceRegistryKey = ("SYSTEM\\CurrentControlSet\\Services\\" + fromName).ToLower();
            KeyRecords = DB.Registry.Values.Where(rec => (rec.Root == RegistryRoots.HKLM)
                                                         && (rec.Key.ToString().ToLower() + "\\").StartsWith(ServiceRegistryKey + "\\"));
            // Only the value name is checked, so an ImagePath under a subkey also counts if it is
            // enumerated first.
            ImagePathRecord = KeyRecords.FirstOrDefault(rec => (rec.Name.ToString() == "ImagePath"));

            // Read before anything is added. A missing, empty or unparsable Type value throws
            // here, so no row, removal mark or ServiceControl record is made for that service.
            ServiceTypes serviceType = ServiceType;
            if (serviceType == ServiceTypes.SERVICE_FILE_SYSTEM_DRIVER || serviceType == ServiceTypes.SERVICE_KERNEL_DRIVER)
            {
                throw new NotSupportedException(Messages.GetText("EXCEPTION_SERVICETYPE") + " " + fromName);
            }


            // Without an ImagePath, or when the profile does not fill services, no ServiceInstall
            // row is made and the registry rows are not marked. The ServiceControl record below is
            // still added, and the key is still returned.
            if (ImagePathRecord != null && ProfileConfiguration.CurrentProfile.IsFillService)
            {
                // StartType and ErrorControl use First, so a missing Start or ErrorControl value
                // throws InvalidOperationException. Password is always empty; the description and
                // group come from the first matching value name under the key.
                ServiceInstallRecord rec = new ServiceInstallRecord
                                               {
                                                   ServiceInstall = key,
                                                   Name = new Formatted(fromName),
                                                   DisplayName = FirstOrDefault("DisplayName"),
                                                   ServiceType = (int)serviceType,
                                                   StartType = (int)StartType,
                                                   ErrorControl = (int)ErrorControl,
                                                   LoadOrderGroup = FirstOrDefault("Group"),
                                                   Dependencies = Dependency,
                                                   StartName = FirstOrDefault("ObjectName"),
                                                   Password = new Formatted(string.Empty),
                                                   Arguments = Arguments,
                                                   Component = ImagePathRecord.Component_,
                                                   Description = FirstOrDefault("Description")
                                               };

                // Marking only sets ToRemove, so KeyRecords still yields these rows for any later
                // reads.
                base[key] = rec;
                //mark registry record to remove
                MarkRegistryToRemove(fromName);
            }

            // This call is made whether or not a row was added above. With a null ImagePathRecord,
            // the Arguments it receives is empty, because that property needs the ImagePath.
            DB.ServiceControl.AddRecord(fromName, Arguments, ImagePathRecord);

            return key;
        }

        /// <summary>
        /// Builds the row from explicit values. It takes only the group, the dependencies and, when
        /// no file match is found, the component from registry state.
        /// </summary>
        public Identifier AddRecord(string fromName, string displayName, int serviceType, int startType, int errorControl, string startName, string descr, string imagePath, Formatted arg, string dependencies)
        {
            Identifier key = NewUniqueKey(fromName);

            // Set before anything below reads KeyRecords. Because that query reads this field on
            // each enumeration, Group and Dependency are looked up under this service's key.
            // ImagePathRecord and FromName are not reset here and keep what the last
            // AddRecord(string) call left.
            ServiceRegistryKey = ("SYSTEM\\CurrentControlSet\\Services\\" + fromName).ToLower();
            Formatted group = new Formatted(string.Empty);
            Formatted dependency = new Formatted(string.Empty);
            Identifier component = Identifier.NULL;

            if (imagePath.Contains('"'))
            {
                // Quotes become spaces and the ends are trimmed. A quoted "C:\My Svc\svc.exe"
                // therefore becomes C:\My Svc\svc.exe, which ZlpFileInfo can test.
                imagePath = imagePath.Replace('"', ' ').Trim();
            }

            //check if service file path exists
            if (!string.IsNullOrEmpty(imagePath))
            {
                // The ImagePath component is the default. The file search below replaces it only
                // with a component that owns a file of the same name in the same folder.
                if (ImagePathRecord != null)
                {
                    group = FirstOrDefault("Group");
                    dependency = Dependency;
                    component = ImagePathRecord.Component_;
                    ImagePathRecord.ToRemove = true;
                }

                // Any failure in here, such as an invalid path, is swallowed, and the component
                // found so far is kept.
                try
                {
                    ZlpFileInfo file = new ZlpFileInfo(imagePath);

                    if (file.Exists)
                    {
                        string fileName = file.Name.ToLower();
                        string filePath = file.DirectoryName.ToLower();
                        // Every directory entry whose path equals the file's folder, ignoring
                        // case, is searched, together with each component placed in it.
                        IEnumerable<DirectoryRecord> directories = DB.Directory.Values.Where(dir => (dir.Path.ToLower().CompareTo(filePath.ToLower()) == 0));
                        foreach (DirectoryRecord dir in directories)
                        {
                            IEnumerable<ComponentRecord> components = DB.Component.Values.Where(comp => (comp.Directory == dir.DirectoryId));
                            foreach (ComponentRecord comp in components)
                            {
                                IEnumerable<FileRecord> files = DB.File.Values.Where(rec => (rec.Component_ == comp.Component));
                                foreach (FileRecord x in files)
                                {
                                    string shortName = x.FileName.Short ?? string.Empty;
                                    string longName = x.FileName.Long ?? string.Empty;
                                    // A file matches when its short or long name equals the
                                    // service file name, ignoring case. The first match ends the
                                    // scan of that component's files.
                                    if (shortName.ToLower().CompareTo(fileName) == 0 || longName.ToLower().CompareTo(fileName) == 0)
                                    {
                                        component = x.Component_;
                                        break;
                                    }
                                }

                                // The search stops only once the match lies in a component other
                                // than the ImagePath one, or when there is no ImagePath row. A
                                // match in that same component lets the search go on to the next
                                // component.
                                if (component != Identifier.NULL && (ImagePathRecord == null || (ImagePathRecord != null && component != ImagePathRecord.Component_)))
                                {
                                    break;
                                }
                            }

                            // The same test one level up, which ends the scan of directories.
                            if (component != Identifier.NULL && (ImagePathRecord == null || (ImagePathRecord != null && component != ImagePathRecord.Component_)))
                            {
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            else if (ImagePathRecord != null)
            {
                // No image path was given, so the registry ImagePath row supplies the component,
                // group and dependencies.
                group = FirstOrDefault("Group");
                dependency = Dependency;
                component = ImagePathRecord.Component_;

                ImagePathRecord.ToRemove = true;
            }

            //add service control component
            if (component == Identifier.NULL)
            {
                // One component per service name. A later call for the same name reuses it instead
                // of creating another. Its key path is a dummy HKLM value under
                // Software\[Manufacturer]\[ProductName]\ServiceControl.
                Identifier serviceControlKey = new Identifier("ServiceControl_" + fromName, false);
                if (!DB.Component.ContainsKey(serviceControlKey))
                {
                    component = DB.Component.CreateDummyKeyPath("ServiceControl_", fromName, RegistryRoots.HKLM,
                                                                @"Software\[Manufacturer]\[ProductName]\ServiceControl");
                }
                else
                {
                    component = DB.Component[serviceControlKey].Component;
                }
            }

            // Explicit dependencies win over the registry-derived ones. A non-null but empty arg
            // is replaced by Arguments from the ImagePath, and a null arg is stored as null.
            ServiceInstallRecord record = new ServiceInstallRecord
                                              {
                                                  ServiceInstall = key,
                                                  Name = new Formatted(fromName),
                                                  DisplayName = new Formatted(displayName),
                                                  ServiceType = serviceType,
                                                  StartType = startType,
                                                  ErrorControl = errorControl,
                                                  LoadOrderGroup = group,
                                                  Dependencies = string.IsNullOrEmpty(dependencies) ? dependency : new Formatted(dependencies),
                                                  StartName = new Formatted(startName),
                                                  Password = new Formatted(string.Empty),
                                                  Arguments = arg != null && string.IsNullOrEmpty(arg.ToString()) ? Arguments : arg,
                                                  Component = component,
                                                  Description = new Formatted(descr)
                                              };

            base[key] = record;
            //mark registry record to remove
            MarkRegistryToRemove(fromName);

            return key;
        }

        /// <summary>
        /// Empty unless the strategy is AppDeploy and an ImagePath row exists. Otherwise it returns
        /// the text after the executable in ImagePath, rewritten when that text holds [#file]
        /// references.
        /// </summary>
        public static Formatted Arguments
        {
            get
            {
                if (TablesManager.StrategyType.CompareTo("AppDeploy") == 0 && ImagePathRecord != null)
                {
                    string path = ImagePathRecord.Value.ToString();
                    Match m = ArgsRe.Match(path);
                    // When the pattern fails, the result is empty. This happens, for example, with
                    // an empty ImagePath or one that opens a quote without closing it.
                    if (m.Success)
                    {
                        string args = m.Groups["args"].Value;
                        //search for [#File] references in the arguments
                        if (args.Contains("[#"))
                        {
                            bool isMatchResult = false;
                            string argsParsVar = args;
                            // Walks the [#name] references in turn, cutting the string after each
                            // [# and taking the name up to the next ]. For -c [#cfg] -l [#log],
                            // cfg is checked, then log. The walk stops at the first file whose
                            // component differs from the ImagePath component.
                            do
                            {
                                argsParsVar = argsParsVar.Substring(argsParsVar.IndexOf("[#") + 2);
                                string compName = argsParsVar.Substring(0, argsParsVar.IndexOf("]"));
                                FileRecord fileRec = DB.File[new Identifier(compName, false)];
                                if (fileRec != null)
                                {
                                    if (fileRec.Component_ != ImagePathRecord.Component_)
                                    {
                                        isMatchResult = true;
                                        break;
                                    }
                                }
                            }
                            while (argsParsVar.Contains("[#") != false);

                            // When a referenced file is in another component, the whole argument
                            // text moves into a new property, and the column holds [NAME] instead.
                            // The property name is built from the prefix, product name, service
                            // name and SC, in upper case.
                            if (isMatchResult)
                            {
                                //create new property for path in arguments
                                string propName = string.Format("{0}{1}_{2}_{3}", ProfileConfiguration.CurrentProfile.AppSettingsPrefix,
                                                                DB.Property["ProductName"].Value, FromName, "SC").ToUpper();
                                // Names longer than 72 characters are cut to 70, so an
                                // 80-character name becomes 70. A name of exactly 72 characters is
                                // kept whole.
                                if (propName.Length > 72)
                                {
                                    propName = propName.Substring(0, 70);
                                }
                                Identifier propIdentifier = new Identifier(propName, false);
                                DB.Property.AddRecord(propIdentifier, args);
                                args = "[" + propIdentifier + "]";
                            }
                            else
                            {
                                // Every [# gets a leading quote and every ] a trailing one, so -c
                                // [#cfg] becomes -c "[#cfg]".
                                args = args.Replace("[#", "\"[#");
                                args = args.Replace("]", "]\"");
                            }
                        }

                        return new Formatted(args);
                    }
                }

                return new Formatted("");
            }
        }

        /// <summary>
        /// Builds the Dependencies column in the [~]-delimited list form. For example,
        /// DependOnService "A\r\nB" gives A[~][~]B[~]. The empty piece appears because Split on CR
        /// and LF separately yields one. The groups, one to a line or [~]-separated as a captured
        /// multi-string holds them, each get a + prefix and a [~], and the group list ends in [~][~].
        /// </summary>
        public static Formatted Dependency
        {
            get
            {
                // Starts empty and stays empty when neither DependOnService nor DependOnGroup
                // exists. Services come first and groups are appended after them.
                Formatted result = new Formatted("");
                RegistryRecord dependOnServiceRecord = KeyRecords.FirstOrDefault(rec => (rec.Name.ToString() == "DependOnService"));


                if (dependOnServiceRecord != null)
                {
                    StringBuilder sb = new StringBuilder("");
                    // An existing but empty DependOnService still resets the result, to an empty
                    // string.
                    if (!string.IsNullOrEmpty(dependOnServiceRecord.RealValue))
                    {
                        List<string> dependenciesList = dependOnServiceRecord.RealValue.Split(new[] { '\r', '\n' }).ToList();
                        dependenciesList.ForEach(s => sb.AppendFormat("{0}{1}", s, "[~]"));
                    }

                    result = new Formatted(sb.ToString());
                }

                RegistryRecord dependOnGroupRecord = KeyRecords.FirstOrDefault(rec => (rec.Name.ToString() == "DependOnGroup"));
                if (dependOnGroupRecord != null)
                {
                    StringBuilder sb = new StringBuilder("");
                    if (!string.IsNullOrEmpty(dependOnGroupRecord.RealValue))
                    {
                        // Empty pieces are kept, so a group value ending in a line break, such as
                        // G1 followed by a newline, gives +G1[~]+[~] before the closing [~].
                        List<string> dependenciesList = dependOnGroupRecord.RealValue.Split(new[] { "\r", "\n", "[~]" }, StringSplitOptions.None).ToList();
                        dependenciesList.ForEach(s => sb.AppendFormat("{0}{1}{2}", "+", s, "[~]"));
                    }

                    result = new Formatted(result + sb.ToString() + "[~]");
                }

                return result;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no ErrorControl value exists under the key.
        /// Enum.Parse throws on text that is neither a number nor a member name, while a number
        /// with no matching member still parses.
        /// </summary>
        public static ErrorControlActions ErrorControl
        {
            get
            {
                RegistryRecord errControlRecord = KeyRecords.First(rec => (rec.Name.ToString() == "ErrorControl"));
                return (ErrorControlActions)Enum.Parse(typeof(ErrorControlActions), errControlRecord.RealValue);
            }
        }

        /// <summary>
        /// Follows the same rules as ErrorControl, applied to the Start value.
        /// </summary>
        public static StartTypes StartType
        {
            get
            {
                RegistryRecord startTypeRecord = KeyRecords.First(rec => (rec.Name.ToString() == "Start"));
                return (StartTypes)Enum.Parse(typeof(StartTypes), startTypeRecord.RealValue);
            }
        }

        public static ServiceTypes ServiceType
        {
            get
            {
                // Unlike the other lookups, Type counts only on the service key itself. The
                // comparison is to the exact lower-cased key, so subkeys are ignored.
                RegistryRecord serviceTypeRecord = KeyRecords.FirstOrDefault(rec => (rec.Name.ToString() == "Type" && rec.Key.ToString().ToLower() == ServiceRegistryKey));
                if (serviceTypeRecord == null)
                {
                    // Both failures throw NotSupportedException with FromName in the message. In
                    // AddRecord(string), they stop the call before anything is added.
                    throw new NotSupportedException(string.Format(Messages.GetText("EXCEPTION_SERVICENOTYPE"), FromName));
                }
                else if (string.IsNullOrEmpty(serviceTypeRecord.Value.ToString()))
                {
                    throw new NotSupportedException(string.Format(Messages.GetText("EXCEPTION_SERVICEEMPTYTYPE"), FromName));
                }

                return (ServiceTypes)Enum.Parse(typeof(ServiceTypes), serviceTypeRecord.RealValue);
            }
        }

        /// <summary>
        /// Returns the first value with that name anywhere under the service key, subkeys included,
        /// in registry table order. A missing name gives an empty Formatted, never null.
        /// </summary>
        public static Formatted FirstOrDefault(string name)
        {
            RegistryRecord recordFound = KeyRecords.FirstOrDefault(rec => (rec.Name.ToString() == name));
            if (recordFound == null)
            {
                return new Formatted("");
            }

            return recordFound.Value;
        }

        /// <summary>
        /// Marks registry record to remove
        /// </summary>
        /// <param name="fromName"></param>
        public static void MarkRegistryToRemove(string fromName)
        {
            // Also overwrites ServiceRegistryKey, which changes what KeyRecords yields afterwards.
            ServiceRegistryKey = ("SYSTEM\\CurrentControlSet\\Services\\" + fromName).ToLower();
            IEnumerable<RegistryRecord> records = DB.Registry.Values.Where(rec => (rec.Root == RegistryRoots.HKLM)
                                                             && (rec.Key.ToString().ToLower() + "\\").StartsWith(ServiceRegistryKey + "\\"));
            // ToRemove is only a flag; no row leaves DB.Registry here.
            foreach (RegistryRecord record in records)
            {
                record.ToRemove = true;
            }
        }

        #region *** IFillable Members ***

        /// <summary>
        /// For each included diff-model service, updates the matching registry values in place
        /// rather than adding rows. A value is written and marked changed only when it exists and
        /// differs.
        /// </summary>
        public void Fill()
        {
            String[] serviceRegKey;
            foreach (Service service in GeneralConfiguration.DiffFileModel.Services.Where(serv => serv.IsIncluded))
            {
                // With service filling on, a service that already has a ServiceInstall row under
                // its plain name is left alone.
                if (ProfileConfiguration.CurrentProfile.IsFillService &&
                           DB.ServiceInstall.ContainsKey(new Identifier(service.Name, false)))
                {
                    continue;
                }
                serviceRegKey = new[] { RegistryRoots.HKLM.ToString(), @"SYSTEM\CurrentControlSet\services\" + service.Name };

                // Only values on the service key itself are matched, ignoring case under the
                // invariant culture. Subkeys such as Parameters are not touched.
                List<RegistryRecord> records = DB.Registry.Values.Where(record => record.Root == RegistryRoots.HKLM
                                                                            && record.Key.ToString().Equals(serviceRegKey.Last(),
                                                                                                            StringComparison.
                                                                                                                InvariantCultureIgnoreCase)).ToList();
                RegistryRecord displayNameRecord = records.FirstOrDefault(record => record.Name.Equals("DisplayName"));
                if (displayNameRecord != null && displayNameRecord.RealValue != service.DisplayName)
                {
                    displayNameRecord.Value = new Formatted(service.DisplayName);
                    displayNameRecord.MarkRecordAsChanged();
                }

                RegistryRecord descriptionRecord = records.FirstOrDefault(record => record.Name.Equals("Description"));
                if (descriptionRecord != null && descriptionRecord.RealValue != service.Description)
                {
                    descriptionRecord.Value = new Formatted(service.Description);
                    descriptionRecord.MarkRecordAsChanged();
                }

                RegistryRecord imagePathRecord = records.FirstOrDefault(record => record.Name.Equals("ImagePath"));

                if (imagePathRecord != null && imagePathRecord.RealValue != service.Path)
                {
                    // In the MSI Registry table, a #% prefix stores the value as REG_EXPAND_SZ,
                    // and the # prefix used below stores a DWORD. For example, a StartMode of 2 is
                    // written as #2.
                    imagePathRecord.Value = new Formatted("#%" + service.Path);
                    imagePathRecord.MarkRecordAsChanged();
                }

                RegistryRecord startRecord = records.FirstOrDefault(record => record.Name.Equals("Start"));
                // Compared as invariant decimal strings, so the enum's number meets the captured
                // text in the same form.
                string start = ((int)service.StartMode).ToString(NumberFormatInfo.InvariantInfo);
                if (startRecord != null && startRecord.RealValue != start)
                {
                    startRecord.Value = new Formatted("#" + start);
                    startRecord.MarkRecordAsChanged();
                }

                RegistryRecord controlRecord = records.FirstOrDefault(record => record.Name.Equals("ErrorControl"));
                string control = ((int)service.ErrorControl).ToString(NumberFormatInfo.InvariantInfo);
                if (controlRecord != null && controlRecord.RealValue != control)
                {
                    controlRecord.Value = new Formatted("#" + control);
                    controlRecord.MarkRecordAsChanged();
                }


                RegistryRecord objectNameRecord = records.FirstOrDefault(record => record.Name.Equals("ObjectName"));
                if (objectNameRecord != null && objectNameRecord.RealValue != service.StartName)
                {
                    objectNameRecord.Value = new Formatted(service.StartName);
                    objectNameRecord.MarkRecordAsChanged();
                }

                RegistryRecord dependOnServiceRecord = records.FirstOrDefault(record => record.Name.Equals("DependOnService"));
                // An empty diff-model dependency list never clears the captured one.
                if (dependOnServiceRecord != null && !string.IsNullOrEmpty(service.Dependencies) &&
                    dependOnServiceRecord.RealValue != service.Dependencies)
                {
                    dependOnServiceRecord.Value = new Formatted(service.Dependencies.ToString());
                    dependOnServiceRecord.MarkRecordAsChanged();
                }
            }
        }

        #endregion

        /// <summary>
        /// Prefers Arguments from the ImagePath. It falls back to scArguments, and returns it as is
        /// when that is empty.
        /// </summary>
        public static Formatted GetServiceArguments(string scArguments, bool isUpd, bool isServiceControl)
        {
            Formatted result = Arguments;
            if (!string.IsNullOrEmpty(result.ToString()) || string.IsNullOrEmpty(scArguments))
            {
                return result;
            }

            // With service filling on, ServiceControl gets arguments only on update, and
            // ServiceInstall only when not on update. With filling off, both always continue.
            if (isServiceControl)
            {
                if (ProfileConfiguration.CurrentProfile.IsFillService && !isUpd)
                {
                    return new Formatted("");
                }
            }
            else
            {
                if (ProfileConfiguration.CurrentProfile.IsFillService)
                {
                    if (isUpd)
                    {
                        return new Formatted("");
                    }
                }
            }


            bool isPropertySet = false;
            // The [~]-separated pieces are parsed one by one and joined with single spaces. For
            // example, -a[~]-b gives -a -b, each piece as PathParsing returns it.
            string[] argsArray = scArguments.Split(new[] { "[~]" }, StringSplitOptions.None);
            if (argsArray.Count() > 0)
            {
                bool isWindowsPath = false;
                scArguments = "";

                foreach (string s in argsArray)
                {
                    Identifier pathPropertyId = Identifier.NULL;
                    bool isIncludePath = true;
                    string tmpArg = PathParser.PathParsing(s, ref isWindowsPath, ref isIncludePath, ref pathPropertyId, true);
                    // A piece for which PathParsing clears both flags goes through SetEnvToPath.
                    // isPropertySet then records whether any piece used an existing property.
                    if (!isWindowsPath && !isIncludePath)
                    {
                        //Set [ProgramFilesFolder] ect. with 'ProgramFilesFolder_' variables
                        bool isPropertyExists = false;
                        tmpArg = PathParser.SetEnvToPath(tmpArg, ref isPropertyExists, true);
                        if (!isPropertySet)
                        {
                            if (isPropertyExists)
                            {
                                isPropertySet = true;
                            }
                        }
                    }
                    // The first piece starts the string, so no leading space is added.
                    scArguments = string.IsNullOrEmpty(scArguments) ? tmpArg : (scArguments + " " + tmpArg);
                }

                // Only with the Properties transform option applied does the joined text move into
                // a new property ending in SC or SI. The same 72-to-70 length rule as in Arguments
                // applies.
                if (isPropertySet && DB.IsOptionApplied(TransformUpdate.Properties))
                {
                    //create new property for path in arguments
                    string propName = string.Format("{0}{1}_{2}_{3}", ProfileConfiguration.CurrentProfile.AppSettingsPrefix,
                                                    DB.Property["ProductName"].Value, FromName, isServiceControl ? "SC" : "SI").ToUpper();
                    if (propName.Length > 72)
                    {
                        propName = propName.Substring(0, 70);
                    }

                    Identifier propIdentifier = new Identifier(propName, false);
                    DB.Property.AddRecord(propIdentifier, scArguments);
                    scArguments = "[" + propIdentifier + "]";
                }
                result = new Formatted(scArguments);
            }

            return result;
        }

        #region *** IParseMsiStrategy Members ***

        /// <summary>
        /// Loads each row of an existing ServiceInstall table as it stands. Text columns that are
        /// missing or not strings become empty Formatted values, and the integer columns go through
        /// ParseMsiHelper.GetInteger.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            // Does nothing when the package has no such table.
            MsiTable serviceInstallTable = msi.Msi.GetTable("serviceinstall");
            if (serviceInstallTable != null)
            {
                foreach (MsiRow serviceInstallRow in serviceInstallTable.Rows)
                {
                    string serviceInstallName = serviceInstallRow["ServiceInstall"] as string;
                    string name = serviceInstallRow["Name"] as string;
                    string displayName = serviceInstallRow["DisplayName"] as string;
                    int serviceType = ParseMsiHelper.GetInteger(serviceInstallRow, serviceInstallTable.Columns["ServiceType"]);
                    int startType = ParseMsiHelper.GetInteger(serviceInstallRow, serviceInstallTable.Columns["StartType"]);
                    int errorControl = ParseMsiHelper.GetInteger(serviceInstallRow, serviceInstallTable.Columns["ErrorControl"]);
                    string loadOrderGroup = serviceInstallRow["LoadOrderGroup"] as string;
                    string dependencies = serviceInstallRow["Dependencies"] as string;
                    string startName = serviceInstallRow["StartName"] as string;
                    string password = serviceInstallRow["Password"] as string;
                    string arguments = serviceInstallRow["Arguments"] as string;
                    string component = serviceInstallRow["Component_"] as string;
                    string description = serviceInstallRow["Description"] as string;

                    // Password and Arguments are kept from the package, while AddRecord always
                    // writes an empty Password.
                    ServiceInstallRecord record = new ServiceInstallRecord
                                                      {
                                                          ServiceInstall = new Identifier(serviceInstallName, false),
                                                          Name = name == null ? new Formatted(string.Empty) : new Formatted(name),
                                                          DisplayName = displayName == null ? new Formatted(string.Empty) : new Formatted(displayName),
                                                          ServiceType = serviceType,
                                                          StartType = startType,
                                                          ErrorControl = errorControl,
                                                          LoadOrderGroup = loadOrderGroup == null ? new Formatted(string.Empty) : new Formatted(loadOrderGroup),
                                                          Dependencies = dependencies == null ? new Formatted(string.Empty) : new Formatted(dependencies),
                                                          StartName = startName == null ? new Formatted(string.Empty) : new Formatted(startName),
                                                          Password = password == null ? new Formatted(string.Empty) : new Formatted(password),
                                                          Arguments = arguments == null ? new Formatted(string.Empty) : new Formatted(arguments),
                                                          Component = new Identifier(component, false),
                                                          Description = description == null ? new Formatted(string.Empty) : new Formatted(description),
                                                          PersistAction = RecordAction.Not
                                                      };
                    Add(record.ServiceInstall, record);
                }
            }
        }

        #endregion
    }
}
