using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Utils;
using DataLayer;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    using BusinessLayer.Common.Messaging;

    /// <summary>
    /// Reads the captured services marked for inclusion and, per the active profile, adds or
    /// updates ServiceControl and ServiceInstall records, marking the matching registry values for
    /// removal.
    /// </summary>
    class MsiGeneratorServiceInstallParseStrategy : ServiceInstallBase, IServiceInstallParseStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Parse(XDocument document)
        {
            if (document.Root == null)
            {
                return;
            }

            // Only service elements whose "incl" attribute is exactly "1" are processed; a missing
            // attribute excludes the service.
            var elements = document.Root.Descendants("service").Where(
                element =>
                {
                    var xAttribute = element.Attribute("incl");
                    return xAttribute != null && xAttribute.Value == "1";
                });

            // сейчас вышли из общего интерфейса
            var sourceMsiReader = new MsiGeneratorSourceMsiParseStrategy();
            // The registry must be parsed from the source before the service control reader is
            // built, because that reader takes its records from this parser.
            sourceMsiReader.ParseRegistry(document);

            var scourceControlReader = new SourceMsiScourceControlTableReader(sourceMsiReader);

            List<ServiceControlRecord> scourceControlTable = scourceControlReader.ReadSourceMsiRecords();

            foreach (var element in elements)
            {
                DiffModel.Service service = new TSerializer<DiffModel.Service>().GetObjModel(element);

                if (service != null)
                {
                    // A service element without a "name" attribute throws here and stops the whole
                    // parse.
                    string serviceName = element.Attribute("name").Value;
                    bool serviceStarted = element.ExtGetAttrBool("started");
                    bool fillServiceInstall = element.Attribute("si") != null && element.Attribute("si").Value == "1";
                    // An "si" value of "3" or "4" is passed on to the argument formatting for both
                    // tables; "1" means fill ServiceInstall, which instead drops any existing
                    // ServiceInstall record.
                    bool noSourceControlIndependentService = element.Attribute("si") != null
                                                             && (element.Attribute("si").Value == "3" || element.Attribute("si").Value == "4");

                    KeyRecords = DB.Registry.Values.Where(rec =>
                    {
                        string key = rec.Key.ToString().ToLower();
                        // The match is on the lowercased key: the service key itself or any of
                        // its subkeys.
                        string serviceKey = @"system\currentcontrolset\services\" + serviceName.ToLower();
                        return rec.Root == RegistryRoots.HKLM && (key == serviceKey || key.StartsWith(serviceKey + @"\"));
                    });

                    ImagePathRecord = KeyRecords.FirstOrDefault(rec => rec.Name.ToString() == "ImagePath");
                    string imagePathFromXml = element.Attribute("pathName") != null && !string.IsNullOrEmpty(element.Attribute("pathName").Value) ? element.Attribute("pathName").Value : string.Empty;
                    string argumentsString = string.Empty;
                    string pathString = string.Empty;
                    // если path в кавычках
                    var isPathSplited = false;
                    // A missing or empty pathName leaves the path empty; the File lookup further
                    // down then matches every file, since any string contains an empty one.
                    if (!string.IsNullOrEmpty(imagePathFromXml))
                    {
                        isPathSplited = PathSplitter(imagePathFromXml, ref pathString, ref argumentsString);
                        if (isPathSplited)
                        {
                            // Once split, only the executable part is kept as the path; the
                            // arguments are kept apart for ServiceInstall.
                            imagePathFromXml = pathString;
                        }
                    }

                    ServiceControl.FromName = serviceName;
                    ServiceControl.IsServiceStarted = serviceStarted;

                    // ServiceControl
                    IEnumerable<ServiceControlRecord> servControlRecords = scourceControlTable.Where(rec => rec.Name.ToString().Equals(serviceName) && (rec.Event & 1) == 1);
                    ServiceControlRecord servControlRec = servControlRecords.FirstOrDefault();
                    string serviceControlArg = null;
                    short? serviceControlWait = null;
                    if (servControlRec != null)
                    {
                        serviceControlArg = servControlRec.Arguments.ToString();
                        serviceControlWait = servControlRec.Wait;
                    }

                    // Records already pending insert or drop are ignored, so a service added
                    // earlier in this run is not handled twice.
                    var existedServiceControlRecord =
                        DB.ServiceControl.Values.FirstOrDefault(
                            item => item.ServiceControl.ToString().Equals(serviceName) && item.PersistAction != RecordAction.Create && item.PersistAction != RecordAction.Delete);

                    if (existedServiceControlRecord == null)
                    {
                        // For an automatic service, "si" = "1" forces event 10, "si" = "2" uses
                        // EventNew, anything else the default Event; otherwise the event parsed
                        // from the element is used.
                        short eventInDb = service.Event.HasFlag(Service.ServiceControlEvent.Auto)
                                              ? (element.Attribute("si") != null && element.Attribute("si").Value == "1"
                                                     ? (short)10
                                                     : (element.Attribute("si") != null && element.Attribute("si").Value == "2"
                                                            ? DB.ServiceControl.EventNew
                                                            : DB.ServiceControl.Event))
                                              : (short)service.Event;

                        var wait = serviceControlWait ?? 0;

                        var serviceArguments = GetServiceArguments(serviceControlArg ?? string.Empty, noSourceControlIndependentService, true);

                        // With the fill-service profile the ImagePath value is dropped from the
                        // registry, since ServiceInstall supplies it.
                        if (ImagePathRecord != null && ProfileConfiguration.CurrentProfile.IsFillService)
                        {
                            ImagePathRecord.ToRemove = true;
                        }

                        // This lookup goes by row name, unlike the earlier one, which went by the
                        // ServiceControl column and skipped pending records.
                        var existedServiceControl =
                            DB.ServiceControl.Values.FirstOrDefault(
                                row => row.Name.ToString().Equals(serviceName));

                        if (existedServiceControl != null)
                        {
                            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry) && UpdateServiceControlRecord(existedServiceControl, eventInDb, serviceArguments, wait))
                            {
                                existedServiceControl.PersistAction = RecordAction.Update;
                            }
                        }
                        else
                        {
                            // A zero event would control nothing, so no record is added for it.
                            if (DB.IsOptionApplied(TransformUpdate.AddRegistry) && eventInDb != 0)
                            {
                                var pathSeparator = ServiceControl.GetComponent(ImagePathRecord, imagePathFromXml);
                                DB.ServiceControl.AddRecord(
                                    serviceName,
                                    serviceArguments,
                                    eventInDb,
                                    wait,
                                    pathSeparator);
                            }
                        }

                        // удаляем ServiceInstall для сервиса
                        if (fillServiceInstall)
                        {
                            MarkRegistryToRemove(serviceName);

                            var existedServiceInstallTableRecord = Values.FirstOrDefault(
                                item => item.Name.ToString().Equals(serviceName));
                            if (existedServiceInstallTableRecord != null)
                            {
                                if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                                {
                                    existedServiceInstallTableRecord.PersistAction = RecordAction.Delete;
                                }
                            }
                        }
                    }

                    // ServiceInstall
                    if (ProfileConfiguration.CurrentProfile.IsFillService && !fillServiceInstall)
                    {
                        // если ImagePath путь относится к файлу - добавляем в ServiceInstall
                        var isLinkedToFile = DB.File.Any(x => imagePathFromXml.ToLower().Contains(x.Value.SetPath.ToLower()));
                        if (!isLinkedToFile)
                        {
                            // игнорируем, так как нет запиcи в таблице File и добавили запись лишь в таблицу ServiceControl
                            Log.Warn(string.Format(Messages.GetText("serviceparsestrategy.onlyservicecontrol"), serviceName));
                            continue;
                        }

                        // Type
                        var serviceType = GetServiceType(element.Attribute("type") != null ? element.Attribute("type").Value : string.Empty);
                        // An unrecognised type, start mode or error control skips ServiceInstall
                        // for this service, and its registry keys are then not marked for removal.
                        if (serviceType == -1)
                        {
                            continue;
                        }

                        // StartType
                        var startType = GetStartType(element.Attribute("startMode") != null ? element.Attribute("startMode").Value : string.Empty);
                        if (startType == -1)
                        {
                            continue;
                        }

                        // ErrorControl
                        var errorControl = GetErrorControl(element.Attribute("errorControl") != null ? element.Attribute("errorControl").Value : string.Empty);
                        if (errorControl == -1)
                        {
                            continue;
                        }

                        var displayName = element.Attribute("displayName") != null ? element.Attribute("displayName").Value : string.Empty;
                        var startName = element.Attribute("startName") != null ? element.Attribute("startName").Value : string.Empty;
                        var description = element.Attribute("description") != null ? element.Attribute("description").Value : string.Empty;
                        var dependencies = element.Attribute("dependencies") != null ? element.Attribute("dependencies").Value : string.Empty;

                        // Arguments split from a quoted or spaced image path take priority;
                        // otherwise those of the source ServiceControl record are used.
                        var argumentString = !isPathSplited ? serviceControlArg ?? string.Empty : argumentsString;

                        Formatted arguments = GetServiceArguments(argumentString, noSourceControlIndependentService, false);

                        ServiceInstallRecord existedServiceInstallRecord = Values.FirstOrDefault(
                            row => row.Name.ToString().Equals(serviceName));

                        if (existedServiceInstallRecord != null)
                        {
                            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry) && UpdateServiceInstallRecord(
                                existedServiceInstallRecord,
                                displayName,
                                serviceType,
                                startType,
                                errorControl,
                                startName,
                                description,
                                dependencies))
                            {
                                existedServiceInstallRecord.PersistAction = RecordAction.Update;
                            }
                        }
                        else
                        {
                            if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                            {
                                AddRecord(serviceName, displayName, serviceType, startType, errorControl, startName, description, imagePathFromXml, arguments, dependencies);
                            }
                        }

                        // The service's registry keys are marked for removal even when the update
                        // or add option is off and no record was written.
                        MarkRegistryToRemove(serviceName);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each differing field into the record and reports whether any changed, so the
        /// caller marks it for update only on a real difference.
        /// </summary>
        private bool UpdateServiceInstallRecord(ServiceInstallRecord existedServiceInstallRecord, string displayName, int serviceType, int startType, int errorcontrol,
                                                string startName, string description, string dependencies)
        {
            bool isUpdate = false;
            if (!existedServiceInstallRecord.DisplayName.ToString().Equals(displayName))
            {
                existedServiceInstallRecord.DisplayName = new Formatted(displayName);
                isUpdate = true;
            }

            if (existedServiceInstallRecord.ServiceType != serviceType)
            {
                existedServiceInstallRecord.ServiceType = serviceType;
                isUpdate = true;
            }

            if (existedServiceInstallRecord.StartType != startType)
            {
                existedServiceInstallRecord.StartType = startType;
                isUpdate = true;
            }

            if (existedServiceInstallRecord.ErrorControl != errorcontrol)
            {
                existedServiceInstallRecord.ErrorControl = errorcontrol;
                isUpdate = true;
            }

            if (!existedServiceInstallRecord.StartName.ToString().Equals(startName))
            {
                existedServiceInstallRecord.StartName = new Formatted(startName);
                isUpdate = true;
            }

            if (!existedServiceInstallRecord.Description.ToString().Equals(description))
            {
                existedServiceInstallRecord.Description = new Formatted(description);
                isUpdate = true;
            }

            // The static string.Equals is used here, so a null on either side is compared rather
            // than dereferenced.
            if (!string.Equals(existedServiceInstallRecord.Dependencies.ToString(), dependencies))
            {
                existedServiceInstallRecord.Dependencies = new Formatted(dependencies);
                isUpdate = true;
            }

            return isUpdate;
        }

        /// <summary>
        /// Same contract as the ServiceInstall update: fields are overwritten only when they
        /// differ, and the return value reports any change.
        /// </summary>
        private bool UpdateServiceControlRecord(ServiceControlRecord existedServiceControlRecord, short eventSet, Formatted arg, short wait)
        {
            bool isUpdate = false;
            if (existedServiceControlRecord.Event != eventSet)
            {
                existedServiceControlRecord.Event = eventSet;
                isUpdate = true;
            }

            if (!existedServiceControlRecord.Arguments.ToString().Equals(arg.ToString()))
            {
                existedServiceControlRecord.Arguments = arg;
                isUpdate = true;
            }

            if (existedServiceControlRecord.Wait != wait)
            {
                existedServiceControlRecord.Wait = wait;
                isUpdate = true;
            }

            return isUpdate;
        }

        /// <summary>
        /// Maps the captured type text to the installer service-type code; -1 means unsupported.
        /// </summary>
        private static int GetServiceType(string value)
        {
            switch (value)
            {
                case "Own Process":
                    return 0x10;
                case "Share Process":
                    return 0x20;
                case "Interactive Process":
                    return 0x100;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Maps the start mode text to the installer start code; -1 means unsupported, so the
        /// caller skips the service.
        /// </summary>
        private static int GetStartType(string value)
        {
            switch (value)
            {
                case "Auto":
                    return 2;
                case "Manual":
                    return 3;
                case "Disabled":
                    return 4;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Maps the error-control text to its installer value; the comparison is case-sensitive and
        /// unknown text gives -1.
        /// </summary>
        private static int GetErrorControl(string value)
        {
            switch (value)
            {
                case "Normal":
                    return 1;
                case "Ignore":
                    return 0;
                case "Critical":
                    return 3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Восстанавливает ввод ключей /i, /q и аналогичных в ServiceControl
        /// </summary>
        /// <param name="value">ImagePath</param>
        /// <param name="path">Путь</param>
        /// <param name="arguments">Параметры</param>
        /// <returns>Получилось ли разделить или нет</returns>
        public static bool PathSplitter(string value, ref string path, ref string arguments)
        {
            var isPathSplited = false;
            // Quoted form: the text between the first two quotes is the path and the rest is the
            // arguments, e.g. "\"C:\\a b\\s.exe\" /i /q" gives path C:\a b\s.exe and arguments
            // /i[~]/q.
            if (value.Contains('\"') && value.StartsWith("\""))
            {
                var splitted = value.Split(new[] { '\"' }, 3);
                path = splitted[1];
                arguments = splitted[2].Trim();
                if (arguments.Contains('\"'))
                {
                    // разделение по \"[^\"]+\"|[^\s]+ аргументы разделяем по пробелу, но в ковычках, если ковычки стоят в аргументах
                    var re = new Regex(@"(\S*\"".*?\""\S*)|(\S+)");
                    MatchCollection matches = re.Matches(arguments);

                    arguments = string.Empty;
                    for (var i = 0; i < matches.Count; i++)
                    {
                        var match = matches[i].Value;
                        if (match.Contains('\"'))
                        {
                            // The quotes are stripped wherever they stand in the token.
                            match = match.Replace("\"", "");
                        }

                        // Items are joined with [~] as the separator, e.g. /a "x y" gives /a[~]x
                        // y.
                        arguments = string.IsNullOrEmpty(arguments) ? match : arguments + "[~]" + match;
                    }
                }
                else
                {
                    arguments = arguments.Trim().Replace(" ", "[~]");
                }

                isPathSplited = true;
            }
            else if (value.Contains(' '))
            {
                // When a space comes before the first dot, as in C:\Program Files\s.exe -k, the
                // split waits for the first space after that dot, giving C:\Program Files\s.exe
                // and -k.
                if (value.Contains('.') && value.IndexOf(' ') < value.IndexOf('.'))
                {
                    var firstPart = value.Substring(0, value.IndexOf('.'));
                    string secondPart = value.Substring(value.IndexOf('.'));
                    // With no space after the dot the value cannot be split and the path and
                    // arguments stay as they were.
                    if (secondPart.Contains(' '))
                    {
                        var splitted = secondPart.Split(new[] { ' ' }, 2);
                        path = firstPart + splitted[0];
                        arguments = splitted[1].Replace(" ", "[~]");
                        isPathSplited = true;
                    }
                }
                else
                {
                    // Unquoted form without a dot before the space: the first space separates the
                    // path from the arguments, e.g. "svc.exe -k x" gives svc.exe and -k[~]x.
                    var splitted = value.Split(new[] { ' ' }, 2);
                    path = splitted[0];
                    arguments = splitted[1].Replace(" ", "[~]");
                    isPathSplited = true;
                }
            }

            return isPathSplited;
        }
    }
}
