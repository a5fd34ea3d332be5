/*
 * Builds and loads the Font, Icon, Media, MoveFile and MsiFileHash tables of the installer
 * database, working from the shared File table in DB. Font.Fill and MsiFileHash.Fill run only when
 * the AddFiles option is applied; they scan DB.File and add one record per matching file, keyed by
 * the file identifier. Media starts cabinet building on a background delegate in StartCreateCab,
 * and its private AddRecord later waits for that work and turns the cabinets it collected into
 * Media rows. StartCreateCab must therefore run before Media.Fill; Fill starts it itself only for
 * Mst packages. The Parse methods copy rows from a parsed MSI into records marked with each record
 * type's parse state.
 */
namespace BusinessLayer.Tables.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using log4net;
    using MSILayer.ColumnDataTypes;
    using MSILayer;
    using DataLayer;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Configurations;
    using BusinessLayer.MsmPool;
    using MsmApply = BusinessLayer.MsmPool.MsmApply;
    using BusinessLayer.Tables.Factories;
    using BusinessLayer.Tables.Interfaces;
    using BusinessLayer.Tables.Registry;
    using BusinessLayer.Utils;
    using BusinessLayer.Utils.MachineConfiguration;

    /// <summary>
    /// Each font file becomes one record keyed by its file identifier, and the title is derived
    /// from the file extension.
    /// </summary>
    internal class Font : IdentifierTable<FontRecord>, IFillable
    {
        #region Overrides of TableBase

        public override string TableName
        {
            get { return "Font"; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// With checkRegistry true, the file is kept only if an HKLM value under the Windows Fonts
        /// key has a cut value equal to its SetPath, or if it sits directly in fontsFolder;
        /// otherwise null is returned and nothing is added. A matching registry row is flagged
        /// ToRemove. With checkRegistry false the file is always added.
        /// </summary>
        public Identifier AddRecord(FileRecord file, bool checkRegistry, string fontsFolder)
        {
            // The comparison ignores case. A null fontsFolder never equals a real directory path,
            // so in that case only registry matches let a file through.
            bool isFontsFolder = string.Equals(fontsFolder, ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.SetPath),
                                               StringComparison.InvariantCultureIgnoreCase);
            if (checkRegistry)
            {
                var fontsRegistryRecord = DB.Registry.Values
                    .Where(rec => rec.Root == RegistryRoots.HKLM && string.Equals(rec.Key.ToString(),
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault(registryRecord => string.Equals(registryRecord.RealValueCut, file.SetPath, 
                        StringComparison.InvariantCultureIgnoreCase));
                if (fontsRegistryRecord == null)
                {
                    if(!isFontsFolder) return null;
                }
                else
                {
                    fontsRegistryRecord.ToRemove = true;    
                }
            }

            // The extension is lowercased, so "ARIAL.TTF" counts as ".ttf". TrueType files get an
            // empty title, which Windows Installer treats as "read the title from the font file".
            // For example, "arial.ttf" gets "" and "serif.fon" gets "serif".
            string ext = ZetaLongPaths.ZlpPathHelper.GetExtension(file.FileName.PathName).ToLower();
            var record = ext == ".ttf" || ext == ".ttc"
                             ? new FontRecord(file.File, string.Empty)
                             : new FontRecord(file.File,
                                              FileSystemHelper.GetFileNameWithoutExtension(file.FileName.PathName));

            // The indexer replaces any earlier record for the same file, so adding a file twice
            // leaves one row.
            this[record.File] = record;
            return record.File;
        }

        #endregion

        #region IFillable Members    

        public void Fill()
        {
            // This is null when the machine configuration has no FontsFolder directory. Fill then
            // passes a null path, and only registry matches add fonts.
            MachineDirectory fontsFolder = GeneralConfiguration.DiffFileModel.MachineConfig.CustomDirectories.FirstOrDefault(directory => directory.DirId == "FontsFolder");          
         
            if (!DB.IsOptionApplied(TransformUpdate.AddFiles)) return;

            // The extension test is case-insensitive because of ToLower, and it accepts .ttf,
            // .ttc, .otf and .fon.
            IEnumerable<FileRecord> fileRecords = from record in DB.File.Values                                                    
                                                  let ext = ZetaLongPaths.ZlpPathHelper.GetExtension(record.FileName.PathName).ToLower()
                                                  where ext == ".ttf" || ext == ".ttc" || ext == ".otf"
                                                        || ext == ".fon"
                                                  select record;

            foreach (FileRecord record in fileRecords)
            {
                // Records go through the shared DB.Font instance, always with the registry check
                // on.
                DB.Font.AddRecord(record, true, fontsFolder == null ? null : fontsFolder.FullPath);
            }
        }
        #endregion
    }

    internal class Icon : IdentifierTable<IconRecord>, IFillable
    {
        #region fields

        /// <summary>
        /// Maps a base name to the next numeric suffix to try for it. NewUniqueKey fills it and
        /// Fill clears it.
        /// </summary>
        private readonly Dictionary<string, int> _fileCounters = new Dictionary<string, int>();

        #endregion

        #region Overrides of TableBase

        public override string TableName
        {
            get { return "Icon"; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The icon path is the component directory's path plus the file's PathName, joined with a
        /// backslash. The key is made unique from the bare file name.
        /// </summary>
        public Identifier AddRecord(FileRecord file)
        {
            string folderPath = DB.Directory.GetPath(DB.Directory[DB.Component[file.Component_].Directory].DirectoryId) + "\\" +
                                file.FileName.PathName;
            var record = new IconRecord(NewUniqueKey(ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(file.FileName.PathName)),
                                        folderPath);

            this[record.Name] = record;
            return record.Name;
        }

        /// <summary>
        /// Stores the given path as is, with a unique key built from its file name.
        /// </summary>
        public Identifier AddRecord(string path)
        {
            var record = new IconRecord(NewUniqueKey(ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(path)), path);

            this[record.Name] = record;
            return record.Name;
        }

        public void Fill()
        {
            _fileCounters.Clear();
        }

        /// <summary>
        /// The base name is cut to 50 characters and the extension is put back on. Suffixes are
        /// added until the table has no such key. Example: "app.ico" is taken, so "app1.ico" is
        /// tried (counter for "app" goes to 2). If that is also taken, the counter for "app1"
        /// starts at 1 and gives "app11.ico". A later call for "app.ico" then tries "app2.ico".
        /// </summary>
        public Identifier NewUniqueKey(string fromName)
        {
            string fileName = FileSystemHelper.GetFileNameWithoutExtension(fromName);
            // The extension is whatever is left of fromName once the base name is removed,
            // including the dot.
            string extension = fromName.Replace(fileName, string.Empty);

            if (fileName.Length > 50)
            {
                fileName = fileName.Substring(0, 50);
            }

            var key = new Identifier(fileName + extension, false);

            while (ContainsKey(key))
            {
                if (!_fileCounters.ContainsKey(fileName))
                {
                    _fileCounters[fileName] = 1;
                }
                fileName = string.Concat(fileName, _fileCounters[fileName]++);
                key = new Identifier(fileName + extension, false);
            }

            return key;
        }

        #endregion
    }

    internal class Media : TableBase<int, MediaRecord, IntFactory>, IFillable, IParseMsiStrategy
    {
        #region static

        /// <summary>
        /// The logger is named after the declaring type, Media.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion

        #region fields

        /// <summary>
        /// Each file in this list gets its own Media row after the cabinet rows in AddRecord.
        /// Nothing in this class adds to it.
        /// </summary>
        public List<FileRecord> filesNotCompressed = new List<FileRecord>();
        /// <summary>
        /// Collects cabinets reported by MakeCabDoWork. It stays null until the first one arrives
        /// and is reset to null after AddRecord uses it.
        /// </summary>
        private List<CABHelper.CabinetData> _cabinetData;
        /// <summary>
        /// AddRecord uses this handle, together with the same delegate, to wait for and end the
        /// background cab work.
        /// </summary>
        private IAsyncResult _makeCabResult;
        private Func<bool> _makeCabAction;

        #endregion

        #region Ctor

        public Media()
        {
            IsNotCompressedFile = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Total byte size of the cabinet files written in the last MakeCabDoWork run.
        /// </summary>
        public long CabsSize { get; private set; }

        #region Overrides of TableBase

        public override string TableName
        {
            get { return "Media"; }
        }

        #endregion

        public int LastNonMSMSequence { get; set; }

        public bool IsNotCompressedFile { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Wsi packages get no Media rows. For Mst the cab work starts here and AddRecord waits on
        /// it at once. For other types StartCreateCab must already have run, because AddRecord
        /// reads its result.
        /// </summary>
        public void Fill()
        {
            if (DB.PackageType == PackageType.Wsi) return;

            if (DB.PackageType == PackageType.Mst)
            {
                DB.Media.StartCreateCab();
            }

            AddRecord();
        }

        /// <summary>
        /// Will be started first in group of packing operations
        /// </summary>
        public void StartCreateCab()
        {
            if (DB.PackageType == PackageType.Wsi) return;

            if (ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab || ProfileConfiguration.CurrentProfile.IsCompress2InternalCab)
            {
                Log.Info(Messages.GetText("MSI_CAB"));
            }
            else
            {
                Log.Info(Messages.GetText("MSI_COPYING_FILES"));
            }

            _makeCabAction = MakeCabDoWork;
            // The delegate's BeginInvoke runs MakeCabDoWork on a thread-pool thread, so other
            // tables can be filled while cabinets build.
            _makeCabResult = _makeCabAction.BeginInvoke(null, null);
        }

        /// <summary>
        /// Rows are keyed by DiskId. A later row with the same DiskId replaces the earlier one. No
        /// rows are added when the MSI has no media table.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
        {
            Tordadex.MsiEditor.MsiTable table = msi.Msi.GetTable("media");
            if (table == null)
            {
                return;
            }

            foreach (Tordadex.MsiEditor.MsiRow row in table.Rows)
            {
                int diskId = ParseMsiHelper.GetInteger(row, table.Columns["DiskId"]);
                int lastSequence = ParseMsiHelper.GetInteger(row, table.Columns["LastSequence"]);
                string diskPrompt = row["DiskPrompt"] as string;
                string cabinetId = row["Cabinet"] as string;
                string volumeLabel = row["VolumeLabel"] as string;
                string extPath = row["Source"] as string;

                var cabinet = new Cabinet(cabinetId);
                var embeddedPath = new Property(extPath);

                var rec = new MediaRecord(diskId, lastSequence, diskPrompt, cabinet, volumeLabel, embeddedPath,MediaRecord.ParseInitState);
                this[diskId] = rec;
            }
        }

        /// <summary>
        /// Work is done only if some File row is created or updated and not marked IsNotInCab, or
        /// if MSM files were extracted. With compression on, MSM cabs are extracted first, then
        /// cabinets are built starting at diskId, and their sizes are summed. Without compression,
        /// CABHelper.CreateFilesAndFolders is called instead. The method returns false only when
        /// MakeFewCabs fails.
        /// </summary>
        private bool MakeCabDoWork()
        {
            CabsSize = 0;
            if (DB.File.Any(row => ((row.Value.PersistAction == RecordAction.Create) || (row.Value.PersistAction == RecordAction.Update)) && !row.Value.IsNotInCab) 
                || MsmApply.SelectedMsmItems.ExtractedFilesCount > 0)
            {
                int diskId = 1;
                if (DB.PackageType == PackageType.Mst)
                {
                    // New cabinets in a transform continue after the highest existing DiskId. For
                    // example, existing disks 1 and 2 mean new cabs start at 3.
                    MediaRecord mediaMax = (from media in DB.Media.Values orderby media.DiskId select media).LastOrDefault();
                    if (mediaMax != null)
                    {
                        diskId = mediaMax.DiskId + 1;
                    }
                    if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab)
                    {
                        Log.Warn(Messages.GetText("MST_INAPPROPRIATE_COMPRESSION"));
                    }
                }

                if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab || ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab)
                {


                    if (MsmApply.SelectedMsmItems.Msms.Count > 0)
                    {
                        Log.Info(Messages.GetText("MSI_EXTRACT_MSM"));
                        string tempFolder = CABHelper.TempMsmExtractFolder;

                        if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(tempFolder))
                        {
                            ZetaLongPaths.ZlpIOHelper.CreateDirectory(tempFolder);
                        }

                        if (!MsmApply.SelectedMsmItems.ExtractCAB())
                        {
                            Log.Warn(Messages.GetText("ErrorExtractMSMs"));
                        }
                    }

                    List<CABHelper.CabinetData> cabinets;
                    // MakeFewCabs takes diskId by ref and reports each cabinet it made in
                    // cabinets.
                    if (!CABHelper.MakeFewCabs(ref diskId, out cabinets))
                    {
                        return false;
                    }

                    foreach (CABHelper.CabinetData cabinet in cabinets)
                    {
                        string path = ZetaLongPaths.ZlpPathHelper.Combine(CABHelper.CreatePackagePath(), cabinet.CabName);
                        var fileInfo = new ZetaLongPaths.ZlpFileInfo(path);
                        // The size is read from each cab file under the package path, so the file
                        // must exist after MakeFewCabs succeeds.
                        CabsSize += fileInfo.Length;
                        DB.Media.AddCabDefinition(cabinet);
                    }
                    // The size warning applies only to cabinets embedded in a non-Mst package.
                    if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab && CabsSize > GeneralConfiguration.CabsInsideMaxSize && DB.PackageType != PackageType.Mst)
                    {
                        //show warning if too much
                        Log.Warn(Messages.GetText("TOO_LARGE_CABS"));
                    }
                }
                else
                {
                    CABHelper.CreateFilesAndFolders();
                }
            }
            return true;
        }

        private void AddCabDefinition(CABHelper.CabinetData cabinetData)
        {
            if (_cabinetData == null)
            {
                _cabinetData = new List<CABHelper.CabinetData>();
            }

            _cabinetData.Add(cabinetData);
        }

        /// <summary>
        /// The call blocks until the cab work ends, and its failure is rethrown with
        /// CABHelper.LastExceptionText. With compression, one row is added per cabinet, followed by
        /// one row per uncompressed file. Without compression, a single row covers all sequences.
        /// </summary>
        private void AddRecord()
        {
            if (DB.PackageType == PackageType.Wsi)
            {
                throw new ApplicationException("Unsupported table for this package type");
            }

            if (!_makeCabResult.IsCompleted)
            {
                _makeCabResult.AsyncWaitHandle.WaitOne();
            }

            if (!_makeCabAction.EndInvoke(_makeCabResult))
            {
                throw new ApplicationException(CABHelper.LastExceptionText);
            }

            // This check counts every created or updated file, including those marked IsNotInCab.
            if (DB.File.Any(row => (row.Value.PersistAction == RecordAction.Create) || (row.Value.PersistAction == RecordAction.Update)))
            {
                if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab || ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab)
                {
                    bool isCabExternal = ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab;

                    if (DB.PackageType == PackageType.Mst)
                    {
                        // A transform always refers to its cabinets as external files.
                        isCabExternal = true;
                    }

                    int diskId = 0;
                    foreach (CABHelper.CabinetData cabinet in _cabinetData ?? new List<CABHelper.CabinetData>())
                    {
                        // A "#" prefix marks a cabinet stored as a stream inside the package. For
                        // example, "data1.cab" becomes "#data1.cab" when internal and stays
                        // "data1.cab" when external.
                        var added = new MediaRecord(cabinet.DiskId, cabinet.Sequence, string.Empty, null, string.Empty, new Property(string.Empty), RecordAction.Create)
                                        {
                                            Cabinet = new Cabinet(string.Format(isCabExternal ? "{0}" : "#{0}", cabinet.CabName))
                                        };
                        
                        this[cabinet.DiskId] = added;
                        diskId = cabinet.DiskId;
                    }
                    // Uncompressed files get DiskIds after the last cabinet. If the last cab is
                    // disk 3 and two files are listed, they get disks 4 and 5, and each row's
                    // LastSequence is that file's sequence.
                    foreach (FileRecord record in filesNotCompressed)
                    {
                        diskId++;
                        var added = new MediaRecord(diskId, record.Sequence, string.Empty,null, string.Empty, new Property(string.Empty), RecordAction.Create);
                        this[diskId] = added;
                    }
                    _cabinetData = null;
                }
                else
                {
                    // LastSequence is the highest File sequence plus the count of files extracted
                    // from MSMs. For example, 40 plus 5 gives 45. The Any check above guarantees
                    // that File is not empty, so Max has values.
                    int sequence = DB.File.Values.Max(item => item.Sequence);
                    sequence += MsmApply.SelectedMsmItems.ExtractedFilesCount;

                    // The search starts at Count+1 and steps past taken ids. For example, existing
                    // ids {1, 3} give a count of 2; 3 is taken, so 4 is used.
                    int diskId = DB.Media.Count + 1;
                    while (DB.Media.ContainsKey(diskId))
                        diskId += 1;                   

                    var added = new MediaRecord(diskId, sequence, string.Empty, null, string.Empty, new Property(string.Empty),
                                                RecordAction.Create);
                    this[diskId] = added;
                }
            }
        }

        #endregion
    }



    /// <summary>
    /// Holds MoveFile records keyed by identifier; only the table name is defined here.
    /// </summary>
    internal class MoveFile : IdentifierTable<MoveFileRecord>
    {
        #region Overrides of TableBase

        public override string TableName
        {
            get { return "MoveFile"; }
        }

        #endregion
    }

    internal class MsiFileHash : IdentifierTable<MsiFileHashRecord>, IFillable, IParseMsiStrategy
    {
        #region Overrides of TableBase

        public override string TableName
        {
            get { return "MsiFileHash"; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// MsiGetFileHash requires dwFileHashInfoSize to be set to the struct size before the call.
        /// The four 32-bit hash parts it returns are stored against the file identifier.
        /// </summary>
        public Identifier AddRecord(FileRecord file)
        {
            var hashRecord = new MSILayer.MSIFILEHASHINFO { dwFileHashInfoSize = (uint)Marshal.SizeOf(typeof(MSILayer.MSIFILEHASHINFO)) };

            MSIAPI.MsiGetFileHash(file.CpPath, 0, ref hashRecord);

            var record = new MsiFileHashRecord(file.File, hashRecord.dwData1, hashRecord.dwData2, hashRecord.dwData3, hashRecord.dwData4);

            this[record.File] = record;
            return record.File;
        }

        #endregion

        #region IFillable Members

        /// <summary>
        /// Runs only when the profile enables file hashing and the AddFiles option is applied.
        /// </summary>
        public void Fill()
        {
            //if UseMsiFileHash option doesn't applied - skip this option
            if (!ProfileConfiguration.CurrentProfile.IsUseMsiFileHash) return;


            if (!DB.IsOptionApplied(TransformUpdate.AddFiles)) return;

            foreach (FileRecord record in DB.File.Values)
            {
                // Only files with a non-null, empty version are hashed, that is unversioned files,
                // which are the only ones the MsiFileHash table is meant for.
                if (record.Version != null && record.Version.ToString() == string.Empty)
                {
                    DB.MsiFileHash.AddRecord(record);
                }
            }
        }

        #endregion

        #region Implementation of IParseMsiStrategy

        /// <summary>
        /// Each row is read into a record with its Options and the parse state. A missing column
        /// raises KeyNotFoundException, which is rethrown as MsiColumnNotFoundException naming the
        /// MSI file.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
        {
            Tordadex.MsiEditor.MsiTable table = msi.Msi.GetTable("msifilehash");
            if (table == null)
            {
                return;
            }

            // These are reassigned for every row before they are used.
            short options;
            uint data1, data2, data3, data4;
            Identifier file;

            foreach (Tordadex.MsiEditor.MsiRow row in table.Rows)
            {
                string fileString;
                try
                {
                    fileString = row["File_"] as string;
                    options = (short)ParseMsiHelper.GetInteger(row, table.Columns["Options"]);
                    data1 = (uint)ParseMsiHelper.GetInteger(row, table.Columns["HashPart1"]);
                    data2 = (uint)ParseMsiHelper.GetInteger(row, table.Columns["HashPart2"]);
                    data3 = (uint)ParseMsiHelper.GetInteger(row, table.Columns["HashPart3"]);
                    data4 = (uint)ParseMsiHelper.GetInteger(row, table.Columns["HashPart4"]);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new Tables.Exceptions.MsiColumnNotFoundException(msi.Msi.FileName, "MsiFileHash", string.Empty, 
                        "Table MsiFileHash does not contains all necessary columns.", ex);
                }
                file = new Identifier(fileString, true);

                var record = new MsiFileHashRecord(file, data1, data2, data3, data4)
                {
                    Options = options,
                    PersistAction = MsiFileHashRecord.ParseInitState
                };
                Add(file, record);
            }
        }

        #endregion
    }
}
