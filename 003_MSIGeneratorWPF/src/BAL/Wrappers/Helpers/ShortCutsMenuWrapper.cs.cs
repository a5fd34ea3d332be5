using BusinessLayer.Basics;
using BusinessLayer.Init;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.FileSystemUtils;
using BusinessLayer.PackageCreation;
using BusinessLayer.Fenveto;
using BusinessLayer.Utilities.Interfaces;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Extensions;
using BusinessLayer.Common.Manageres;
using BusinessLayer.Monitor;
using BusinessLayer.SBApplications.Mapping;
using BusinessLayer.Utilities;
using BusinessLayer.Windows.ShortcutsMenu;
using GalaSoft.MvvmLight.Messaging;
using MSIGenerator.Dispatching;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.Configuration;
using MSIGeneratorWPF.UI.Helpers;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.Localization;
using MSIGeneratorWPF.Utils;
using MSIGeneratorWPF.BAL.Wrappers.MessageBoxes;
using BusinessLayer.Windows;
using BusinessLayer.Monitor;

using SBHelperClasses = BusinessLayer.SBApplications.AdditionalClasses;

namespace MSIGeneratorWPF.BAL.Wrappers.Helpers
{
    internal static class ShortcutsHelper
    {
        #region Static MEthods

        /// <summary>
        /// Returns, creating if needed, a folder beside the diff file named after it plus "_icons",
        /// e.g. C:\Pkg\App\App.mgp gives C:\Pkg\App\App_icons.
        /// </summary>
        public static string CreateICOFilesFolder()
        {
            var tmp = ZetaLongPaths.ZlpPathHelper.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation) + "_icons";
            tmp = ZetaLongPaths.ZlpPathHelper.Combine(ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), tmp);
            if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(tmp))
                ZetaLongPaths.ZlpIOHelper.CreateDirectory(tmp);
            return tmp;
        }


        #endregion
    }
}
