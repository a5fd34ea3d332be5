/*
 * Presents the App-V applications of one diff file for file type association editing, wrapping
 * each model entry in an AppvApplication and keeping one of them selected. The list is rebuilt
 * from diff.AppVGenerator.Applications whenever the set may have changed. The new-application
 * command adds a chosen file to the model, rebuilds the list and reselects the new entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using BusinessLayer.Basics;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Extensions;
using BusinessLayer.DiffModel;
using BusinessLayer.PackageCreation;
using BusinessLayer.Fenveto;
using MSIGenerator.Dispatching;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers.Helpers;
using MSIGeneratorWPF.BAL.Wrappers.ValidationRules;
using MSIGeneratorWPF.BAL.WindowsWrappers;
using GalaSoft.MvvmLight.Messaging;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.Configurations;
using PACE.Common.Logging;
using PACE.Common.UI.Core;
using System.Linq;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public class AppvFtaWrapper : ViewModelBase
    {
        private readonly DiffFile diff;
        private ICommand newApplicationCommand;
        private AppvApplication selectedApplication;

        public AppvFtaWrapper(DiffFile diff)
        {
            this.diff = diff;
            ApplicationsList = new DispatchedObservableCollection<AppvApplication>();
            RefreshApplicationsList();
        }

        /// <summary>
        /// Clears the list and rebuilds it from the model, leaving out applications linked with a
        /// protocol. The first entry becomes selected, but an empty result leaves the previous
        /// selection in place.
        /// </summary>
        public void RefreshApplicationsList()
        {
            ApplicationsList.Clear();
            foreach (var application in diff.AppVGenerator.Applications.Where(a => !a.IsLinkedWithProtocol))
            {
                ApplicationsList.Add(new AppvApplication(diff, application));
            }
            if (ApplicationsList.Count > 0)
                SelectedApplication = ApplicationsList[0];
        }

        public AppvApplication SelectedApplication
        {
            get { return selectedApplication; }
            set
            {
                selectedApplication = value;
                OnPropertyChanged(() => SelectedApplication);
            }
        }

        public DispatchedObservableCollection<AppvApplication> ApplicationsList { get; set; }

        public ICommand NewApplicationCommand
        {
            get { return newApplicationCommand ?? (newApplicationCommand = new BaseCommand(CreateApplication)); }
        }

        /// <summary>
        /// Acts only when the user has picked a file. The list must be refreshed before reselecting
        /// because the refresh creates new AppvApplication objects. The path match ignores case and
        /// yields null if the added entry is filtered out or stored under a different path.
        /// IsChanged then marks the diff as modified.
        /// </summary>
        private void CreateApplication(object obj)
        {
            var dialog = new SelectFileWrapper();
            string fileName;
            if (dialog.TrySelectFile(out fileName, diff))
            {
                Logger.Log(LogLevel.Info, $"[UserAction] App-V FTA adding application {fileName}");
                ApplicationModelHelper.AddApplicationByPath(fileName, diff, true);
                RefreshApplicationsList();
                SelectedApplication = ApplicationsList.FirstOrDefault(application => string.Equals(application.Path, fileName, StringComparison.OrdinalIgnoreCase));
                DiffFile.IsChanged = true;
            }
        }
    }
}
