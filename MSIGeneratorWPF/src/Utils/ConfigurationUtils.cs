/*
 * Converts a profile configuration into filter option objects for app settings and shortcuts. Each
 * method returns null when there are no regular expressions to apply. Entries the option objects
 * reject with ArgumentException are skipped, and the rest are still added.
 */
using System;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;

namespace MSIGeneratorWPF.Utils
{
    internal static class ConfigurationUtils
    {
        public static AppSettingsOptions CreateAppSettingsOptions(ProfileConfiguration configuration)
        {
            var appSettingsOptions = new AppSettingsOptions();

            // The check reads the static SnapshotConfiguration list, not the passed configuration,
            // which only supplies the prefix.
            if (SnapshotConfiguration.AppSettingsRegExps == null || SnapshotConfiguration.AppSettingsRegExps.Count == 0)
                return null; //not changed app Setting with all exceptions no nead in appSetting filter so return null

            appSettingsOptions.Prefix = configuration.AppSettingsPrefix;
            foreach (var appSettingRegexp in SnapshotConfiguration.AppSettingsRegExps)
                try
                {
                    // A rejected entry is dropped and the loop continues with the next one.
                    appSettingsOptions.AddAppSettingRegExp(appSettingRegexp.AppliedTo, appSettingRegexp.Incl, appSettingRegexp.RegExp);
                }
                catch (ArgumentException)
                {
                }

            return appSettingsOptions;
        }

        public static ShortcutExclusionOptions CreateShortcutExclusionOptions(ProfileConfiguration configuration)
        {
            var shortcutsOptions = new ShortcutExclusionOptions();

            // Returning null here also means the desktop, quick-launch and uninstall exclusion
            // flags are not applied.
            if (configuration.ShortcutRegExps == null || configuration.ShortcutRegExps.Count == 0)
                return null; //not changed shortcut Setting with all exceptions no nead in shortcut filter so return null

            // The per-location exclusion flags are set before any expressions are added.
            shortcutsOptions.SetShortcutExclusion(ShortcutLocation.Desktop, configuration.IsExcludeDesktopShortcuts);
            shortcutsOptions.SetShortcutExclusion(ShortcutLocation.QuickLaunch, configuration.IsExcludeQuickLaunchShortcuts);
            shortcutsOptions.SetShortcutExclusion(ShortcutLocation.Uninstall, configuration.IsExcludeUninstallShortcuts);

            foreach (var shortcutRegexp in configuration.ShortcutRegExps)
                try
                {
                    ShortcutLocation shortcutLocation;
                    switch (shortcutRegexp.AppliedTo)
                    {
                        case AppliedToTypeForShotcuts.Desktop:
                            shortcutLocation = ShortcutLocation.Desktop;
                            break;
                        case AppliedToTypeForShotcuts.QuickLaunch:
                            shortcutLocation = ShortcutLocation.QuickLaunch;
                            break;
                        case AppliedToTypeForShotcuts.Uninstall:
                            shortcutLocation = ShortcutLocation.Uninstall;
                            break;
                        // AppliedTo values other than the three locations are skipped; continue
                        // moves to the next expression.
                        default:
                            continue;
                    }

                    // Only the exact, case-sensitive string "Inclusion" means inclusion; any other
                    // value, including null, means exclusion.
                    ActionType actionType = ("Inclusion".Equals(shortcutRegexp.Incl)) ? ActionType.Inclusion : ActionType.Exclusion;
                    shortcutsOptions.AddShortcutRegExp(shortcutLocation, actionType, shortcutRegexp.RegExp);
                }
                catch (ArgumentException)
                {
                }

            return shortcutsOptions;
        }
    }
}
