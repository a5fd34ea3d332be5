/*
 * Backs the App-V 5 package settings tab. Nearly every property reads and writes a field of
 * GeneralConfiguration.DiffFileModel.AppVGenerator and raises a change notification, so the bound
 * view and the shared diff model stay in step without a local copy. The wrapper's own state is
 * limited to the OS restriction choice, the list of selectable versions and the lazily built
 * commands. A messenger subscription refreshes the product fields when another component announces
 * a ProductInfoEvent. The target OS is picked in a modal window bound to this same instance, and
 * that window's OK and Cancel commands close the window stored by SelectOS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Linq;
using AppvSequencerDotNet;
using BusinessLayer.Basics;
using BusinessLayer.Init;
using BusinessLayer.Appv.Native;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Manageres;
using BusinessLayer.PackageCreation;
using BusinessLayer.Snapshots;
using BusinessLayer.Fenveto;
using BusinessLayer.ThinApp.Events;
using BusinessLayer.Common.Extensions;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Messaging.MessagingInterfaces;
using BusinessLayer.Configurations;
using GalaSoft.MvvmLight.Messaging;
using PACE.Common.Logging;
using PACE.Common.UI.Core;
using Microsoft.PackageEditor.PackageCreation;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.WindowsWrappers;
using MSIGeneratorWPF.BAL.Wrappers.Helpers;
using MSIGeneratorWPF.BAL.Wrappers.MessageBoxes;
using MSIGeneratorWPF.Configuration;
using MSIGeneratorWPF.Converters;
using MSIGeneratorWPF.Localization;
using MSIGeneratorWPF.UI.MainTabs.Package;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Collections.Generic;
using MSIGeneratorWPF.Utils;
using MSIGeneratorWPF.Helpers;
using MSIGeneratorWPF.UI.MainTabs.AppV;
using BusinessLayer.Appv.Native.XmlManifestData;
using BusinessLayer.VM;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.Enums.AppV;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public class AppV5Wrapper : ViewModelBase
    {
        /// <summary>
        /// Sets the fixed order of the formats on offer. A position in this list is the index the
        /// view selects, and the display list built from it has the same order.
        /// </summary>
        private List<AppVPackageVersion> appvVersionsEnyumItems;
        private static DispatchedObservableCollection<string> appvVersionsList;
        private ICommand exportCommand;
        private ICommand importCommand;
        private OsRestrictionEnum osRestriction;
        private Window osSelectionDialog;
        private ICommand osSelectorButtonCancelCommand;
        private ICommand osSelectorButtonOkCommand;
        private readonly CreatePackageContext packageContext;
        private ICommand runExplorerAtCommand;
        private ICommand selectFolderCommand;
        private ICommand selectOSCommand;
        private ICommand streamingCommand;
        private ICommand openTraceLogCommand;

        public AppV5Wrapper(CreatePackageContext packageContext)
        {
            // This order defines the index mapping used by SelectedAppvVersionIndex: index 0 is
            // WindowsInstaller2020, 1 is WindowsInstaller, and so on up to 5 for Setup.
            appvVersionsEnyumItems = new List<AppVPackageVersion>
                            {
                                AppVPackageVersion.WindowsInstaller2020,
                                AppVPackageVersion.WindowsInstaller,
                                AppVPackageVersion.AppXPackage,
                                AppVPackageVersion.AdvancedInstaller,
                                AppVPackageVersion.FreeForm,
                                AppVPackageVersion.Setup
                            };
            appvVersionsList = new DispatchedObservableCollection<string>();
            foreach (AppVPackageVersion appvVersion in appvVersionsEnyumItems)
            {
                // Each entry is the enum's description text, added in the same order, so
                // AppvVersionsList[i] labels appvVersionsEnyumItems[i].
                appvVersionsList.Add(EnumHelper.GetEnumDescription(appvVersion));
            }
            this.packageContext = packageContext;
            // When another component broadcasts product info, ProductInfoChanged re-raises
            // notifications so the view re-reads the name, publisher and version from the diff
            // model.
            Messenger.Default.Register<ProductInfoEvent>(this, ProductInfoChanged);
            // The restriction field starts at its default, Any, and the setter acts only on a
            // change. So when the stored OSVersions is Any this line does nothing; otherwise it
            // switches to Selected and leaves the stored OS set untouched.
            OsRestriction = OSVersions == OperatingSystemVersionEnum.Any ? OsRestrictionEnum.Any : OsRestrictionEnum.Selected;
        }

        /// <summary>
        /// Maps the stored format to its position in the six-entry list; a stored format that is
        /// not in the list yields -1. The setter indexes the list directly, so a value outside 0 to
        /// 5 throws ArgumentOutOfRangeException; for example, 2 stores AppXPackage.
        /// </summary>
        public int SelectedAppvVersionIndex
        {
            get { return appvVersionsEnyumItems.IndexOf(GeneralConfiguration.DiffFileModel.AppVGenerator.AppVFormatVersion); }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.AppVFormatVersion = appvVersionsEnyumItems[value];
                OnPropertyChanged(() => SelectedAppvVersionIndex);
            }
        }

        public DispatchedObservableCollection<string> AppvVersionsList
        {
            get { return appvVersionsList; }
            set { appvVersionsList = value; }
        }

        public PrimaryVirtualAppDirectoryWrapper PrimaryVirtualAppDirectoryViewModel
        {
            get { return packageContext.PrimaryVirtualAppDirectoryViewModel; }
        }

        public bool AllowAllNamed
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllNamed; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllNamed = value;
                OnPropertyChanged(() => AllowAllNamed);
            }
        }

        public bool AllowAllCOM
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllCOM; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllCOM = value;
                OnPropertyChanged(() => AllowAllCOM);
            }
        }

        public bool AllowVA
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowVA; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.AllowVA = value;
                OnPropertyChanged(() => AllowVA);
            }
        }

        public bool AllowBrowser
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowBrowser; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.AllowBrowser = value;
                OnPropertyChanged(() => AllowBrowser);
            }
        }

        public bool FullStreaming
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.FullStreaming; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.FullStreaming = value;
                OnPropertyChanged(() => FullStreaming);
            }
        }

        /// <summary>
        /// Holds the choice between no OS restriction and a chosen OS set. It is kept in this
        /// wrapper, not in the diff model.
        /// </summary>
        public OsRestrictionEnum OsRestriction
        {
            get { return osRestriction; }
            set
            {
                // Skipping unchanged values avoids redundant notifications. Moving to Any also
                // resets the stored OS set to Any, while moving to Selected leaves that set as it
                // is until the user picks systems in the dialog.
                if (osRestriction != value)
                {
                    osRestriction = value;
                    OnPropertyChanged(() => OsRestriction);
                    if (osRestriction == OsRestrictionEnum.Any)
                        OSVersions = OperatingSystemVersionEnum.Any;
                }
            }
        }

        public OperatingSystemVersionEnum OSVersions
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.OperatingSystemVersions; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.OperatingSystemVersions = value;
                OnPropertyChanged(() => OSVersions);
            }
        }

        public string PackageFolder
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageFolder; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageFolder = value;
                OnPropertyChanged(() => PackageFolder);
            }
        }

        public string PackageName
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageName; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageName = value;
                OnPropertyChanged(() => PackageName);
            }
        }

        public string PackageDescription
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.PackageDescription; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.PackageDescription = value;
                OnPropertyChanged(() => PackageDescription);
            }
        }

        public string ProductName
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.ProductName; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.ProductName = value;
                OnPropertyChanged(() => ProductName);
            }
        }

        public string ProductVersion
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.ProductVersion; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.ProductVersion = value;
                OnPropertyChanged(() => ProductVersion);
            }
        }

        public string ProductPublisher
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.ProductPublisher; }
            set
            {
                GeneralConfiguration.DiffFileModel.AppVGenerator.ProductPublisher = value;
                OnPropertyChanged(() => ProductPublisher);
            }
        }

        /// <summary>
        /// Unlike the other properties, this setter raises no change notification, so bound views
        /// see a new value only when they re-read it.
        /// </summary>
        public PackageTypes TypeOfApplication
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.TypeOfApplication; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.TypeOfApplication = value; }
        }

        /// <summary>
        /// Each command is created on first access and then cached, so the view always binds to the
        /// same instance.
        /// </summary>
        public ICommand SelectFolderCommand
        {
            get { return selectFolderCommand ?? (selectFolderCommand = new BaseCommand(SelectFolder)); }
        }

        public ICommand ExportCommand
        {
            get { return exportCommand ?? (exportCommand = new BaseCommand(ExportManifestFile)); }
        }

        public ICommand ImportCommand
        {
            get { return importCommand ?? (importCommand = new BaseCommand(ImportManifestFile)); }
        }

        public ICommand RunExplorerAtCommand
        {
            get { return runExplorerAtCommand ?? (runExplorerAtCommand = new BaseCommand(RunExplorerAt)); }
        }

        public ICommand SelectOSCommand
        {
            get { return selectOSCommand ?? (selectOSCommand = new BaseCommand(SelectOS)); }
        }

        public ICommand StreamingCommand
        {
            get { return streamingCommand ?? (streamingCommand = new BaseCommand(PrepareForStreaming)); }
        }

        public ICommand OsSelectorButtonOkCommand
        {
            get { return osSelectorButtonOkCommand ?? (osSelectorButtonOkCommand = new BaseCommand(OsSelectorButtonOk)); }
        }

        public ICommand OsSelectorButtonCancelCommand
        {
            get { return osSelectorButtonCancelCommand ?? (osSelectorButtonCancelCommand = new BaseCommand(OsSelectorButtonCancel)); }
        }

        public ICommand OpenTraceLogCommand
        {
            get
            {
                return openTraceLogCommand ?? (openTraceLogCommand = new BaseCommand(OpenTraceLog));
            }
        }

        /// <summary>
        /// Keeps the dialog open while no OS is chosen: if OSVersions is still Any it shows a
        /// message and returns, otherwise it closes the window opened by SelectOS.
        /// </summary>
        private void OsSelectorButtonOk(object obj)
        {
            if (OSVersions == OperatingSystemVersionEnum.Any)
            {
                MsgBoxWPFWrapper.ShowMessage(
                    Messages.GetText("APP_NAME"),
                    Messages.GetText("Appv5_msgMustSelectOs"));
                return;
            }
            osSelectionDialog.Close();
        }

        /// <summary>
        /// Closes without validation; SelectOS then turns the restriction back to Any if no OS was
        /// chosen.
        /// </summary>
        private void OsSelectorButtonCancel(object obj)
        {
            osSelectionDialog.Close();
        }

        /// <summary>
        /// No values are copied here; the notifications make the bindings read the current values
        /// from the diff model.
        /// </summary>
        private void ProductInfoChanged(ProductInfoEvent obj)
        {
            OnPropertyChanged(() => ProductName);
            OnPropertyChanged(() => ProductPublisher);
            OnPropertyChanged(() => ProductVersion);
        }

        private void ExportManifestFile(object obj)
        {
        }

        private void ImportManifestFile(object obj)
        {
        }

        private void PrepareForStreaming(object obj)
        {
        }

        /// <summary>
        /// Shows the dialog modally with this wrapper as its data context, so its controls edit
        /// OSVersions directly and its buttons reach the OK and Cancel commands. The window is
        /// stored in the field those handlers close. When the dialog returns with the selection
        /// still at Any, the restriction reverts to Any.
        /// </summary>
        private void SelectOS(object obj)
        {
            osSelectionDialog = new AppVTargetOsSelectionWindow();
            osSelectionDialog.DataContext = this;
            osSelectionDialog.ShowDialog();
            if (OSVersions == OperatingSystemVersionEnum.Any)
                OsRestriction = OsRestrictionEnum.Any;
        }

        /// <summary>
        /// The command parameter is cast with as, so a parameter that is not a string reaches the
        /// helper as null.
        /// </summary>
        private void RunExplorerAt(object path)
        {
            ProcessHelper.RunExplorerAt(path as string);
        }

        private void SelectFolder(object args)
        {
            var initialDirectory = string.Empty;
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                InitialDirectory = initialDirectory
            };

            // The folder is stored only when the user confirms; cancelling leaves PackageFolder
            // unchanged.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {

                PackageFolder = dialog.FileName;
            }
        }

        /// <summary>
        /// Any means no OS restriction; Selected means OSVersions holds the chosen systems.
        /// </summary>
        public enum OsRestrictionEnum
        {
            Any,
            Selected
        }

        /// <summary>
        /// Starts a process with the current log file path as its file name. EnableRaisingEvents is
        /// false and the Process object is not kept, so the wrapper gets no exit notification.
        /// </summary>
        private void OpenTraceLog(object args)
        {
            var logPath = Logger.GetLogFileName();
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = logPath
                },
                EnableRaisingEvents = false
            };

            process.Start();
        }
    }
}
