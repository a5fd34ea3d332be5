/*
 * Returns the folder for icon files that sits next to the current diff file, creating it if it is
 * missing. For a diff at C:\Pkgs\App\App.mgp the folder is C:\Pkgs\App\App_icons. All path
 * handling goes through ZetaLongPaths helpers.
 */
using BusinessLayer.Common.Configurations;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL.DataModels;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.Utils;

namespace MSIGeneratorWPF.BAL.Wrappers.Helpers
{
    internal static class ShortcutsHelper
    {
        #region Static MEthods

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
