using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Utils;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.Events;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The editor's view-model (FormName.CreateMSI). The editor is the one of
    /// <see cref="CreateMSIWrapper_v3_0"/>, its fullest variant, which this class is; Pools gives
    /// one instance for both FormName.CreateMSI and FormName.CreateMSI_v3_0. The members below
    /// are the ones that the current screens and the older button form (CreateMSI.xaml, its
    /// content dialogs and the build steps) call on the editor besides those: the context menu of
    /// the editor's tabs, the older build's licence and merge-module events, and the captured
    /// counts, result file, package type and profile that the older form shows.
    /// </summary>
    public class CreateMSIWrapper : CreateMSIWrapper_v3_0
    {
        private bool copyFilesToDiff;
        private string resultFilePath;
        private string vendorMsi;
        private int selectedPackageType;
        private int selectedInstallDirIndex = -1;
        private int properties;
        private string progProperties;
        private int registryCount;
        private string shortCuts;
        private string inclFile;
        private string inclRegistry;
        private string inclEnvVars;
        private string inclNetDrives;
        private string inclServices;
        private string inclPrinters;
        private string inclNetConns;
        private bool isEnableFile;
        private bool isEnableRegistry;
        private bool isEnableEnvVars;
        private bool isEnableNetDrives;
        private bool isEnableServices;
        private bool isEnablePrinters;
        private bool isEnableNetConns;

        public CreateMSIWrapper()
        {
            DynamicContextMenuWrapper = new DynamicContextMenuWrapper(this);
            InstallDirsList = new DispatchedObservableCollection<string>();

            // Like the events of the editor, both start signaled, so a build that does not run the
            // merge-module or licence step does not wait.
            CheckForLicenseResetEvent = new ManualResetEventSlim(true);
            CheckForMsmResetEvent = new ManualResetEventSlim(true);

            // The App-V 5 build reports through the messenger: its lines go to the build log, and
            // the end of the build clears the running flag of the package context.
            Messenger.Default.Register<CreateMsiLogEvent>(this, AddToBuildLog);
            Messenger.Default.Register<CreatePackageIsRunningChanged>(this, message =>
                CreatePackageIsRunning = PackageContextManager.Instance.GetContext().CreatePackageIsRunning);
        }

        /// <summary>
        /// Builds the context menu of the editor's file and registry trees and lists.
        /// </summary>
        public DynamicContextMenuWrapper DynamicContextMenuWrapper { get; private set; }

        /// <summary>
        /// The licence event of the older build: its worker waits on it, the licence step sets it.
        /// </summary>
        public ManualResetEventSlim CheckForLicenseResetEvent { get; set; }

        /// <summary>
        /// The merge-module event of the older build: its worker waits on it until the scan for
        /// merge modules is answered.
        /// </summary>
        public ManualResetEventSlim CheckForMsmResetEvent { get; set; }

        /// <summary>
        /// Whether the build copies the included files into the project's "_files" folder first.
        /// </summary>
        public bool CopyFilesToDiff
        {
            get { return copyFilesToDiff; }
            set
            {
                if (copyFilesToDiff != value)
                {
                    copyFilesToDiff = value;
                    OnPropertyChanged("CopyFilesToDiff");
                }
            }
        }

        /// <summary>
        /// The MSIs found during the capture; they are kept with the package context, so the
        /// capture screens and the editor's tabs share them.
        /// </summary>
        public DispatchedObservableCollection<MonitoringFile> DetectedMsi
        {
            get { return PackageContextManager.Instance.GetContext().DetectedMsi; }
        }

        /// <summary>
        /// The package (or transform) that the older form builds.
        /// </summary>
        public string ResultFilePath
        {
            get { return resultFilePath; }
            set
            {
                if (resultFilePath != value)
                {
                    resultFilePath = value;
                    OnPropertyChanged("ResultFilePath");
                }
            }
        }

        /// <summary>
        /// The vendor MSI that a transform is built for.
        /// </summary>
        public string VendorMsi
        {
            get { return vendorMsi; }
            set
            {
                if (vendorMsi != value)
                {
                    vendorMsi = value;
                    OnPropertyChanged("VendorMsi");
                }
            }
        }

        /// <summary>
        /// The package types of the older form, in the order of its list: MSI, MST, WSI.
        /// </summary>
        public List<string> PackageType
        {
            get
            {
                return new List<string>
                    {
                        Messages.GetText("MSI_TYPE"),
                        Messages.GetText("MST_TYPE"),
                        Messages.GetText("WSI_TYPE")
                    };
            }
        }

        /// <summary>
        /// The index of the chosen entry of <see cref="PackageType"/>.
        /// </summary>
        public int SelectedPackageType
        {
            get { return selectedPackageType; }
            set
            {
                if (selectedPackageType != value)
                {
                    selectedPackageType = value;
                    OnPropertyChanged("SelectedPackageType");
                }
            }
        }

        /// <summary>
        /// The build profile chosen on the package tab; null while the project is not loaded or no
        /// profile is chosen.
        /// </summary>
        public Profile SelectedProfile
        {
            get
            {
                if (ApplicationWrapper == null || ApplicationWrapper.SelectedProfile < 0)
                {
                    return null;
                }
                return ApplicationWrapper.Profiles[ApplicationWrapper.SelectedProfile];
            }
            set
            {
                if (ApplicationWrapper == null)
                {
                    return;
                }
                ApplicationWrapper.SelectedProfile = ApplicationWrapper.Profiles.IndexOf(value);
                OnPropertyChanged("SelectedProfile");
            }
        }

        /// <summary>
        /// The folders that can be the install folder (INSTALLDIR): an empty entry, then the
        /// included folders of the project below the standard ones.
        /// </summary>
        public DispatchedObservableCollection<string> InstallDirsList { get; private set; }

        /// <summary>
        /// The index of the chosen install folder in <see cref="InstallDirsList"/>.
        /// </summary>
        public int SelectedInstallDirIndex
        {
            get { return selectedInstallDirIndex; }
            set
            {
                selectedInstallDirIndex = value;
                OnPropertyChanged("SelectedInstallDirIndex");
                OnPropertyChanged("SelectedInstallDir");
            }
        }

        /// <summary>
        /// The chosen install folder; empty when none is chosen.
        /// </summary>
        public string SelectedInstallDir
        {
            get
            {
                return selectedInstallDirIndex >= 0 && selectedInstallDirIndex < InstallDirsList.Count
                           ? InstallDirsList[selectedInstallDirIndex]
                           : string.Empty;
            }
            set
            {
                SelectedInstallDirIndex = InstallDirsList.IndexOf(value);
            }
        }

        /// <summary>
        /// The number of product descriptions (program properties) of the project.
        /// </summary>
        public int Properties
        {
            get { return properties; }
            set
            {
                properties = value;
                OnPropertyChanged("Properties");
            }
        }

        /// <summary>
        /// The label of the program properties button, such as "(1)".
        /// </summary>
        public string ProgProperties
        {
            get { return progProperties; }
            set
            {
                progProperties = value;
                OnPropertyChanged("ProgProperties");
            }
        }

        /// <summary>
        /// The number of registry keys of the project.
        /// </summary>
        public int RegistryCount
        {
            get { return registryCount; }
            set
            {
                registryCount = value;
                OnPropertyChanged("RegistryCount");
            }
        }

        /// <summary>
        /// The label of the shortcuts button: the included shortcut files, such as "(3)".
        /// </summary>
        public string ShortCuts
        {
            get { return shortCuts; }
            set
            {
                shortCuts = value;
                OnPropertyChanged("ShortCuts");
            }
        }

        // The labels of the content buttons, such as "(12)": the included entries of each part of
        // the project; the IsEnable flags tell whether the part has any entry.

        public string InclFile
        {
            get { return inclFile; }
            set
            {
                inclFile = value;
                OnPropertyChanged("InclFile");
            }
        }

        public string InclRegistry
        {
            get { return inclRegistry; }
            set
            {
                inclRegistry = value;
                OnPropertyChanged("InclRegistry");
            }
        }

        public string InclEnvVars
        {
            get { return inclEnvVars; }
            set
            {
                inclEnvVars = value;
                OnPropertyChanged("InclEnvVars");
            }
        }

        public string InclNetDrives
        {
            get { return inclNetDrives; }
            set
            {
                inclNetDrives = value;
                OnPropertyChanged("InclNetDrives");
            }
        }

        public string InclServices
        {
            get { return inclServices; }
            set
            {
                inclServices = value;
                OnPropertyChanged("InclServices");
            }
        }

        public string InclPrinters
        {
            get { return inclPrinters; }
            set
            {
                inclPrinters = value;
                OnPropertyChanged("InclPrinters");
            }
        }

        public string InclNetConns
        {
            get { return inclNetConns; }
            set
            {
                inclNetConns = value;
                OnPropertyChanged("InclNetConns");
            }
        }

        public bool IsEnableFile
        {
            get { return isEnableFile; }
            set
            {
                isEnableFile = value;
                OnPropertyChanged("IsEnableFile");
            }
        }

        public bool IsEnableRegistry
        {
            get { return isEnableRegistry; }
            set
            {
                isEnableRegistry = value;
                OnPropertyChanged("IsEnableRegistry");
            }
        }

        public bool IsEnableEnvVars
        {
            get { return isEnableEnvVars; }
            set
            {
                isEnableEnvVars = value;
                OnPropertyChanged("IsEnableEnvVars");
            }
        }

        public bool IsEnableNetDrives
        {
            get { return isEnableNetDrives; }
            set
            {
                isEnableNetDrives = value;
                OnPropertyChanged("IsEnableNetDrives");
            }
        }

        public bool IsEnableServices
        {
            get { return isEnableServices; }
            set
            {
                isEnableServices = value;
                OnPropertyChanged("IsEnableServices");
            }
        }

        public bool IsEnablePrinters
        {
            get { return isEnablePrinters; }
            set
            {
                isEnablePrinters = value;
                OnPropertyChanged("IsEnablePrinters");
            }
        }

        public bool IsEnableNetConns
        {
            get { return isEnableNetConns; }
            set
            {
                isEnableNetConns = value;
                OnPropertyChanged("IsEnableNetConns");
            }
        }

        /// <summary>
        /// Reads the profiles again and selects the default one (after the profiles were edited).
        /// </summary>
        public void UpdateProfileList()
        {
            if (ApplicationWrapper != null)
            {
                ApplicationWrapper.UpdateProfileList();
            }
            OnPropertyChanged("SelectedProfile");
        }

        /// <summary>
        /// Fills the counts, the program properties and the install folders from the project at
        /// GeneralConfiguration.DiffFileLocation, in the way the content dialogs refresh them after
        /// a save: a part is enabled when it has any entry, its label counts the included ones
        /// (incl="1"). The chosen install folder stays chosen while it is a candidate. Nothing
        /// changes when the project file does not exist.
        /// </summary>
        public void PresetDiffFileValues()
        {
            string path = GeneralConfiguration.DiffFileLocation;
            if (string.IsNullOrEmpty(path) || !ZlpIOHelper.FileExists(path))
            {
                return;
            }

            XElement root = XDocument.Load(path).Root;

            IsEnableFile = root.Descendants("dir").Any();
            InclFile = Counted(root.Descendants("file"));
            // A shortcut is an included .lnk file that was not removed.
            ShortCuts = "(" + root.Descendants("file").Count(el => IsIncluded(el) &&
                                                                     (string)el.Attribute("si") != "1" &&
                                                                     ((string)el.Attribute("name") ?? string.Empty).ToLower().IndexOf(".lnk") > 0) + ")";

            IsEnableRegistry = root.Descendants("value").Any();
            InclRegistry = Counted(root.Descendants("value"));
            RegistryCount = root.Descendants("key").Count();

            IsEnableEnvVars = root.Descendants("var").Any();
            InclEnvVars = Counted(root.Descendants("var"));

            IsEnableNetDrives = root.Descendants("drive").Any();
            InclNetDrives = Counted(root.Descendants("drive"));

            IsEnableServices = root.Descendants("service").Any();
            InclServices = Counted(root.Descendants("service"));

            var printers = root.Descendants("printer").Concat(root.Descendants("printer_driver")).ToList();
            IsEnablePrinters = printers.Any();
            InclPrinters = Counted(printers);

            var connections = root.Descendants("netConnection").Concat(root.Descendants("netAdapter")).ToList();
            IsEnableNetConns = connections.Any();
            InclNetConns = Counted(connections);

            Properties = root.Descendants("product").Count();
            ProgProperties = "(" + Properties + ")";

            DiffFile diff = GeneralConfiguration.DiffFileModel ?? new TSerializer<DiffFile>().Load(path);
            string current = SelectedInstallDir;
            InstallDirsList.Clear();
            InstallDirsList.Add(string.Empty);
            InstallDirsList.AddRange(diff.GetNonStandardSubdirs(2).Select(dir => dir.FullPath));
            SelectedInstallDirIndex = InstallDirsList.Contains(current) ? InstallDirsList.IndexOf(current) : (InstallDirsList.Count > 1 ? 1 : 0);
        }

        private void AddToBuildLog(CreateMsiLogEvent logEvent)
        {
            LogType type;
            switch (logEvent.Type)
            {
                case BasicLogEvent.LogType.Debug:
                    type = LogType.Debug;
                    break;
                case BasicLogEvent.LogType.Warning:
                    type = LogType.Warning;
                    break;
                case BasicLogEvent.LogType.Error:
                    type = LogType.Error;
                    break;
                default:
                    type = LogType.Info;
                    break;
            }
            LogCreateMSI.Insert(0, new CommonLog(FormName.CreateMSI, type, logEvent.Step, logEvent.Description));
        }

        private static bool IsIncluded(XElement element)
        {
            return (string)element.Attribute("incl") == "1";
        }

        private static string Counted(IEnumerable<XElement> elements)
        {
            return "(" + elements.Count(IsIncluded) + ")";
        }
    }
}
