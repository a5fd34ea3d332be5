/*
 * Builds and reads the Feature table. Parse loads the package's feature rows, recording whether
 * each has a Condition row and how many FeatureComponents rows name it, and marks profile-disabled
 * ones for deletion. Fill, working on the shared DB, adds a per-user feature when created HKCU
 * registry values or files in per-user directories exist. It also adds one or more machine
 * features sized by ComponentsPerFeature and parents them under the per-user feature when there is
 * one. For transforms the profile can instead reuse an existing feature chosen by
 * TryToFindSuitableFeature, and then Fill adds nothing.
 */
using System;
using System.IO;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using DataLayer;
using Tordadex.MsiEditor;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
    internal class Feature : IdentifierTable<FeatureRecord>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        /// Cap on new components per generated feature; both Fill methods move on to the next
        /// feature after each 800.
        /// </summary>
        public const int ComponentsPerFeature = 800;

        public override sealed string TableName
        {
            get { return "Feature"; }
        }

        /// <summary>
        /// Considers only top-level features loaded from the package (PersistAction Not) with no
        /// Condition row and a Level from 1 to 32766, and returns null when none match. Lowest
        /// Level wins, then fewest components: levels 1 (300 components), 1 (120) and 3 (10) pick
        /// the level-1 feature with 120.
        /// </summary>
        public FeatureRecord TryToFindSuitableFeature()
        {
            var featureRecords = Values.Where(el => !el.HasCondition && String.IsNullOrEmpty(el.Feature_Parent) && el.Level > 0 && el.Level < 32767 && el.PersistAction == RecordAction.Not).ToList();
            if (featureRecords.Count == 0)
            {
                return null;
            }
            var minLevel = featureRecords.Min(el => el.Level);
            return featureRecords.Where(el => el.Level == minLevel).OrderBy(el => el.ComponentCount).FirstOrDefault();
        }

        public void Fill()
        {
            var isChild = false;
            // Transforms (Mst) take both feature names from the profile; otherwise the machine
            // feature is Complete.
            var userPartFeatureName = ProfileConfiguration.CurrentProfile.UserPartFeatureName;
            if (DB.PackageType == PackageType.Mst)
            {
                userPartFeatureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerUserName;
            }
            var machinePartFeatureName = "Complete";
            if (DB.PackageType == PackageType.Mst)
            {
                machinePartFeatureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerMachineName;
            }

            // Stays null unless a transform reuses a feature; any non-null value blocks every
            // AddRecord below.
            FeatureRecord suitableFeature = null;
            
            if (DB.PackageType == PackageType.Mst 
                && !ProfileConfiguration.CurrentProfile.IsCreateNewFeatureForTransform)
            {
                suitableFeature = TryToFindSuitableFeature();
            }

            // The first created HKCU registry value adds the per-user feature and ends the loop.
            foreach (var item in DB.Registry.Where(item=>item.Value.PersistAction == RecordAction.Create))
            {
                if (item.Value.PersistAction != RecordAction.Not
                    && item.Value.Root == RegistryRoots.HKCU
                    && suitableFeature == null)
                {
                    DB.Feature.AddRecord(userPartFeatureName);
                    isChild = true;
                    break;
                }
            }
            // Files are checked only when the registry loop added nothing; a file counts when its
            // component's directory is per-user.
            if (!isChild)
            {
                foreach (var item in DB.File.Where(item => item.Value.PersistAction == RecordAction.Create))
                {
                    if (item.Value.PersistAction != RecordAction.Not
                        && DB.Directory.IsPerUser(DB.Component[item.Value.Component_].Directory)
                        && suitableFeature == null)
                    {
                        DB.Feature.AddRecord(userPartFeatureName);
                        isChild = true;
                        break;
                    }
                }
            }

            if (DB.Component.Any(item=>item.Value.PersistAction == RecordAction.Create)
                && suitableFeature == null)
            {
                if (DB.Component.Count(item => item.Value.PersistAction == RecordAction.Create) <= ComponentsPerFeature)
                {
                    DB.Feature.AddRecord(machinePartFeatureName);
                    if (isChild)
                    {
                        DB.Feature[machinePartFeatureName].Feature_Parent = new Identifier(userPartFeatureName);
                    }
                }
                else
                {
                    int complitedCount, i;
                    // Example: 1700 created components give ceil(1700 / 800) = 3 features,
                    // Complete, Complete1 and Complete2. The first keeps the bare name, which
                    // matches the single-feature case and the names FeatureComponent.Fill looks
                    // up.
                    for (complitedCount = (int)Math.Ceiling(DB.Component.Count(item => item.Value.PersistAction == RecordAction.Create)*1.0/ComponentsPerFeature),
                        i = 0; i < complitedCount; i++)
                    {
                        DB.Feature.AddRecord(String.Format(i == 0 ? machinePartFeatureName : (machinePartFeatureName + "{0}"), i));

                        if (isChild)
                        {
                            DB.Feature[String.Format(i == 0 ? machinePartFeatureName : (machinePartFeatureName + "{0}"), i)].Feature_Parent
                                = new Identifier(userPartFeatureName);
                        }
                    }
                }

                FeatureRecord featureRecord;
                // When the per-user feature exists, every feature whose PersistAction is not Not,
                // other than that feature, becomes its child, including features added earlier.
                if (DB.Feature.TryGetValue(userPartFeatureName, out featureRecord))
                {
                   foreach (var fr in DB.Feature.Values)
                   {
                       if (fr.PersistAction != RecordAction.Not && fr.Feature != DB.Feature[userPartFeatureName].Feature)
                       {
                           fr.Feature_Parent = DB.Feature[userPartFeatureName].Feature;
                       }
                   }
                }
            }
        }

        /// <summary>
        /// The level comes from the INSTALLLEVEL property, or 1 when it is absent, so new features
        /// install at the default level; a non-numeric value makes Convert throw.
        /// </summary>
        public Identifier AddRecord(string key)
        {
            FeatureRecord record = new FeatureRecord(NewUniqueKey(key),
                                                     Convert.ToInt32(DB.Property.ContainsKey("INSTALLLEVEL") ? DB.Property["INSTALLLEVEL"].Value : "1"),
                                                     FeatureAttributes.None);
            this[record.Feature] = record;
            return record.Feature;
        }

        public void Parse(MsiParsed msi)
        {
            // Either table may be absent, which leaves hasCondition false and the count zero; both
            // are rescanned for each feature row.
            var condition = msi.Msi.GetTable("condition");
            var featurecomponents = msi.Msi.GetTable("featurecomponents");

            var feature = msi.Msi.GetTable("feature");
            if (feature != null)
            {
                foreach (var row in feature.Rows)
                {
                    // Columns are read by position: Feature, Feature_Parent, Title, Description,
                    // Display, Level, Directory_, Attributes; a null Display becomes 0 below.
                    var strFeature = row[0] as string;
                    var strFeature_Parent = row[1] as string;
                    var strTitle = row[2] as string;
                    var strDescription = row[3] as string;
                    var display = row[4] as short?;
                    var level = (short)row[5];
                    var strDirectory = row[6] as string;
                    var attributes = (short) row[7];
                    var hasCondition = false;
                    var componentCount = 0;

                    if (condition != null)
                        foreach (var row_cond in condition.Rows)
                        {
                            var cond_strFeature = row_cond[0] as string;
                            if (cond_strFeature != null && cond_strFeature.Equals(strFeature))
                            {
                                hasCondition = true;
                                break;
                            }
                        }

                    if (featurecomponents != null)
                        foreach (var row_featurecomp in featurecomponents.Rows)
                        {
                            var featurecomp_strFeature = row_featurecomp[0] as string;
                            if (featurecomp_strFeature != null && featurecomp_strFeature.Equals(strFeature))
                            {
                                // TryToFindSuitableFeature ranks by this count, and
                                // FeatureComponent.Fill starts its overflow counter from it.
                                componentCount++;
                            }
                        }

                    var feature_ = new Identifier(strFeature);
                    var feature_parent = new Identifier(strFeature_Parent);
                    var directory = new Identifier(strDirectory);
                    var feaRec = new FeatureRecord(feature_, feature_parent, strTitle, strDescription, display ?? 0,
                                                   level, directory, (FeatureAttributes)attributes, hasCondition, componentCount);
                    // Loaded rows start unchanged, which keeps them eligible for reuse and out of
                    // Fill's re-parenting.
                    feaRec.PersistAction = RecordAction.Not;
                    // With feature updates enabled, a feature listed as disabled is marked for
                    // deletion and given Level 32767, which also keeps TryToFindSuitableFeature
                    // from choosing it.
                    if (ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Features]
                        && GeneralConfiguration.Temp.DisabledFeatures.Contains(feature_))
                    {
                        feaRec.PersistAction = RecordAction.Delete;
                        feaRec.Level = 32767;
                    }
                    Add(feature_, feaRec);
                }
            }
        }
    }
}
