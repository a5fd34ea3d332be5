/*
 * Builds the Verb table of the package in two ways: by loading the rows of an existing MSI's Verb
 * table, and by turning created HKEY_CLASSES_ROOT registry rows into verb records. These rows are
 * extension keys, ProgId shell keys and their command subkeys. Fill drives the conversion: it lets
 * records marked Update, which Parse produces, take command lines from matching registry rows,
 * walks extension keys through ProgId or Ext, and then walks the remaining
 * progId\shell\verb\command keys through VerbByProgId. Records are stored under VerbKey(extension,
 * verb), so a later row for the same verb updates fields of the record an earlier row created.
 * Each registry row whose data is moved into a verb record is flagged ToRemove.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using log4net;
using Tordadex.MsiEditor;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Table of verb records keyed by VerbKey, filled from registry rows through IFillable and from
    /// a parsed MSI through IParseMsiStrategy.
    /// </summary>
    internal class Verb : TableBase<VerbKey, VerbRecord, VerbIdentifierFactory>, IFillable, IParseMsiStrategy
    {
        public override string TableName => "Verb";

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region IFillable Members
        /// <summary>
        /// Runs only when the current profile enables verb filling. UpdateRegistry and AddRegistry
        /// are tested separately, so the update step can run alone, while converting created
        /// registry rows needs AddRegistry. Any exception ends the whole fill and is logged;
        /// records converted before it stay in the table.
        /// </summary>
        public void Fill()
        {
            // Holds the key of the row being handled by the extension loop, so the log in the
            // catch can name it; the command loop below never updates it.
            string id = string.Empty;

            try
            {
                if (!ProfileConfiguration.CurrentProfile.IsFillVerb)
                {
                    return;
                }

                if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                {
                    UpdateVerbs();
                }

                if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                {
                    return;
                }

                // Find created registry records whose Key starts with a file extension.

                var par = DB.Registry.Values.Where(
                    record => record.PersistAction == RecordAction.Create && record.ToRemove == false &&
                              record.Root == RegistryRoots.HKCR && record.Key.ToString().StartsWith("."));
                // par is a lazy query, so ToRemove is tested as each row is reached, and rows
                // already flagged by ProgId or Ext earlier in this loop are skipped.
                // OpenWithProgids is tested before shell, and a key that has a backslash but
                // neither word is left alone.
                foreach (var record in par)
                {
                    id = record.Key.ToString();

                    // Handle case write openwithprogids
                    // **Change key from HKEY_CLASSES_ROOT\.png\OpenWithProgids to .png
                    if (id.ToLower().Contains("openwithprogids"))
                    {
                        // Extract file extension from key (ex: .png)
                        string ext = id.Substring(1);
                        // For ".png\OpenWithProgids", Substring(1) gives "png\OpenWithProgids" and
                        // the cut at the first backslash leaves "png"; the value name of this row
                        // is the ProgId passed on.
                        if (ext.Contains("\\"))
                            ext = ext.Substring(0, ext.IndexOf("\\"));

                        // Convert to verb
                        if (ProgId(ext, record.Name.ToString()))
                            DB.Registry[record.Registry].ToRemove = true;
                    }

                    // Handle case write shell
                    // **Change key from HKEY_CLASSES_ROOT\.png\shell to .png
                    else if (id.ToLower().Contains("shell"))
                    {
                        // Extract file extension from key (ex: .png)
                        string ext = id.Substring(1);
                        // The index comes from id, which still has its dot, hence the minus one:
                        // for ".png\shell\open" the backslash is at 4 and ext becomes "png". A key
                        // without a backslash gives -2, clamped to 0, so ext is empty and the row
                        // is skipped. The row's value name is passed to Ext as the default verb.
                        ext = ext.Substring(0, Math.Max(id.IndexOf("\\") - 1, 0));

                        // Convert to verb
                        if (!string.IsNullOrEmpty(ext) && Ext(ext, record.Name.ToString()))
                            DB.Registry[record.Registry].ToRemove = true;
                    }

                    // Handle case write progid (Root=0, Key=F.Document.1, Name=NULL, Value=)
                    else if (!id.Contains("\\"))
                    {
                        // Here the key has no backslash, so it is the extension key itself, and
                        // its default value is taken as the ProgId. Only this record is flagged,
                        // through the loop variable, while the branches above flag the dictionary
                        // entry.
                        string ext = id.Substring(1);
                        // Convert to verb
                        if (ProgId(ext, record.Value.ToString()))
                            record.ToRemove = true;
                    }
                }

                // Handle case write verb (Root=0, key=pngfile\shell\open\command, Name=, value="C:\Photos\photosea.exe" "%1")
                var reg = DB.Registry.Values.Where(
                    record => record.PersistAction == RecordAction.Create && record.ToRemove == false &&
                              record.Root == RegistryRoots.HKCR && !record.Key.ToString().StartsWith(".") &&
                              record.Key.ToString().ToLower().Contains("\\shell\\") &&
                              record.Key.ToString().ToLower().EndsWith("\\command"));

                // Runs after every extension key has been handled; reg is evaluated only here, so
                // rows flagged during the first pass are excluded.
                foreach (var record in reg)
                {
                    string version = "";
                    // For "pngfile\shell\open\command", vindex is 7, s is "open\command" (7 being
                    // the length of "\shell\"), idx is 4, so v is "open" and progId below is
                    // "pngfile". The lowered key gives positions only; the substrings keep the
                    // original case.
                    int vindex = record.Key.ToString().ToLower().IndexOf("\\shell\\");
                    string s = record.Key.ToString().Substring(vindex + 7);
                    int idx = s.ToLower().IndexOf("\\command");
                    string v = s.Substring(0, idx);

                    string progId = record.Key.ToString().Substring(0, vindex);
                    // command is the leading executable token, quoted or not, and is used only for
                    // its length: for a value of "C:\Photos\photosea.exe" "%1", arg is "%1" with
                    // its quotes. When nothing matches, the whole value becomes arg.
                    string command = Regex.Match(record.Value.ToString(), "^(([^\"][^\\s]+)|(\"[^\"]+\"))").ToString();

                    string arg = record.Value.ToString().Remove(0, command.Length).Trim();

                    // Get sequence
                    var shell = record.Key.ToString().Substring(0, vindex + 6).ToLower();
                    // shell is the lowered key through "shell" (vindex + 6), e.g. "pngfile\shell".
                    // The default value of that key, if any row has one, names the default verb.
                    // This lookup ignores PersistAction and ToRemove.
                    string ver = null;
                    var tempRegistries = DB.Registry.Values.Where(registry => registry.Root == RegistryRoots.HKCR
                                                                          && registry.Key.ToString().ToLower().CompareTo(shell) == 0 && string.IsNullOrEmpty(registry.Name.ToString())
                                                                          && !string.IsNullOrEmpty(registry.Value.ToString()));
                    if (tempRegistries.Count() > 0)
                    {
                        ver = DB.Registry.Values.Where(registry => registry.Root == RegistryRoots.HKCR
                                                           && registry.Key.ToString().ToLower().CompareTo(shell) == 0 &&
                                                           string.IsNullOrEmpty(registry.Name.ToString()) && !string.IsNullOrEmpty(registry.Value.ToString())).FirstOrDefault().Value.ToString();
                    }

                    // If the verb is the default value of the shell key, it is the default action, so sequence is 0
                    if (!string.IsNullOrEmpty(ver))
                    {
                        // CompareTo is case-sensitive, so verb "Open" against a default of "open"
                        // leaves the sequence empty.
                        if (v.CompareTo(ver) == 0)
                        {
                            version = "0";
                        }
                    }

                    // Only when VerbByProgId reports success are the command row and the
                    // progId\shell and progId\shell\verb rows flagged, and only those of the
                    // latter two that have an empty name and an empty value; rows that carry a
                    // value stay.
                    if (VerbByProgId(progId, v, arg, version))
                    {
                        record.ToRemove = true;
                        var regToRemove = DB.Registry.Values.Where(
                            registry =>
                            (registry.Root == RegistryRoots.HKCR &&
                             registry.Key.ToString().ToLower() == $"{progId}\\shell".ToLower() &&
                             string.IsNullOrEmpty(registry.Name.ToString()) &&
                             string.IsNullOrEmpty(registry.Value.ToString()))
                            ||
                            (registry.Root == RegistryRoots.HKCR &&
                             registry.Key.ToString().ToLower() == $"{progId}\\shell\\{v}".ToLower() &&
                             string.IsNullOrEmpty(registry.Name.ToString()) &&
                             string.IsNullOrEmpty(registry.Value.ToString())));

                        foreach (var regi in regToRemove)
                        {
                            regi.ToRemove = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("{0}\n{1}\n{2}\n*************************************************************************\n", e.Message, id, e.StackTrace));
            }
        }

        /// <summary>
        /// Converts rows under .ext\shell\ into verb records for extension. Returns false without
        /// touching anything when no Extension key has exactly this extension (case-sensitive);
        /// otherwise returns true, even if no row matched. seq names the verb that gets sequence
        /// "0".
        /// </summary>
        public bool Ext(string extension, string seq)
        {
            string id;
            // Lazy, so the registry is scanned only by the loop below, after the Extension check
            // has passed.
            var fileReg = DB.Registry.Values.Where(
                record => record.Root == RegistryRoots.HKCR &&
                          record.Key.ToString().ToLower().StartsWith((("." + extension + "\\shell\\").ToLower())));

            if (
                !DB.Extension.Any(
                    item => item.Key.Extension == extension))
                return false;

            string verb = null;

            string version = null;
            string value;
            // Every record built in this method uses the extension as its VerbId.
            Identifier id1 = new Identifier(extension, false);

            // for write verb use extension and argument
            foreach (var registry in fileReg)
            {
                id = registry.Key.ToString();
                string name = registry.Name.ToString();
                value = registry.Value.ToString();
                version = string.Empty;

                // The default value of a verb key, e.g. .jpg\shell\OpenWithPaint, becomes that
                // verb's Command. Replace removes the ".ext\shell\" prefix, so verb is the rest of
                // the key: "OpenWithPaint" here, or a path such as "open\ddeexec" for a deeper
                // key.
                if (!id.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    string command = value;

                    // .jpg\Shell\OpenWithPaint\Command
                    int contIndex = id.ToLower().IndexOf(("." + extension + "\\shell\\").ToLower());
                    string subs =
                        id.Substring(contIndex, ("." + extension + "\\shell\\").Length);

                    verb = id.Replace(subs, "");

                    // get sequence
                    version = "";
                    // The sequence is "0" only when the verb equals seq exactly; otherwise it is
                    // empty.
                    if (!string.IsNullOrEmpty(seq) && verb.CompareTo(seq) == 0)
                    {
                        version = "0";
                    }

                    registry.ToRemove = true;

                    var verbs = Values.Where(record => record.VerbId == id1 && record.Verb == verb);

                    var existed = verbs.Count() > 0;

                    // The existence check matches VerbId and Verb, while the write goes to
                    // VerbKey(extension, verb). A new record gets this command with an empty
                    // argument and ProgId; an existing one has only Command and Sequence replaced.
                    if (!existed)
                    {
                        var topLevelEntry = new VerbRecord(id1, extension, verb, version, command, string.Empty, string.Empty);
                        var verbKey = new VerbKey(extension, verb);
                        this[verbKey] = topLevelEntry;
                    }
                    else
                    {
                        var verbKey = new VerbKey(extension, verb);
                        this[verbKey].Command = new Formatted(command);
                        this[verbKey].Sequence = version;
                    }
                }

                // csvfile\shell\print\command
                //"%1" "%l" %*
                if (id.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    // Everything after the leading executable, quoted or not, becomes the argument.
                    // For "a.exe "%1" %*" that is ""%1" %*". When no executable token matches, the
                    // whole value is kept.
                    string argument = value.Remove(0, Regex.Match(value, "^(([^\"][^\\s]+)|(\"[^\"]+\"))").Length).Trim();

                    // .jpg\Shell\OpenWithPaint\Command
                    int contIndex = id.ToLower().IndexOf(("." + extension + "\\shell\\").ToLower());
                    string subs =
                        id.Substring(contIndex, ("." + extension + "\\shell\\").Length);

                    // For ".csv\shell\print\command", removing the prefix leaves "print\command",
                    // which the next step cuts to "print".
                    verb = id.Replace(subs, "");

                    // get sequence
                    verb = verb.Substring(0, verb.ToLower().IndexOf("\\command"));

                    version = "";
                    if (!string.IsNullOrEmpty(seq) && verb.CompareTo(seq) == 0)
                    {
                        version = "0";
                    }

                    registry.ToRemove = true;

                    var verbs = Values.Where(record => record.VerbId == id1 && record.Verb == verb);

                    var existed = verbs.Count() > 0;

                    // A new record from a command row has an empty Command; an existing record has
                    // only Argument and Sequence replaced, so a Command set earlier from its verb
                    // key stays.
                    if (!existed)
                    {
                        var topLevelEntry = new VerbRecord(id1, extension, verb, version, string.Empty, argument, string.Empty);
                        var verbKey = new VerbKey(extension, verb);
                        this[verbKey] = topLevelEntry;
                    }
                    else
                    {
                        var verbKey = new VerbKey(extension, verb);
                        this[verbKey].Argument = new Formatted(argument);
                        this[verbKey].Sequence = version;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Converts the shell subtree of progId into verb records attached to extension. Returns
        /// false when no Extension key has exactly this extension; otherwise returns true, even if
        /// no row was converted. Each row is handled in its own try, so a failing row is logged and
        /// the rest still run.
        /// </summary>
        public bool ProgId(string extension, string progId)
        {
            string version = string.Empty;
            Identifier extId = new Identifier(extension, false);
            string verb = "";
            if (
                !DB.Extension.Any(
                    item => item.Key.Extension == extension))
                return false;

            // Select * from registry where Root=0 and (key LIKE 'F.Document.1\shell\%' or Key='F.Document.1\shell')).
            var verbRegistry = DB.Registry.Values.Where(
                record => record.Root == RegistryRoots.HKCR &&
                          (record.Key.ToString().ToLower().StartsWith((progId + "\\shell\\").ToLower()) ||
                           record.Key.ToString().ToLower().CompareTo((progId + "\\shell").ToLower()) == 0));

            foreach (var registry in verbRegistry)
            {
                try
                {
                    // version is reset for every row, so only the progId\shell row handled last in
                    // the loop sets a sequence.
                    version = string.Empty;
                    string id = registry.Key.ToString();
                    string name = registry.Name.ToString();
                    string value = registry.Value.ToString();

                    // Handle case write verb (Root=0, key=F.Document.1\shell\open\command, Name=, value="C:\Program Files\Adobe\Adobe Flash CS3 Professional\Flash.exe" "%1")
                    // Because Verb is global property so we need to 
                    // 1. Handle for the first record after \\shell\\ ("print" in F.Document.1\shell\print\command")
                    // 2. Handle for add key in Window Installer Xml (Verb_.Verb_, Verb_.Sequence, ExtensionRecord, Extension.Record_)
                    // And more.
                    if (id.ToLower().StartsWith((progId + "\\shell\\").ToLower()) && !id.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                    {
                        string command = value; //".\\photosea\\photosea.exe" "%1"
                        int contIndex = id.ToLower().IndexOf((progId + "\\shell\\").ToLower());
                        string subs = id.Substring(contIndex, (progId + "\\shell\\").Length);

                        verb = id.Replace(subs, string.Empty);
                        var verbKey = new VerbKey(extension, verb);
                        registry.ToRemove = true;

                        var verbs = Values.Where(record => record.VerbId == extId && record.Verb == verb);

                        var existed = verbs.Any();

                        if (!existed)
                        {
                            var topLevelEntry = new VerbRecord(extId, extension, verb, version, command, string.Empty, progId);
                            this[verbKey] = topLevelEntry;
                        }
                        else
                        {
                            this[verbKey].Command = new Formatted(command);
                            this[verbKey].ProgId = progId;
                        }
                    }

                    // F.Document.1\shell\print\command
                    // photosea.exe "%1" %*
                    if (id.ToLower().StartsWith((progId + "\\shell\\").ToLower()) && id.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                    {
                        // Everything after the leading executable token, trimmed, becomes the
                        // Argument; without a matching token the whole value is kept.
                        string argument = value.Remove(0, Regex.Match(value, "^(([^\"][^\\s]+)|(\"[^\"]+\"))").Length).Trim();

                        // F.Document.1\shell\print\command
                        int contIndex = id.ToLower().IndexOf((progId + "\\shell\\").ToLower());
                        string subs =
                            id.Substring(contIndex, (progId + "\\shell\\").Length);

                        verb = id.Replace(subs, string.Empty);
                        // For "F.Document.1\shell\print\command", removing the prefix leaves
                        // "print\command" and the cut gives "print". The cut applies only when
                        // "\command" is found past index 0.
                        if (verb.ToLower().IndexOf("\\command") > 0)
                        {
                            verb = verb.Substring(0, verb.ToLower().IndexOf("\\command"));
                        }
                        var verbKey = new VerbKey(extension, verb);
                        registry.ToRemove = true;

                        var verbs = Values.Where(record => record.VerbId == extId && record.Verb == verb);

                        var existed = verbs.Any();

                        if (!existed)
                        {
                            var topLevelEntry = new VerbRecord(extId, extension, verb, version, string.Empty, argument, progId);
                            this[verbKey] = topLevelEntry;
                        }
                        else
                        {
                            // An existing record keeps its Command and Sequence; only Argument and
                            // ProgId change.
                            this[verbKey].Argument = new Formatted(argument);
                            this[verbKey].ProgId = progId;
                        }
                    }


                    // Handle case write sequence (Root=0, Key=F.Document.1\shell, Name=, Value=open)
                    // Will exist record ProgId_=F.Document.1, Verb=open
                    if (id.ToLower().CompareTo((progId + "\\shell").ToLower()) == 0 && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                    {
                        verb = value;
                        // version is reset for each row, so this value applies only to this record.
                        version = "0";
                        var verbKey = new VerbKey(extension, verb);
                        registry.ToRemove = true;

                        var verbs = Values.Where(record => record.VerbId == extId && record.Verb == verb);

                        var existed = verbs.Any();

                        if (!existed)
                        {
                            var topLevelEntry = new VerbRecord(extId, extension, verb, version, string.Empty, string.Empty, progId);
                            this[verbKey] = topLevelEntry;
                        }
                        else
                        {
                            this[verbKey].Sequence = version;
                            this[verbKey].ProgId = progId;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("{0}\n{1} - {2}\n{3}\n*************************************************************************\n", ex.Message, extension, progId, ex.StackTrace));
                }
            }

            return true;
        }

        /// <summary>
        /// Attaches verb to each extension whose registry links it to progId. The link is either
        /// the extension key's default value or a value name under its OpenWithProgids key, both
        /// compared ignoring case. result is set per matching row, so the method returns the
        /// outcome of the last row enumerated, and false when no row matches.
        /// </summary>
        public bool VerbByProgId(string progId, string verb, string arg, string seq)
        {
            bool result = false;

            var verbRegistry = DB.Registry.Values.Where(record => record.Root == RegistryRoots.HKCR &&

                                                                  // This is the file extension (.jpeg or .png).
                                                                  record.Key.ToString().StartsWith(".", StringComparison.Ordinal) &&

                                                                  // There is a default "Prog id", (4 bytes jpeg=jpegfile; 4 bytes png=pngfile).
                                                                  ((string.IsNullOrEmpty(record.Name.ToString()) && record.Value.ToString().Equals(progId, StringComparison.InvariantCultureIgnoreCase)) ||
                                                                   // Search with for ProgId in Open with Programs Ids.
                                                                   (record.Key.ToString().ToLower().Contains("openwithprogids") && record.Name.ToString().Equals(progId, StringComparison.InvariantCultureIgnoreCase))));

            foreach (var registry in verbRegistry)
            {
                result = true;

                // .png or .jpeg.
                var ext = registry.Key.ToString().Substring(1);
                // For ".png\OpenWithProgids" or ".png", ext becomes "png".
                if (ext.Contains("\\")) ext = ext.Substring(0, ext.IndexOf("\\"));

                // Find extension but ignore the case (For example could be .JPEG or .jpeg).
                var foundExtension = DB.Extension.Keys.FirstOrDefault(extensionKey => extensionKey.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase));

                // Rows whose extension has no Extension key are skipped. The lookup ignores case,
                // and from here on the table's own spelling of the extension is used.
                if (foundExtension == null)
                {
                    result = false;
                    continue;
                }

                // Back with original extension's value.
                ext = foundExtension.Extension;

                // Cuts the table's extension at any backslash, as was done with the registry key.
                var separatorIndex = ext.IndexOf('\\');
                var extensionValue = separatorIndex == -1 ? ext : ext.Substring(0, separatorIndex);

                // Extension part of Verb belongs to extension table extensign (foreign key).
                var extId = new Identifier(extensionValue, false);

                // Find the verb in Verb table.
                var verbs = Values.Where(record => record.VerbId == extId &&
                                                    // Verb field cannot be collate so simple comparison IgnoreCase cannot be applied.
                                                    record.Verb.CompareTo(verb) == 0);

                // An existing record for this extension and verb is left untouched, including its
                // sequence and argument.
                if (verbs.Any())
                {
                    continue;
                }

                // We need "shell" record (".png\OpenWithProgids" => "F.Document.1"; "F.Document.1\shell" => which will be photosea\photosea.exe "%1").
                var shellRegistry = DB.Registry.Values.FirstOrDefault(
                    record => record.Root == RegistryRoots.HKCR &&
                              record.Key.ToString().Equals(progId + "\\shell\\" + verb, StringComparison.InvariantCultureIgnoreCase)
                              && record.Name.ToString() == string.Empty);

                // We need source of shell record.
                var argument = string.Empty;
                // When progId\shell\verb has a default value, that row is flagged and its value is
                // passed to the constructor as the command, although it is held in argument.
                // Without such a row, Command is empty.
                if (shellRegistry != null)
                {
                    argument = shellRegistry.Value.ToString();

                    // Remove registry, because this info is moved into verb.
                    shellRegistry.ToRemove = true;
                }

                // Example: progId "pngfile", verb "open" and a ".png" row whose default is
                // "pngfile" give a record keyed (png, open), with arg as Argument, seq as Sequence
                // and ProgId "pngfile".
                var topLevelEntry = new VerbRecord(extId, extensionValue, verb, seq, argument, arg, progId);
                var verbKey = new VerbKey(extensionValue, verb);
                this[verbKey] = topLevelEntry;
            }
            return result;
        }
        #endregion

        #region IParseMsiStrategy members
        /// <summary>
        /// Loads each row of the MSI's Verb table as a record marked Update. Nothing happens when
        /// the MSI has no Verb table. A missing column raises MsiColumnNotFoundException naming the
        /// Verb table.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable verbs = msi.Msi.GetTable("verb");
            if (verbs != null)
            {
                foreach (MsiRow row in verbs.Rows)
                {
                    string extension;
                    string verb;
                    string progId = string.Empty;
                    short? sequence;
                    string command;
                    string argument;
                    ExtensionRecord extensionExist;

                    try
                    {
                        extension = row["Extension_"] as string;
                        verb = row["Verb"] as string;
                        sequence = row["Sequence"] as short?;
                        command = row["Command"] as string;
                        argument = row["Argument"] as string;
                    }
                    catch (KeyNotFoundException ex)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, "Verb", string.Empty, "Table Verb does not contains all necessary columns.", ex);
                    }

                    // The ProgId comes from the first Extension record that matches the extension
                    // ignoring case and has a ProgId. Only when none is found is the MSI's
                    // Extension table scanned, where the first matching row with a ProgId wins.
                    if (DB.Extension != null && DB.Extension.Count > 0)
                    {
                        extensionExist = DB.Extension.Values.FirstOrDefault(item => item.Extension.Equals(extension, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(item.ProgId_));
                        if (extensionExist != null)
                        {
                            progId = extensionExist.ProgId_;
                        }
                    }
                    if (string.IsNullOrEmpty(progId))
                    {
                        MsiTable extension_ = msi.Msi.GetTable("extension");
                        foreach (MsiRow row1 in extension_.Rows)
                        {
                            string extension1 = row1["Extension"] as string;
                            string progId_ = row1["ProgId_"] as string;
                            if (!string.IsNullOrEmpty(extension1) && !string.IsNullOrEmpty(progId_) && extension1.Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                            {
                                progId = progId_;
                                break;
                            }
                        }
                    }

                    // Here VerbId is built from the verb name, while the Fill paths build it from
                    // the extension. A null Sequence becomes empty and a number is written with
                    // invariant culture, e.g. 1 becomes "1". A null Command or Argument becomes
                    // empty.
                    var record = new VerbRecord(new Identifier(verb, false), extension, verb,
                        sequence.HasValue ? sequence.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                        command ?? string.Empty, argument ?? string.Empty, progId);

                    var recordKey = new VerbKey(record);

                    // UpdateVerbs later selects records with this action. A later row with the
                    // same key replaces the record stored here.
                    record.PersistAction = RecordAction.Update;
                    this[recordKey] = record;
                }
            }
        }
        #endregion
        #region UpdateOperation
        /// <summary>
        /// For each Update record whose extension is in the Extension table (ignoring case), looks
        /// for a created HKCR row with an empty name at ProgId_\shell\Verb\command, and moves its
        /// value into the record. This key comparison is case-sensitive.
        /// </summary>
        private void UpdateVerbs()
        {
            foreach (var verb in DB.Verb.Values.Where(item => item.PersistAction == RecordAction.Update))
            {
                var ext = verb.Extension_;
                var extension = DB.Extension.Values.FirstOrDefault(item => item.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase));
                if (extension != null)
                {
                    var existedRegistry = DB.Registry.Values.FirstOrDefault(
                                  item => item.PersistAction == RecordAction.Create &&
                                          item.Root == RegistryRoots.HKCR &&
                                          item.Key.ToString().Equals(extension.ProgId_ + "\\shell\\" + verb.Verb + "\\command") &&
                                          string.IsNullOrEmpty(item.Name.ToString()));

                    if (existedRegistry != null)
                    {
                        UpdateVerbCommandAndArgument(verb, existedRegistry);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the registry value into command and argument and writes each back only when it
        /// differs. The registry row is flagged whether or not anything changed.
        /// </summary>
        private void UpdateVerbCommandAndArgument(VerbRecord verb, RegistryRecord existedRegistry)
        {
            string value = existedRegistry.Value.ToString();

            // Group 1 is the first token, quoted or not, and group 2 is the rest after any
            // whitespace. For "C:\App\a.exe" "%1", command is C:\App\a.exe with its quotes trimmed
            // and argument is "%1". An empty value, or one starting with a space or an unclosed
            // quote, does not match and is kept whole as command, with an empty argument.
            Regex regEx = new Regex("^(\"(?:[^\"]+)\"|(?:[^\\s\\\"]+))\\s*(.*)");
            Match matches = regEx.Match(value);
            string command;
            string argument = string.Empty;
            if (!matches.Success)
            {
                command = value;
            }
            else
            {
                command = matches.Groups[1].Value.Trim("\"".ToCharArray());
                argument = matches.Groups[2].Value;
            }

            if (!verb.Command.ToString().Equals(command))
            {
                verb.Command = new Formatted(command);
                verb.PersistAction = RecordAction.Update;
            }

            if (!verb.Argument.ToString().Equals(argument))
            {
                verb.Argument = new Formatted(argument);
                verb.PersistAction = RecordAction.Update;
            }
            
            existedRegistry.ToRemove = true;
        }
        #endregion
    }
}
