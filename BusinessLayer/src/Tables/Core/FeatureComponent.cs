/*
 * Maps components to features in the FeatureComponents table. Parse loads existing pairs
 * unchanged. Fill puts each component whose PersistAction is neither Not nor Delete into a
 * feature: per-user components go to the per-user feature and the rest to the numbered machine
 * features, or, for transforms, to a reused feature chosen by Feature.TryToFindSuitableFeature.
 * Fill looks features up by the same names and numbering Feature.Fill uses, so those features must
 * already be in DB.Feature, though Fill can add the per-user feature and overflow copies itself.
 * DeleteAllComponent and RemoveAllComponent drop a component's links by marking or by removal.
 */
using System;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using DataLayer;
using Tordadex.MsiEditor;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System.IO;


namespace BusinessLayer.Tables.Core
{
    internal class FeatureComponent :
        TableBase<FeatureComponentKey, FeatureComponentRecord, FeatureComponentIdentifierFactory>, IFillable, IParseMsiStrategy
    {
        public override sealed string TableName
        {
            get { return "FeatureComponents"; }
        }

        /// <summary>
        /// Returns the first pair for the component; First throws InvalidOperationException when
        /// the component has none, and a component in several features yields only one of them.
        /// </summary>
        public FeatureComponentRecord this[Identifier component]
        {
            get { return Values.First(value => value.Component == component); }
        }

        public FeatureComponentKey AddRecord(Identifier feature, Identifier component)
        {
            var record = new FeatureComponentRecord(feature, component);
            var key = new FeatureComponentKey(feature, component);
            this[key] = record;
            return key;
        }

        public void Fill()
        {
            // i selects the current machine or overflow feature. containsComponent counts
            // components placed so far and starts at the reused feature's existing count, so
            // overflow happens when that feature reaches 800 in total.
            var i = 0;
            var containsComponent = 0;
            string userPartFeatureName = ProfileConfiguration.CurrentProfile.UserPartFeatureName;
            if (DB.PackageType == PackageType.Mst)
            {
                userPartFeatureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerUserName;
            }
            var machinePartFeatureName = "Complete";
            if (DB.PackageType == PackageType.Mst)
            {
                machinePartFeatureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerMachineName;
            }

            FeatureRecord suitableFeature = null;

            if (DB.PackageType == PackageType.Mst
                && !ProfileConfiguration.CurrentProfile.IsCreateNewFeatureForTransform)
            {
                suitableFeature = DB.Feature.TryToFindSuitableFeature();
                if (suitableFeature != null)
                {
                    containsComponent = suitableFeature.ComponentCount;
                }
            }
            foreach (var component in DB.Component.Values)
            {
                if (component.PersistAction != RecordAction.Not
                    && component.PersistAction != RecordAction.Delete)
                {

                    // Per-user by registry: one of the tested Attributes bit patterns is set, and
                    // the KeyPath, under the default registry prefix, names a DB.Registry row
                    // whose root is HKCU.
                    var isPerUser = (((int)component.Attributes & 4) == 4
                            || ((int)component.Attributes & 20) == 20
                            || ((int)component.Attributes & 32) == 32)
                            && (
                                component.KeyPath != null &&
                                !String.IsNullOrEmpty(component.KeyPath.ToString())
                                && component.KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry) &&
                                (DB.Registry.ContainsKey(component.KeyPath)
                                    && DB.Registry[component.KeyPath] != null
                                    && DB.Registry[component.KeyPath].Root == RegistryRoots.HKCU));
                    bool isUserIni = DB.ODBCDataSource.GetRegistration(component.Component)
                                                    == ODBCDataSourceRegistration.User;


                    // Components whose identifier starts with activesetup, in any letter case, are
                    // never put in the per-user feature, even when per-user.
                    bool startFromActivesetup = component.Component.ToString().ToLower().StartsWith("activesetup");
                    if ((isPerUser && isPerUser != false || isUserIni || DB.Directory.IsPerUser(component.Directory))
                        && startFromActivesetup != true)
                    {
                        // The per-user feature is created on first need if DB.Feature lacks it,
                        // and this creation also advances the counter.
                        if (!DB.Feature.ContainsKey(userPartFeatureName) && suitableFeature == null)
                        {
                            containsComponent++;
                            DB.Feature.AddRecord(userPartFeatureName);
                        }
                        DB.FeatureComponent.AddRecord(suitableFeature == null ? DB.Feature[userPartFeatureName].Feature : suitableFeature.Feature,
                                                      component.Component);
                        if (suitableFeature != null)
                        {
                            containsComponent++;
                        }
                    }
                    else
                    {
                        // Example with only machine components and no reused feature: components 1
                        // to 800 go to Complete, the counter then hits 800 so i becomes 1, and
                        // component 801 goes to Complete1.
                        containsComponent++;
                        if (suitableFeature == null)
                        {
                            DB.FeatureComponent.AddRecord(DB.Feature[String.Format(i == 0 ? machinePartFeatureName : (machinePartFeatureName + "{0}"), i)].Feature,
                                                          component.Component);
                            if ((containsComponent)%Feature.ComponentsPerFeature == 0)
                            {
                                i++;
                            }
                        }
                        else
                        {
                            DB.FeatureComponent.AddRecord(DB.Feature[suitableFeature.Feature].Feature,
                                                          component.Component);
                        }
                    }

                    // With a reused feature, each time the counter reaches a multiple of 800 a
                    // copy of that feature is created with i appended to its name, no condition
                    // and zero components, and later components go to the copy. For example, a
                    // reused feature with 795 components takes 5 more, then a copy named with 1
                    // appended receives the rest.
                    if ((containsComponent)%Feature.ComponentsPerFeature == 0 && suitableFeature != null)
                    {
                        i++;
                        var feature = new FeatureRecord(String.Format(suitableFeature.Feature
                                                            + "{0}", i), suitableFeature.Feature_Parent,
                                                            suitableFeature.Title,
                                                            suitableFeature.Description,
                                                            suitableFeature.Display,
                                                            suitableFeature.Level,
                                                            suitableFeature.Directory,
                                                            suitableFeature.Attributes,
                                                            false,
                                                            0);
                        feature.PersistAction = RecordAction.Create;
                        DB.Feature.Add(feature.Feature, feature);
                        suitableFeature = feature;
                    }

                }
            }

            FeatureRecord defFeatureRecord;
            // Re-parents the same way Feature.Fill does, here also covering features created in
            // this method.
            if (DB.Feature.TryGetValue(userPartFeatureName, out defFeatureRecord))
            {
                foreach (var fr in DB.Feature.Values)
                {
                    if (fr.PersistAction != RecordAction.Not 
                        && fr.Feature != DB.Feature[userPartFeatureName].Feature)
                    {
                        fr.Feature_Parent = DB.Feature[userPartFeatureName].Feature;
                    }
                }
            }
        }

