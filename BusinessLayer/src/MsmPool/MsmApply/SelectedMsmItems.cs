/*
 * Hands the currently selected merge-module ids to an external MsmApply.exe through one XML list
 * file in the snapshot folder, then reads results back from that same file. Each command follows
 * the same order: write the list from Msms, start the tool hidden, block until it exits, then
 * parse what it left in the file. Msms, ExtractedMsms and the cached file count are static state
 * shared by every call. Modules the tool reports in a hasError section are dropped from Msms, so a
 * later Apply leaves them out. Reset empties all three pieces of state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils;
using static BusinessLayer.DB;
using log4net;
using MSILayer;

namespace BusinessLayer.MsmPool.MsmApply
{
    public static class SelectedMsmItems
    {
        #region Static Fields

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Static Properties

        /// <summary>
        /// Ids of the modules chosen for the next run. Both list writers copy them verbatim into
        /// &lt;msm&gt; elements, and UncheckCorruptedMsm prunes them.
        /// </summary>
        public static List<string> Msms { get; private set; }
        /// <summary>
        /// Count reported by the tool during ExtractSource. Once set, it overrides the per-module
        /// sum in ExtractedFilesCount until Reset sets it back to null.
        /// </summary>
        private static int? filesCount;

        static SelectedMsmItems()
        {
            Msms = new List<string>();
            ExtractedMsms = new List<ExtractedMsm>();
        }

        /// <summary>
        /// Without a stored count, sums the files of every loaded module; for example, two modules
        /// holding 3 and 5 files give 8. An empty ExtractedMsms gives 0.
        /// </summary>
        public static int ExtractedFilesCount
        {
            get
            {
                if (filesCount.HasValue)
                    return filesCount.Value;

                int result = 0;
                foreach (ExtractedMsm extractedMsm in ExtractedMsms)
                    result += extractedMsm.ExtractedFiles.Count;

                return result;
            }
        }

        /// <summary>
        /// Trimming first keeps the separator single: a base directory of "C:\App\" becomes
        /// "C:\App\MsmApply.exe".
        /// </summary>
        public static string MsmApplyPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\\MsmApply.exe"; }
        }

        public static List<ExtractedMsm> ExtractedMsms { get; private set; }

        /// <summary>
        /// One exchange file serves every command. It is overwritten before each tool run and read
        /// back afterwards, so two runs must not overlap.
        /// </summary>
        private static string MsmListFilePath
        {
            get { return SnapshotConfiguration.SnapShotFolder + "\\" + "ListOfExtractedMsms.xml"; }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Extracts the selected modules into the temporary extract folder, then rebuilds
        /// ExtractedMsms from the tool's answer and drops corrupted modules. It returns false only
        /// on a non-zero exit code.
        /// </summary>
        public static bool ExtractCAB()
        {
            string extractDir = CABHelper.TempMsmExtractFolder;
            CreateMsmExtractFile(extractDir);
            ProcessStartInfo psi = new ProcessStartInfo(MsmApplyPath, "-extract \"" + MsmListFilePath + "\"")
                                       {
                                           WindowStyle = ProcessWindowStyle.Hidden,
                                           UseShellExecute = false,
                                           CreateNoWindow = true
                                       };
            Process proc = Process.Start(psi);
            proc.WaitForExit();

            // On failure the list is not reloaded, so ExtractedMsms keeps what an earlier
            // successful run loaded.
            if (proc.ExitCode != 0)
                return false;

            LoadExtractedCABFilesList();
            UncheckCorruptedMsm();

            return true;
        }

        /// <summary>
        /// Runs the tool in source mode into the given directory, then takes the file count from
        /// the root's "extracted" attribute of the rewritten list file.
        /// </summary>
        public static bool ExtractSource(string destinationDirectory)
        {
            CreateMsmExtractFile(destinationDirectory);
            ProcessStartInfo psi = new ProcessStartInfo(MsmApplyPath, "-source \"" + MsmListFilePath + "\"")
                                       {
                                           WindowStyle = ProcessWindowStyle.Hidden,
                                           UseShellExecute = false,
                                           CreateNoWindow = true
                                       };
            Process proc = Process.Start(psi);
            proc.WaitForExit();
            XDocument xdoc = XDocument.Load(MsmListFilePath);
            var filesCountAtt = xdoc.Root.Attribute("extracted");
            // A missing or non-numeric count returns false before filesCount or Msms are touched,
            // whatever the exit code was.
            if (filesCountAtt == null)
                return false;

            int extractedFilesCount;

            if (!int.TryParse(filesCountAtt.Value, out extractedFilesCount))
                return false;

            filesCount = extractedFilesCount;

            UncheckCorruptedMsm();

            // The exit code is only checked here, after the count was stored and corrupted modules
            // removed, so a failed run can still leave filesCount set.
            return proc.ExitCode == 0;
        }

        /// <summary>
        /// Clears the selection, the extraction results and the stored count, so
        /// ExtractedFilesCount falls back to summing an empty list and returns 0.
        /// </summary>
        public static void Reset()
        {
            Msms.Clear();
            ExtractedMsms.Clear();
            filesCount = null;
        }

        /// <summary>
        /// Merges the selected modules into the given MSI under the given feature, then renumbers
        /// the MSI's File sequences.
        /// </summary>
        public static bool Apply(string feature, string msi)
        {
            CreateMsmApplyFile(feature, msi);

            ProcessStartInfo psi = new ProcessStartInfo(MsmApplyPath, "-apply \"" + MsmListFilePath + "\"")
                                       {
                                           WindowStyle = ProcessWindowStyle.Hidden,
                                           UseShellExecute = false,
                                           CreateNoWindow = true
                                       };

            Process proc = Process.Start(psi);
            proc.WaitForExit();

            // This runs whatever the exit code, so sequences are renumbered even after a failed
            // apply.
            FixSequence(msi, Media.LastNonMSMSequence);

            return proc.ExitCode == 0;
        }

        /// <summary>
        /// Reads the hasError section the tool wrote. Each &lt;msm&gt; entry that carries an "msm"
        /// attribute is logged as a warning and removed from the selection. A missing root or
        /// hasError section changes nothing.
        /// </summary>
        private static void UncheckCorruptedMsm()
        {
            XDocument xdoc = XDocument.Load(MsmListFilePath);
            if (xdoc.Root == null) return;
            var errors = xdoc.Root.Element("hasError");
            if (errors == null) return;

            XAttribute msmIdAttribute;
            string msmId;
            foreach (var error in errors.Elements("msm"))
            {
                msmIdAttribute = error.Attribute("msm");
                if (msmIdAttribute != null)
                {
                    msmId = msmIdAttribute.Value;
                    Log.WarnFormat(Messages.GetText("CorruptedMSM"), msmId);
                    // List.Remove drops only the first match, so an id selected twice stays
                    // selected once.
                    Msms.Remove(msmId);
                }
            }
        }

        private class SequencedFileItem
        {
            public string ID { get; set; }
            public int Sequence { get; set; }
        }

        private static void LoadExtractedCABFilesList()
        {
            ExtractedMsms.Clear();
            XDocument xdoc = XDocument.Load(MsmListFilePath);
            if (xdoc.Root == null) return;
            var extracted = xdoc.Root.Element("extracted");
            if (extracted == null) return;
            ExtractedMsm currentExtractedMsm;
            foreach (var element in extracted.Elements("msm"))
            {
                currentExtractedMsm = new ExtractedMsm(element.Attribute("msm").Value);
                foreach (var fileElement in element.Elements("file"))
                    currentExtractedMsm.AddFile(fileElement.Attribute("id").Value, int.Parse(fileElement.Attribute("seq").Value));
                currentExtractedMsm.Sort();
                ExtractedMsms.Add(currentExtractedMsm);
            }
        }

        /// <summary>
        /// Writes &lt;msmlist feature="..."
        /// msi="..."&gt;&lt;msms&gt;&lt;msm&gt;id&lt;/msm&gt;...&lt;/msms&gt;&lt;/msmlist&gt;. An
        /// empty selection still writes the file with an empty msms element.
        /// </summary>
        private static void CreateMsmApplyFile(string targetFeature, string targetMsi)
        {
            XDocument xdoc = new XDocument();
            xdoc.Add(new XElement("msmlist"));
            var msms = new XElement("msms");
            xdoc.Root.Add(msms);
            xdoc.Root.SetAttributeValue("feature", targetFeature);
            xdoc.Root.SetAttributeValue("msi", targetMsi);
            foreach (string msmId in Msms)
            {
                msms.Add(new XElement("msm", msmId));
            }
            xdoc.Save(MsmListFilePath);
        }

        /// <summary>
        /// Same layout as the apply file, but the root carries an extractpath attribute in place of
        /// feature and msi.
        /// </summary>
        private static void CreateMsmExtractFile(string extractDir)
        {
            XDocument xdoc = new XDocument();
            xdoc.Add(new XElement("msmlist"));
            if (xdoc.Root == null) return;
            var msms = new XElement("msms");
            xdoc.Root.Add(msms);
            xdoc.Root.SetAttributeValue("extractpath", extractDir);
            foreach (string msmId in Msms)
            {
                msms.Add(new XElement("msm", msmId));
            }
            xdoc.Save(MsmListFilePath);
        }

        /// <summary>
        /// Closes gaps in the File table above lastMsiSequence. For example, with 10 as the limit
        /// and rows at 15, 12 and 20, sorting gives 12, 15, 20, and these are rewritten as 11, 12,
        /// 13. Rows at or below the limit are left untouched.
        /// </summary>
        private static void FixSequence(string msi, int lastMsiSequence)
        {
            using (Facade msiFacade = Facade.CreateFacade(msi, false))
            {
                if(msiFacade == null)
                {
                    Log.ErrorFormat(Messages.GetText("FAILED_OPEN_MSI"), msi);
                    return;
                }
                // Invariant formatting keeps the number in the query string as plain digits
                // regardless of the current culture.
                var files = msiFacade.Select("File", "Sequence > " + lastMsiSequence.ToString(CultureInfo.InvariantCulture)).ToList();
                if(files == null || files.Count == 0)
                    return;

                // A row with no Sequence value sorts as 0, ahead of every numbered row.
                files.Sort((record, msiRecord) => (record["Sequence"].IntegerData ?? 0).CompareTo(msiRecord["Sequence"].IntegerData ?? 0));

                int indexer = lastMsiSequence + 1;
                foreach (var record in files)
                {
                    record["Sequence"].IntegerData = indexer;
                    msiFacade.Update("File", record, new[] {"Sequence"});
                    indexer++;
                }

                // A single commit after all updates writes the renumbering in one step. If an
                // update throws first, nothing is committed.
                msiFacade.Commit();
            }
        }

        #endregion
    }
}
