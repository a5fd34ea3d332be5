using System;
using System.ComponentModel;
using System.Xml.Serialization;
using BusinessLayer.Enums.AppV;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// Base node of the import/export tree; creating a node or changing inclusion marks the diff
    /// file as changed.
    /// </summary>
    public abstract class TNode
    {
        #region Methods

        /// <summary>
        /// New nodes start included and Added, and constructing one always sets the changed flag.
        /// </summary>
        protected TNode()
        {
            Included = IncExcl.Include;
            State = State.Added;

            DiffModel.DiffFile.IsChanged = true;
        }

        #endregion

        #region Nested Types

        public enum NodeType
        {
            Undefined = 0,
            Directory = 1,
            File = 2,
            RegKey = 3,
            RegValue = 4,

            /// <summary>
            /// A kind the editor's exclusion-list step tests for beside Directory; no node of this
            /// model has it.
            /// </summary>
            DriveLetter = 5,

            /// <summary>
            /// A kind the editor's icon converter tests for beside File; no node of this model has
            /// it.
            /// </summary>
            FolderLink = 6
        }

        #endregion

        #region Properties

        [XmlIgnore]
        public bool IsExpanded { get; set; }

        [XmlIgnore]
        public abstract String Name { get; set; }

        public abstract String FullPath { get; }

        [XmlIgnore]
        public NodeType ItemType { get; protected set; }

        [XmlIgnore]
        public bool IsChecked { get; set; }

        IncExcl included;
        [XmlAttribute("incl")]
        public IncExcl Included {
            get { return included; }
            // The changed flag is set only on a real change, but an included file is parsed as INI
            // on every set, even an unchanged one.
            set {
                if (included != value)
                {
                    DiffModel.DiffFile.IsChanged = true;
                    included = value;
                }

                if ((included == IncExcl.Include) && (this is ImportExport.TFile))
                    ImportExport.TFile.TryParseIniFile(this as ImportExport.TFile);
            }
        }

        [XmlIgnore]
        public bool IsIncluded
        {
            get
            {
                return Included == IncExcl.Include;
            }
            // Going through Included keeps the changed flag and the INI parsing in effect.
            set
            {
                Included = value ? IncExcl.Include : IncExcl.Exclude;
            }
        }

        [XmlAttribute("si")]
        public State State { get; set; }

        [XmlAttribute("id")]
        public string ID { get; set; }

        AppVIsolationModeEnum appvIsolationMode;

        /// <summary>
        /// How an App-V 5 package virtualizes a folder or a key (the editor's context menu sets it);
        /// the default, Merge, is not written. A change marks the project as changed.
        /// </summary>
        [XmlAttribute("appvIsolationMode")]
        [DefaultValue(AppVIsolationModeEnum.Merge)]
        public AppVIsolationModeEnum AppvIsolationMode
        {
            get { return appvIsolationMode; }
            set
            {
                if (appvIsolationMode != value)
                {
                    DiffModel.DiffFile.IsChanged = true;
                    appvIsolationMode = value;
                }
            }
        }

        #endregion
    }
}
