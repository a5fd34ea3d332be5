using System;

using BusinessLayer.Utils;

using MSILayer;
using MSILayer.ColumnDataTypes;
using DataLayer;

using BusinessLayer.Common.Utils;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    ///     Class Table row
    /// </summary>
    internal class ClassRecord : RecordBase, IRecord
    {
        /// <summary>
        ///     Gets or sets CLSID.
        ///     Primary key, non-localized token, must match identifier in under HKEY_CLASSES_ROOT\CLSID\{CLSID}.
        /// </summary>
        [NotNullable]
        public Identifier __CLSID { get; set; }

        /// <summary>
        ///     Gets or sets fake CLSID.
        ///     Primary key, non-localized token, must match identifier in under HKEY_CLASSES_ROOT\CLSID\{CLSID}.
        /// </summary>
        [NotNullable]
        public string CLSID { get; set; }

        /// <summary>
        ///     Gets or sets Context.
        ///     Primary key. The numeric server context for this server. CLSCTX valid values are: "1" for InprocServer,
        ///     "2" for InprocHandler, "4" for LocalServer
        /// </summary>
        [NotNullable]
        public Identifier Context { get; set; }

        /// <summary>
        ///     Gets or sets Component_.
        ///     Required foreign key into the Component Table, specifies the component for which to return a path when called
        ///     through LocateComponent.
        /// </summary>
        [NotNullable]
        public Identifier Component_ { get; set; }

        /// <summary>
        ///     Gets or sets ProgId_Default.
        ///     Optional ProgId associated with this CLSID.
        /// </summary>
        public string ProgId_Default { get; set; }

        /// <summary>
        ///     Gets or sets Description.
        ///     Localized description for this CLSID.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        ///     Gets or sets AppId_.
        ///     Optional AppID containing DCOM information for associated application (string GUID).
        /// </summary>
        public string AppId_ { get; set; }

        /// <summary>
        ///     Gets or sets FileTypeMask.
        ///     Optional string containing information for the HKCRthis CLSID> key. If multiple patterns exist, they must be
        ///     delimited by a semicolon,
        ///     and numeric subkeys will be generated: 0,1,2...
        /// </summary>
        public string FileTypeMask { get; set; }

        /// <summary>
        ///     Gets or sets Icon_.
        ///     Optional foreign key into the Icon Table, specifying the icon file associated with this CLSID. Will be written
        ///     under the DefaultIcon key.
        /// </summary>
        public Identifier Icon_ { get; set; }

        /// <summary>
        ///     Gets or sets IconIndex.
        ///     Optional icon index.
        /// </summary>
        public string IconIndex { get; set; }

        /// <summary>
        ///     Gets or sets DefInprocHandler.
        ///     Optional DefaultHandler, only valid if Context is LocalServer.
        /// </summary>
        public string DefInprocHandler { get; set; }

        /// <summary>
        ///     Gets or sets Argument.
        ///     Optional localized value containing Argument for this object.
        /// </summary>
        public Formatted Argument { get; set; }

        /// <summary>
        ///     Gets or sets Feature_.
        ///     Required foreign key into the Feature Table, specifying the feature to validate or install in order for the
        ///     CLSID
        ///     factory to be operational.
        /// </summary>
        [NotNullable]
        public Identifier Feature_ { get; set; }

        /// <summary>
        ///     Gets or sets Attributes.
        /// </summary>
        public string Attributes { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ClassRecord" /> class.
        /// </summary>
        public ClassRecord(
            Identifier clsid,
            string clsidS,
            Identifier context,
            Identifier component,
            string progIdDefault,
            string description,
            string appId,
            string fileTypeMask,
            Identifier icon,
            string iconIndex,
            string defInprocHandler,
            Formatted argument,
            Identifier feature,
            string attributes
            )
        {
            // The CLSID string, context, component and feature are required, matching their
            // NotNullable marks. The __CLSID identifier is not checked.
            if (clsidS == null)
            {
                throw new ArgumentNullException("CLSID");
            }

            if (context == null)
            {
                throw new ArgumentNullException("Context");
            }

            if (component == null)
            {
                throw new ArgumentNullException("Component_");
            }

            if (feature == null)
            {
                throw new ArgumentNullException("Feature_");
            }

            this.__CLSID = clsid;
            this.CLSID = clsidS;
            this.Context = context;
            this.Component_ = component;
            this.ProgId_Default = progIdDefault;
            this.Description = description;
            this.AppId_ = appId;
            this.FileTypeMask = fileTypeMask;
            this.Icon_ = icon;
            this.IconIndex = iconIndex;
            this.DefInprocHandler = defInprocHandler;
            this.Argument = argument;
            this.Feature_ = feature;
            this.Attributes = attributes;
        }

        /// <summary>
        /// Only the free-text string fields are checked against the code page; identifier fields
        /// are left out. A null Argument counts as empty, and other null fields add nothing to the
        /// concatenation.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var cLSID = CLSID;
            var progIdDefault = ProgId_Default;
            var description = Description;
            var appGuid = AppId_;
            var fileTypeMask = FileTypeMask;
            var defInprocHandler = DefInprocHandler;
            var argument = Argument == null ? string.Empty : Argument.ToString();

            string stringAllFieldsToConvert = cLSID + progIdDefault +
                                              description + appGuid +
                                              fileTypeMask +
                                              defInprocHandler + argument;

            if (CodePageChecker.FitCodePage(stringAllFieldsToConvert, codePage))
                return true;
            return false;
        }

        /// <summary>
        ///     Writes record in to msi data base.
        /// </summary>
        /// <param name="hDatabase">
        ///     Pointer to (MSI) database.
        /// </param>
        /// <returns>
        ///     Code error.
        /// </returns>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // CLSID, Context and Component_ form the key columns of the row. Every column is sent
            // as a string, including IconIndex and Attributes, and null Icon_ or Argument values
            // become empty strings.
            DataLayer.DataHelper.SqlConstructor[] sqlConstructor =
                {
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "CLSID",
                            IsKey = true,
                            Type = "Str",
                            Value = this.CLSID
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Context",
                            IsKey = true,
                            Type = "Str",
                            Value = this.Context.ToString()
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Component_",
                            IsKey = true,
                            Type = "Str",
                            Value = this.Component_.ToString()
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "ProgId_Default",
                            IsKey = false,
                            Type = "Str",
                            Value = this.ProgId_Default
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Description",
                            IsKey = false,
                            Type = "Str",
                            Value = this.Description
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "AppId_",
                            IsKey = false,
                            Type = "Str",
                            Value = this.AppId_
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "FileTypeMask",
                            IsKey = false,
                            Type = "Str",
                            Value = this.FileTypeMask
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Icon_",
                            IsKey = false,
                            Type = "Str",
                            Value = (this.Icon_ != null) ? this.Icon_.ToString() : string.Empty
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "IconIndex",
                            IsKey = false,
                            Type = "Str",
                            Value = this.IconIndex
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "DefInprocHandler",
                            IsKey = false,
                            Type = "Str",
                            Value = this.DefInprocHandler
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Argument",
                            IsKey = false,
                            Type = "Str",
                            Value = (this.Argument != null) ? this.Argument.ToString() : string.Empty
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Feature_",
                            IsKey = false,
                            Type = "Str",
                            Value = this.Feature_.ToString()
                        },
                    new DataLayer.DataHelper.SqlConstructor
                        {
                            Field = "Attributes",
                            IsKey = false,
                            Type = "Str",
                            Value = this.Attributes                        
                        }
                };

            // Transform packages pass the persist action so that the change can be recorded as an
            // add, modify or delete. Other packages write the row's current values.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataLayer.DataHelper.SetData(hDatabase, "Class", sqlConstructor, this.PersistAction);
            }

            return DataLayer.DataHelper.SetData(hDatabase, "Class", sqlConstructor);
        }
    }
}
