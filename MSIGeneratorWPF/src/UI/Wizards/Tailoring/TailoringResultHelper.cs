/*
 * Turns the tailoring business layer's comparison and processing results into flat lists of
 * PropertyItem and FeatureItem rows for the wizard's grids. Property and directory lists are built
 * from added, then changed, then removed entries. Each row carries old and new values as strings,
 * with an empty string for the side that does not exist. Feature lists pair a fixed new setting
 * with an old one that GetOldValue derives from a captured feature state and an install level. The
 * class keeps no state, so its methods can be called in any order.
 */
using System.Collections.Generic;
using BusinessLayer.Tailoring;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal static class TailoringResultHelper
    {
        /// <summary>
        /// Builds directory rows; added directories get the Modified state rather than Added, so
        /// the grid shows them the same way as changed ones.
        /// </summary>
        public static List<PropertyItem> GetDirectoriesList(CompareResult compareResult)
        {
            var result = new List<PropertyItem>();
            compareResult.AddedDirectoryProperties.ForEach(addedProperty => result.Add(
                new PropertyItem
                {
                    Name = addedProperty.Property,
                    CapturedState = ItemCapturedState.Modified,
                    NewValue = addedProperty.Value,
                    OldValue = string.Empty
                }));

            // Each changed entry is a pair whose Key holds the old entry and whose Value holds the
            // new one; the row name comes from the new side.
            compareResult.ChangedDirectoryProperties.ForEach(changedProperty => result.Add(
                new PropertyItem
                {
                    Name = changedProperty.Value.Property,
                    CapturedState = ItemCapturedState.Modified,
                    NewValue = changedProperty.Value.Value,
                    OldValue = changedProperty.Key.Value
                }));

            // Removed entries keep only their old value; NewValue is left empty.
            compareResult.RemovedDirectoryProperties.ForEach(removedProperty => result.Add(
                new PropertyItem
                {
                    Name = removedProperty.Property,
                    CapturedState = ItemCapturedState.Removed,
                    NewValue = string.Empty,
                    OldValue = removedProperty.Value
                }));

            return result;
        }

        /// <summary>
        /// Same layout as the directory list, except that added properties are marked Added instead
        /// of Modified.
        /// </summary>
        public static List<PropertyItem> GetPropertiesList(CompareResult compareResult)
        {
            var result = new List<PropertyItem>();
            compareResult.AddedProperties.ForEach(addedProperty => result.Add(
                new PropertyItem
                {
                    Name = addedProperty.Property,
                    CapturedState = ItemCapturedState.Added,
                    NewValue = addedProperty.Value,
                    OldValue = string.Empty
                }));

            compareResult.ChangedProperties.ForEach(changedProperty => result.Add(
                new PropertyItem
                {
                    Name = changedProperty.Value.Property,
                    CapturedState = ItemCapturedState.Modified,
                    NewValue = changedProperty.Value.Value,
                    OldValue = changedProperty.Key.Value
                }));

            compareResult.RemovedProperties.ForEach(removedProperty => result.Add(
                new PropertyItem
                {
                    Name = removedProperty.Property,
                    CapturedState = ItemCapturedState.Removed,
                    NewValue = string.Empty,
                    OldValue = removedProperty.Value
                }));

            return result;
        }

        /// <summary>
        /// Lists every feature present after install; NewValue is always NoChange, so rows start
        /// with nothing requested and only OldValue reflects the captured state at
        /// finalInstalLevel.
        /// </summary>
        public static List<FeatureItem> GetAllFeaturesList(ProcessingResult processingResult, int finalInstalLevel)
        {
            var result = new List<FeatureItem>();
            processingResult.AfterInstallFeatures.ForEach(feature =>
                {
                    FeatureItemValue oldValue = GetOldValue(feature, finalInstalLevel);
                    result.Add(
                    new FeatureItem
                    {
                        Name = feature.Feature,
                        OldValue = oldValue,
                        NewValue = FeatureItemValue.NoChange,
                        CapturedState = ItemCapturedState.Modified,
                        Attributes = feature.Attributes
                    });
                });
            return result;
        }

        /// <summary>
        /// Collects changed features in four groups: NotInstall, then installed, then Advertise,
        /// then RunFromSource. In each pair the Key is the old captured state and the Value the new
        /// one; only the NotInstall group copies Attributes onto the row.
        /// </summary>
        public static List<FeatureItem> GetChangedFeaturesList(CompareResult compareResult)
        {
            var result = new List<FeatureItem>();
            compareResult.FeaturesChangedToNotInstall.ForEach(feature =>
                {
                    FeatureItemValue oldValue = GetOldValue(feature.Key, compareResult.FinalInstallLevel);
                    result.Add(
                    new FeatureItem
                    {
                        Name = feature.Value.Feature,
                        OldValue = oldValue,
                        NewValue = FeatureItemValue.NotInstall,
                        CapturedState = ItemCapturedState.Modified,
                        Attributes = feature.Value.Attributes
                    });
                });

            // A feature that became installed is shown with NoChange as its new value.
            compareResult.FeaturesChangedToBeInstalled.ForEach(feature =>
                {
                    FeatureItemValue oldValue = GetOldValue(feature.Key, compareResult.FinalInstallLevel);
                    result.Add(
                    new FeatureItem
                    {
                        Name = feature.Value.Feature,
                        OldValue = oldValue,
                        NewValue = FeatureItemValue.NoChange,
                        CapturedState = ItemCapturedState.Modified
                    });
                });

            compareResult.FeaturesChangedToAdvertise.ForEach(feature =>
                {
                    FeatureItemValue oldValue = GetOldValue(feature.Key, compareResult.FinalInstallLevel);
                    result.Add(
                    new FeatureItem
                    {
                        Name = feature.Value.Feature,
                        OldValue = oldValue,
                        NewValue = FeatureItemValue.Advertise,
                        CapturedState = ItemCapturedState.Modified
                    });
                });

            compareResult.FeaturesChangedToRunFromSource.ForEach(feature =>
                {
                    FeatureItemValue oldValue = GetOldValue(feature.Key, compareResult.FinalInstallLevel);
                    result.Add(
                    new FeatureItem
                    {
                        Name = feature.Value.Feature,
                        OldValue = oldValue,
                        NewValue = FeatureItemValue.RunFromSource,
                        CapturedState = ItemCapturedState.Modified
                    });
                });

            return result;
        }

        /// <summary>
        /// Maps a captured feature to the value shown as its old setting, checked in priority
        /// order. Not being installed at the given level wins over everything, and Advertise wins
        /// over RunFromSource. Example: an advertised feature not installed at the level gives
        /// NotInstall, while an installed feature flagged both advertised and run from source gives
        /// Advertise.
        /// </summary>
        private static FeatureItemValue GetOldValue(CapturedFeatureItem oldFeatureState, int initialInstallLevel)
        {
            if (!oldFeatureState.WillBeinstalled(initialInstallLevel))
            {
                return FeatureItemValue.NotInstall;
            }

            if (oldFeatureState.IsAdvertised)
            {
                return FeatureItemValue.Advertise;
            }

            if (oldFeatureState.IsRunFromSource)
            {
                return FeatureItemValue.RunFromSource;
            }

            return FeatureItemValue.NoChange;
        }
    }
}
