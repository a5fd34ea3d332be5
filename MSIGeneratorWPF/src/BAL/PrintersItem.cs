/*
 * Wraps either a printer or a printer driver from the diff model as one bindable row for the WPF
 * views. The constructor fixes which model it wraps, and each property picks that model by the
 * stored type. Driver-only properties return null on printer rows, and printer-only ones return
 * null on driver rows. Getters re-read the model and cache the value in a backing field. Checking
 * or unchecking a printer also includes or excludes its matching registry keys through the Create
 * MSI wrapper.
 */
using System;
using System.Linq;
using System.Windows;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.Printers;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.BAL
{
    public class PrintersItem : BasicItemWrapper
    {
        /// <summary>
        /// Only one of these two model references is set, chosen by the constructor used; the other
        /// stays null for the item's lifetime.
        /// </summary>
        private readonly Printer printerModelItem;
        private readonly PrinterDriver printerDrivesModelItem;
        /// <summary>
        /// Fixed at construction; every property uses it to choose which model reference to read or
        /// write.
        /// </summary>
        private readonly PrinterType type;

        public enum PrinterType
        {
            Printer,
            PrinterDrives
        }

        private bool isSelected;
        private bool isPrinter;
        private string name;
        private State state;
        private bool isChecked;

        public PrintersItem(Printer modelItem)
        {
            printerModelItem = modelItem;
            type = PrinterType.Printer;
            isPrinter = true;
        }

        public PrintersItem(PrinterDriver modelItem)
        {
            printerDrivesModelItem = modelItem;
            type = PrinterType.PrinterDrives;
            isPrinter = false;
        }

        public string Name
        {
            get
            {
                // Reading refreshes the cached field from the model, so the setter's change check
                // compares against the last value read, not against the model directly.
                name = (type == PrinterType.Printer) ? printerModelItem.Name : printerDrivesModelItem.Name;
                return name;
            }
            set
            {
                // If Name was never read, the cached field is still null, so any non-null value
                // counts as a change.
                if (name != value)
                {
                    if (type == PrinterType.Printer)
                    {
                        printerModelItem.Name = value;
                    }
                    else
                    {
                        printerDrivesModelItem.Name = value;
                    }
                    OnPropertyChanged("Name");
                }
            }
        }

        public State State
        {
            get
            {
                state = (type == PrinterType.Printer) ? printerModelItem.State : printerDrivesModelItem.State;
                return state;
            }
        }

        public bool IsChecked
        {
            get
            {
                // Caches the model's inclusion flag so the setter can skip work and notifications
                // when the value is unchanged.
                isChecked = (type == PrinterType.Printer) ? printerModelItem.IsIncluded : printerDrivesModelItem.IsIncluded;
                return isChecked;
            }
            set
            {
                if (isChecked != value)
                {
                    if (type == PrinterType.Printer)
                    {
                        printerModelItem.IsIncluded = value;
                        // Runs after the model flag is updated and before the change notification,
                        // so the linked registry keys follow the printer's new inclusion state.
                        InclExclLinkedRegistryForCurrentPrinter(value);
                    }
                    else
                    {
                        printerDrivesModelItem.IsIncluded = value;
                    }
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public bool IsPrinter
        {
            get { return isPrinter; }
        }

        public PrinterType Type
        {
            get { return type; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public int IsDefault
        {
            // Maps to an int for binding: driver rows give -1, a default printer gives 0, and a
            // non-default printer gives 1.
            get { return type != PrinterType.Printer ? -1 : !printerModelItem.IsDefault ? 1 : 0; }
            set
            {
                // Inverse of the getter: 1 stores false and 0 stores true, so reading back after
                // setting 0 or 1 returns the same number.
                printerModelItem.IsDefault = !(value == 1);
                OnPropertyChanged("IsDefault");
            }
        }

        public string DriverName
        {
            get { return type != PrinterType.Printer ? null : printerModelItem.DriverName; }
            set
            {
                // Writes to the printer model with no type check, so this setter assumes a printer
                // row.
                printerModelItem.DriverName = value;
                OnPropertyChanged("DriverName");
            }
        }

        public string Port
        {
            get { return type != PrinterType.Printer ? null : printerModelItem.PortName; }
            set
            {
                printerModelItem.PortName = value;
                OnPropertyChanged("Port");
            }
        }

        public string PrintProcessor
        {
            get { return type != PrinterType.Printer ? null : printerModelItem.PrintProcessor; }
            set
            {
                printerModelItem.PrintProcessor = value;
                OnPropertyChanged("PrintProcessor");
            }
        }

        public string DriverPath
        {
            get { return type != PrinterType.PrinterDrives ? null : printerDrivesModelItem.DriverPath; }
            set
            {
                // Writes to the driver model with no type check, so this setter assumes a driver
                // row.
                printerDrivesModelItem.DriverPath = value;
                OnPropertyChanged("DriverPath");
            }
        }

        public string ConfigFile
        {
            get { return type != PrinterType.PrinterDrives ? null : printerDrivesModelItem.ConfigFile; }
            set
            {
                printerDrivesModelItem.ConfigFile = value;
                OnPropertyChanged("ConfigFile");
            }
        }

        public string DataFile
        {
            get { return type != PrinterType.PrinterDrives ? null : printerDrivesModelItem.DataFile; }
            set
            {
                printerDrivesModelItem.DataFile = value;
                OnPropertyChanged("DataFile");
            }
        }

        /// <summary>
        /// Does nothing when no diff model is loaded or when the Create MSI wrapper is not
        /// available from the pool.
        /// </summary>
        private void InclExclLinkedRegistryForCurrentPrinter(bool incl)
        {
            if (GeneralConfiguration.DiffFileModel != null)
            {
                var wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                if (wrapper == null)
                {
                    return;
                }

                foreach (var excludePath in SnapshotConfiguration.PrinterKeysForExclude)
                {
                    // Each configured prefix is joined directly to the printer name, so prefix
                    // "A\" with name "P" looks for a key whose full path is "A\P", ignoring case.
                    var printerRegistryPath = excludePath + Name;
                    var regKey =
                        GeneralConfiguration.DiffFileModel.Registry.GetAllKeys(
                            key => key.FullPath.Equals(printerRegistryPath, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();
                    // Only the first matching key is used, and a prefix with no match is skipped.
                    if (regKey != null)
                    {
                        // Applies the same include or exclude choice to the key and to all of its
                        // subkeys.
                        wrapper.InclExclForKeyAndAllSubKeys(regKey, incl);
                    }
                }

                // Runs once after every prefix has been handled, so the registry tab is refreshed
                // for all the printer prefixes together.
                wrapper.UpdateVisibilityForRegistryTab(SnapshotConfiguration.PrinterKeysForExclude.ToArray());
            }
        }
    }
}
