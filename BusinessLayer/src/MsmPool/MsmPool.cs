/*
 * Indexes the files and registry entries found in a folder of merge module (.msm) packages. It
 * builds a directory tree and a registry-key tree in which each entry lists the package codes of
 * the modules that supply it. Load either parses every .msm in the pool folder, or, when a cache
 * path is set, reads an XML snapshot and then reconciles it with the disk by size and timestamp,
 * rewriting the snapshot only if something changed. The flat Files and Registries sequences are
 * derived lazily from the two trees, and assigning either one rebuilds its tree. Removing a module
 * strips its code from entries and prunes branches left empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using log4net;

using BusinessLayer.Common.Messaging;
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsmPool.Exceptions;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;
using ZetaLongPaths;

namespace BusinessLayer.MsmPool {
  public class MsmPool : IMsmPool {
    /// <summary>
    /// Maps directory ids to real paths. GetRealPath uses it to replace a leading id in a file
    /// path, and AddMsmFile passes it to the parser's configuration.
    /// </summary>
    private readonly List<MachineDirectory> machineSpecificDirectories;

    /// <summary>
    /// Unnamed root of the directory tree; its children are the first path segments. LoadFromPool
    /// and the Files setter replace it wholesale.
    /// </summary>
    private IDirectoryItem rootDirectoryContainer = new DirectoryItem();
    private IRegistryKeyItem rootKeyContainer = new RegistryKeyItem();
    /// <summary>
    /// Flat view of the directory tree; null means the getter rebuilds it on the next read.
    /// LoadFromPool resets it and UpdateCache reassigns it after editing the tree.
    /// </summary>
    private IEnumerable<IFileItem> files;
    private IEnumerable<IRegistryItem> registries;

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// An empty cache path makes IsCacheUsed false, so Load always scans the pool folder.
    /// </summary>
    public MsmPool(string msmPoolPath, List<MachineDirectory> machineSpecificDirectories) : this(msmPoolPath, string.Empty, machineSpecificDirectories) {}

    /// <summary>
    /// The trees and Msms start empty; nothing is read from disk until Load is called.
    /// </summary>
    public MsmPool(string msmPoolPath, string msmPoolCachePath, List<MachineDirectory> machineDirs) {
      if (string.IsNullOrEmpty(msmPoolPath)) throw new ArgumentException(@"Null or empty argument", "msmPoolPath");
      if (machineDirs == null) throw new ArgumentNullException("machineDirs");

      MsmPoolPath = msmPoolPath;
      MsmPoolCachePath = msmPoolCachePath;
      machineSpecificDirectories = machineDirs;
      Msms = new List<IMsmItem>();
    }

    public string MsmPoolPath { get; set; }

    public string MsmPoolCachePath { get; set; }

    /// <summary>
    /// True whenever a path is given; whether the cache file exists is checked in Load.
    /// </summary>
    public bool IsCacheUsed { get { return (!string.IsNullOrEmpty(MsmPoolCachePath)); } }

    public IEnumerable<IFileItem> Files {
      get {
        // GetFilesList is an iterator, so the stored value is deferred: each enumeration walks the
        // tree under the root captured here as it stands at that moment.
        if (files == null) files = GetFilesList(rootDirectoryContainer);
        return files;
      }
      set {
        files = value;
        // Rebuilds the tree from the assigned items, setting each item's FullPath and Parrent and
        // merging duplicates; the getter keeps returning the assigned sequence itself until files
        // is reset.
        rootDirectoryContainer = GetFilesTree(value);
      }
    }

    public IEnumerable<IRegistryItem> Registries {
      get {
        // The derived sequence holds only keys flagged IsMsmKey plus all values; keys created
        // merely as path steps are left out.
        if (registries == null) registries = GetRegistriesList(rootKeyContainer);
        return registries;
      }
      set {
        registries = value;
        rootKeyContainer = GetRegistriesTree(value);
      }
    }

    public List<IMsmItem> Msms { get; set; }

    /// <summary>
    /// Three paths. With no cache path, the pool folder is scanned. With a cache path but no cache
    /// file, it scans and writes the cache. With a cache file, it reads and reconciles it; any read
    /// failure, or a write failure inside UpdateCache, surfaces as MsmPoolCacheCorruptedException
    /// and falls back to a full scan and rewrite.
    /// </summary>
    public void Load() {
      Log.InfoFormat(Messages.GetText("MSMPOOL_LOAD_START"), MsmPoolPath);
      if (IsCacheUsed) {
        if (!ZlpIOHelper.FileExists(MsmPoolCachePath)) {
          LoadFromPool();
          SaveToCache();
          return;
        }
        try {
          LoadFromCache();
          UpdateCache();
        } catch (MsmPoolCacheCorruptedException) {
          LoadFromPool();
          SaveToCache();
        }
      } else {
        LoadFromPool();
      }
    }

    public void Refresh() {
      Load();
    }

    /// <summary>
    /// Walks the whole flattened tree on every call.
    /// </summary>
    public List<IFileItem> FindFiles(Predicate<IFileItem> predicate) { return Files.Where(item => predicate(item)).ToList(); }

    /// <summary>
    /// Splits the path into directory and file name, finds the directory through the tree, and
    /// returns every file there with that name, case-insensitively. For example, "c:\app\bin\a.dll"
    /// gives directory "c:\app\bin" and name "a.dll". Several items come back when the same path
    /// differs by language, size or version, and the list is empty when the directory is absent.
    /// </summary>
    public List<IFileItem> FindFiles(string fullPath) {
      var res = new List<IFileItem>();
      if (string.IsNullOrEmpty(fullPath)) throw new ArgumentException("Null or empty argument", "fullPath");

      var fileName = ZlpPathHelper.GetFileNameFromFilePath(fullPath);
      if (string.IsNullOrEmpty(fileName))
        throw new ArgumentException("Plase specify full path with file name included.", "fullPath");

      var dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(fullPath);
      var directory = FindDirectory(dirPath);

      if (directory != null) res = directory.Files.FindAll(item => item.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase));
      return res;
    }

    /// <summary>
    /// Searches only MSM-flagged keys and values, as produced by GetRegistriesList.
    /// </summary>
    public List<IRegistryItem> FindRegistries(Predicate<IRegistryItem> predicate) { return Registries.Where(item => predicate((item))).ToList(); }

    /// <summary>
    /// Treats the last segment both as a value name under the preceding key and as a key in its own
    /// right, so both kinds may be returned. For "HKLM\Software\Foo", values named "Foo" under
    /// "HKLM\Software\" are collected (FindRegistryKey trims the trailing backslash), and then the
    /// key "HKLM\Software\Foo" itself is added if it exists.
    /// </summary>
    public List<IRegistryItem> FindRegistries(string fullPath) {
      var res = new List<IRegistryItem>();
      if (string.IsNullOrEmpty(fullPath)) throw new ArgumentException("full path should be specified", "fullPath");

      var temp = fullPath.Split('\\');

      var valueName = temp[temp.Length - 1];
      int valueNameStartIndex = fullPath.LastIndexOf(valueName, StringComparison.InvariantCultureIgnoreCase);
      var searchPath = fullPath.Substring(0, valueNameStartIndex);
      // For a single-segment path such as "HKLM", the value name starts at index 0, so the search
      // path is empty and only the key lookup runs.
      if (!string.IsNullOrEmpty(searchPath)) {
        var key = FindRegistryKey(searchPath);
        if (key != null) {
          var values = key.Values.FindAll(item => item.Name.Equals(valueName, StringComparison.InvariantCultureIgnoreCase));
          res.AddRange(values);
        }
      }
      var foundKey = FindRegistryKey(fullPath);
      if (foundKey != null) res.Add(foundKey);
      return res;
    }

    /// <summary>
    /// Descends from the root one segment at a time, matching child Name case-insensitively, and
    /// returns null at the first segment that has no match. Trailing backslashes are trimmed first,
    /// so "c:\app\" and "c:\app" reach the same node.
    /// </summary>
    public IDirectoryItem FindDirectory(string fullPath) {
      if (string.IsNullOrEmpty(fullPath)) throw new ArgumentException("Null or empty argument", "fullPath");

      var tempPath = fullPath.TrimEnd(new[] {'\\'});
      var elements = tempPath.Split('\\');
      if (elements.Length > 0) {
        IDirectoryItem temp = rootDirectoryContainer;
        foreach (var element in elements) {
          var currElement = element;
          var tempDir = temp.Directories.Find(item => item.Name.Equals(currElement, StringComparison.InvariantCultureIgnoreCase));
          if (tempDir != null) {
            temp = tempDir;
          } else {
            temp = null;
            break;
          }
        }
        return temp;
      }
      return null;
    }

    /// <summary>
    /// Same walk as FindDirectory, over registry keys, matching each segment against the child
    /// key's Id.
    /// </summary>
    public IRegistryKeyItem FindRegistryKey(string fullPath) {
      if (string.IsNullOrEmpty(fullPath)) throw new ArgumentException("full path should be specified", "fullPath");

      var tempPath = fullPath.TrimEnd(new[] {'\\'});
      var elements = tempPath.Split('\\');
      if (elements.Length > 0) {
        IRegistryKeyItem temp = rootKeyContainer;
        foreach (var element in elements) {
          var currElement = element;
          var tempDir = temp.Keys.Find(item => item.Id.Equals(currElement, StringComparison.InvariantCultureIgnoreCase));
          if (tempDir != null) {
            temp = tempDir;
          } else {
            temp = null;
            break;
          }
        }
        return temp;
      }
      return null;
    }

    /// <summary>
    /// Reconciles cached modules with the .msm files on disk by name. A module whose size or
    /// timestamp differs is removed and parsed again, and a new file is added. A file whose
    /// processing throws is logged and skipped. Cached modules with no matching file are removed
    /// afterwards.
    /// </summary>
    private void UpdateCache() {
      var diskMsms = ZlpIOHelper.GetFiles(MsmPoolPath, "*.msm");
      bool hasChanged = false;

      foreach (var file in diskMsms) {
        string msmName = ZlpPathHelper.GetFileNameFromFilePath(file.FullName);
        var msmItem = Msms.Find(item => item.Name.Equals(msmName, StringComparison.InvariantCultureIgnoreCase));
        try {
          if (msmItem != null) {
            var currFileInfo = new ZlpFileInfo(file.FullName);
            // Times are compared only down to whole seconds because the cache stores LastWriteTime
            // through invariant ToString, which drops fractions of a second; a full DateTime
            // comparison would flag every cached module as changed.
            if (msmItem.Size != currFileInfo.Length || msmItem.LastWriteTime.Year != currFileInfo.LastWriteTime.Year ||
                msmItem.LastWriteTime.Month != currFileInfo.LastWriteTime.Month ||
                msmItem.LastWriteTime.Day != currFileInfo.LastWriteTime.Day ||
                msmItem.LastWriteTime.Hour != currFileInfo.LastWriteTime.Hour ||
                msmItem.LastWriteTime.Minute != currFileInfo.LastWriteTime.Minute ||
                msmItem.LastWriteTime.Second != currFileInfo.LastWriteTime.Second) {
              RemoveMsmFile(msmItem);
              AddMsmFile(file.FullName);
              hasChanged = true;
            }
          } else {
            AddMsmFile(file.FullName);
            hasChanged = true;
          }
        } catch (Exception) {
          Log.WarnFormat(Messages.GetText("MSMPOOL_FILE_CORRUPTED"), file);
          continue;
        }
      }
      // Candidates are collected first because RemoveMsmFile removes from Msms, and doing that
      // inside the foreach over Msms would throw.
      var itemsToRemove = new List<IMsmItem>();
      foreach (var msm in Msms) {
        if (diskMsms.FirstOrDefault(item => ZlpPathHelper.GetFileNameFromFilePath(item.FullName).Equals(msm.Name, StringComparison.InvariantCultureIgnoreCase)) == null) {
          itemsToRemove.Add(msm);
        }
      }
      foreach (var msm in itemsToRemove) {
        RemoveMsmFile(msm);
        hasChanged = true;
      }
      // The cache file is rewritten only when an entry was added, replaced or removed, so an
      // unchanged pool leaves it untouched.
      if (hasChanged) {
        files = GetFilesList(rootDirectoryContainer);
        registries = GetRegistriesList(rootKeyContainer);
        SaveToCache();
      }
    }

    /// <summary>
    /// Expects the layout WriteXml produces: files, then registry, then msms, in that order. Each
    /// file element groups msm entries for one path, and entries with equal size, language and
    /// version are merged into one item listing several package codes. A missing element or an
    /// unparsable Guid, number or date throws, and LoadFromCache turns that into
    /// MsmPoolCacheCorruptedException.
    /// </summary>
    private void ReadXml(XmlReader reader) {
      var files = new List<IFileItem>();

      if (!reader.ReadToDescendant("files")) throw new ArgumentException("Wrond msm cache format", "MsmPoolCachePath");
      if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "files")) {
        // Read followed by MoveToContent skips whitespace; the loop ends at the first non-element
        // node, such as the closing files tag.
        while (reader.Read() && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "file") {
          string msiPath = reader["id"];
          var tempFiles = new List<IFileItem>();
          while (reader.Read() && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "msm") {
            Guid msmPackageCode = new Guid(reader["id"]);
            uint size = uint.Parse(reader["size"]);
            MsiFileVersion version = new MsiFileVersion(reader["ver"]);
            string lang = reader["lang"];

            // Items from different modules with equal size, language and version share one
            // FileItem; only their package codes accumulate.
            var tempFile = tempFiles.Find(item => item.Size == size && item.Language.Equals(lang, StringComparison.InvariantCultureIgnoreCase) && item.Version == version);
            if (tempFile != null) {
              tempFile.Msms.Add(msmPackageCode);
            } else {
              var newItem = new FileItem {MsiPath = msiPath, Size = size, Version = version, Language = lang, Pool = this};
              newItem.Msms.Add(msmPackageCode);
              tempFiles.Add(newItem);
            }
          }
          files.AddRange(tempFiles);
        }
        // Steps past the closing files tag so the reader reaches the registry element.
        reader.Read();
      }

      // Rebuilds the key tree from scratch. Each top-level key element is parsed by that key's own
      // ReadXml, which must leave the reader past the element or this loop would not advance.
      if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "registry") {
        rootKeyContainer = new RegistryKeyItem();
        reader.Read();
        while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "key") {
          IRegistryKeyItem keyItem = new RegistryKeyItem {Parrent = rootKeyContainer, Pool = this};
          keyItem.ReadXml(reader, this);
          rootKeyContainer.Keys.Add(keyItem);
        }
        // With an empty registry element, Read has already landed on msms; otherwise the reader
        // sits on the closing registry tag and one more Read is needed.
        if (reader.LocalName != "msms") reader.Read();
      }

      if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "msms") {
        while (reader.Read() && (reader.MoveToContent() == XmlNodeType.Element)) {
          string name = reader["Name"];
          Guid packageCode = new Guid(reader["PackageCode"]);
          uint size = uint.Parse(reader["Size"]);
          // Parsed with the invariant culture to match the format WriteXml uses.
          DateTime writeTime = DateTime.Parse(reader["LastWriteTime"], CultureInfo.InvariantCulture);

          IMsmItem msm = new MsmItem {Name = name, PackageCode = packageCode, Size = size, LastWriteTime = writeTime, Pool = this};
          Msms.Add(msm);
        }
        reader.Read();
      }
      // Assigning Files rebuilds the directory tree. registries was cleared by LoadFromCache, so
      // the Registries getter walks the newly read key tree.
      Files = files;
    }

    /// <summary>
    /// Writes the snapshot ReadXml expects. Files are grouped by MsiPath, and each item writes one
    /// msm element per package code, repeating its size, version and language, which ReadXml merges
    /// back into one item. Registry keys serialize themselves recursively, then each module's name,
    /// code, size and write time follow.
    /// </summary>
    private void WriteXml(XmlWriter writer) {
      writer.WriteStartDocument();
      writer.WriteStartElement("msmpool");

      writer.WriteStartElement("files");
      var groups = Files.GroupBy(file => file.MsiPath).Select(newGroup => newGroup);
      foreach (var group in groups) {
        writer.WriteStartElement("file");
        writer.WriteAttributeString("id", group.Key.ToLower());
        foreach (var fileInfo in group) {
          foreach (Guid msmGuid in fileInfo.Msms) {
            writer.WriteStartElement("msm");
            writer.WriteAttributeString("id", msmGuid.ToString("B"));
            writer.WriteAttributeString("size", fileInfo.Size.ToString());
            writer.WriteAttributeString("ver", fileInfo.Version.Version);
            writer.WriteAttributeString("lang", fileInfo.Language);
            writer.WriteEndElement();
          }
        }
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      writer.WriteStartElement("registry");
      foreach (var regItem in rootKeyContainer.Keys) {
        regItem.WriteXml(writer);
      }
      writer.WriteEndElement();

      writer.WriteStartElement("msms");
      foreach (var msmItem in Msms) {
        writer.WriteStartElement("msm");
        writer.WriteAttributeString("Name", msmItem.Name);
        writer.WriteAttributeString("PackageCode", msmItem.PackageCode.ToString("B"));
        writer.WriteAttributeString("Size", msmItem.Size.ToString());
        // The invariant format drops fractions of a second, which is why UpdateCache compares
        // times only to the second.
        writer.WriteAttributeString("LastWriteTime", msmItem.LastWriteTime.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      writer.WriteEndElement();
      writer.WriteEndDocument();
    }

    /// <summary>
    /// Clears registries and Msms before reading so earlier state is not mixed in. The directory
    /// tree is replaced through the Files setter, and the key tree only when a registry element is
    /// present. Any exception becomes MsmPoolCacheCorruptedException, which Load catches to rebuild
    /// from the pool.
    /// </summary>
    private void LoadFromCache() {
      registries = null;
      Msms = new List<IMsmItem>();
      try {
        using (var reader = XmlReader.Create(MsmPoolCachePath)) {
          ReadXml(reader);
        }
      } catch (Exception) {
        throw new MsmPoolCacheCorruptedException();
      }
    }

    /// <summary>
    /// Depth-first and lazy: files in subdirectories are yielded before the directory's own files.
    /// </summary>
    private IEnumerable<IFileItem> GetFilesList(IDirectoryItem parrentDir) {
      foreach (var dir in parrentDir.Directories) {
        foreach (var file in GetFilesList(dir)) {
          yield return file;
        }
      }
      foreach (var file in parrentDir.Files) {
        yield return file;
      }
    }

    /// <summary>
    /// Each MSM-flagged key is yielded before its descendants; keys that only serve as path steps
    /// are skipped, but values under every key are included.
    /// </summary>
    private IEnumerable<IRegistryItem> GetRegistriesList(IRegistryKeyItem parrentDir) {
      foreach (var key in parrentDir.Keys) {
        if (key.IsMsmKey) yield return key;
        foreach (var value in GetRegistriesList(key)) {
          yield return value;
        }
      }
      foreach (var value in parrentDir.Values) {
        yield return value;
      }
    }

    /// <summary>
    /// Overwrites the cache file. A failure is rethrown as MsmPoolCacheCorruptedException; Load
    /// catches it only when it comes from UpdateCache.
    /// </summary>
    private void SaveToCache() {
      try {
        using (var writer = XmlWriter.Create(MsmPoolCachePath)) {
          WriteXml(writer);
        }
      } catch (Exception) {
        throw new MsmPoolCacheCorruptedException();
      }
    }

    private IDirectoryItem GetFilesTree(IEnumerable<IFileItem> filesList) {
      var root = new DirectoryItem();
      foreach (var file in filesList) {
        AddFileToTree(root, file);
      }
      return root;
    }

    /// <summary>
    /// Resolves the real path, then walks or creates a directory node for every segment except the
    /// last, which is the file name. If DirId "X" maps to "c:\p", then "X\sub\a.dll" becomes
    /// "c:\p\sub\a.dll", with nodes "c:", "c:\p" and "c:\p\sub". A file with the same path,
    /// language, size and version gains the new package codes; Distinct keeps each code once.
    /// </summary>
    private void AddFileToTree(IDirectoryItem root, IFileItem file) {
      var realPath = GetRealPath(file.MsiPath);
      file.FullPath = realPath.ToLower();
      var pathElements = GetRealPath(file.MsiPath).Split('\\');
      var tempContainer = root;
      var currPath = string.Empty;
      for (int i = 0; i < pathElements.Length - 1; i++) {
        var currentElement = pathElements[i];
        // The path accumulates so each created directory gets its full path; the first segment
        // gets no leading separator.
        currPath = (string.IsNullOrEmpty(currPath) ? string.Empty : currPath + @"\") + currentElement;
        var exElement = tempContainer.Directories.Find(item => item.Name.Equals(currentElement, StringComparison.InvariantCultureIgnoreCase));
        if (exElement != null) {
          tempContainer = exElement;
        } else {
          var newDirectoryContainer = new DirectoryItem {FullPath = currPath, Parrent = tempContainer};
          tempContainer.Directories.Add(newDirectoryContainer);
          tempContainer = newDirectoryContainer;
        }
      }
      var exFile = tempContainer.Files.Find(item => item.MsiPath.Equals(file.MsiPath, StringComparison.InvariantCultureIgnoreCase) && item.Language == file.Language && item.Size == file.Size && item.Version == file.Version);
      if (exFile != null) {
        exFile.Msms.AddRange(file.Msms);
        exFile.Msms = exFile.Msms.Distinct().ToList();
      } else {
        tempContainer.Files.Add(file);
        file.Parrent = tempContainer;
      }
    }

    /// <summary>
    /// Turns a parser item into a FileItem owned by one module. MsiPath is lowercased so items from
    /// different modules compare the same way.
    /// </summary>
    private void AddFileToTree(IDirectoryItem root, IMsiFileItem file, Guid msmGuid) {
      FileItem newFile = new FileItem {
        MsiPath = file.MsiFullPath.ToLower(),
        Language = file.Language,
        Size = file.Size,
        Version = file.Version,
        Msms = new List<Guid>(new[] {msmGuid}),
        Pool = this
      };
      AddFileToTree(root, newFile);
    }

    /// <summary>
    /// Replaces the first DirId in list order that forms a whole leading segment, matched
    /// case-insensitively, with its FullPath; other paths are returned unchanged. With DirId "X"
    /// mapped to "c:\p", "X\sub" gives "c:\p\sub", while "XY\sub" is not matched because the next
    /// character is 'Y'.
    /// </summary>
    private string GetRealPath(string msiPath) {
      if (string.IsNullOrEmpty(msiPath)) throw new ArgumentException("msiPath should be specified", "msiPath");

      int firstDirIndex = msiPath.Length;
      var realPath = string.Empty;
      var searchId = string.Empty;
      foreach (MachineDirectory item in machineSpecificDirectories) {
        int temp = msiPath.IndexOf(item.DirId, StringComparison.InvariantCultureIgnoreCase);
        if (msiPath.StartsWith(item.DirId, StringComparison.InvariantCultureIgnoreCase)) {
          if (msiPath.Length > item.DirId.Length && msiPath[item.DirId.Length] == '\\') {
            firstDirIndex = temp;
            realPath = item.FullPath;
            searchId = item.DirId;
            break;
          } else if (msiPath.Length == item.DirId.Length) {
            firstDirIndex = temp;
            realPath = item.FullPath;
            searchId = item.DirId;
            break;
          }
        }
      }
      // firstDirIndex becomes 0 only on a match, since a prefix is found at index 0; otherwise it
      // stays at the path length, which is non-zero for a non-empty path.
      if (firstDirIndex == 0) {
        msiPath = msiPath.Substring(firstDirIndex + searchId.Length);
        return realPath + msiPath;
      } else {
        return msiPath;
      }
    }

    private IRegistryKeyItem GetRegistriesTree(IEnumerable<IRegistryItem> regList) {
      var root = new RegistryKeyItem();
      foreach (var regItem in regList) {
        AddRegToTree(root, regItem);
      }
      return root;
    }

    /// <summary>
    /// A key is added as an MSM key. A value's FullPath is used as its key's path: the missing keys
    /// are created unflagged, then the value merges with one that has the same FullPath and an
    /// equal Value (object.Equals also covers nulls), or is attached as new. The temporary key only
    /// carries the path, because AddRegKeyToTree never attaches it when isMsiKey is false.
    /// </summary>
    private void AddRegToTree(IRegistryKeyItem root, IRegistryItem reg) {
      if (reg is IRegistryKeyItem) {
        AddRegKeyToTree(root, reg as IRegistryKeyItem, true);
        return;
      }
      var regValue = reg as IRegistryValueItem;

      var fullKeyPath = reg.Key;
      var tmpKey = new RegistryKeyItem {Key = fullKeyPath, FullPath = reg.FullPath};

      var createdKey = AddRegKeyToTree(root, tmpKey, false);

      var item = createdKey.Values.Find(namItem => (namItem.FullPath.Equals(regValue.FullPath, StringComparison.InvariantCultureIgnoreCase)) && object.Equals(namItem.Value, regValue.Value));
      if (item != null) {
        item.Msms.AddRange(regValue.Msms);
        item.Msms = item.Msms.Distinct().ToList();
      } else {
        createdKey.Values.Add(regValue);
        regValue.Parrent = createdKey;
      }
    }

    /// <summary>
    /// An entry with no name and a null value stands for the key itself and becomes an MSM key;
    /// anything else becomes a value. Both are tagged with the module's package code.
    /// </summary>
    private void AddRegToTree(IRegistryKeyItem root, IMsiRegistryItem reg, Guid msmGuid) {
      if (root == null) throw new ArgumentNullException("root");
      if (reg == null) throw new ArgumentNullException("reg");

      if (string.IsNullOrEmpty(reg.Name) && reg.Value == null) {
        RegistryKeyItem newVal = new RegistryKeyItem
                                   {
                                     FullPath = reg.FullPath,
                                     Key = reg.Key,
                                     IsMsmKey = true,
                                     Msms = new List<Guid>(new[] {msmGuid}),
                                     Pool = this
                                   };
        AddRegToTree(root, newVal);
        return;
      }

      RegistryValueItem newItem = new RegistryValueItem
                                    {
                                      FullPath = reg.FullPath,
                                      Key = reg.Key,
                                      Name = reg.Name,
                                      Value = reg.Value,
                                      Msms = new List<Guid>(new[] {msmGuid}),
                                      Pool = this
                                    };
      AddRegToTree(root, newItem);
    }

    /// <summary>
    /// Walks the path segments, matching children by accumulated FullPath and creating plain keys
    /// for missing steps. When isMsiKey is true, an existing final node is flagged and gains reg's
    /// codes, and a missing one is replaced by reg itself. The result is the deepest node reached,
    /// or reg's parent when reg was attached; the caller passing true ignores it.
    /// </summary>
    private IRegistryKeyItem AddRegKeyToTree(IRegistryKeyItem root, IRegistryKeyItem reg, bool isMsiKey) {
      if (root == null) throw new ArgumentNullException("root");
      if (reg == null) throw new ArgumentNullException("reg");

      var fullKeyPath = reg.FullPath;
      var partsOfKey = fullKeyPath.Split('\\');

      var tempContainer = root;
      var currentFullPath = string.Empty;
      for (var i = 0; i < partsOfKey.Length; i++) {
        var currentKeyPart = partsOfKey[i];
        currentFullPath = (string.IsNullOrEmpty(currentFullPath) ? string.Empty : currentFullPath + @"\") + currentKeyPart;
        var element = tempContainer.Keys.Find(item => item.FullPath.Equals(currentFullPath, StringComparison.InvariantCultureIgnoreCase));
        if (element != null) {
          tempContainer = element;
          if (isMsiKey && i == partsOfKey.Length - 1) {
            element.IsMsmKey = true;
            element.Msms.AddRange(reg.Msms);
            element.Msms = element.Msms.Distinct().ToList();
          }
        } else {
          if (isMsiKey && i == partsOfKey.Length - 1) {
            reg.IsMsmKey = true;
            tempContainer.Keys.Add(reg);
            reg.Parrent = tempContainer;
          }
          else {
            var newKey = new RegistryKeyItem {FullPath = currentFullPath};
            // Key is the path after its first segment: "HKLM\Software\Foo" gives "Software\Foo",
            // while a single segment "HKLM" stays "HKLM".
            var keyIndex = currentFullPath.IndexOf('\\');
            if (keyIndex != -1) {
              newKey.Key = currentFullPath.Substring(keyIndex + 1, currentFullPath.Length - keyIndex - 1);
            } else {
              newKey.Key = currentFullPath;
            }
            tempContainer.Keys.Add(newKey);
            newKey.Parrent = tempContainer;
            tempContainer = newKey;
          }
        }
      }
      return tempContainer;
    }

    /// <summary>
    /// Resets every tree, view and module record, then parses each .msm file in the pool folder. A
    /// file that fails is logged and skipped, while a failure listing the folder itself becomes
    /// MsmPoolCorruptedException.
    /// </summary>
    private void LoadFromPool() {
      rootDirectoryContainer = new DirectoryItem();
      rootKeyContainer = new RegistryKeyItem();
      files = null;
      registries = null;
      Msms = new List<IMsmItem>();

      try {
        foreach (var file in ZlpIOHelper.GetFiles(MsmPoolPath, "*.msm")) {
          try {
            AddMsmFile(file.FullName);
          } catch (Exception) {
            Log.WarnFormat(Messages.GetText("MSMPOOL_FILE_CORRUPTED"), file);
            continue;
          }
        }
      } catch (Exception) {
        throw new MsmPoolCorruptedException();
      }
    }

    /// <summary>
    /// Parses the module with a configuration that carries the machine directories, and adds its
    /// files and registry entries tagged with its package code. The module record is added last and
    /// keeps the name, size and write time that UpdateCache compares against.
    /// </summary>
    private void AddMsmFile(string msmFilePath) {
      if (string.IsNullOrEmpty(msmFilePath)) throw new ArgumentNullException("msmFilePath");
      if (!ZlpIOHelper.FileExists(msmFilePath)) throw new ArgumentException("Msm file not exists", "msmFilePath");

      var fileInfo = new ZlpFileInfo(msmFilePath);

      var config = new MachineConfiguration();
      config.CustomDirectories = machineSpecificDirectories;
      IMsiParsed parsed = new MsiParsed(msmFilePath, config, null);

      if (parsed.Files != null) {
        foreach (var file in parsed.Files) {
          AddFileToTree(rootDirectoryContainer, file, parsed.PackageCode);
        }
      }

      if (parsed.RegKeys != null) {
        foreach (var reg in parsed.RegKeys) {
          AddRegToTree(rootKeyContainer, reg, parsed.PackageCode);
        }
      }

      var msmItem = new MsmItem {
        PackageCode = parsed.PackageCode,
        Name = fileInfo.Name,
        Size = fileInfo.Length,
        LastWriteTime = fileInfo.LastWriteTime,
        Pool = this
      };
      Msms.Add(msmItem);
    }

    /// <summary>
    /// For each file carrying the module's code, the file is detached and empty parent directories
    /// are pruned when this module is its only owner; otherwise just the code is dropped. Registry
    /// entries work the same way, except that a sole-owner key with children stays as an unflagged
    /// path step. The search results are copied into lists, so editing the tree inside these loops
    /// does not disturb them.
    /// </summary>
    private void RemoveMsmFile(IMsmItem msmItem) {
      if (msmItem == null) throw new ArgumentNullException("msmItem");

      var foundFiles = FindFiles(item => item.Msms.Contains(msmItem.PackageCode));
      foreach (var file in foundFiles) {
        if (file.Msms.Count == 1) {
          file.Parrent.Files.Remove(file);
          RemoveParentDirectoryChain(file.Parrent);
        } else {
          file.Msms.Remove(msmItem.PackageCode);
        }
      }

      var foundRegs = FindRegistries(item => item.Msms.Contains(msmItem.PackageCode));
      foreach (var reg in foundRegs) {
        if (reg.Msms.Count == 1) {
          // The concrete type decides between key and value handling.
          if (reg is RegistryKeyItem) {
            var key = (IRegistryKeyItem) reg;
            if (key.Keys.Count > 0 || key.Values.Count > 0) {
              key.IsMsmKey = false;
              key.Msms.Remove(msmItem.PackageCode);
            } else {
              reg.Parrent.Keys.Remove(reg as RegistryKeyItem);
            }
          } else {
            reg.Parrent.Values.Remove(reg as RegistryValueItem);
          }
          RemoveParentRegKeyChain(reg.Parrent);
        } else {
          reg.Msms.Remove(msmItem.PackageCode);
        }
      }
      Msms.Remove(msmItem);
    }

    /// <summary>
    /// Climbs from the given directory, removing each empty one from its parent, and stops at the
    /// first non-empty node or at the root, which has no parent. Removing the last file of
    /// "c:\p\sub" removes "sub", then "p" if it is now empty, and so on.
    /// </summary>
    private void RemoveParentDirectoryChain(IDirectoryItem item) {
      if (item == null) throw new ArgumentNullException("item");
      while (item.HasParrent) {
        if (item.Files.Count == 0 && item.Directories.Count == 0) {
          item.Parrent.Directories.Remove(item);
          item = item.Parrent;
        } else break;
      }
    }

    /// <summary>
    /// Same pruning over registry keys, except that a key flagged IsMsmKey is kept even when empty,
    /// because a module still declares it.
    /// </summary>
    private void RemoveParentRegKeyChain(IRegistryKeyItem item) {
      if (item == null) throw new ArgumentNullException("item");
      while (item.HasParrent) {
        if (item.Keys.Count == 0 && item.Values.Count == 0 && !item.IsMsmKey) {
          item.Parrent.Keys.Remove(item);
          item = item.Parrent;
        } else break;
      }
    }
  }
}
