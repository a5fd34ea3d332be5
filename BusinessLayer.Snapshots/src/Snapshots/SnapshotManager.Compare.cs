/*
 * Compares two XML snapshots of a machine's state and saves their difference as a serialized diff
 * file. Compare picks the two snapshot files: either snapshots 1 and 2 in one directory, or
 * snapshot 1 of each of two directories. It makes sure the external snapshot tool is configured
 * and loads both documents. It then builds a "diffFile" document from CompareGenratorSnapshots
 * plus whatever the external tool merges in. That document is marked with incl attributes,
 * filtered, enriched with ini, appended-file and shortcut data, turned into a DiffFile object with
 * permission differences and machine configuration, and saved. Compare stores the worker in the
 * static _backgroundWorker, which every stage polls so a cancel stops the run before anything is
 * saved. ValidateGeneratorSnapShot checks that a snapshot file has the sections the comparison
 * reads, and SetShortcutIncl sets a shortcut element's incl flag.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Permissions;
using BusinessLayer.Snapshots.Snapshots.Attributes;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;

using log4net;
using ZetaLongPaths;
using System.Threading;

#endregion

namespace BusinessLayer.Snapshots.Snapshots
{
    public partial class SnapshotManager
    {
        /// <summary>
        /// this method is used for comparing two snapshots and saving the diff file
        /// </summary>
        public void Compare(string snapshotDirPath, ref string diffFileName, ExclusionList exclusionList, string cmePath, ShortcutExclusionOptions shortcutExclusionOptions, AppSettingsOptions appSettingsOptions, BackgroundWorker bw, string snapshotDirPath2, string sysDiffFileLocation, SnapshotUnpackResult unzippingError= SnapshotUnpackResult.NoErrors)
        {
            // The whole run is wrapped in a single try, so every failure, including the exceptions
            // thrown deliberately below, is only logged with its stack trace. Callers see nothing,
            // and diffFileName may already have been rewritten through the ref parameter.
            try
            {

                //Scenario when initial processing failed
                if (unzippingError != SnapshotUnpackResult.NoErrors)
                {
                    // Any unpack result other than NoErrors and FirstSnapshotCorrupted is reported
                    // as the second snapshot being corrupted.
                    if (unzippingError == SnapshotUnpackResult.FirstSnapshotCorrupted)
                        throw new ApplicationException(Messages.GetText("FirstSnapshotIsCorrupted"));
                    else
                        throw new ApplicationException(Messages.GetText("SecondSnapshotIsCorrupted"));
                }
                

                // Default single-directory layout: the snapshots numbered 1 and 2 sit under the
                // same directory.
                string sourceSnap = CreateSnapshotPath(snapshotDirPath, 1);
                string targetSnap = CreateSnapshotPath(snapshotDirPath, 2);

                // When a second directory is given, the comparison runs between the first snapshot
                // of each directory, and snapshotDirPath2 != null acts as the mode switch for the
                // rest of the method.
                var external = snapshotDirPath2 != null;
                if (external)
                {
                    sourceSnap = CreateSnapshotPath(snapshotDirPath, 1);
                    targetSnap = CreateSnapshotPath(snapshotDirPath2, 1);
                }

                //Check if any of External tools are used
                if (ExternalSnapshotTool.Current == null)
                {
                    // The tool is configured lazily on first use. If Current is still null
                    // afterwards, the method returns after logging and writes no diff file.
                    ExternalSnapshotTool.Configure();
                    if (ExternalSnapshotTool.Current == null)
                    {
                        Log.Error("Can not configure External Snapshot Tool.");
                        return;
                    }
                }

                // Stored in a static field so that the static comparison helpers can poll
                // CancellationPending. bw must therefore be non-null.
                _backgroundWorker = bw;

                // The working directory is the folder of the first snapshot file. Only when that
                // path has no directory part does it fall back to a Packages folder under the
                // application base directory.
                string snapshotDirectory = 
                    !string.IsNullOrEmpty(new ZlpFileInfo(sourceSnap).DirectoryName) ? 
                        new ZlpFileInfo(sourceSnap).DirectoryName : 
                        ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");

                if (string.IsNullOrEmpty(snapshotDirectory))
                {
                    Log.Error("Can not resolve snapshot directory.");
                    return;
                }

                if (!ExternalSnapshotTool.Current.Use)
                    Log.Info(Messages.GetText("FIRST_SNAP_LOADING"));

                // In SysTracer mode a missing snapshot 1 is tolerated when snapshot 2 exists:
                // ActualizeSnapshotFileNames is called for index 1 and processing continues. In
                // every other case a FileNotFoundException ends the run.
                if (!ZlpIOHelper.FileExists(sourceSnap))
                {
                    bool throwNoFileExc = true;
                    if (GeneralConfiguration.IsSysTracer)
                    {
                        string targetSnapshot = CreateSnapshotPath(snapshotDirPath, 2);
                        if (ZlpIOHelper.FileExists(targetSnapshot))
                        {
                            //sys order is 2 then 1
                            ActualizeSnapshotFileNames(snapshotDirPath, 1);

                            throwNoFileExc = false;
                        }
                    }

                    if (throwNoFileExc)
                    {
                        throw new FileNotFoundException(Messages.GetText("FIRST_SNAP_NOTEXISTS"));
                    }
                    
                }

                //block until snapshot is created through SysCompTool
                if (snapshotDirPath2 != null)
                {
                    //block until snapshot is created
                    if (ExternalSnapshotTool.Current.Use)
                    {
                        // When the external tool is in use, a false IsSnapshotCreated is treated
                        // the same as a missing first snapshot. Two-directory mode queries
                        // snapshotDirPath, and single-directory mode queries snapshotDirectory.
                        if (!ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirPath, 1))
                            throw new FileNotFoundException(Messages.GetText("FIRST_SNAP_NOTEXISTS"));
                    }
                } else
                            //block until snapshot is created
                    if (ExternalSnapshotTool.Current.Use)
                    {
                        if (!ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirectory, 1))
                            throw new FileNotFoundException(Messages.GetText("FIRST_SNAP_NOTEXISTS"));
                    }

                //-----------------Load First Snapshot-----------------
                XDocument snapshot1;
                // XmlResolver is set to null so that no external DTDs or entities are fetched
                // while the snapshot is parsed. The same pattern is used for every XML load in
                // this file.
                using (XmlTextReader reader = new XmlTextReader(sourceSnap))
                {
                    reader.XmlResolver = null;
                    snapshot1 = XDocument.Load(reader);
                    reader.Close();
                }


                if (!ExternalSnapshotTool.Current.Use)
                    Log.Info(Messages.GetText("SECOND_SNAP_LOADING"));

                // Mirrors the first-snapshot check, with the SysTracer fallback looking at
                // snapshotDirPath2.
                if (!ZlpIOHelper.FileExists(targetSnap))
                {
                    bool throwNoFileExc = true;
                    if (GeneralConfiguration.IsSysTracer)
                    {
                        string targetSnapshot = CreateSnapshotPath(snapshotDirPath2, 2);
                        if (ZlpIOHelper.FileExists(targetSnapshot))
                        {
                            ActualizeSnapshotFileNames(snapshotDirPath2, 1);
                            throwNoFileExc = false;
                        }
                    }
                    if (throwNoFileExc)
                    {
                        throw new FileNotFoundException(Messages.GetText("SECOND_SNAP_NOTEXISTS"));
                    }
                }

                //block until snapshot is created through SysCompTool.exe
                if (snapshotDirPath2 != null)
                {
                    //block until snapshot is created
                    if (ExternalSnapshotTool.Current.Use)
                    {
                        // The same readiness check as for the first snapshot, using index 2 in
                        // single-directory mode and index 1 of the second directory otherwise.
                        if (!ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirPath2, 1))
                            throw new FileNotFoundException(Messages.GetText("SECOND_SNAP_NOTEXISTS"));
                    }
                }
                else
                    //block until snapshot is created
                    if (ExternalSnapshotTool.Current.Use)
                    {
                        if (!ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirectory, 2))
                            throw new FileNotFoundException(Messages.GetText("SECOND_SNAP_NOTEXISTS"));
                    }

                //-----------------Load Second Snapshot-----------------
                XDocument snapshot2;
                using (XmlTextReader reader = new XmlTextReader(targetSnap))
                {
                    reader.XmlResolver = null;
                    snapshot2 = XDocument.Load(reader);
                    reader.Close();
                }

                // In two-directory mode both files come from index 1. Every si="1" attribute in
                // the second document is therefore relabelled to "2", so its elements are not
                // marked with the same source as the first snapshot's.
                if (snapshotDirPath2 != null)
                {
                    IEnumerable<XElement> descendants = snapshot2.Descendants();
                    foreach (XElement element in descendants)
                    {
                        XAttribute sourceAttribute = element.Attribute("si");
                        if (sourceAttribute != null && sourceAttribute.Value == "1")
                            sourceAttribute.SetValue("2");
                    }
                }


                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending)
                    return;


                //-----------------Diff Files-----------------
                XDocument diffFile = new XDocument(new XDeclaration("1.0", "utf-16", "yes"));
                // The built-in comparison results and the external tool's results are appended as
                // child sections of this root.
                diffFile.Add(new XElement("diffFile"));

                // FileRegistryComparing becomes Complete only after the external merge. An early
                // return leaves it at Scanning.
                SnapshotConfiguration.FileRegistryComparing.State = SnapshotConfiguration.ScanState.Scanning;
                if (snapshotDirPath2 != null)
                {
                    if (ExternalSnapshotTool.Current.Use)
                    {
                        // The external tool's Compare is called before the built-in comparison
                        // runs. Its results are collected later through Monitor.Wait and
                        // MergeDiffFile.
                        ExternalSnapshotTool.Current.Compare(snapshotDirPath, snapshotDirPath2);
                    }
                }
                else if (ExternalSnapshotTool.Current.Use)
                    ExternalSnapshotTool.Current.Compare(snapshotDirectory, null);


                SnapshotConfiguration.MsiGenComparing.State = SnapshotConfiguration.ScanState.Scanning;
                // The built-in comparison skips every section the external tool reports as handled
                // externally.
                CompareGenratorSnapshots(snapshot1, snapshot2, diffFile);

                SnapshotConfiguration.MsiGenComparing.State = SnapshotConfiguration.ScanState.Complete;
                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending)
                {
                    // On cancellation the external tool's monitor is cancelled as well before
                    // returning.
                    if (ExternalSnapshotTool.Current.Use)
                        ExternalSnapshotTool.Current.Monitor.Cancel();
                    
                    return;
                }

                if (ExternalSnapshotTool.Current.Use)
                {
                    if (ExternalSnapshotTool.Current.Monitor != null)
                    {
                        // Wait receives the worker. If the monitor reports an error, the method
                        // returns with nothing merged or saved.
                        ExternalSnapshotTool.Current.Monitor.Wait(_backgroundWorker);
                        if (ExternalSnapshotTool.Current.Monitor.Error)
                            return;
                    }

                    if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                        return;

                    // The merge reads from the same directory that was handed to the external
                    // Compare call above.
                    if (snapshotDirPath2 != null)
                        ExternalSnapshotTool.Current.MergeDiffFile(ref diffFile, snapshotDirPath);
                    else
                        ExternalSnapshotTool.Current.MergeDiffFile(ref diffFile, snapshotDirectory);
                }


                SnapshotConfiguration.FileRegistryComparing.State = SnapshotConfiguration.ScanState.Complete;

                if (diffFile.Root == null)
                {
                    Log.Error("Error processin project file - empty XML.");
                    return;
                }
                
                // Every element with an id gets an InclAttribute before filtering. This way the
                // cme and exclusion filters, and the incl=="1" queries further down, find an incl
                // value on each of them.
                SetInsInclAttr(diffFile.Root);
                
                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                //-----------------Filtering files with cme-----------------
                if (!string.IsNullOrEmpty(cmePath) && ZlpIOHelper.FileExists(cmePath))
                {
                    // The cme document is optional. When it exists, it filters the localdrives
                    // section (dir/file matched by path) and the registry section (key/value
                    // matched by path).
                    XDocument cmeDocument;
                    using (XmlTextReader reader = new XmlTextReader(cmePath))
                    {
                        reader.XmlResolver = null;
                        cmeDocument = XDocument.Load(reader);
                        reader.Close();
                    }

                    if (cmeDocument.Root != null)
                    {
                        FilteringByCme(cmeDocument.Root.Element("localdrives"), diffFile.Root.Element("localdrives"), "dir", "file", "path");
                        FilteringByCme(cmeDocument.Root.Element("registry"), diffFile.Root.Element("registry"), "key", "value", "path");
                    }
                }
               
                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                //-----------------Adding attributes to product element--------
                string mgpFileName = "diffFile.mgp";
                // mgpFileName is passed by ref, so SetProductAttributes may replace the default
                // "diffFile.mgp". The result becomes the default output name below.
                SetProductAttributes(diffFile.Root, ref mgpFileName);

                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                //-----------------Saving diff and creating folders-----------
                if (snapshotDirPath2 != null)
                {
                    // Makes sure the snapshot directory exists before the diff path is resolved
                    // inside it.
                    if (!ZlpIOHelper.DirectoryExists(snapshotDirPath))
                        ZlpIOHelper.CreateDirectory(snapshotDirPath);
                }
                else
                {
                    if (!ZlpIOHelper.DirectoryExists(snapshotDirectory))
                        ZlpIOHelper.CreateDirectory(snapshotDirectory);
                }

                if (snapshotDirPath2 != null)
                {
                    // Two-directory naming precedence: the caller's diffFileName, or
                    // snapshotDirPath plus mgpFileName. A sysDiffFileLocation ending in ".mgp"
                    // replaces this, and a value ending in ".xml" leaves it unchanged. The
                    // EndsWith checks are case-sensitive, so ".MGP" counts as a folder.
                    if (string.IsNullOrEmpty(diffFileName))
                        diffFileName = ZlpPathHelper.Combine(snapshotDirPath, mgpFileName);

                    ///If diff file is to be saved in different location through SysTracer                    
                    if (!string.IsNullOrEmpty(sysDiffFileLocation) && sysDiffFileLocation.EndsWith(".mgp"))
                    {
                        diffFileName = sysDiffFileLocation;
                    }

                    if (!string.IsNullOrEmpty(sysDiffFileLocation) && !sysDiffFileLocation.EndsWith(".xml") && !sysDiffFileLocation.EndsWith(".mgp"))
                    {                        
                        // A sysDiffFileLocation without those suffixes is treated as a folder, and
                        // the name is built from the last path segments. For example,
                        // "C:\S\Before" and "C:\S\After" give "Before_vs_After.mgp" inside that
                        // folder.
                        var fileName = snapshotDirPath.Substring(snapshotDirPath.LastIndexOf("\\", StringComparison.Ordinal) + 1)
                                + "_vs_"
                                + snapshotDirPath2.Substring(snapshotDirPath2.LastIndexOf("\\", StringComparison.Ordinal) + 1)
                                + ".mgp";
                        diffFileName = ZlpPathHelper.Combine(sysDiffFileLocation, fileName);                        
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(diffFileName))
                        diffFileName = ZlpPathHelper.Combine(snapshotDirectory, mgpFileName);
                }

                // A diffFileName with no directory part is placed in its own folder under
                // PackageFolder. For example, "app.mgp" becomes PackageFolder\app\app.mgp.
                string diffDirectoryName = ZlpPathHelper.GetDirectoryPathNameFromFilePath(diffFileName);
                //Default directory in case that path does not exist or its root found on user's VM
                if (String.IsNullOrEmpty(diffDirectoryName))
                {
                    diffDirectoryName = GeneralConfiguration.PackageFolder + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(diffFileName);
                    diffFileName = diffDirectoryName + "\\" + diffFileName;
                }
                
                if (!string.IsNullOrEmpty(diffDirectoryName) && !ZlpIOHelper.DirectoryExists(diffDirectoryName))
                    ZlpIOHelper.CreateDirectory(diffDirectoryName);
                

                // An existing file at the target path is deleted here. A cancellation from this
                // point on leaves no diff file at that path.
                if (ZlpIOHelper.FileExists(diffFileName))
                    ZlpIOHelper.DeleteFile(diffFileName);

                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;
                
                Log.Info(Messages.GetText("COMPARE_DONE"));

                // The external tool is reset once its results are merged. No later stage uses it.
                ExternalSnapshotTool.Current.Reset();

                SnapshotConfiguration.FilteringProcess.State = SnapshotConfiguration.ScanState.Scanning;

                //-----------------Filtering files with exclusion list-----------------
                if (exclusionList != null && exclusionList.Count > 0)
                {
                    // The exclusion list filters the XML in place, and only when it has entries.
                    FilterManager filter = new FilterManager(exclusionList);
                    filter.Filter(diffFile);
                }

                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                SnapshotConfiguration.FilteringProcess.State = SnapshotConfiguration.ScanState.Complete;


                //-----------------Loading multistring appended and packages--
                ParseMultistringAppended(diffFile);

                // packageFile points at the txt_files folder of the first snapshot directory and
                // is passed to the ini and appended-file parsers.
                string packageFile = ZlpPathHelper.Combine(snapshotDirPath, "txt_files");
                // Selects only included files of one type. The type is matched case-insensitively,
                // and incl must be exactly "1", so elements switched off by the filters above are
                // skipped.
                var iniFiles = from file in diffFile.Root.Descendants("file")
                               let type = file.Attribute("type")
                               let incl = file.Attribute("incl")
                               where type != null && type.Value.Equals("ini", StringComparison.OrdinalIgnoreCase) 
                                     && incl != null && incl.Value.Equals("1", StringComparison.Ordinal)
                               select file;

                foreach (XElement file in iniFiles)
                {
                    // Each included ini file is parsed against the txt_files folder.
                    ParseIniFile(file, packageFile);
                }

                //-----------------Loading Appended files-----------------
                var appendedFiles = from file in diffFile.Root.Descendants("file")
                                  let type = file.Attribute("type")
                                    let incl = file.Attribute("incl")
                                    where type != null && type.Value.Equals("app", StringComparison.OrdinalIgnoreCase) 
                                    && incl != null && incl.Value.Equals("1", StringComparison.Ordinal)
                                    select file;

                foreach (XElement file in appendedFiles)
                {
                    // Each included appended file is parsed the same way as the ini files.
                    ParseAppendedFile(file, packageFile);
                }

                //-----------------Loading shortcuts----------------
                var shortcuts = from file in diffFile.Root.Descendants("file")
                                let type = file.Attribute("type")
                                let incl = file.Attribute("incl")
                                where type != null && type.Value.Equals("lnk", StringComparison.OrdinalIgnoreCase) 
                                && incl != null && incl.Value.Equals("1", StringComparison.Ordinal)
                                select file;

                // Shortcuts are handed over as one set, together with the shortcut exclusion
                // options and the final diffFileName.
                ParseShortcuts(shortcuts, shortcutExclusionOptions, snapshotDirPath, diffFileName);

                // Records the current machine's architecture on the diff root.
                diffFile.Root.SetAttributeValue("machineArch", SystemData.SystemType);

                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                //-----------------Serializing------------------
                TSerializer<DiffFile> serializer = new TSerializer<DiffFile>();
                // From here on the diff is an object model. Permissions and machine configuration
                // are attached to the object, not to the XML.
                DiffFile diffToSave = serializer.GetObjModel(diffFile.Root);

                // App settings are filled from the currently selected profile.
                diffToSave.FillAppSettings(ProfileConfiguration.CurrentProfile, null);


                //BW cancelled ? exit
                if (_backgroundWorker.CancellationPending || SnapshotConfiguration.AbortSnapshoting)
                    return;

                //-----------------Saving permission lists----------------
                string priviledgesPath1 = ZlpPathHelper.Combine(snapshotDirPath, "permission_snapshot_" + 1 + ".xml");

                // Permission files are paired the same way as the snapshots: files 1 and 2 in one
                // directory, or file 1 of each directory.
                string priviledgesPath2 = snapshotDirPath2 == null ?
                    ZlpPathHelper.Combine(snapshotDirPath, "permission_snapshot_" + 2 + ".xml") :
                    ZlpPathHelper.Combine(snapshotDirPath2, "permission_snapshot_" + 1 + ".xml");

                SnapshotConfiguration.PermissionsComparing.State = SnapshotConfiguration.ScanState.Scanning;
                // Permissions are compared only when both files exist. Otherwise Permissions is
                // left unset, and the stage is still marked Complete.
                if (ZlpIOHelper.FileExists(priviledgesPath1) && ZlpIOHelper.FileExists(priviledgesPath2))
                {
                    Log.Info(Messages.GetText("COMPARING_PERMS"));
                    TSerializer<PermissionList> serializerPrivList = new TSerializer<PermissionList>();
                    PermissionList perm1 = serializerPrivList.Load(priviledgesPath1);
                    PermissionList perm2 = serializerPrivList.Load(priviledgesPath2);

                    PermissionDifferenceList privilegesDifference = new PermissionDifferenceList(perm1, perm2);
                    diffToSave.Permissions = privilegesDifference;

                    // Called only after Permissions has been assigned, so it works on the freshly
                    // computed difference.
                    diffToSave.ExcludePermsForExclResources();
                }
                SnapshotConfiguration.PermissionsComparing.State = SnapshotConfiguration.ScanState.Complete;


                //-----------------Saving machine configuration-----------------
                BusinessLayer.Utils.MachineConfiguration.MachineConfiguration machineConfig = new BusinessLayer.Utils.MachineConfiguration.MachineConfiguration();
                // The configuration describes the machine running the comparison at this moment,
                // not the machines that took the snapshots.
                machineConfig.Fill();
                diffToSave.MachineConfig = machineConfig;


                //-----------------Serializing---------------------
                serializer.Save(diffToSave, diffFileName);
                // The success messages are logged only after Save returns.
                Log.InfoFormat(Messages.GetText("DIFFFILE_CREATED"), diffFileName);

                Log.Info("\n" + Messages.GetText("COMPLETED_OK"));

                SoundPlayer notificationBeep = new SoundPlayer();
                notificationBeep.Play();
                
            }


            catch (Exception ex)
            {
                // Message and stack trace are logged together; the exception is not rethrown.
                Log.Error(string.Format("{0}\n{1}\n", ex.Message, ex.StackTrace));
            }
        }
        

        /// <summary>
        /// this method is used for validating project 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool ValidateGeneratorSnapShot(string fileName)
        {
            // Returns true only if the root has a non-empty localdrives, mappedNetworkDrives,
            // env_vars, services, printers, networkConnectionsAndAdapters and a non-empty
            // registry. Any load error, including a document without a root, is logged at debug
            // level and yields false.
            try
            {
                XDocument snapshot;
                using (XmlTextReader xmlReader = new XmlTextReader(fileName))
                {
                    xmlReader.XmlResolver = null;
                    snapshot = XDocument.Load(xmlReader);
                    xmlReader.Close();
                }

                XElement element;

                element = snapshot.Root.Element("localdrives");
                if (element == null || !element.HasElements)
                    return false;

                element = snapshot.Root.Element("mappedNetworkDrives");
                if (element == null)
                    return false;

                element = snapshot.Root.Element("env_vars");
                if (element == null)
                    return false;

                // The machine and user children are looked up inside env_vars, the element last
                // assigned.
                XElement leaf;
                leaf = element.Element("machine");
                if (leaf == null)
                    return false;

                leaf = element.Element("user");
                if (leaf == null)
                    return false;

                element = snapshot.Root.Element("services");
                if (element == null)
                    return false;

                element = snapshot.Root.Element("printers");
                if (element == null)
                    return false;

                element = snapshot.Root.Element("networkConnectionsAndAdapters");
                if (element == null)
                    return false;

                element = snapshot.Root.Element("registry");
                if (element == null || !element.HasElements)
                    return false;
            }
            catch (Exception ex)
            {                
                string message = ex.Message + "\\n" + ex.StackTrace;
                Log.Debug(message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// this method is used fro comparing generator snapshots
        /// </summary>
        /// <param name="snapshot1"></param>
        /// <param name="snapshot2"></param>
        /// <param name="diffFile"></param>
        private static void CompareGenratorSnapshots(XDocument snapshot1, XDocument snapshot2, XDocument diffFile)
        {
            // Each section is compared only when the external tool does not cover it, and results
            // are appended in a fixed order. Cancellation is checked between sections, so a cancel
            // leaves diffFile with only the sections done so far.
            if (!ExternalSnapshotTool.Current.IsLoaclFilesSnapshotExternal)
            {
                Log.Info(Messages.GetText("COMPARING_DIR_FILES"));
                diffFile.Root.Add(CompareLocalDrives(snapshot1.Root, snapshot2.Root));
            }
            if (_backgroundWorker.CancellationPending) 
                return;

            

            // Mapped network drives follow the same rule: compared here unless the external tool
            // handles them.
            if (!ExternalSnapshotTool.Current.IsNetworkFilesSnapshotExternal)
            {   
                Log.Info(Messages.GetText("COMPARING_NET_DRIVES"));
                diffFile.Root.Add(CompareMappedNetworkDrives(snapshot1.Root, snapshot2.Root));
            }
            if (_backgroundWorker.CancellationPending) 
                return;

            // Environment variables are compared next, again only when not handled externally.
            if (!ExternalSnapshotTool.Current.IsEnvVarsSnapshotExternal)
            {
                Log.Info(Messages.GetText("COMPARING_ENVS"));
                diffFile.Root.Add(CompareEnvVars(snapshot1.Root, snapshot2.Root));
            }
            if (_backgroundWorker.CancellationPending) return;

            // Services are compared unless the external tool reports them as external.
            if (!ExternalSnapshotTool.Current.IsServicesSnapshotExternal)
            {
                Log.Info(Messages.GetText("COMPARING_SERVICES"));
                diffFile.Root.Add(CompareServices(snapshot1.Root, snapshot2.Root));
            }
            if (_backgroundWorker.CancellationPending) return;


            // Printers are compared unless the external tool reports them as external.
            if (!ExternalSnapshotTool.Current.IsPrintersSnapshotExternal)
            {
                Log.Info(Messages.GetText("COMPARING_PRINTERS"));
                diffFile.Root.Add(ComparePrinters(snapshot1.Root, snapshot2.Root));
            }
            if (_backgroundWorker.CancellationPending) return;

            // Network connections and adapters are compared unless handled externally.
            if (!ExternalSnapshotTool.Current.IsNetworkAdaptersSnapshotExternal)
            {
                Log.Info(Messages.GetText("COMPARING_NET_CONNS"));
                diffFile.Root.Add(CompareNetworkConnectionsAndAdapters(snapshot1.Root, snapshot2.Root));
            }
            if (_backgroundWorker.CancellationPending) return;

            // The registry is the last section. No cancellation check follows it, because the
            // caller checks right after this method returns.
            if (!ExternalSnapshotTool.Current.IsRegistrySnaphotExternal)
            {
                Log.Info(Messages.GetText("COMPARING_REGISTRY"));
                diffFile.Root.Add(CompareRegistries(snapshot1.Root, snapshot2.Root));
            }
        }

        /// <summary>
        /// this method is used to add the incl attribute to elements with an id that lack it
        /// </summary>
        /// <param name="root"></param>
        public static void SetInsInclAttr(XContainer root)
        {
            
            // Only elements that carry an id and lack an incl attribute are selected. Elements
            // that already have incl keep their value.
            var descendats = from element in root.Descendants() 
                    let id = element.Attribute("id") 
                        let inclAttr = element.Attribute("incl") 
                            where id != null && inclAttr == null
                             select element;
            foreach (XElement element in descendats)
            {
                if (element.Attribute("incl") == null)
                    element.Add(new InclAttribute());
            }
        }


        /// <summary>
        /// Returns whether the shortcut is kept and writes incl as 1 or 0 on the element. It
        /// resolves the shortcut's full path, caches it in the cp attribute, and tests it against
        /// the Desktop, QuickLaunch and Uninstall exclusion rules in that order.
        /// </summary>
        public static bool SetShortcutIncl(XElement element, string target, ShortcutExclusionOptions exclusionOptions)
        {
            var code = element.Attribute("cp");
            string shortcutPath;
            if (code != null)
            {
                shortcutPath = code.Value;
            }
            else
            {
                // Ancestor dir paths are trimmed of trailing backslashes and joined outermost
                // first. For example, "C:\A\" and "B" with name "x.lnk" give "C:\A\B\x.lnk". Every
                // ancestor dir needs a path attribute and the element needs a name attribute.
                shortcutPath = ZlpPathHelper.Combine(string.Join("\\", element.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()), element.Attribute("name").Value);
                element.SetAttributeValue("cp", shortcutPath);

            }


            // With no exclusion options, every shortcut is included.
            if (exclusionOptions != null)
            {
                //checking if this shortcut should be included            
                if (exclusionOptions.IsShortcutsExcluded(ShortcutLocation.Desktop) && exclusionOptions.ExcludeShortcutByRegExp(ShortcutLocation.Desktop, shortcutPath))
                {
                    // A location excludes a shortcut only when that location is excluded and the
                    // path matches that location's regular expression.
                    element.SetAttributeValue("incl", 0);
                    return false;
                }

                // The QuickLaunch rule works exactly like the Desktop rule.
                if (exclusionOptions.IsShortcutsExcluded(ShortcutLocation.QuickLaunch) && exclusionOptions.ExcludeShortcutByRegExp(ShortcutLocation.QuickLaunch, shortcutPath))
                {
                    element.SetAttributeValue("incl", 0);
                    return false;
                }

                // Uninstall exclusion checks the path regex first, then a default pattern on the
                // target's file name.
                if (exclusionOptions.IsShortcutsExcluded(ShortcutLocation.Uninstall))
                {
                    if (exclusionOptions.ExcludeShortcutByRegExp(ShortcutLocation.Uninstall, shortcutPath))
                    {
                        element.SetAttributeValue("incl", 0);
                        return false;
                    }

                    // A null or empty target yields an empty name, which never matches the default
                    // pattern.
                    var shortcutTarget = string.IsNullOrEmpty(target) ? string.Empty : new ZlpFileInfo(target).Name;

                    //Filtering with default values
                    var uninstallExpression = new Regex("^(.*unins.*\\.exe.*|.*msiexec.*)$", RegexOptions.IgnoreCase);

                    string name = !string.IsNullOrEmpty(shortcutTarget) ? shortcutTarget : string.Empty;
                    if (!string.IsNullOrEmpty(name) && uninstallExpression.Match(name).Success)
                    {
                        element.SetAttributeValue("incl", 0);
                        return false;
                    }
                }
            }
            // Any shortcut not excluded above is marked included.
            element.SetAttributeValue("incl", 1);
            return true;
        }

    }
}
