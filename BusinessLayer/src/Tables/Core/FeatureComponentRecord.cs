using System;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
    /// <summary>
    /// One FeatureComponents row: the component belongs to the feature. Both columns form the key.
    /// </summary>
    internal class FeatureComponentRecord : RecordBase, IRecord
    {
        public Identifier Feature { get; set; }

        public Identifier Component { get; set; }

        public FeatureComponentRecord(Identifier feature, Identifier component)
        {
            if (feature == null) throw new ArgumentNullException("feature");
            if (component == null) throw new ArgumentNullException("component");

            Feature = feature;
            Component = component;
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", Feature, Component);
        }

        /// <summary>
        /// Both columns are identifiers, which are not checked against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            return true;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var fields = new[]
                             {
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Feature_", IsKey = true, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Feature.ToString()
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Component_", IsKey = true, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Component.ToString()
                                     }
                             };

            // Transforms pass the persist action so that the row is added or deleted against the
            // base package.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "FeatureComponents", fields, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "FeatureComponents", fields);
        }
    }
}
