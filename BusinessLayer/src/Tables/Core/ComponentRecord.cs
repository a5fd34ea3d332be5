/*
 * Holds one row of the MSI Component table and writes it back to a database handle. The
 * RegistryKeyPath bit in Attributes decides whether KeyPath names a Registry row or a File row.
 * WriteToMSIDB turns the fields into column descriptors for DataHelper.SetData, and
 * IsCorrectConvert tests the condition text against a code page.
 */
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using Guid = MSILayer.ColumnDataTypes.Guid;

namespace BusinessLayer.Tables.Core
{
    class ComponentRecord : RecordBase, IRecord
    {
        #region Properties

        /// <summary>
        /// Component and Directory are written without null checks in WriteToMSIDB. ComponentId,
        /// Condition and KeyPath fall back to an empty string when null.
        /// </summary>
        [NotNullable]
        public Identifier Component { get; set; }
        public Guid ComponentId { get; set; }

        [NotNullable]
        public Identifier Directory { get; set; }
        public ComponentAttributes Attributes { get; set; }
        public Condition Condition { get; set; }
        public Identifier KeyPath { get; set; }

        /// <summary>
        /// True when the RegistryKeyPath bit is set, meaning KeyPath names a Registry row rather
        /// than a File row.
        /// </summary>
        public bool IsRegistryKeyPath
        {
            get { return (Attributes & ComponentAttributes.RegistryKeyPath) == ComponentAttributes.RegistryKeyPath; }
        }

        #endregion

        #region Constructors

        public ComponentRecord(
            Identifier component,
            Guid componentId,
            Identifier directory,
            ComponentAttributes attributes,
            Condition condition,
            Identifier keyPath
            )
        {
            Component = component;
            ComponentId = componentId;
            Directory = directory;
            Attributes = attributes;
            Condition = condition;
            KeyPath = keyPath;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only the Condition text is checked against the code page, and a null Condition is
        /// checked as an empty string. Identifiers and the GUID are not tested.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var condition = (Condition != null) ? Condition.ToString() : string.Empty;
            if (CodePageChecker.FitCodePage(condition, codePage))
            {
                return true;
            }

            return false;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // One descriptor per column, in the table's column order, with only Component marked
            // as key. Attributes is written as a number through a short cast.
            var obj = new[]
                          {
                              new DataHelper.SqlConstructor
                                  {
                                      Field = "Component",
                                      IsKey = true,
                                      Type = "Str",
                                      Value = Component.ToString()
                                  },
                              new DataHelper.SqlConstructor
                                  {
                                      Field = "ComponentId",
                                      IsKey = false,
                                      Type = "Str",
                                      Value = (ComponentId != null) ? ComponentId.ToString() : string.Empty
                                  },
                              new DataHelper.SqlConstructor
                                  {
                                      Field = "Directory_",
                                      IsKey = false,
                                      Type = "Str",
                                      Value = Directory.ToString()
                                  },
                              new DataHelper.SqlConstructor
                                  {
                                      Field = "Attributes",
                                      IsKey = false,
                                      Type = "Num",
                                      Value = ((short) Attributes).ToString()
                                  },
                              new DataHelper.SqlConstructor
                                  {
                                      Field = "Condition",
                                      IsKey = false,
                                      Type = "Str",
                                      Value = (Condition != null) ? Condition.ToString() : string.Empty
                                  },
                              new DataHelper.SqlConstructor
                                  {
                                      Field = "KeyPath",
                                      IsKey = false,
                                      Type = "Str",
                                      Value = (KeyPath != null) ? KeyPath.ToString() : string.Empty
                                  }
                          };

            // For a transform (Mst) package, the record's PersistAction is passed to SetData.
            // Other package types use the overload without it.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, @"Component", obj, PersistAction);
            }

            return DataHelper.SetData(hDatabase, @"Component", obj);
        }

        #endregion
    }
}
