using BusinessLayer.DiffModel;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The editor's System Resources tab: the captured services, printers with their drivers and
    /// environment variables of the project, each as a row that edits the diff model directly.
    /// </summary>
    public class SystemResourcesTabWrapper : BasicWrapper
    {
        /// <summary>
        /// The collections are filled once from the diff model here; later changes to the model's
        /// lists do not appear in them.
        /// </summary>
        public SystemResourcesTabWrapper(DiffFile diffModel)
        {
            Services = new DispatchedObservableCollection<ServicesItem>();
            foreach (var service in diffModel.Services)
            {
                Services.Add(new ServicesItem(service));
            }

            Printers = new DispatchedObservableCollection<PrintersItem>();
            // Printers and printer drivers share one list, printers first, so a row may wrap
            // either kind.
            foreach (var printer in diffModel.PrintersAndPrinterDrivers.Printers)
            {
                Printers.Add(new PrintersItem(printer));
            }
            foreach (var driver in diffModel.PrintersAndPrinterDrivers.PrinterDrivers)
            {
                Printers.Add(new PrintersItem(driver));
            }

            EnvironmentVariables = new DispatchedObservableCollection<EnvironmentVariableItemWrapper>();
            // Machine variables come before user variables in the one list.
            foreach (var variable in diffModel.EnvironmentVariables.Machine)
            {
                EnvironmentVariables.Add(new EnvironmentVariableItemWrapper(variable));
            }
            foreach (var variable in diffModel.EnvironmentVariables.User)
            {
                EnvironmentVariables.Add(new EnvironmentVariableItemWrapper(variable));
            }
        }

        public DispatchedObservableCollection<ServicesItem> Services { get; private set; }

        public DispatchedObservableCollection<PrintersItem> Printers { get; private set; }

        public DispatchedObservableCollection<EnvironmentVariableItemWrapper> EnvironmentVariables { get; private set; }
    }
}
