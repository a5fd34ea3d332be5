// Stand-in for the App-V 5 Sequencer SDK (Microsoft.ApplicationVirtualization.Packaging.Sequencing): PackagerOrchestrator
// and PackagerAdapter. No App-V package is built: PreparePackage reads the ingredients it is handed and writes the
// manifest and registry files it is asked for as plain XML; FinalizePackage writes one plain XML package (the package
// name and identity, the asset intelligence, every file with its content in Base64, the directories and the
// registry) into the package file; CreateMsi builds no MSI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.ApplicationVirtualization.Packaging.Utility;

namespace Microsoft.ApplicationVirtualization.Packaging.Sequencing
{
    public class PackagerOrchestrator : IDisposable
    {
        private readonly PackagerAdapter adapter;

        public PackagerOrchestrator(PackagerAdapter adapter)
        {
            this.adapter = adapter;
            this.PackageProperties = new PackageProperties();
            this.PackageFiles = new PackageFileCollection();
        }

        public PackageProperties PackageProperties { get; private set; }

        public PackageFileCollection PackageFiles { get; private set; }

        /// <param name="ingredientsFile">The ingredients: AssetIntelligence, FileSystem (File Path/Source) and Registry.</param>
        /// <param name="manifestFile">Written here: the package name, the install directory and the asset intelligence.</param>
        /// <param name="extraPath">Passed empty by the converter; the stand-in does not use it.</param>
        /// <param name="registryHiveFile">Written here: the Registry element of the ingredients.</param>
        /// <param name="installDirectory">The folder the application is installed in.</param>
        /// <param name="fileExclusions">Source or package paths left out.</param>
        /// <param name="registryExclusions">Registry key names left out.</param>
        public void PreparePackage(
            string ingredientsFile,
            string manifestFile,
            string extraPath,
            string registryHiveFile,
            string installDirectory,
            ExclusionList fileExclusions,
            ExclusionList registryExclusions)
        {
            XElement ingredients = XDocument.Load(ingredientsFile).Root;

            foreach (XElement fileElement in ingredients.Elements("FileSystem").Elements("File"))
            {
                string packagePath = (string)fileElement.Attribute("Path");
                string localPath = (string)fileElement.Attribute("Source");
                if (IsExcluded(fileExclusions, localPath) || IsExcluded(fileExclusions, packagePath))
                {
                    continue;
                }

                this.PackageFiles.Add(new PackageFile { LocalPath = localPath, PackagePath = packagePath });
                string localDirectory = Path.GetDirectoryName(localPath);
                if (!this.PackageFiles.All.Any(file => file.IsDirectory && file.LocalPath == localDirectory))
                {
                    this.PackageFiles.Add(new PackageFile { LocalPath = localDirectory, PackagePath = Path.GetDirectoryName(packagePath), IsDirectory = true });
                }
            }

            XElement registry = new XElement("Registry", ingredients.Elements("Registry").Elements("RegistryKey")
                .Where(key => !IsExcluded(registryExclusions, (string)key.Attribute("Name"))));
            new XDocument(registry).Save(registryHiveFile);

            XElement manifest = new XElement(
                "Package",
                new XAttribute("Name", this.PackageProperties.Name ?? string.Empty),
                new XAttribute("InstallDirectory", installDirectory ?? string.Empty),
                ingredients.Elements("AssetIntelligence"));
            new XDocument(manifest).Save(manifestFile);
        }

        public void FinalizePackage(
            string streamMapFile,
            string packagePath,
            string manifestFile,
            string registryHiveFile,
            string filesListFile,
            string installDirectory,
            CompressionOption compression,
            bool option,
            PackagerParameters parameters)
        {
            List<PackageFile> files = this.PackageFiles.All.Where(file => !file.IsDirectory).ToList();
            List<PackageFile> directories = this.PackageFiles.All.Where(file => file.IsDirectory).ToList();

            new XDocument(new XElement("StreamMap", files.Select(file => new XElement("File", new XAttribute("Path", file.PackagePath)))))
                .Save(streamMapFile);
            File.WriteAllLines(filesListFile, files.Select(file => file.PackagePath));

            XElement package = XDocument.Load(manifestFile).Root;
            package.SetAttributeValue("PackageId", parameters.PackageId);
            package.SetAttributeValue("InstallDirectory", installDirectory ?? string.Empty);
            package.SetAttributeValue("Compression", compression);
            package.Add(
                new XElement("Files", files.Select(file => new XElement(
                    "File",
                    new XAttribute("Path", file.PackagePath),
                    new XAttribute("Source", file.LocalPath),
                    Convert.ToBase64String(File.ReadAllBytes(file.LocalPath))))),
                new XElement("Directories", directories.Select(directory => new XElement(
                    "Directory",
                    new XAttribute("Path", directory.PackagePath ?? string.Empty),
                    new XAttribute("Source", directory.LocalPath ?? string.Empty)))),
                XDocument.Load(registryHiveFile).Root);

            this.adapter.WritePackage(package, packagePath, parameters.SaveMode);
        }

        /// <summary>The stand-in builds no MSI; it only needs the package that FinalizePackage wrote.</summary>
        public void CreateMsi(string packagePath, string sequencerDirectory)
        {
            if (!File.Exists(packagePath))
            {
                throw new FileNotFoundException("The package does not exist.", packagePath);
            }
        }

        public void Dispose()
        {
        }

        private static bool IsExcluded(ExclusionList exclusions, string path)
        {
            return path != null && exclusions != null
                && exclusions.Paths.Any(excluded => path.StartsWith(excluded, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Writes the package file.</summary>
    public class PackagerAdapter
    {
        internal void WritePackage(XElement package, string packagePath, SaveMode saveMode)
        {
            // SaveMode.AppendToFile: the package goes at the end of the file, which is made when missing.
            using (FileStream stream = new FileStream(packagePath, FileMode.Append, FileAccess.Write))
            {
                new XDocument(package).Save(stream);
            }
        }
    }
}
