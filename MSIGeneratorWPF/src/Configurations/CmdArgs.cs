/*
 * Turns the process's command-line arguments into one command object and writes the chosen run
 * settings into the static GeneralConfiguration and SnapshotConfiguration stores that later code
 * reads. Parse scans the array for the first recognized switch. That switch's branch checks the
 * total argument count, reads its values by position through GetArgOrDefault, clears any result.ok
 * and result.failed markers left in its working folder in most branches, and returns the matching
 * command. The -a2, -a4 and -std branches also merge the .exl exclusion files into one XML
 * document. When no switch matches, a single argument is opened as a file and anything else yields
 * null.
 */
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Configurations
{
    /// <summary>
    /// Static parser whose only state is profileName, so settings written by one Parse call stay
    /// visible to the next one.
    /// </summary>
    public static class CmdArgs
    {
        /// <summary>
        /// Set only by the branches that choose a profile. The setter is private and static, so a
        /// branch that does not assign it leaves the value from an earlier call in place.
        /// </summary>
        public static string profileName { get; private set; }

        /// <summary>
        /// Returns the command for the first recognized switch. The switch branches return or
        /// throw, so only one switch is ever acted on. Every length check counts the whole array,
        /// including the switch itself and any arguments before it, and several branches read fixed
        /// indexes. The layouts therefore assume the switch comes first. A count outside a branch's
        /// range throws ArgumentOutOfRangeException with no message, before any setting is changed.
        /// </summary>
        public static Commands.ICmdLineCommand Parse(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                var option = args[i];

                switch (option)
                {
                    case "-p":
                        {
                            // Allowed layouts: -p diff msi, optionally followed by a profile path
                            // and/or -s, which gives 3 to 5 arguments in all.
                            if (args.Length < 3 || args.Length > 5)
                            {
                                throw new ArgumentOutOfRangeException();
                            }
                            // The pre-increments move i onto the consumed value, so after these
                            // two lines i points at the MSI name. With the switch at index 0, the
                            // diff file is args[1] and the MSI name is args[2].
                            GeneralConfiguration.DiffFileLocation = args[++i];
                            GeneralConfiguration.MsiFileName = args[++i];

                            var isSilenceMode = false;
                            // Looks one past the MSI name. The result is null when nothing
                            // follows, "-s" for silent mode, or otherwise a profile file path.
                            var folderOrSieMode = GetArgOrDefault(i, args);

                            // In this branch the silent flag only reaches the returned command.
                            // GeneralConfiguration.IsSilenceMode is assigned only on the profile
                            // path below.
                            if (folderOrSieMode == "-s")
                            {
                                isSilenceMode = true;
                            }
                            else if (folderOrSieMode != null)
                            {
                                // Re-reads the same value as folderOrSieMode and advances i onto
                                // it, so the next lookahead sees the argument after the profile.
                                profileName = args[++i];
                                // The profiles folder becomes the directory part of the given
                                // profile path. For example, C:\p\prof.xml gives C:\p.
                                GeneralConfiguration.ProfilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(profileName);
                                // Example: -p d.xml o.msi C:\p\prof.xml -s gives profile
                                // C:\p\prof.xml and silent true. Without the trailing -s, silent
                                // is false.
                                isSilenceMode = GetArgOrDefault(i, args) == "-s";
                                GeneralConfiguration.IsSilenceMode = isSilenceMode;
                            }

                            GeneralConfiguration.Option = "2";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;

                            // profileName is null here when no profile was given and the property
                            // was never set before. It can also carry a value left by an earlier
                            // Parse call.
                            return new Commands.CreateMsiFromExisting(GeneralConfiguration.DiffFileLocation,
                                                                       GeneralConfiguration.MsiFileName, profileName,
                                                                       isSilenceMode);
                        }
                    // Wait User Action
                    case "-s2":
                        {
                            // Layout: -s2 [workflow] [snapshot folder] [profile] [package], with
                            // every value after the switch optional.
                            if (args.Length < 2 || args.Length > 5)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            // GetArgOrDefault returns the value after index i without moving i, so
                            // this reads args[1]. Each following ++i shifts the window by one:
                            // path is args[2], profileName args[3] and app args[4].
                            GeneralConfiguration.WorkFlowOption = GetArgOrDefault(i, args);

                            var path = GetArgOrDefault(++i, args);
                            // Replaces the configured snapshot folder only when the given path
                            // differs ignoring case, so a path that matches except for letter case
                            // keeps the existing value.
                            if (path != null && SnapshotConfiguration.SnapShotFolder.ToLower().CompareTo(path.ToLower()) != 0)
                            {
                                SnapshotConfiguration.SnapShotFolder = path;
                            }

                            // May be null when fewer arguments were given, and this overwrites any
                            // previous profileName.
                            profileName = GetArgOrDefault(++i, args);
                            var app = GetArgOrDefault(++i, args);
                            if (!string.IsNullOrEmpty(app))
                            {
                                GeneralConfiguration.PackageName = app;
                            }

                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.NoAuto;

                            // The test reduces to: workflow missing, empty or exactly "msi"
                            // (case-sensitive) selects option "1". Any other workflow text selects
                            // "3".
                            if (string.IsNullOrEmpty(GeneralConfiguration.WorkFlowOption) ||
                                !string.IsNullOrEmpty(GeneralConfiguration.WorkFlowOption)
                                && GeneralConfiguration.WorkFlowOption.CompareTo("msi") == 0)
                            {
                                GeneralConfiguration.Option = "1";
                            }
                            else
                            {
                                GeneralConfiguration.Option = "3";
                            }

                            // Unlike the other branches, the start time may be taken from the
                            // first snapshot's "created" attribute instead of the current time.
                            SetProcessTimeStart();
                            return new Commands.WaitingUserAction();
                        }

                    // Show Configuration File
                    case "-o":
                    // All three spellings show the configuration and need no further arguments.
                    case "/config":
                    case "-config":
                        return new Commands.ShowConfig();

                    // Work mode: 1 - App Monitor + Create MSI | (snapshot1) initial state -> wait(exe)-> snapshot2 -> create MSI
                    case "-a1":
                        {
                            // Layout: -a1 [snapshot folder] [copy flag], 2 or 3 arguments.
                            if (args.Length < 2 || args.Length > 3)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            profileName = GeneralConfiguration.DefaultProfileName;
                            // The post-increment reads args[i+1] as the folder and then moves i
                            // onto it, so the next call reads the copy flag from args[i+2].
                            var path = GetArgOrDefault(i++, args);
                            if (!string.IsNullOrEmpty(path))
                            {
                                SnapshotConfiguration.SnapShotFolder = path;
                            }

                            GeneralConfiguration.CopyFiles = true;

                            // File copying defaults to true. A given flag replaces it with the
                            // result of bool.TryParse, so "false" and any unparsable text such as
                            // "yes" both turn copying off.
                            var copy = GetArgOrDefault(i, args);
                            if (copy != null)
                            {
                                bool tryParseCopy;
                                bool.TryParse(copy, out tryParseCopy);
                                GeneralConfiguration.CopyFiles = tryParseCopy;
                            }

                            // Markers from a previous run are deleted before the new run starts.
                            var pathOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                            var pathFail = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            GeneralConfiguration.AutoMode = true;
                            GeneralConfiguration.AutoInstall = false;
                            GeneralConfiguration.Option = "1";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Auto;

                            GeneralConfiguration.DiffFileLocation = SnapshotConfiguration.SnapShotFolder;
                            // The snapshot folder doubles as the diff location. It is cleaned
                            // after all settings are stored and just before the command is
                            // returned.
                            SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder);
                            return new Commands.AutoSnapShot1();
                        }
                    // Work mode: 2 - Only Snapshot
                    case "-snapshot":
                        {
                            // Layout: -snapshot [copy flag], 2 or 3 arguments. The snapshot folder
                            // is not taken from the arguments.
                            if (args.Length < 2 || args.Length > 3)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            GeneralConfiguration.CopyFiles = true;
                            // Read the same way as in -a1: a missing flag leaves true, and
                            // unparsable text parses as false.
                            var copy = GetArgOrDefault(i, args);
                            if (copy != null)
                            {
                                bool tryParseCopy;
                                bool.TryParse(copy, out tryParseCopy);
                                GeneralConfiguration.CopyFiles = tryParseCopy;
                            }

                            profileName = GeneralConfiguration.DefaultProfileName;

                            SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolder;
                            SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolder;
                            GeneralConfiguration.CopyFiles = true;
                            // The package name is passed through Helper.DefaultNotExistingName
                            // together with the package folder before it is used in the path
                            // below.
                            GeneralConfiguration.PackageName = Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName);
                            // The SysTracer snapshot is saved under the SysTracer snapshot folder
                            // as the package name plus ".mgsn". For example, package App gives
                            // App.mgsn.
                            GeneralConfiguration.LastSysTracerSavedSnapshotPath = ZlpPathHelper.Combine(
                                SnapshotConfiguration.SnapShotFolderSysTracer, GeneralConfiguration.PackageName + ".mgsn");

                            var pathOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                            var pathFail = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            GeneralConfiguration.AutoMode = true;
                            GeneralConfiguration.AutoInstall = false;
                            GeneralConfiguration.Option = "1";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Auto;
                            GeneralConfiguration.DiffFileLocation = SnapshotConfiguration.SnapShotFolder;
                            // Cleanup here is called with stage argument 1, while -a2 passes 2 and
                            // -a1, -a4 pass none.
                            SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder, 1);
                            return new Commands.AutoSnapshoting();
                        }
                    case "-a2":
                        {
                            // Layout: -a2 folder diffFolder package [filter names...]. Only a
                            // lower bound is checked, because every argument from index 4 on is an
                            // exclusion filter name.
                            if (args.Length < 4)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            profileName = GeneralConfiguration.DefaultProfileName;
                            // Reads args[i+1] without advancing i. The next two ++i calls then
                            // read args[i+2] and args[i+3].
                            var path = GetArgOrDefault(i, args);
                            if (!string.IsNullOrEmpty(path))
                            {
                                SnapshotConfiguration.SnapShotFolder = path;
                            }

                            // Cleanup runs before the diff location is worked out, so it sees only
                            // the snapshot folder from the arguments or from the existing
                            // configuration.
                            SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);
                            GeneralConfiguration.AutoMode = true;
                            GeneralConfiguration.AutoInstall = false;
                            GeneralConfiguration.Option = "1";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.NoAuto;

                            // When empty, the diff location set by an earlier configuration is
                            // kept and still gets the package file name appended below.
                            var diff = GetArgOrDefault(++i, args);
                            if (!string.IsNullOrEmpty(diff))
                            {
                                GeneralConfiguration.DiffFileLocation = diff;
                            }

                            var app = GetArgOrDefault(++i, args);
                            if (!string.IsNullOrEmpty(app))
                            {
                                GeneralConfiguration.PackageName = app;
                                // The diff location becomes a file inside the given folder. For
                                // example, C:\diff with package App gives C:\diff\App.xml.
                                GeneralConfiguration.DiffFileLocation =
                                    ZlpPathHelper.Combine(GeneralConfiguration.DiffFileLocation, app + ".xml");
                            }

                            // The markers below are placed in the directory of the diff file,
                            // which is created first if it does not exist.
                            if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation)))
                            {
                                ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation));
                            }

                            var pathOk = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "result.ok");
                            var pathFail = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "result.failed");

                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            XDocument exclusions = null;
                            var standardExclusionList = new List<string>();
                            // Filter names start at fixed index 4, that is, right after switch,
                            // folder, diff folder and package, and are lowercased for comparison
                            // with lowercased file names.
                            for (var j = 4; j < args.Length; j++)
                            {
                                standardExclusionList.Add(args[j].ToLower());
                            }
                            // The condition reduces to "no argument equals #nofilters". With no
                            // filter names, every .exl file is loaded. With names, only the files
                            // whose names match are loaded. With #nofilters, the exclusion list is
                            // cleared.
                            if (standardExclusionList.Count == 0 || standardExclusionList.Count > 0 && !standardExclusionList.Contains("#nofilters"))
                            {
                                string vendorFolder = GeneralConfiguration.StandardExclusionFilesFolder.ToLower();
                                var files = ZlpIOHelper.GetFiles(vendorFolder, "*.exl");
                                for (var j = 0; j < files.Length; j++)
                                {
                                    var file = files[j];
                                    // The candidate name is the lowercased full path with the
                                    // lowercased folder text and ".exl" removed. A file is kept
                                    // only when that remainder exactly equals one of the given
                                    // names.
                                    if (standardExclusionList.Count > 0)
                                    {
                                        var justVendorName = file.FullName.ToLower().Replace(vendorFolder, "").Replace(".exl", "");
                                        if (!standardExclusionList.Contains(justVendorName)) continue;
                                    }

                                    XDocument document;
                                    using (var xmlTextReader = new XmlTextReader(file.FullName))
                                    {
                                        // With no resolver, XmlTextReader does not fetch external
                                        // resources such as DTDs while the exclusion file loads.
                                        xmlTextReader.XmlResolver = null;
                                        document = XDocument.Load(xmlTextReader);
                                        xmlTextReader.Close();
                                    }

                                    if (document != null)
                                    {
                                        // The first loaded file becomes the base document. Later
                                        // files only add their items/item elements to the base
                                        // document's items element, so their other content is
                                        // dropped.
                                        if (exclusions == null)
                                        {
                                            exclusions = document;
                                        }
                                        else if (exclusions.Root.Element("items") != null && document.Root.Element("items").HasElements)
                                        {
                                            // This assumes each later document has a root with an
                                            // items element. Element returns null when it is
                                            // absent.
                                            exclusions.Root.Element("items").Add(document.Root.Element("items").Elements("item"));
                                        }
                                    }
                                }

                                // This stays null when the folder holds no matching .exl files.
                                GeneralConfiguration.ExclusionList = exclusions;
                            }
                            else
                            {
                                GeneralConfiguration.ExclusionList = null;
                            }

                            // The command receives the snapshot folder, while the diff location
                            // and exclusions are passed through GeneralConfiguration.
                            return new Commands.AutoSnapShot2(SnapshotConfiguration.SnapShotFolder);
                        }

                    // Work mode: 3 - MSI
                    case "-a3":
                        {
                            // Layout: -a3 diff msi [profile], 3 or 4 arguments.
                            if (args.Length < 3 || args.Length > 4)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            // The snapshot folder first becomes the diff file's directory.
                            var diff = GetArgOrDefault(i, args);
                            if (!string.IsNullOrEmpty(diff))
                            {
                                GeneralConfiguration.DiffFileLocation = diff;
                                SnapshotConfiguration.SnapShotFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
                            }

                            // When an MSI name is given, its directory replaces the diff directory
                            // as the snapshot folder. For example, diff C:\a\d.xml and msi
                            // C:\b\o.msi give C:\b.
                            var msi = GetArgOrDefault(++i, args);
                            if (!string.IsNullOrEmpty(msi))
                            {
                                GeneralConfiguration.MsiFileName = msi;
                                SnapshotConfiguration.SnapShotFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName);
                            }

                            // The markers are removed from the snapshot folder set from the
                            // arguments above.
                            var pathOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                            var pathFail = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");

                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            GeneralConfiguration.AutoMode = true;

                            // The profile is read from fixed index 3, not relative to i, and also
                            // becomes the default profile name.
                            if (args.Length > 3 && !string.IsNullOrEmpty(args[3]))
                            {
                                profileName = args[3];
                                GeneralConfiguration.DefaultProfileName = profileName;
                                // The created instance is not kept, so any effect comes from its
                                // constructor.
                                new ProfileConfiguration(profileName);
                            }
                            else
                            {
                                profileName = GeneralConfiguration.DefaultProfileName;
                            }

                            // Option "2" with ModAuto mode, the same pair -mst ends with before
                            // returning the same command type.
                            GeneralConfiguration.Option = "2";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.ModAuto;
                            return new Commands.AutoCreateMSI();
                        }

                    case "-a4":
                        {
                            // Layout: -a4 folder installPath package, then either resultType or
                            // profilePath resultType, then an optional vendor MSI, giving 5 to 7
                            // arguments.
                            if (args.Length < 5 || args.Length > 7)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            // Starts at 1 and is replaced below by the type read from the
                            // arguments.
                            GeneralConfiguration.RezultType = 1;
                            // Each post-increment reads args[i+1] and then advances i. With the
                            // switch at 0, the folder is args[1], the install path args[2] and the
                            // package args[3], leaving i = 3.
                            SnapshotConfiguration.SnapShotFolder = GetArgOrDefault(i++, args);

                            GeneralConfiguration.InstallPath = GetArgOrDefault(i++, args);

                            GeneralConfiguration.PackageName = GetArgOrDefault(i++, args);
                            // The diff file is the package name plus ".xml" inside the snapshot
                            // folder.
                            GeneralConfiguration.DiffFileLocation = ZlpPathHelper.Combine(
                                SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.PackageName + ".xml");

                            var pathOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                            var pathFail = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");

                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            // Used as the profile when the fourth value is already a number.
                            var profileToCheck = "default";
                            int rezultTypeconfig;
                            // Decides between the two layouts. Example: -a4 C:\s C:\i App 2 v.msi
                            // parses "2" as the type, i becomes 4, the profile stays "default",
                            // and v.msi is read next.
                            if (Int32.TryParse(GetArgOrDefault(i, args), out rezultTypeconfig))
                            {
                                GeneralConfiguration.RezultType = rezultTypeconfig;
                                i++;
                            }
                            else
                            {
                                // Example: -a4 C:\s C:\i App C:\p\prof.xml 2 v.msi takes the
                                // profile path, sets the profiles folder to C:\p, and i reaches 5.
                                profileToCheck = GetArgOrDefault(i++, args);
                                GeneralConfiguration.ProfilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(profileToCheck);
                                // int.Parse throws when the value after the profile path is
                                // missing or not a whole number.
                                GeneralConfiguration.RezultType = int.Parse(GetArgOrDefault(i++, args));
                            }

                            // Only the file name without extension is kept, so C:\p\prof.xml gives
                            // "prof".
                            GeneralConfiguration.DefaultProfileName = FileSystemHelper.GetFileNameWithoutExtension(profileToCheck);
                            new ProfileConfiguration(GeneralConfiguration.DefaultProfileName);
                            // A trailing vendor MSI name is used only when the result type is not
                            // 1, and otherwise ignored.
                            if (GetArgOrDefault(i, args) != null && GeneralConfiguration.RezultType != 1)
                            {
                                GeneralConfiguration.VendorMsiFileName = GetArgOrDefault(i, args);
                            }

                            GeneralConfiguration.IsSilenceMode = true;
                            GeneralConfiguration.AutoMode = false;
                            GeneralConfiguration.AutoInstall = true;
                            GeneralConfiguration.Option = "1";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Auto;

                            // No filter names are collected in this branch, so the list stays
                            // empty, the test below is always true, and every .exl file in the
                            // folder is merged as in -a2.
                            XDocument exclusions = null;
                            var standardExclusionList = new List<string>();
                            if (standardExclusionList.Count == 0 || standardExclusionList.Count > 0 && !standardExclusionList.Contains("#nofilters"))
                            {
                                string vendorFolder = GeneralConfiguration.StandardExclusionFilesFolder.ToLower();
                                var files = ZlpIOHelper.GetFiles(vendorFolder, "*.exl");
                                for (var j = 0; j < files.Length; j++)
                                {
                                    var file = files[j];

                                    if (standardExclusionList.Count > 0)
                                    {
                                        var justVendorName = file.FullName.ToLower().Replace(vendorFolder, "").Replace(".exl", "");
                                        if (!standardExclusionList.Contains(justVendorName)) continue;
                                    }

                                    XDocument document;
                                    using (var xmlTextReader = new XmlTextReader(file.FullName))
                                    {
                                        xmlTextReader.XmlResolver = null;
                                        document = XDocument.Load(xmlTextReader);
                                        xmlTextReader.Close();
                                    }

                                    if (document != null)
                                    {
                                        if (exclusions == null)
                                        {
                                            exclusions = document;
                                        }
                                        else if (exclusions.Root.Element("items") != null && document.Root.Element("items").HasElements)
                                        {
                                            exclusions.Root.Element("items").Add(document.Root.Element("items").Elements("item"));
                                        }
                                    }
                                }

                                GeneralConfiguration.ExclusionList = exclusions;
                            }
                            else
                            {
                                GeneralConfiguration.ExclusionList = null;
                            }
                            // Cleanup runs last, after the exclusions are loaded.
                            SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder);
                            return new Commands.FullCircleForMsiGenerator();
                        }

                    // Work mode: 4 - Standart for file system and registre with .exl
                    case "-std":
                        {
                            // Layout: -std firstSnapshot secondSnapshot [diff file], 3 or 4
                            // arguments.
                            if (args.Length < 3 || args.Length > 4)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            // Post-increments read args[i+1], args[i+2] and args[i+3] in turn. The
                            // diff location is null when only three arguments are given.
                            SnapshotConfiguration.SySTracerSnapShotFolder1 = GetArgOrDefault(i++, args);
                            SnapshotConfiguration.SySTracerSnapShotFolder2 = GetArgOrDefault(i++, args);
                            GeneralConfiguration.DiffFileLocation = GetArgOrDefault(i++, args);

                            // The working folder is the diff file's directory. It holds the
                            // markers and is created first if missing.
                            SnapshotConfiguration.SnapShotFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);

                            if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
                            {
                                ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);
                            }

                            var pathOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                            var pathFail = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");

                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            // The filter list is always empty here, so all .exl files are merged
                            // as in -a4.
                            XDocument exclusions = null;
                            var standardExclusionList = new List<string>();
                            if (standardExclusionList.Count == 0 || standardExclusionList.Count > 0 && !standardExclusionList.Contains("#nofilters"))
                            {
                                string vendorFolder = GeneralConfiguration.StandardExclusionFilesFolder.ToLower();
                                var files = ZlpIOHelper.GetFiles(vendorFolder, "*.exl");
                                for (var j = 0; j < files.Length; j++)
                                {
                                    var file = files[j];

                                    if (standardExclusionList.Count > 0)
                                    {
                                        var justVendorName = file.FullName.ToLower().Replace(vendorFolder, "").Replace(".exl", "");
                                        if (!standardExclusionList.Contains(justVendorName)) continue;
                                    }

                                    XDocument document;
                                    using (var xmlTextReader = new XmlTextReader(file.FullName))
                                    {
                                        xmlTextReader.XmlResolver = null;
                                        document = XDocument.Load(xmlTextReader);
                                        xmlTextReader.Close();
                                    }

                                    if (document != null)
                                    {
                                        if (exclusions == null)
                                        {
                                            exclusions = document;
                                        }
                                        else if (exclusions.Root.Element("items") != null && document.Root.Element("items").HasElements)
                                        {
                                            exclusions.Root.Element("items").Add(document.Root.Element("items").Elements("item"));
                                        }
                                    }
                                }

                                GeneralConfiguration.ExclusionList = exclusions;
                            }
                            else
                            {
                                GeneralConfiguration.ExclusionList = null;
                            }

                            // Unlike the other automatic branches, no Option value is set here.
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Standard;
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.AutoMode = true;
                            return new Commands.SysTrace();
                        }

                    // Work mode: 5 - Automonitoring 
                    case "-m":
                        {
                            // Layout: -m folder, exactly 2 arguments.
                            if (args.Length != 2)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            // Passing the fixed index 0 rather than i always reads args[1] as the
                            // folder.
                            SnapshotConfiguration.SnapShotFolder = GetArgOrDefault(0, args);

                            if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
                            {
                                ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);
                            }

                            return new Commands.AutoMonitoring();
                        }
                    // Work mode: 6 - MSI build diff file exist.
                    case "-mst":
                        {
                            // Layout: -mst [-u] diff vendorMsi msi, then an optional log file
                            // and/or profile, giving 4 to 7 arguments.
                            if (args.Length < 4 || args.Length > 7)
                            {
                                throw new ArgumentOutOfRangeException();
                            }

                            // A leading -u is only skipped. It changes no setting in this branch.
                            if (GetArgOrDefault(i, args) == "-u")
                            {
                                i++;
                            }
                            // Each post-increment reads args[i+1] and then advances. With -u
                            // present, the diff, vendor MSI and output MSI are args[2], args[3]
                            // and args[4].
                            GeneralConfiguration.DiffFileLocation = GetArgOrDefault(i++, args);
                            GeneralConfiguration.VendorMsiFileName = GetArgOrDefault(i++, args);
                            GeneralConfiguration.MsiFileName = GetArgOrDefault(i++, args);
                            // The markers go in the output MSI's directory.
                            SnapshotConfiguration.SnapShotFolder =
                                ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName);

                            var pathOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                            var pathFail = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");

                            if (ZlpIOHelper.FileExists(pathOk))
                            {
                                ZlpIOHelper.DeleteFile(pathOk);
                            }
                            if (ZlpIOHelper.FileExists(pathFail))
                            {
                                ZlpIOHelper.DeleteFile(pathFail);
                            }

                            // The next value counts as a log file only when it contains ':' as in
                            // a drive-qualified path. Otherwise it is the profile name.
                            if (GetArgOrDefault(i, args) != null)
                            {
                                // Example: -mst -u d.xml v.msi C:\o\o.msi C:\log.txt prof gives
                                // log C:\log.txt and profile "prof". With "prof" in place of the
                                // log path, "prof" becomes the profile.
                                if (GetArgOrDefault(i, args).Contains(":"))
                                {
                                    GeneralConfiguration.LogFileForVendoMsi = GetArgOrDefault(i++, args);
                                    if (GetArgOrDefault(i, args) != null)
                                    {
                                        GeneralConfiguration.DefaultProfileName = GetArgOrDefault(i, args);
                                    }
                                }
                                else
                                {
                                    GeneralConfiguration.DefaultProfileName = GetArgOrDefault(i, args);
                                }
                            }

                            // Runs even when no profile was given, using whatever default profile
                            // name is already configured. The instance is not kept.
                            new ProfileConfiguration(GeneralConfiguration.DefaultProfileName);
                            GeneralConfiguration.Option = "2";
                            GeneralConfiguration.ProccesStartTime = DateTime.Now;
                            GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.ModAuto;
                            GeneralConfiguration.AutoMode = true;
                            GeneralConfiguration.IsSilenceMode = true;
                            // Fixes result type 2, while -a4 reads its result type from the
                            // arguments.
                            GeneralConfiguration.RezultType = 2;
                            return new Commands.AutoCreateMSI();
                        }
                    // An unrecognized argument is skipped and the scan goes on, so a switch after
                    // it is still found, but its length check still counts the skipped arguments.
                    default:
                        continue;
                }
            }

            // Reached only when no switch matched. A lone argument is treated as a file to open,
            // and any other count returns null.
            if (args.Length == 1)
            {
                var arg = args[0];
                GeneralConfiguration.IsAccessDenied = false;
                // FileExists returning false is recorded through IsAccessDenied, and the path is
                // kept for the caller, which receives null.
                if (ZlpIOHelper.FileExists(arg))
                {
                    // A case-insensitive ".appv" extension selects the App-V location and clears
                    // the diff location. Any other existing file is opened as a diff file.
                    if (args[0].EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
                    {
                        GeneralConfiguration.AppvFileLocation = args[0];
                        GeneralConfiguration.DiffFileLocation = null;
                    }
                    else
                    {
                        GeneralConfiguration.AppvFileLocation = null;
                        GeneralConfiguration.DiffFileLocation = args[0];
                    }
                    return new OpenDiffFile();
                }
                else
                {
                    GeneralConfiguration.IsAccessDenied = true;
                    GeneralConfiguration.PathToFileIsAccessDenied = (arg);
                    return null;
                }
            }
            else
            {
                // Zero arguments, or several with no recognized switch, produce no command and
                // change no settings.
                return null;
            }
        }

        /// <summary>
        /// Returns the argument after index i, or null when i is the last index. The increment acts
        /// on the local copy, so the caller's index does not move. For example, i = 2 with 3
        /// arguments gives null.
        /// </summary>
        private static string GetArgOrDefault(int i, string[] args)
        {
            return i + 1 < args.Length ? args[++i] : null;
        }

        /// <summary>
        /// Sets the process start time from the first snapshot in the snapshot folder when one
        /// exists, and otherwise from the current time.
        /// </summary>
        private static void SetProcessTimeStart()
        {
            // Reads snapshot1.xml from the snapshot folder as configured at the time of the call,
            // so -s2 must update the folder before calling this.
            var path = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.xml");

            if (ZlpIOHelper.FileExists(path))
            {
                XDocument document;
                using (var xmlTextReader = new XmlTextReader(path))
                {
                    // The resolver is cleared for the same reason as in the exclusion loading:
                    // external resources are not fetched.
                    xmlTextReader.XmlResolver = null;
                    document = XDocument.Load(xmlTextReader);
                    xmlTextReader.Close();
                }

                // A root without a "created" attribute falls back to the current time, the same as
                // a missing file.
                if (document.Root != null && document.Root.Attribute("created") != null)
                {
                    // Convert.ToDateTime parses with the current culture and throws
                    // FormatException on text it cannot read.
                    GeneralConfiguration.ProccesStartTime = Convert.ToDateTime(document.Root.Attribute("created").Value);
                }
                else
                {
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                }
            }
            else
            {
                GeneralConfiguration.ProccesStartTime = DateTime.Now;
            }
        }
    }
}
