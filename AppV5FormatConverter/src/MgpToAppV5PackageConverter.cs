/*
 * Converts a serialized diff package into an App-V 5 package and MSI by driving the sequencer's
 * PackagerOrchestrator. Initialize must run once first: it finds the sequencer folder from HKLM
 * registry keys and hooks assembly resolution so the Microsoft.AppV types can load from that
 * folder. ConvertPackage then clears the destination folder and loads the diff file. It writes an
 * ingredients XML file of product, file and registry elements and has the orchestrator prepare the
 * package. It then prunes source directories collected during the file walk, finalizes the package
 * and builds the MSI. Failures are turned into a ConversionResults code rather than thrown.
 */
namespace AppV5FormatConverter
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Security;
    using System.Xml.Linq;
    using AppV5FormatConverter.Exceptions;
    using BusinessLayer;
    using BusinessLayer.Common.Utils;
    using BusinessLayer.DiffModel;
    using BusinessLayer.TreeProcessing.ImportExport;
    using BusinessLayer.Utils;
    using log4net;
    using Microsoft.ApplicationVirtualization.Packaging;
    using Microsoft.ApplicationVirtualization.Packaging.Sequencing;
    using Microsoft.ApplicationVirtualization.Packaging.Utility;
    using Microsoft.Win32;

    public class MgpToAppV5PackageConverter : BasicPackageConverver
    {
        private const byte SupportedSequincerVersion = 5;
        /// <summary>
        /// Static logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Registry path under HKLM whose default value holds a file path inside the sequencer
        /// folder; set only by Initialize.
        /// </summary>
        private static string packagerFactoryKeyName;

        /// <summary>
        /// Registry path under HKLM read only to log the sequencer version; set only by Initialize.
        /// </summary>
        private static string sequencerKeyName;

        /// <summary>
        /// Sequencer folder found by Initialize; it is shared by all instances and used both for
        /// assembly resolution and for CreateMsi.
        /// </summary>
        private static string sequincerInstallDirectory;

        /// <summary>
        /// Source folder holding the package's project files, derived by FindProjectFilesDirectory.
        /// It stays null when no drive has an included file.
        /// </summary>
        private string projectFilesDirectory;

        /// <summary>
        /// Must be called before any conversion. It throws SequencerNotFoundException here, outside
        /// ConvertPackage's handlers, when no sequencer folder is found.
        /// </summary>
        public static void Initialize(string sequencerKeyName, string packagerFactoryKeyName)
        {
            MgpToAppV5PackageConverter.sequencerKeyName = sequencerKeyName;
            MgpToAppV5PackageConverter.packagerFactoryKeyName = packagerFactoryKeyName;
            sequincerInstallDirectory = FindSequencer();
            // Hooking resolution must follow FindSequencer, since the handler lists DLLs from the
            // folder found there.
            ResolveAssemblies(sequincerInstallDirectory);
        }

        public override ConversionResults ConvertPackage()
        {
            var result = ConversionResults.NoErrors;
            try
            {
                log.InfoFormat("Conversion step: {0}", ConversionSteps.ConversionStarted);
                this.OnConversionProgressChanged(ConversionSteps.ConversionStarted);
                MgpToAppV5PackageConverter.log.Debug("Privileges configuration called.");
                // Setup order matters. FindProjectFilesDirectory must run before FillIngredients,
                // because ProcessDirElement builds skip paths from projectFilesDirectory.
                NecessaryPrivileges.Configure();
                PrepareDestinationFolder();
                DiffFile diff = ReadSourcePackageMetadata();
                FindProjectFilesDirectory(diff);

                string[] directoriesToSkip;
                string ingredientsFile = FillIngredients(diff, out directoriesToSkip);

                using (PackagerOrchestrator orchestrator = new PackagerOrchestrator(new PackagerAdapter()))
                {
                    // The package is named after the first product only; a diff with no products
                    // throws here and ends as UnknownError.
                    orchestrator.PackageProperties.Name = diff.Products[0].Name;
                    string streamMapFile = SecureTemporaryFileName.Create(SecureTemporaryFileName.UseFor.StreamMap);
                    log.DebugFormat("StreamMap file created: {0}", streamMapFile);
                    string manifestFile = SecureTemporaryFileName.Create(SecureTemporaryFileName.UseFor.Manifest);
                    log.DebugFormat("Manifest file created: {0}", manifestFile);
                    string registryHiveFile = SecureTemporaryFileName.Create(SecureTemporaryFileName.UseFor.RegistryHive);
                    log.DebugFormat("RegistryHive file created: {0}", registryHiveFile);
                    log.InfoFormat("Conversion step: {0}.", ConversionSteps.PreparePackageStarted);
                    this.OnConversionProgressChanged(ConversionSteps.PreparePackageStarted);
                    // Both exclusion lists are empty, so every ingredient reaches the package;
                    // unwanted directories are pruned afterwards instead.
                    orchestrator.PreparePackage(
                        ingredientsFile,
                        manifestFile,
                        string.Empty,
                        registryHiveFile,
                        diff.InstallDir,
                        new ExclusionList(new List<string>()),
                        new ExclusionList(new List<string>()));

                    // Removes package directories whose local path matches a collected skip path,
                    // ignoring case. These are shortcut-only directories and non-system
                    // directories with no included files.
                    List<IPackageFile> filesToSkip = orchestrator.PackageFiles.GetDirectories()
                        .Where(file => directoriesToSkip.Any(directoryPath =>
                            directoryPath.Equals(file.LocalPath, StringComparison.InvariantCultureIgnoreCase)))
                        .ToList();
                    filesToSkip.ForEach(item => orchestrator.PackageFiles.RemoveFile(item));

                    string filesList = SecureTemporaryFileName.Create(SecureTemporaryFileName.UseFor.OutputFilesList);

                    log.InfoFormat("Conversion step: {0}.", ConversionSteps.FinalizePackageStarted);
                    this.OnConversionProgressChanged(ConversionSteps.FinalizePackageStarted);
                    // Writes the package to DestinationPackagePath. The MSI step below reads that
                    // same path, so it must follow.
                    orchestrator.FinalizePackage(
                        streamMapFile,
                        DestinationPackagePath,
                        manifestFile,
                        registryHiveFile,
                        filesList,
                        diff.InstallDir,
                        CompressionOption.CompressOnlyWhenSaving,
                        false,
                        new PackagerParameters(Guid.NewGuid(), SaveMode.AppendToFile, false));
                    log.InfoFormat("Conversion step: {0}.", ConversionSteps.CreateMsiStarted);
                    this.OnConversionProgressChanged(ConversionSteps.CreateMsiStarted);
                    orchestrator.CreateMsi(DestinationPackagePath, sequincerInstallDirectory);
                }

                log.InfoFormat("Conversion step: {0}.", ConversionSteps.ConversionFinished);
                this.OnConversionProgressChanged(ConversionSteps.ConversionFinished);
            }
            catch (SequencerNotFoundException)
            {
                result = ConversionResults.SequenserNotFound;
            }
            catch (SecurityException)
            {
                result = ConversionResults.NoRequiredPermissions;
            }
            catch (UnauthorizedAccessException)
            {
                result = ConversionResults.UnauthorizedAccess;
            }
            catch (InstallationDirNotFoundException)
            {
                result = ConversionResults.NoInstallDirFound;
            }
            catch (IOException)
            {
                result = ConversionResults.IoError;
            }
            catch (Exception ex)
            {
                result = ConversionResults.UnknownError;
                log.Error("Unknown error: {0}.", ex);
            }

            log.InfoFormat("Conversion result: {0}.", result);

            return result;
        }

        /// <summary>
        /// Reads the sequencer version key only for logging. It takes the folder from the packager
        /// factory key's default value. The directory part of that path is returned, so a value
        /// such as a full DLL path yields its containing folder.
        /// </summary>
        private static string FindSequencer()
        {
            log.Debug("Start finding sequencer.");
            string sequencerDir = string.Empty;

            RegistryKey localKey = Registry.LocalMachine.OpenSubKey(sequencerKeyName);
            if (localKey != null && localKey.GetValueKind("Version") == RegistryValueKind.DWord)
            {
                // The DWORD is split by byte: the low two bytes form the build, the third byte the
                // major part and the fourth the minor part.
                byte[] versionBytes = BitConverter.GetBytes((int)localKey.GetValue("Version"));
                short build = BitConverter.ToInt16(versionBytes, 0);
                byte major = versionBytes[2];
                byte minor = versionBytes[3];

                log.DebugFormat("Sequencer version: '{0}.{1}.{2}'.", minor, major, build);
            }
            else
            {
                log.DebugFormat("No key: '{0}' found.", sequencerKeyName);
            }

            RegistryKey localKeyPackagerFactory = Registry.LocalMachine.OpenSubKey(packagerFactoryKeyName);
            if (localKeyPackagerFactory != null)
            {
                if (localKeyPackagerFactory.GetValueKind(string.Empty) == RegistryValueKind.String)
                {
                    sequencerDir = Path.GetDirectoryName((string)localKeyPackagerFactory.GetValue(string.Empty));
                    log.DebugFormat("Sequencer path: '{0}'.", sequencerDir);
                }
            }
            else
            {
                log.DebugFormat("No key: '{0}' found.", packagerFactoryKeyName);
            }

            MgpToAppV5PackageConverter.log.Debug("End finding sequencer.");

            // An absent key, a non-string default value or a path with no directory part all leave
            // this empty and raise SequencerNotFoundException.
            if (string.IsNullOrWhiteSpace(sequencerDir))
            {
                throw new SequencerNotFoundException();
            }

            return sequencerDir;
        }

        /// <summary>
        /// Returns only files marked Include, in list order; an empty list when none are.
        /// </summary>
        private static List<TFile> GetFilesIncluded(TDirectory directory)
        {
            return directory.Files
                .Where(file => file.Included == IncExcl.Include)
                .Select(file => file)
                .ToList();
        }

        private static bool HasFilesIncluded(TDirectory directory)
        {
            return directory.Files.Count != 0 &&
                   directory.Files.Any(file => file.Included == IncExcl.Include);
        }

        /// <summary>
        /// True only when some included file is neither a shortcut object nor a source path ending
        /// in ".lnk" (any case). A directory holding only shortcuts returns false.
        /// </summary>
        private static bool HasRealFilesIncluded(TDirectory directory)
        {
            return directory.Files.Any(
                file => file.Included == IncExcl.Include
                        && file.Shortcut == null
                        && !file.SourcePath.EndsWith(".lnk", StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// The DLL list is taken once, when the handler is added, so files added to the folder
        /// later are not seen.
        /// </summary>
        private static void ResolveAssemblies(string sequincerDirectory)
        {
            FileInfo[] otherCompanyDlls = new DirectoryInfo(sequincerDirectory).GetFiles("Microsoft.AppV.*.dll");
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    // Matches only the requested assembly's simple name against the file name
                    // without extension, ignoring case. Version and public key token are not
                    // compared, so a request for Microsoft.AppV.X of any version loads
                    // Microsoft.AppV.X.dll.
                    var dllFile = otherCompanyDlls.FirstOrDefault(fi =>
                        {
                            var missingName = new AssemblyName(args.Name);
                            var fileName = Path.GetFileNameWithoutExtension(fi.Name);

                            return missingName.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase);
                        });
                    // Returning null leaves the request unresolved by this handler.
                    return dllFile == null ? null : Assembly.LoadFrom(dllFile.FullName);
                };
        }

        /// <summary>
        /// WriteProductElements adds to AssetIntelligenceElement, so an AssetIntelligence element
        /// is added here when none exists; then one entry is written per product.
        /// </summary>
        private static void WriteAiElements(DiffFile diff, Ingredients ingredients)
        {
            MgpToAppV5PackageConverter.log.Debug("Start writting asset intelligence elements.");

            if (ingredients.AssetIntelligenceElement == null)
            {
                ingredients.IngredientsElement.Add(new XElement("AssetIntelligence"));
            }

            diff.Products.ForEach(pi => WriteProductElements(pi, ingredients));

            MgpToAppV5PackageConverter.log.Debug("End writting asset intelligence elements.");
        }

        /// <summary>
        /// Builds one AssetIntelligenceProperties entry per product. Name, versions, publisher and
        /// language come from the product; the other tags are fixed or empty.
        /// </summary>
        private static void WriteProductElements(ProductInfo pi, Ingredients ingredients)
        {
            XElement[] productElements =
                {
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.SoftwareCode, "{" + Guid.NewGuid() + "}"),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.ProductName, pi.Name),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.ProductVersion, pi.DisplayVersion),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.Publisher, pi.Publisher),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.ProductID, string.Empty),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.Language, pi.Language),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.ChannelCode, string.Empty),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.InstallDate, DateTime.Now.ToString("yyyyMMdd")),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.RegisteredUser, "Windows User"),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.InstalledLocation, string.Empty),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.CM_DSLID, string.Empty),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.VersionMajor, pi.VersionMajor),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.VersionMinor, pi.VersionMinor),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.ServicePack, string.Empty),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.UpgradeCode, string.Empty),
                    new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AITags.OsComponent, "1"),
                };

            XElement productEl = new XElement(Microsoft.ApplicationVirtualization.Packaging.Manifest.Tag.AssetIntelligenceProperties, productElements);
            ingredients.AssetIntelligenceElement.Add(productEl);
        }

        /// <summary>
        /// Path holds the substituted target path and Source the resolved source file path. Any
        /// shortcut is re-pointed at that same resolved source.
        /// </summary>
        private void CreateFileElement(TFile file, XElement fileSystemElement)
        {
            string fullFilePath = this.GetFullFilePath(file.SourcePath);
            string fullPath = ConversionHelper.Instance.GetPathWithSubstitution(file.FullPath);
            XElement fileEl = new XElement(
                "File",
                new XAttribute("Path", fullPath),
                new XAttribute("Source", fullFilePath));
            fileSystemElement.Add(fileEl);

            if (file.Shortcut != null)
            {
                ConversionHelper.UpdateShortCut(file.Shortcut, fullFilePath);
            }
        }

        /// <summary>
        /// Writes the ingredients XML to a temporary file and returns its path. Through the out
        /// parameter it also returns the directories that ConvertPackage must remove after
        /// PreparePackage.
        /// </summary>
        private string FillIngredients(DiffFile diff, out string[] directoriesToSkip)
        {
            MgpToAppV5PackageConverter.log.Debug("Prepare ingredients.");

            Ingredients ingredients = new Ingredients();

            List<string> dirsToSkip = new List<string>();

            // File-system elements must be written before directoriesToSkip is copied out, because
            // ProcessDirElement fills the list as it walks the drives.
            WriteAiElements(diff, ingredients);
            WriteFileSystemElements(diff, ingredients, dirsToSkip);
            WriteRegistryElements(diff, ingredients);

            string ingredientsFile = SecureTemporaryFileName.Create(SecureTemporaryFileName.UseFor.Ingredients);
            MgpToAppV5PackageConverter.log.DebugFormat("Ingredients file created: {0}", ingredientsFile);

            using (FileStream fileStream = File.OpenWrite(ingredientsFile))
            {
                ingredients.Save(fileStream);
                MgpToAppV5PackageConverter.log.InfoFormat("Ingredients file saved: {0}", ingredientsFile);
            }

            directoriesToSkip = dirsToSkip.ToArray();

            return ingredientsFile;
        }

        /// <summary>
        /// Depth-first, checking a directory before its subdirectories in list order. Returns null
        /// when no directory in the subtree has an included file.
        /// </summary>
        private TDirectory FindFirstDirectoryWithFilesIncluded(TDirectory directory)
        {
            return HasFilesIncluded(directory) ?
                directory
                : directory.SubDirectories
                    .Select(this.FindFirstDirectoryWithFilesIncluded)
                    .FirstOrDefault(firstDir => firstDir != null);
        }

        /// <summary>
        /// Takes the first segment of the first included file's expanded source path and joins it
        /// to the source package's folder. For example, with package C:\pkgs\app.mgp and expanded
        /// path Files\C\App\a.exe, the result is C:\pkgs\Files.
        /// </summary>
        private void FindProjectFilesDirectory(DiffFile diff)
        {
            TDirectory firstDir = diff.LocalDrives.Drives.Select(FindFirstDirectoryWithFilesIncluded).FirstOrDefault(dir => dir != null);
            if (firstDir != null)
            {
                List<TFile> filesIncluded = GetFilesIncluded(firstDir);
                // Safe to index, since the directory was chosen for having at least one included
                // file.
                TFile firstFile = filesIncluded[0];
                string directory = Path.GetDirectoryName(SourcePackagePath);
                if (firstFile != null && directory != null)
                {
                    string[] splitPathInSource = firstFile.SourcePathExpanded.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitPathInSource.Length > 0)
                    {
                        this.projectFilesDirectory = Path.Combine(directory, splitPathInSource[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Only paths starting with ".\" are changed: the leading dot becomes the source package's
        /// folder. For example, .\Files\a.exe with package C:\pkgs\app.mgp becomes
        /// C:\pkgs\Files\a.exe; other paths are returned unchanged.
        /// </summary>
        private string GetFullFilePath(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath) && filePath.Length >= 2 && filePath.StartsWith(@".\"))
            {
                filePath = $@"{Path.GetDirectoryName(this.SourcePackagePath)}{filePath.Substring(1)}";
            }

            return filePath;
        }

        /// <summary>
        /// Reinterprets unsigned DWORD text as signed 32-bit text, so values above int.MaxValue
        /// wrap. For example, 4294967295 becomes -1 and 3000000000 becomes -1294967296; smaller
        /// values keep their original text.
        /// </summary>
        private string GetNewDwordValue(string xmlValue)
        {
            string newValue = xmlValue;
            // Non-numeric or negative text throws here, and ConvertPackage reports it as
            // UnknownError.
            uint regValue = Convert.ToUInt32(xmlValue);
            if (regValue > int.MaxValue)
            {
                newValue = BitConverter.ToInt32(BitConverter.GetBytes(regValue), 0).ToString(CultureInfo.InvariantCulture);
            }

            return newValue;
        }

        /// <summary>
        /// Deletes the whole destination folder recursively, including any unrelated files in it,
        /// then recreates it empty.
        /// </summary>
        private void PrepareDestinationFolder()
        {
            log.DebugFormat("Start prepare destination package folder: {0}.", this.DestinationPackagePath);
            string destinationFolder = Path.GetDirectoryName(this.DestinationPackagePath);

            // A destination path with no folder part, such as a bare file name, leaves the file
            // system untouched.
            if (!string.IsNullOrEmpty(destinationFolder))
            {
                if (Directory.Exists(destinationFolder))
                {
                    Directory.Delete(destinationFolder, true);
                }

                Directory.CreateDirectory(destinationFolder);
            }

            log.DebugFormat("End prepare destination package folder: {0}.", this.DestinationPackagePath);
        }

        /// <summary>
        /// Post-order walk: subdirectories are handled before this directory's own files, so child
        /// File elements come first in the XML.
        /// </summary>
        private void ProcessDirElement(TDirectory directory, XElement fileSystemElement, List<string> directoriesToSkip)
        {
            directory.SubDirectories.ForEach(dir => this.ProcessDirElement(dir, fileSystemElement, directoriesToSkip));

            var filesIncluded = GetFilesIncluded(directory);
            filesIncluded.ForEach(file => this.CreateFileElement(file, fileSystemElement));

            if (filesIncluded.Count != 0)
            {
                // A directory whose included files are all shortcuts has its source folder added
                // to the skip list. That folder is taken from the first file in the directory's
                // list, whether that file is included or not.
                if (!HasRealFilesIncluded(directory))
                {
                    string dir = this.GetFullFilePath(directory.Files[0].SourcePath);
                    directoriesToSkip.Add(Path.GetDirectoryName(dir));
                }
            }
            else
            {
                // An empty non-system directory is mapped into the project files folder by its
                // path parts. For example, C:\App\Data becomes projectFilesDirectory\C\App\Data,
                // because the colon is a split character too.
                if (!ConversionHelper.Instance.IsSystemDirectory(directory))
                {
                    var dirParts = directory.FullPath.Split(
                        new [] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar , ':'},
                        StringSplitOptions.RemoveEmptyEntries);
                    var fullPathParts = new string[dirParts.Length + 1];
                    fullPathParts[0] = this.projectFilesDirectory;
                    dirParts.CopyTo(fullPathParts, 1);
                    var directoryPath = Path.Combine(fullPathParts);
                    directoriesToSkip.Add(directoryPath);
                }
            }
        }

        /// <summary>
        /// Deserializes the diff file and settles the install directory. When the file has none,
        /// one is derived from the package path; otherwise the file's value is pushed into the
        /// shared ConversionHelper. The architecture is stored there too before any ingredients are
        /// written.
        /// </summary>
        private DiffFile ReadSourcePackageMetadata()
        {
            log.DebugFormat("Start loading diff file: {0}.", this.SourcePackagePath);
            TSerializer<DiffFile> serializer = new TSerializer<DiffFile>();
            DiffFile diff = serializer.Load(this.SourcePackagePath);
            if (string.IsNullOrWhiteSpace(diff.InstallDir))
            {
                diff.InstallDir = ConversionHelper.Instance.FindInstallDir(this.SourcePackagePath);
            }
            else
            {
                ConversionHelper.Instance.InstallDir = diff.InstallDir;
            }

            ConversionHelper.Instance.SystemType = diff.Architecture.ToString();

            // Checked after the lookup, so the exception is raised only when neither the diff file
            // nor the lookup gave a directory.
            if (string.IsNullOrEmpty(diff.InstallDir))
            {
                throw new InstallationDirNotFoundException();
            }

            log.DebugFormat("End loading diff file: {0}.", this.SourcePackagePath);

            return diff;
        }

        /// <summary>
        /// Walks each drive root; all File elements go into the single FileSystemElement, and skip
        /// paths accumulate in the caller's list.
        /// </summary>
        private void WriteFileSystemElements(DiffFile diff, Ingredients ingredients, List<string> directoriesToSkip)
        {
            MgpToAppV5PackageConverter.log.Debug("Start writting file system elements.");

            diff.LocalDrives.Drives.ForEach(dir => this.ProcessDirElement(dir, ingredients.FileSystemElement, directoriesToSkip));

            MgpToAppV5PackageConverter.log.Debug("End writting file system elements.");
        }

        /// <summary>
        /// Writes one RegistryKey element for each included key that has at least one value. Keys
        /// without values are left out. Every value of a chosen key is written, with no per-value
        /// include check.
        /// </summary>
        private void WriteRegistryElements(DiffFile diff, Ingredients ingredients)
        {
            MgpToAppV5PackageConverter.log.Debug("Start writting registry elements.");

            ReadOnlyCollection<TRegKey> regKeys = diff.Registry.GetAllKeys(currKey => currKey.Values.Count > 0 && currKey.Included == IncExcl.Include);
            regKeys.ToArray().ForEach(
                regKey =>
                    {
                        // Key paths are mapped from native to virtual form before use as the
                        // element name.
                        string keyName = ConversionHelper.Instance.NativeRegistryKeyToVirtual(regKey.FullPath);
                        XElement registryKeyEl = new XElement("RegistryKey", new XAttribute("Name", keyName));
                        regKey.Values.ForEach(
                            regValue =>
                                {
                                    var xmlValue = regValue.XmlValue;

                                    // DWORD text becomes signed, string values get the same
                                    // substitution as paths, and all other types keep their XML
                                    // text unchanged.
                                    if (regValue.RegType == RegistryDataType.REG_DWORD)
                                    {
                                        xmlValue = this.GetNewDwordValue(xmlValue);
                                    }
                                    else if (regValue.RegType == RegistryDataType.REG_SZ)
                                    {
                                        xmlValue = ConversionHelper.Instance.GetValueWithSubstitution(xmlValue);
                                    }

                                    var name =
                                        ConversionHelper.Instance.GetPathWithSubstitution(regValue.Name);
                                    // Type is the enum member's name, for example REG_DWORD.
                                    XElement valueEl = new XElement(
                                        "RegistryValue",
                                        new XAttribute("Name", name),
                                        new XAttribute("Type", regValue.RegType),
                                        new XElement("Value", xmlValue));
                                    registryKeyEl.Add(valueEl);
                                });

                        ingredients.RegistryElement.Add(registryKeyEl);
                    });

            MgpToAppV5PackageConverter.log.Debug("End writting registry elements.");
        }
    }
}