        public void Parse(MsiParsed msi)
        {
            // Every loaded pair is marked unchanged and keyed by its feature and component.
            var featurecomponent = msi.Msi.GetTable("featurecomponents");
            if (featurecomponent != null)
            {
                foreach (var row in featurecomponent.Rows)
                {
                    var strFeature = row[0] as string;
                    var strComponent = row[1] as string;
                    var feature = new Identifier(strFeature);
                    var component = new Identifier(strComponent);
                    var feacomprec = new FeatureComponentRecord(feature, component)
                                         {PersistAction = RecordAction.Not};
                    var feacomprec_key = new FeatureComponentKey(feacomprec);
                    Add(feacomprec_key, feacomprec);
                }
            }
        }


        public void DeleteAllComponent(Identifier componentId)
        {
            // Marks the component's pairs for deletion but keeps them in the table, unlike
            // RemoveAllComponent.
            foreach (var item in this.Where(item => item.Key.ComponentId == componentId))
            {
                item.Value.PersistAction = RecordAction.Delete;
            }
        }

        public void RemoveAllComponent(Identifier componentId)
        {
            // Keys are collected into a list first, so the table is not modified while it is being
            // enumerated.
            var fdsf = this.Where(item => item.Key.ComponentId == componentId)
                .Select(record => record.Key).ToList();
            foreach (var featureComponentKey in fdsf)
            {
                Remove(featureComponentKey);
            }
        }
    }
}
