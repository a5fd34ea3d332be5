/*
 * Builds XML snapshots of a machine's files, services and network items, and diffs two such
 * snapshots. The Enum methods append elements that carry an "id" and an "si" (snapshot id)
 * attribute under a caller-supplied parent. They log failures instead of throwing, so a partial
 * snapshot is still produced. CompareContainers and CompareLeaves match the children of two trees
 * by "id" and rewrite the second tree in place. Added, changed and deleted items are tagged with
 * InclAttribute and "si" markers, unchanged leaves are dropped, and containers left with no
 * children are pruned. CompareContainers recurses through nested containers and uses the supplied
 * CompareLeavesFunction for the leaves at each level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots.Snapshots.Attributes;
using BusinessLayer.Snapshots.Snapshots.Comparers;
using ZetaLongPaths;
using FileAttributes = ZetaLongPaths.Native.FileAttributes;

namespace BusinessLayer.Snapshots.Snapshots
{
    public partial class SnapshotManager
    {
        /// <summary>
        /// Compares the containers.
        /// </summary>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        /// <param name="containerNodeName">Name of the container node.</param>
        /// <param name="compareLeaves">Compares the leaves.</param>
        private static void CompareContainers(XContainer first, XElement second, string containerNodeName,
            CompareLeavesFunction compareLeaves)
        {
            // Holds the second-tree containers that have a same-id partner in the first tree; only
            // these are recursed into below.
            var notInsertedContainers = new HashSet<XElement>();

            // Every container in the second tree is tagged with InclAttribute, whether it is new
            // or matched. Each element on both sides must have an "id" attribute, or the .Value
            // lookups throw. Matching is a linear scan, so each lookup costs one pass over the
            // first tree's children.
            second.Elements(containerNodeName).ForEach(element =>
            {
                // No same-id container in the first tree means this container exists only in the
                // second snapshot and keeps its own attributes.
                if (first.Elements(containerNodeName).FirstOrDefault(xElement => xElement.Attribute("id").Value == element.Attribute("id").Value) == null)
                    element.Add(new InclAttribute());
                else
                {
                    // A matched container is marked with "si"="3" and kept for the recursive pass.
                    // It survives only if something below it differs, because the emptiness check
                    // at the end removes it otherwise.
                    element.Add(new InclAttribute());
                    element.SetAttributeValue("si", "3"); //dir type
                    notInsertedContainers.Add(element);
                }
            });
            // Walks the first tree. Example: first has ids {a, b} and second has {b, c}. Here c
            // was tagged as new, b is compared and recursed into, and a is rebuilt as a deleted
            // entry under second.
            foreach (var container in first.Elements(containerNodeName))
            {
                // Looks only in the matched set, so containers that exist only in the second tree
                // are never recursed into.
                var containerSecond =
                    notInsertedContainers.FirstOrDefault(element => element.Attribute("id").Value == container.Attribute("id").Value);
                if (containerSecond != null)
                {
                    // Leaves are compared before recursing. Any unchanged leaves have then been
                    // removed by the time the nested call checks whether this container is empty.
                    compareLeaves(container, containerSecond);
                    CompareContainers(container, containerSecond, containerNodeName, compareLeaves);
                }
                else
                {
                    // Builds a childless copy from the first tree's attributes, including its
                    // "si", so the deleted container appears in the second tree without its
                    // contents.
                    var deletedElement = new XElement(containerNodeName);
                    deletedElement.Add(container.Attributes().ToArray());
                    deletedElement.Add(new InclAttribute());
                    second.Add(deletedElement);
                }
            }
            // After diffing, a container with no child elements carries no differences and is
            // detached from its parent. Added and deleted markers count as children, so they keep
            // it alive.
            if (!second.HasElements)
                try
                {
                    // XNode.Remove throws when the element has no parent, as with a root passed in
                    // directly; that case is logged and the element stays.
                    second.Remove();
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("{0}: {1}", ex.Message, ex.StackTrace), ex);
                }
        }

        /// <summary>
        /// Compares the leaves.
        /// </summary>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        /// <param name="leafNodeName">Name of the leaf node.</param>
        /// <param name="comparer">The comparer.</param>
        private static void CompareLeaves(XContainer first, XContainer second, string leafNodeName,
            IEqualityComparer<XElement> comparer)
        {
            // Holds the second-tree leaves that have a same-id partner in the first tree, for the
            // per-leaf comparison below.
            var notInsertedLeaves = new HashSet<XElement>();

            // Either tree missing means there is nothing to compare, and the second tree is left
            // untouched.
            if (first == null || second == null) return;
            // Second-tree leaves with no same-id partner in the first tree are tagged as added.
            // The rest are queued for comparison.
            second.Elements(leafNodeName).ForEach(element =>
            {
                if (first.Elements(leafNodeName).FirstOrDefault(xElement => xElement.Attribute("id").Value == element.Attribute("id").Value) == null)
                    element.Add(new InclAttribute());
                else notInsertedLeaves.Add(element);
            });
            // Each first-tree leaf ends up in one of three outcomes: its partner is marked
            // changed, its partner is removed as unchanged, or a deleted copy is appended to the
            // second tree.
            foreach (var leaf in first.Elements(leafNodeName))
            {
                var cutOffLeaf =
                    notInsertedLeaves.FirstOrDefault(element => element.Attribute("id").Value == leaf.Attribute("id").Value);
                if (cutOffLeaf != null)
                {
                    // Equality is decided entirely by the supplied comparer. The branches below
                    // only add the first snapshot's values so both sides can be shown.
                    if (!comparer.Equals(leaf, cutOffLeaf))
                    {
                        // Changed leaves get "si"="3" plus InclAttribute. The blocks that follow
                        // are chosen by the leaf element name, and each adds extra detail.
                        cutOffLeaf.SetAttributeValue("si", "3");
                        cutOffLeaf.Add(new InclAttribute());
                        // For files, the first snapshot's copy reference, modification time and
                        // size are stored as cp1, md1 and size1 next to the second snapshot's cp,
                        // md and size. Each one is added only if the first leaf has it.
                        if (leafNodeName.CompareTo("file") == 0)
                        {
                            if (leaf.Attribute("cp") != null)
                            {
                                cutOffLeaf.SetAttributeValue("cp1",
                                    leaf.Attribute("cp").Value);
                            }
                            if (leaf.Attribute("md") != null)
                            {
                                cutOffLeaf.SetAttributeValue("md1",
                                    leaf.Attribute("md").Value);
                            }
                            if (leaf.Attribute("size") != null)
                            {
                                cutOffLeaf.SetAttributeValue("size1",
                                    leaf.Attribute("size").Value);
                            }                            
                        }
                        // For services, the first snapshot's path, start mode and account are
                        // stored with a "1" suffix. These three attributes must exist on the first
                        // leaf, or .Value throws and the exception leaves this method.
                        if (leafNodeName.CompareTo("service") == 0)
                        {
                            cutOffLeaf.SetAttributeValue("PathName1", leaf.Attribute("pathName").Value);
                            cutOffLeaf.SetAttributeValue("StartMode1", leaf.Attribute("startMode").Value);
                            cutOffLeaf.SetAttributeValue("StartName1", leaf.Attribute("startName").Value);
                        }
                        // For variables, the first "case" child of each side is compared as text.
                        // Surrounding whitespace and CDATA markers are stripped before the
                        // comparison.
                        if (leafNodeName.CompareTo("var") == 0)
                        {
                            var varCaseValue = string.Empty;
                            var cutOffCaseValue = string.Empty;
                            var caseValue = string.Empty;
                            if (leaf.HasElements)
                            {
                                // Adding an element that already has a parent makes a copy, so the
                                // first tree keeps its case element. The copy is appended after
                                // any case children the second leaf already has.
                                var case1 = leaf.Elements("case").FirstOrDefault();
                                if (case1 != null)
                                {
                                    varCaseValue = case1.Value.Trim().Replace("<![CDATA[", string.Empty).Replace("]]>", string.Empty);
                                    cutOffLeaf.Add(case1);
                                }
                            }
                            if (cutOffLeaf.HasElements)
                            {
                                // Because the copy was appended last, this picks up the second
                                // leaf's own case element when it had one.
                                var case1 = cutOffLeaf.Elements("case").FirstOrDefault();
                                if (case1 != null)
                                {
                                    cutOffCaseValue = case1.Value.Trim().Replace("<![CDATA[", string.Empty).Replace("]]>", string.Empty);
                                }
                            }                            
                            
                            // A difference note is built only when the old text occurs inside the
                            // new one. If the old text sits in the middle or is missing, no case
                            // note is added.
                            if (!string.IsNullOrEmpty(varCaseValue) && cutOffCaseValue.Contains(varCaseValue))
                            {
                                // Old text at the start means something was appended. Example: old
                                // "A" and new "A;B" give "[~];B", since Replace removes every
                                // occurrence of "A".
                                if (cutOffCaseValue.StartsWith(varCaseValue))
                                {
                                    caseValue =
                                        string.Format("<![CDATA[{0}]]>", "[~]" + cutOffCaseValue.Replace(varCaseValue, string.Empty));
                                }
                                else if (cutOffCaseValue.EndsWith(varCaseValue))
                                {
                                    // Old text at the end means something was prepended. Example:
                                    // old "A" and new "B;A" give "B;" + ";[~]", which is "B;;[~]".
                                    caseValue =
                                        string.Format("<![CDATA[{0}]]>", cutOffCaseValue.Replace(varCaseValue, string.Empty) + ";[~]");
                                }

                            }
                            if (!string.IsNullOrEmpty(caseValue))
                            {
                                // "si"="4" on the leaf and on the new case child replaces the "3"
                                // set above, marking a partial change of the value list.
                                cutOffLeaf.SetAttributeValue("si", "4");
                                var caseElement = new XElement("case", new XAttribute("si", 4), caseValue);
                                cutOffLeaf.Add(caseElement);
                            }
                        }
                        // For registry-style values, the first snapshot's text is kept in an
                        // "origin" child. The "enc" flag is carried over only when the first
                        // leaf's enc is exactly "1".
                        if (leafNodeName.CompareTo("value") == 0)
                        {
                            var baseEnc = leaf.Attribute("enc");
                            var testEnc = baseEnc != null && baseEnc.Value.CompareTo("1") == 0;
                            var baseValue = leaf.Value;

                            var origin = new XElement("origin", baseValue);

                            if (testEnc)
                                origin.SetAttributeValue("enc", 1);
                            cutOffLeaf.Add(origin);
                        }
                    }
                    else
                        try
                        {
                            // Leaves equal under the comparer are dropped from the second tree, so
                            // only differences remain in it.
                            cutOffLeaf.Remove();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("{0}: {1}", ex.Message, ex.StackTrace), ex);
                        }
                }
                else
                {
                    // The first-tree leaf has no partner, so a deleted entry is rebuilt from its
                    // attributes, including its "si".
                    var deletedElement = new XElement(leafNodeName);
                    deletedElement.Add(leaf.Attributes().ToArray());
                    deletedElement.Add(new InclAttribute());
                    var valueAtt =
                        leaf.Elements("case").FirstOrDefault();
                    if (valueAtt != null)
                    {
                        // The "si"="1" change is made on the first tree's case element itself. The
                        // second tree then receives a copy of it, because the element already has
                        // a parent.
                        valueAtt.SetAttributeValue("si", "1");
                        deletedElement.Add(valueAtt);
                    }
                    second.Add(deletedElement);
                }
            }
        }

        /// <summary>
        /// Enums the files.
        /// </summary>
        /// <param name="parentDir">The parent dir.</param>
        /// <param name="parentElement">The parent element.</param>
        /// <param name="snapshotId">The snapshot id.</param>
        /// <param name="driveLetter">The drive letter.</param>
        private static void EnumFiles(string parentDir, XContainer parentElement, int snapshotId, string driveLetter)
        {
            // Any exception not caught per file abandons this whole directory. Its element is only
            // attached to the parent at the end, so the directory and its subtree are missing from
            // the snapshot.
            try
            {
                // Directories matching an exclusion list are skipped with their whole subtree.
                // Relative entries are matched with a comparer built from the drive letter, and
                // absolute entries with one built from an empty string.
                if (RelativeExclList.Contains(parentDir, new ExclusionListComparer(driveLetter)))
                    return;
                if (AbsExclList.Contains(parentDir, new ExclusionListComparer(string.Empty)))
                    return;

                // The lower-cased last path part becomes the id used when diffing. When that part
                // is empty, the full path is used for both the id and the displayed name.
                var fileIdName = ZlpPathHelper.GetFileNameFromFilePath(parentDir).ToLower();
                if (string.IsNullOrEmpty(fileIdName)) fileIdName = parentDir.ToLower();
                var folderName = ZlpPathHelper.GetFileNameFromFilePath(parentDir);
                if (string.IsNullOrEmpty(folderName)) folderName = parentDir;

                var currentPath = new ZlpDirectoryInfo(parentDir);
                // These are exact equality checks on two specific flag combinations. A
                // reparse-point directory with any extra or missing flag is still enumerated.
                if (currentPath.Attributes == (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.NotContentIndexed) ||
                    currentPath.Attributes == (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.NotContentIndexed))
                {
                    Log.DebugFormat("{0} - ReparsePoint", parentDir);
                    return;
                }
                var aFile = new XElement("dir",
                                         new XAttribute("path", folderName),
                                         new XAttribute("id", fileIdName),
                                         new XAttribute("si", snapshotId)                                         
                    );

                // Files are processed before subdirectories, so file elements come first under
                // each dir element.
                foreach (var file in ZlpIOHelper.GetFiles(parentDir))
                {
                    // Access-denied and not-found errors skip just this file. Any other exception
                    // escapes to the outer catch and drops the whole directory.
                    try
                    {
                        var aSubFile = new XElement("file", new XAttribute("name", file.Name),
                            new XAttribute("id", file.Name.ToLower()), new XAttribute("si", snapshotId));
                        long length;
                        try
                        {
                            // If the length cannot be read, 0 is recorded. Such files also fall
                            // under the 16-byte minimum and get no copy reference in the app and
                            // ini branches.
                            length = file.Length;
                        }
                        catch (Exception ex)
                        {
                            length = 0;
                            string exm = ex.Message + "\\n" + ex.StackTrace;
                            Log.Debug(exm);
                        }
                        // The checks run in order, and the first match decides the type: the
                        // "appended" pattern, then the "ini" pattern, then the lnk extension, and
                        // otherwise a plain file.
                        if (SnapshotConfiguration.CheckFileRegExp("appended", file.Name, file.Extension))
                        {
                            // Files under 16 bytes of this kind get no "cp" attribute at all, only
                            // size, type and md.
                            if (length >= 16)
                            {
                                // Only snapshot 1 copies the file into the temp folder under a new
                                // GUID name and records that GUID as "cp". Later snapshots record
                                // the live path.
                                if (snapshotId == 1)
                                {
                                    try
                                    {
                                        var tempGuid = Guid.NewGuid();
                                        ZlpIOHelper.CopyFile(file.FullName,
                                                             ZlpPathHelper.Combine(_tempPath, tempGuid.ToString()),
                                                             true);
                                        aSubFile.Add(new XAttribute("cp", tempGuid));
                                    }
                                    catch (Exception ex)
                                    {
                                        //cannot copy to tempPath - connot create RevisionControl file - not able to rollback
                                        aSubFile.Add(new XAttribute("cp", file.FullName));
                                        // When the copy fails, "cp" holds the live path instead of
                                        // a GUID, so a cp value may hold either form.
                                        Log.Debug(ex.ToString());
                                    }
                                }
                                else
                                {
                                    aSubFile.Add(new XAttribute("cp", file.FullName));
                                }
                            }
                            // "md" is the last write time, formatted with LastWriteFormat and
                            // FormattingCulture. The file branches here share this format, so md
                            // and md1 values can be compared as text.
                            aSubFile.Add(new XAttribute("size", length), new XAttribute("type", "app"),
                                         new XAttribute("md", file.LastWriteTime.ToString(LastWriteFormat, FormattingCulture)));
                        }
                        else if (SnapshotConfiguration.CheckFileRegExp("ini", file.Name, file.Extension))
                        {
                            // The ini branch follows the same copy rules as the "appended" branch
                            // and differs only in its "type" value.
                            if (length >= 16)
                            {
                                if (snapshotId == 1)
                                {
                                    try
                                    {
                                        var tempGuid = Guid.NewGuid();
                                        ZlpIOHelper.CopyFile(file.FullName,
                                                             ZlpPathHelper.Combine(_tempPath, tempGuid.ToString()),
                                                             true);
                                        aSubFile.Add(new XAttribute("cp", tempGuid));
                                    }
                                    catch (Exception ex)
                                    {
                                        //cannot copy to tempPath - connot create RevisionControl file - not able to rollback
                                        aSubFile.Add(new XAttribute("cp", file.FullName));
                                        Log.Debug(ex.Message);
                                    }
                                }
                                else
                                {
                                    aSubFile.Add(new XAttribute("cp", file.FullName));
                                }
                            }
                            aSubFile.Add(new XAttribute("size", length), new XAttribute("type", "ini"),
                                         new XAttribute("md", file.LastWriteTime.ToString(LastWriteFormat, FormattingCulture)));
                        }
                        else if (LnkFilesRe.Match(file.Extension).Success)
                        {
                            // Shortcut files always record their live path as "cp", whatever their
                            // size or snapshot id.
                            aSubFile.Add(new XAttribute("cp", file.FullName), new XAttribute("type", "lnk"), new XAttribute("size", length),
                                                     new XAttribute("md", file.LastWriteTime.ToString(LastWriteFormat, FormattingCulture)));
                        }
                        else
                        {
                            aSubFile.Add(new XAttribute("type", "file"), new XAttribute("size", length),
                                                 new XAttribute("cp", file.FullName),
                                                 new XAttribute("md", file.LastWriteTime.ToString(LastWriteFormat, FormattingCulture)));
                        }

                        aFile.Add(aSubFile);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Log.Debug(ex.Message);
                        continue;
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        Log.Debug(ex.Message);
                        continue;
                    }
                }
                // Each subdirectory recurses into this directory's element. A failure inside a
                // child is caught by that child's call and drops only the child.
                foreach (var dir in ZlpIOHelper.GetDirectories(parentDir))
                    EnumFiles(dir.FullName, aFile, snapshotId, driveLetter);

                // The directory is attached only after its files and subdirectories are done, so a
                // failed directory leaves no partial element in the parent.
                parentElement.Add(aFile);
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Enums the services.
        /// </summary>
        /// <param name="snapshotId">The snapshot id.</param>
        /// <param name="parentElement">The parent element.</param>
        /// <returns></returns>
        private static bool EnumServices(int snapshotId, XContainer parentElement)
        {
            // Returns true only when at least one new service element was added during this call.
            var hasServices = false;
            try
            {
                Log.Debug("------> Start listing services");
                // Uses the query of the first configured WMI select named "WQLServices". If there
                // is none, nothing is listed and false is returned.
                var wmiServices =
                    SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo("WQLServices") == 0);
                if (wmiServices != null && wmiServices.Count() > 0)
                {
                    var scope = new ManagementObjectSearcher(wmiServices.FirstOrDefault().Select);

                    // Every service returned by the query becomes one candidate element. Any
                    // exception ends the listing, but services already added stay under the
                    // parent.
                    foreach (var obj in scope.Get())
                    {
                        #region Original -> do not touch

                        // "Name" is required here, since ToString on a missing value throws and
                        // ends the whole listing.
                        var siName = obj["Name"].ToString();
                        var type = obj["ServiceType"] ?? string.Empty;
                        // Skips a service when any descendant already has the same name,
                        // lower-cased id and type, so repeated calls on the same parent add no
                        // duplicates. Each check scans all descendants.
                        var hasElements =
                            parentElement.Descendants("service").Where(
                                row =>
                                row.Attribute("name").Value.CompareTo(siName) == 0 &&
                                row.Attribute("id").Value.CompareTo(siName.ToLower()) == 0 &&
                                row.Attribute("type").Value.CompareTo(type) == 0
                                ).Count();

                        // Only services with no existing match set hasServices and are added.
                        if (hasElements <= 0)
                        {
                            hasServices = true;
                            var aSiRow = new XElement("service",
                                                      new XAttribute("name", obj["Name"].ToString()),
                                                      new XAttribute("id", obj["Name"].ToString().ToLower()),
                                                      new XAttribute("type", type),
                                                      new XAttribute("si", snapshotId)                                             
                                                      );
                            // Missing WMI values fall back to an empty string or false. For
                            // startMode and errorControl they fall back to
                            // Service.StartModeType.DoesNotExist.
                            aSiRow.Add(
                                new XAttribute("displayName", obj["DisplayName"] ?? string.Empty),
                                new XAttribute("pathName", obj["PathName"] ?? string.Empty),
                                new XAttribute("startMode",
                                               obj["StartMode"] ?? Service.StartModeType.DoesNotExist),
                                new XAttribute("startName", obj["StartName"] ?? string.Empty),
                                new XAttribute("errorControl",
                                               obj["ErrorControl"] ?? Service.StartModeType.DoesNotExist),
                                new XAttribute("description", obj["Description"] ?? string.Empty),
                                new XAttribute("acceptPause", obj["AcceptPause"] ?? false),
                                new XAttribute("acceptStop", obj["AcceptStop"] ?? false),
                                new XAttribute("caption", obj["Caption"] ?? string.Empty),
                                new XAttribute("creationClassName", obj["CreationClassName"] ?? string.Empty),
                                new XAttribute("desktopInteract", obj["DesktopInteract"] ?? false),
                                new XAttribute("installDate", obj["InstallDate"] ?? string.Empty),
                                new XAttribute("started", obj["Started"] ?? false),
                                new XAttribute("state", obj["State"] ?? string.Empty),
                                new XAttribute("tagId", obj["TagId"] ?? string.Empty)
                                );

                            parentElement.Add(aSiRow);
                        }

                        #endregion
                    }
                    Log.Debug("------> Services are listed.");
                }
            }
            catch (Exception ex)
            {
                var exp = ex.Message + "\\n" + ex.StackTrace;
                Log.Debug(exp);
            }
            // The method never throws; the caller learns only whether something new was added.
            return hasServices;
        }

        /// <summary>
        /// Enums the network.
        /// </summary>
        /// <param name="snapshotId">The snapshot id.</param>
        /// <param name="parentElement">The parent element.</param>
        /// <returns></returns>
        private static bool EnumNetwork(int snapshotId, XContainer parentElement)
        {
            // The two flags are tracked separately because network connections and adapters are
            // read in independent try blocks.
            var hasNetworkEntries = false;
            var hasNetAdapters = false;
            try
            {
                var wmiNetCon =
                    SnapshotConfiguration.WmiSelects.Where(
                        wql => wql.Name.CompareTo("WQLNetworkConnections") == 0);
                // Network connections come from the first select named "WQLNetworkConnections",
                // and each is keyed by its lower-cased Name. Unlike services, they are added
                // without a duplicate check.
                if (wmiNetCon != null && wmiNetCon.Count() > 0)
                {
                    var scope = new ManagementObjectSearcher(wmiNetCon.FirstOrDefault().Select);

                    foreach (var obj in scope.Get())
                    {
                        hasNetworkEntries = true;
                        var netConnection = new XElement("netConnection",
                                                         new XAttribute("name", obj["Name"].ToString()),
                                                         new XAttribute("id", obj["Name"].ToString().ToLower()),
                                                         new XAttribute("si", snapshotId)   
                                                         );
                        netConnection.Add(
                            new XAttribute("persistent", obj["Persistent"] ?? string.Empty),
                            new XAttribute("remotePath", obj["RemotePath"] ?? string.Empty),
                            new XAttribute("resourceType", obj["ResourceType"] ?? string.Empty)
                            );
                        parentElement.Add(netConnection);
                    }
                }
            }
            catch (Exception ex)
            {
                var exp = ex.Message + "\\n" + ex.StackTrace;
                Log.Debug(exp);
            }

            // A failure reading connections does not stop the adapter query, and adapters already
            // added stay if this second block fails.
            try
            {
                var wmiNetAdapters =
                    SnapshotConfiguration.WmiSelects.Where(
                        wql => wql.Name.CompareTo("WQLNetworkAdapters") == 0);
                if (wmiNetAdapters != null && wmiNetAdapters.Count() > 0)
                {
                    var scope = new ManagementObjectSearcher(wmiNetAdapters.FirstOrDefault().Select);

                    foreach (var obj in scope.Get())
                    {
                        hasNetAdapters = true;
                        // Adapters are keyed by their lower-cased DeviceID, which must be present,
                        // or the listing stops.
                        var netAdapter = new XElement("netAdapter",
                                                      new XAttribute("name", obj["DeviceID"].ToString()),
                                                      new XAttribute("id", obj["DeviceID"].ToString().ToLower()),
                                                      new XAttribute("si", snapshotId)   
                                                      );
                        var strGuid = string.Empty;
                        // These three properties are read in their own try blocks, because reading
                        // a property the WMI class lacks throws. A failed read leaves an empty
                        // string, and the adapter is still recorded.
                        try
                        {
                            strGuid = obj["GUID"] == null ? string.Empty : obj["GUID"].ToString();
                        }
                        catch (Exception)
                        {
                        }
                        var strInterfaceIndex = string.Empty;
                        try
                        {
                            strInterfaceIndex = obj["InterfaceIndex"] == null
                                                    ? string.Empty
                                                    : obj["InterfaceIndex"].ToString();
                        }
                        catch (Exception)
                        {
                        }
                        var strNetConnectionId = string.Empty;
                        try
                        {
                            strNetConnectionId = obj["NetConnectionID"] == null
                                                     ? string.Empty
                                                     : obj["NetConnectionID"].ToString();
                        }
                        catch (Exception)
                        {
                        }
                        // The remaining properties are read directly with an empty-string fallback
                        // for null values. If one of these reads throws, the listing stops.
                        netAdapter.Add(
                            new XAttribute("mac", obj["MACAddress"] ?? string.Empty)
                            , new XAttribute("pnpDeviceId", obj["PNPDeviceID"] ?? string.Empty)
                            , new XAttribute("productName", obj["ProductName"] ?? string.Empty)
                            , new XAttribute("serviceName", obj["ServiceName"] ?? string.Empty)
                            , new XAttribute("GUID", strGuid)
                            , new XAttribute("creationClassName", obj["CreationClassName"] ?? string.Empty)
                            , new XAttribute("index", obj["Index"] ?? string.Empty)
                            , new XAttribute("description", obj["Description"] ?? string.Empty)
                            , new XAttribute("interfaceIndex", strInterfaceIndex)
                            , new XAttribute("nameFull", obj["Name"] ?? string.Empty)
                            , new XAttribute("netConnectionID", strNetConnectionId)
                            );
                        parentElement.Add(netAdapter);
                    }
                }
            }
            catch (Exception ex)
            {
                var exp = ex.Message + "\\n" + ex.StackTrace;
                Log.Debug(exp);
            }
            // Returns true if either query produced at least one element. Otherwise it returns
            // false, including when both queries failed or are not configured.
            if (hasNetAdapters)
                return true;
            return hasNetworkEntries;
        }
    }
}
