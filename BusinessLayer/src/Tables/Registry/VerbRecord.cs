/*
 * Holds one row of the MSI Verb table: the extension and verb that form its key, the sequence, and
 * the command and argument as formatted text. It also carries a VerbId and ProgId that are used
 * while the table is built but are never written. The constructor rejects a null VerbId, extension
 * or verb. IsCorrectConvert checks the text columns against a code page, and WriteToMSIDB sends
 * the five Verb columns to the database handle.
 */
using System;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Common.Utils;

namespace BusinessLayer.Tables.Registry
{
    internal class VerbRecord : RecordBase, IRecord
    {
        // *Column* Verb_.Verb_
        //**^format-[%File_][Predefined.TargetDir]\photoazier.exe^
        [NotNullable]
        public Identifier VerbId { get; set; }

        // *Column* Verb_.Extension
        [NotNullable]
        public string Extension_ { get; set; }

        // *Column* Verb_.Verb
        //**^format-open-^
        [NotNullable]
        public string Verb { get; set; }

        // *Column* Verb_.Sequence
        //**^format-[%Predefined.LaunchSequencePath]^
        public string Sequence { get; set; }

        // *Column* Verb_.Command
        //**^format-"[%Predefined.TargetDir]\photoazier.exe" "%1"^
        public Formatted Command { get; set; }

        // *Column* Verb_.Arguement
        //**^*Null*^
        public Formatted Argument { get; set; }
        // Updated column
        public string ProgId { get; set; }

        /// <summary>
        /// sequence, command, argument and progId may be null; command and argument are wrapped in
        /// Formatted either way.
        /// </summary>
        public VerbRecord(Identifier verbId, string extension, string verb, string sequence, string command, string argument, string progId)
        {
            if (verbId == null)
            {
                throw new ArgumentNullException("verbId");
            }
            if (extension == null)
            {
                throw new ArgumentNullException("extension");
            }
            if (verb == null)
            {
                throw new ArgumentNullException("verb");
            }

            VerbId = verbId;
            Extension_ = extension;
            Verb = verb;
            Sequence = sequence;
            Command = new Formatted(command);
            Argument = new Formatted(argument);
            ProgId = progId;
        }

        /// <summary>
        /// Only Extension_, Verb, Command and Argument are checked, joined into one string;
        /// Sequence and ProgId are not. A null Command or Argument counts as empty.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var extension = Extension_;
            var verb = Verb;
            var command = (Command != null) ? Command.ToString() : string.Empty;
            var argument = (Argument != null) ? Argument.ToString() : string.Empty;

            string valueToAnalyze = extension + verb + command + argument;
            if (CodePageChecker.FitCodePage(valueToAnalyze, codePage))
            {
                return true;
            }

            return false;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // *Column* Verb_.Verb_
            //**^format-[%Predefined.TargetDir]\photoazier.exe^

            // *Column* Verb_.Extension
            // *Column* Verb_.Verb
            //**^format-open-^

            // *Column* Verb_.Sequence
            //**^format-[%Predefined.LaunchSequencePath]^

            // *Column* Verb_.Command
            //**^format-"[%Predefined.TargetDir]\photoazier.exe" "%1"^

            // *Column* Verb_.Arguement
            //**^*Null*^

            DataHelper.SqlConstructor[] items =
            {
                new DataHelper.SqlConstructor
                {
                    // Extension_ and Verb are the key columns. Every column is sent as Str, a null
                    // Command or Argument as an empty string, and VerbId and ProgId are not
                    // written.
                    Field = "Extension_",
                    IsKey = true,
                    Type = "Str",
                    Value = Extension_
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Verb",
                    IsKey = true,
                    Type ="Str",
                    Value = Verb
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Sequence",
                    IsKey = false,
                    Type = "Str",
                    Value = Sequence
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Command",
                    IsKey = false,
                    Type = "Str",
                    Value = Command != null ? Command.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Argument",
                    IsKey = false,
                    Type = "Str",
                    Value = Argument != null ? Argument.ToString() : string.Empty

                 }
            };

            // For a transform package the record's PersistAction is passed on to SetData; for any
            // other package type it is not.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataLayer.DataHelper.SetData(hDatabase, "Verb", items, PersistAction);
            }

            return DataLayer.DataHelper.SetData(hDatabase, "Verb", items);
        }
    }
}
