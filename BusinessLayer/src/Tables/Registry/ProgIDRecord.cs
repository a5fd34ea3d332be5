/*
 * Holds one ProgId row with its parent, class, description and icon references. It checks the text
 * fields against a code page and writes six columns keyed by the string ProgId. The identifier
 * passed first is kept in __ProgId but is neither checked nor written. As in MsiFileHashRecord, a
 * transform package (Mst) is written with PersistAction, and other packages without it.
 */
using System;
using System.Runtime.InteropServices;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    internal class ProgIDRecord : RecordBase, IRecord
    {
        /// <summary>
        /// NotNullable marks this property, but the constructor does not reject a null value for
        /// it.
        /// </summary>
        [NotNullable]
        public Identifier __ProgId { get; set; }
        
        [NotNullable]
        public String ProgId { get; set; }

        public String ProgId_Parent { get; set; }
        public String Class_ { get; set; }
        public String Description { get; set; }
        public Identifier Icon_ { get; set; }
        public String IconIndex { get; set; }

        /// <summary>
        /// Only _ProgId is rejected when null, and the exception names it "ProgId". Every other
        /// argument, including the first identifier, may be null.
        /// </summary>
        public ProgIDRecord(Identifier ___ProgId,
                            String _ProgId,
                            String _ProgId_Parent,
                            String _Class_,
                            String _Description,
                            Identifier _Icon_,
                            String _IconIndex)
        {
            if (_ProgId == null) throw new ArgumentNullException("ProgId");

            __ProgId = ___ProgId;
            ProgId = _ProgId;
            ProgId_Parent = _ProgId_Parent;
            Class_ = _Class_;
            Description = _Description;
            Icon_ = _Icon_;
            IconIndex = _IconIndex;
        }

        /// <summary>
        /// The four strings are concatenated and checked once. Null parts drop out of the
        /// concatenation, so ProgId "A.B" with a null parent, class and description checks just
        /// "A.B". Icon_ and IconIndex are not checked.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            String progId = ProgId;
            String parentProgId = ProgId_Parent;
            String classId = Class_;
            String description = Description;
            String all = progId + parentProgId + classId + description;

            if (CodePageChecker.FitCodePage(all, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// Text columns are written as held, nulls included. Only a missing Icon_ becomes an empty
        /// string, and IconIndex is sent as a Str column even though it holds an index.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] t ={  new SqlConstructor{Field = "ProgId",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = ProgId},
                                     new SqlConstructor{Field = "ProgId_Parent",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = ProgId_Parent},
                                     new SqlConstructor{Field = "Class_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value =  Class_},
                                     new SqlConstructor{Field = "Description",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Description},
                                             new SqlConstructor{Field = "Icon_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Icon_ != null ? Icon_.ToString() : String.Empty},
                                             new SqlConstructor{Field = "IconIndex",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = IconIndex}};

            // The package type is read at write time. A transform passes PersistAction, so the
            // data layer applies the record's persist state instead of a plain write.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "ProgId", t, PersistAction);
            else
                return DataHelper.SetData(hDatabase, "ProgId", t);
        }
    }
}
