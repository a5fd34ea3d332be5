/*
 * Holds the 16-byte hash of one file, split into four 32-bit parts, plus an options value, and
 * writes them as one MsiFileHash row keyed by the file. The constructor sets the options value to
 * 0. For a transform package (PackageType.Mst) the write passes PersistAction, so the row follows
 * the record's persist state; other packages get a plain write. No text is checked against a code
 * page.
 */
using System;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// This table contains short hash of a file, Table isn't requried to install package
    /// </summary>
    internal class MsiFileHashRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Persist action of a row read from a package: it is already there and is written only
        /// once it changes.
        /// </summary>
        public const RecordAction ParseInitState = RecordAction.Not;

        /// <summary>
        /// File key
        /// </summary>
        public Identifier File { get; set; }

        /// <summary>
        /// The constructor stores 0 here, and the value is written as a Num column. No code shown
        /// here sets any other value.
        /// </summary>
        public int Options { get; set; }

        /// <summary>
        /// Byte 0-3 of hash
        /// </summary>
        public uint HashPart1 { get; set; }

        /// <summary>
        /// Byte 4-7
        /// </summary>
        public uint HashPart2 { get; set; }

        /// <summary>
        /// Byte 8-11
        /// </summary>
        public uint HashPart3 { get; set; }

        /// <summary>
        /// Byte 12-15
        /// </summary>
        public uint HashPart4 { get; set; }

        /// <summary>
        /// The four parts are stored exactly as given. Splitting the hash into bytes 0-3, 4-7, 8-11
        /// and 12-15 happens before this call.
        /// </summary>
        public MsiFileHashRecord(Identifier file, uint hashPart1, uint hashPart2, uint hashPart3, uint hashPart4)
        {
            if (file == null) throw new ArgumentNullException("file");

            File = file;
            Options = 0;
            HashPart1 = hashPart1;
            HashPart2 = hashPart2;
            HashPart3 = hashPart3;
            HashPart4 = hashPart4;
        }

        /// <summary>
        /// Parts are printed as unsigned decimals. For example, a file key F with parts 1, 2, 3 and
        /// 4 prints as "F 1-2-3-4".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} {1}-{2}-{3}-{4}", File, HashPart1, HashPart2, HashPart3, HashPart4);
        }


        public override bool IsCorrectConvert(int codePage)
        {
            return true;
        }

        /// <summary>
        /// Each part is formatted with uint.ToString, so a part of 4294967295 is sent as that text
        /// and not as -1. How a Num column stores such a value is left to SetData.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] t ={  new SqlConstructor{Field = "File_",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = File.ToString()},
                                     new SqlConstructor{Field = "Options",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = Options.ToString()
                                                        },
                                     new SqlConstructor{Field = "HashPart1",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = HashPart1.ToString()
                                                        },
                                     new SqlConstructor{Field = "HashPart2",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = HashPart2.ToString()
                                                        },
                                     new SqlConstructor{Field = "HashPart3",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = HashPart3.ToString()
                                                        },
                                     new SqlConstructor{Field = "HashPart4",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = HashPart4.ToString()
                                                        }
                               };

            // DB.PackageType is read at write time, so the same record writes differently
            // depending on which package type is open when it is written.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "MsiFileHash", t, PersistAction);
            else
                return DataHelper.SetData(hDatabase, "MsiFileHash", t);
        }
    }
}
