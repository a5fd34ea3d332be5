/*
 * Resolves a Windows shortcut file to the path of the file it launches. It first asks Windows
 * Installer for an advertised shortcut's product and component, and when that fails it reads the
 * installed product's cached MSI package. On the package route, any .mst transforms found in the
 * install folder are applied, and the Shortcut, Component and Directory tables are read into lists
 * of struct rows. Each row's FullPath is then filled from the installer, from DB tables, or from
 * matching Directory DefaultDir names. Parsed packages are kept in the static OldMsi list, keyed
 * by local package path, so later shortcuts of the same product skip the reading and resolving.
 * The shortcut is matched on its folder and base name, and the result is the component's key file
 * joined to the component folder.
 */
namespace BusinessLayer.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using BusinessLayer.Tables.Core.Directory;
    using BusinessLayer.Tables.FileSystem;
    using MSILayer;
    using MSILayer.ColumnDataTypes;
    using System.Linq;
    using MSILayer;
    using ZetaLongPaths;
    using Tordadex.MsiEditor.Common;

    /// <summary>
    /// MSI shortcut parser.
    /// </summary>
    internal class MsiShortcutParser
    {
        /// <summary>
        /// Old msi base, for optimization
        /// </summary>
        public static List< MsiOld> OldMsi = new List<MsiOld>();
        /// <summary>
        /// The maximum feature length.
        /// </summary>
        public const int MaxFeatureLength = 38;

        /// <summary>
        /// The maximum guid length.
        /// </summary>
        public const int MaxGuidLength = 38;

        /// <summary>
        /// The maximum path length.
        /// </summary>
        public const int MaxPathLength = 1024;

        #region Methods
        /// <summary>
        /// Parse shortcut
        /// </summary>
        /// <param name="file">Shortcut file</param>
        /// <param name="installPath">Shortcut install path</param>
        /// <returns>Executable file path</returns>
        public static string ParseShortcut(string file, string installPath)
        {
            // Delegates with searchMsi true, so a shortcut that is not advertised falls back to
            // reading the product's MSI package.
            return ParseShortcut(file, installPath, true);
        }

        /// <summary>
        /// Parse shortcut
        /// </summary>
        /// <param name="file">Shortcut file</param>
        /// <param name="installPath">Shortcut install path</param>
        /// <param name="searchMsi">Search in MSI</param>
        /// <returns>Executable file path</returns>
        public static string ParseShortcut(string file, string installPath, bool searchMsi)
        {
            string productCode, featureId, componentCode;
            // GetShortcutOld returns the installed path for an advertised shortcut, an empty
            // string when the shortcut is not advertised, or null when the component is not
            // installed locally; the last two both pass IsNullOrEmpty and fall through to the
            // lookup below.
            string dll = GetShortcutOld(file);
            if (!string.IsNullOrEmpty(dll))
            {
                return dll;
            }

            // Queries the shortcut target again, this time keeping the MSIERROR code and the
            // product, feature and component codes separately.
            MSIERROR result = GetShortcutTarget(file, out productCode, out featureId, out componentCode);

            // A failed call, or a successful one that names no component, means the shortcut
            // carries no installer target, so only the package search is left.
            if (result != MSIERROR.ERROR_SUCCESS || result == MSIERROR.ERROR_SUCCESS && string.IsNullOrEmpty(componentCode))
            {
                if (searchMsi)
                {
                    // installPath must contain the braced product code, since ParseShortcutInstall
                    // cuts the code out of that string.
                    return ParseShortcutInstall(file, installPath);
                }

                // With searchMsi false an unresolved shortcut yields an empty string, not null.
                return string.Empty;
            }

            string path;
            // GetComponentPath returns the InstallState as a uint, so it is cast back for the
            // comparison.
            InstallState state = (InstallState)GetComponentPath(productCode, componentCode, out path);

            if (state != InstallState.LocalInstalled)
            {
                // A component that is known but not installed locally yields null, which callers
                // can tell apart from the empty string of an unresolved shortcut.
                return null;
            }

            return path;
        }


        /// <summary>
        /// Parse shortcut - install from msi
        /// </summary>
        /// <param name="file">Shortcut file</param>
        /// <param name="installPath">Shortcut install path</param>
        /// <returns>Executable file path</returns>
        public static string ParseShortcutInstall( string file, string installPath)
        {       
            // The product code is taken from the first '{' in installPath, so installPath must
            // contain one; for example "C:\Inst\{X}\a" gives "{X}\a", which the step below cuts
            // after the first '}' to "{X}".
            string productCode = installPath.Substring(installPath.IndexOf("{"));
            if (!productCode.EndsWith("}"))
            {
                productCode = productCode.Substring(0, productCode.IndexOf("}")+1);
            }
            // The three lists start empty, so when the package can't be read or a query fails, the
            // later lookups have nothing to match and the method returns an empty string.
            List<MsiShortcut> Shortcut = new List<MsiShortcut>();
            List<MsiComponent> Components = new List<MsiComponent>();
            List<MsiDirectory> Directories = new List<MsiDirectory>();
            string value = "";
            // LocalPackage is the path of the product's cached package; that file must exist
            // before it is opened.
            MSIERROR result = MsiGetProductInfo(productCode, "LocalPackage", out value);
            if (result == MSIERROR.ERROR_SUCCESS && ZetaLongPaths.ZlpIOHelper.FileExists(value))
            {
                // Cache entries are matched on the package path, ignoring case, so a package
                // already in OldMsi is not opened again.
                var old = OldMsi.Where(delegate(MsiOld o) 
                {                         
                    return o.Path.ToLower().CompareTo(value.ToLower()) == 0;
                });
                if (old.Count() > 0)
                {
                    // The cached lists are reused as they are; their FullPath values were resolved
                    // when the entry was made, so GetShortcutFullPath is not run again.
                    Shortcut = old.FirstOrDefault().Shortcut;
                    Components = old.FirstOrDefault().Components;
                    Directories = old.FirstOrDefault().Directories;                        
                }
                else
                {
                    // The facade is disposed at the end of the using block, so all three queries
                    // must run inside it.
                    using (MSILayer.Facade facade = MSILayer.Facade.CreateFacade(value))
                    {
                        if (facade == null)
                        {
                            return string.Empty;
                        }

                        // Every .mst file in installPath, by extension ignoring case, is applied
                        // to the opened database before the queries, so the rows read reflect
                        // those transforms.
                        var msts = new ZetaLongPaths.ZlpDirectoryInfo(installPath).GetFiles().Where(f => f.Extension.ToLower().CompareTo(".mst")==0);
                        foreach (ZlpFileInfo fi in msts)
                        {
                            var mst = fi.FullName;
                            MSILayer.MSIAPI.MsiDatabaseApplyTransform(facade.Handle, mst, 63);
                        }

                        // The nine selected columns map in order to cases 1 to 9 in
                        // GetMsiShortcutData; the join adds the component GUID so each shortcut
                        // can later be tied to its component row.
                        string queryBase = "SELECT `Shortcut`.`Shortcut`, `Shortcut`.`Directory_`, `Shortcut`.`Name`, `Shortcut`.`Component_`, `Shortcut`.`Arguments`, `Shortcut`.`Description`, `Shortcut`.`ShowCmd`, `Shortcut`.`WkDir`, `Component`.`ComponentId` FROM `Shortcut`, `Component` WHERE `Shortcut`.`Component_` = `Component`.`Component`";
                        // Each later query runs only if the one before it succeeded.
                        bool isOK = GetMsiShortcutData(facade.Handle, queryBase, 9,ref Shortcut, productCode);
                        if (isOK)
                        {
                            // Only components that some shortcut points to are read, each with the
                            // File row that is its key path, giving the five columns
                            // GetMsiComponentData expects; DISTINCT keeps one row when several
                            // shortcuts share a component.
                            queryBase = "SELECT DISTINCT `Component`.`Component`, `Component`.`Directory_`, `Component`.`ComponentId`, `File`.`FileName`, `File`.`FileSize` FROM `Component`, `File`, `Shortcut` WHERE `Component`.`Component` = `Shortcut`.`Component_` and `Component`.`KeyPath` = `File`.`File`";
                            isOK = GetMsiComponentData(facade.Handle, queryBase, 5, ref Components, productCode);
                            if (isOK)
                            {
                                // The whole Directory table is read, because resolving a folder by
                                // DefaultDir also needs the parent rows.
                                queryBase = "SELECT DISTINCT `Directory`.`Directory`, `Directory`.`Directory_Parent`, `Directory`.`DefaultDir` FROM `Directory`";
                                isOK = GetMsiDirectoryData(facade.Handle, queryBase, 4, ref Directories, productCode);
                            }
                        }
                    }
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    // Fills in each row's FullPath while the lists are still local; only then are
                    // they stored in the cache.
                    GetShortcutFullPath(productCode, ref Shortcut, ref Components, ref Directories);
                    // The entry is added whether or not the queries succeeded, so later calls for
                    // the same package get exactly these lists.
                    MsiOld o = new MsiOld();
                    o.Path = value;
                    o.Shortcut = Shortcut;
                    o.Components = Components;
                    o.Directories = Directories;
                    OldMsi.Add(o);
                }
            }
            else
            {
                // No LocalPackage value, or no file at that path, means there is no package to
                // read.
                return string.Empty;
            }

            // Only shortcuts with a resolved FullPath can match, so if none has one there is
            // nothing to compare against.
            if (Shortcut.Where(d => d.FullPath != null && d.FullPath!= "").Count() > 0)
            {
                // The shortcut file's folder and base name are lowercased here and matched against
                // FullPath and Name, which are also lowercased.
                string filePath = new ZetaLongPaths.ZlpFileInfo(file).DirectoryName.ToLower();
                string fileName = FileSystemHelper.GetFileNameWithoutExtension(file).ToLower();
                // Name may hold a short and a long form as "short|long"; the part after '|' is
                // compared when present, so Name "APPNAM~1|App Name" matches the file "App
                // Name.lnk". Find returns a default row when nothing matches.
                var shortcutRow = Shortcut.Find(d => d.FullPath != null && d.FullPath != "" && d.Name != null
                    && d.Name != "" && d.FullPath.ToLower().CompareTo(filePath)==0 && ((d.Name.Contains("|") 
                    && d.Name.Substring(d.Name.IndexOf("|") + 1).ToLower().CompareTo(fileName)==0) 
                    ||(!d.Name.Contains("|") && d.Name.ToLower().CompareTo(fileName)==0)));
                // A default row from Find has a null ComponentId, so when no shortcut matches, the
                // method ends here with an empty string.
                if (String.IsNullOrEmpty(shortcutRow.ComponentId))
                {
                    return string.Empty;
                }
                // The component is found by exact, case-sensitive GUID equality; a miss gives a
                // default row whose null FullPath makes the next check return empty.
                var componentRow = Components.Find(d => d.ComponentId == shortcutRow.ComponentId);
                // A component without a resolved folder or key file name can't yield a path.
                if (String.IsNullOrEmpty(componentRow.FullPath) || String.IsNullOrEmpty(componentRow.FileName))
                {
                    return string.Empty;
                }
                // The key file name may also be "short|long", and the long part is used. For a
                // folder "C:\App" and FileName "APP~1.EXE|App.exe", Combine and GetFullPath give
                // "C:\App\App.exe".
                string name = (componentRow.FileName.Contains("|")) ? componentRow.FileName.Substring(componentRow.FileName.IndexOf("|") + 1) : componentRow.FileName;
                string fullPath = ZetaLongPaths.ZlpPathHelper.GetFullPath(ZlpPathHelper.Combine(componentRow.FullPath, name));
                return fullPath;
            }
            return string.Empty;

        }

        /// <summary>
        /// Get shortcut target.
        /// </summary>
        /// <param name="shortcutTarget">The shortcut target file.</param>
        /// <param name="productCode">
        /// The product code.
        /// </param>
        /// <param name="featureId">
        /// The feature id.
        /// </param>
        /// <param name="componentCode">
        /// The component code.
        /// </param>
        /// <returns>
        /// The MSIERROR.
        /// </returns>
        public static MSIERROR GetShortcutTarget(string shortcutTarget, out string productCode, out string featureId, out string componentCode)
        {
            // Each buffer is one character longer than the 38-character limit to leave room for
            // the terminating null.
            var product = new StringBuilder(MaxGuidLength + 1);
            var feature = new StringBuilder(MaxFeatureLength + 1);
            var component = new StringBuilder(MaxGuidLength + 1);
            // MsiGetShortcutTarget fills the three buffers in place; their contents are read back
            // whatever the return code, so callers must check the code.
            MSIERROR returnVal = (MSIERROR)MSIAPI.MsiGetShortcutTarget(shortcutTarget, product, feature, component);

            productCode = product.ToString();
            featureId = feature.ToString();
            componentCode = component.ToString();
            return returnVal;
        }

        /// <summary>
        /// Returns the locally installed target of an advertised shortcut: an empty string when
        /// MsiGetShortcutTarget fails or gives no product code, null when the component is not
        /// installed locally, and the path otherwise. All three buffers use MaxGuidLength, the
        /// feature buffer included.
        /// </summary>
        public static string GetShortcutOld(string file)
        {
            var sbProduct = new StringBuilder(MaxGuidLength + 1);          // GUID + terminating NULL
            var sbFeature = new StringBuilder(MaxGuidLength + 1);          // GUID + terminating NULL
            var sbComponent = new StringBuilder(MaxGuidLength + 1);        // GUID + terminating NULL
            int val = MSIAPI.MsiGetShortcutTarget(file, sbProduct, sbFeature, sbComponent);
            if (val != 0 || (val == 0 && string.IsNullOrEmpty(sbProduct.ToString())))
            {
                return "";
            }
            
            // pathLength is passed by reference and carries the buffer size, MaxPathLength
            // characters, into the call.
            int pathLength = MaxPathLength;
            StringBuilder sbPath = new StringBuilder(pathLength);

            InstallState installState = MSIAPI.MsiGetComponentPath(sbProduct.ToString(), sbComponent.ToString(), sbPath, ref pathLength);

            // Any InstallState other than LocalInstalled gives null, which ParseShortcut treats
            // the same as an empty string.
            if (installState != InstallState.LocalInstalled)
            {
                return null;
            }
            return sbPath.ToString();
        }

        /// <summary>
        /// Get component path.
        /// </summary>
        /// <param name="product">The product code.</param>
        /// <param name="component">The component code.</param>
        /// <param name="path">The output path.</param>
        /// <returns>
        /// InstallState.
        /// </returns>
        public static uint GetComponentPath(string product, string component, out string path)
        {
            // Same lookup as in GetShortcutOld, but the state is returned as a uint, and the
            // buffer contents are handed back through path whatever the state.
            int pathLength = MaxPathLength;
            var output = new StringBuilder(pathLength);
            uint result = (uint)MSIAPI.MsiGetComponentPath(product, component, output, ref pathLength);

            path = output.ToString();

            return result;
        }

        /// <summary>
        /// MSI get product info
        /// </summary>
        /// <param name="szProduct">Product code</param>
        /// <param name="szProperty">Property name</param>
        /// <param name="lpValueBuf">Output path.</param>
        /// <returns>MSI error code</returns>
        public static MSIERROR MsiGetProductInfo(string szProduct,string szProperty,out string lpValueBuf)
        {
            // A zero size and a null buffer make the first call only report the length needed.
            int pcchValueBuf = 0;

            MSIERROR returnVal = MSIAPI.MsiGetProductInfo(szProduct, szProperty, null, ref pcchValueBuf);
            if (returnVal == MSIERROR.ERROR_SUCCESS || returnVal == MSIERROR.ERROR_MORE_DATA)
            {
                // The reported length excludes the terminating null, so it is raised by one before
                // the buffer is sized and passed to the second call; a 20-character value gets a
                // 21-character buffer.
                StringBuilder path = new StringBuilder(++pcchValueBuf);
                returnVal = MSIAPI.MsiGetProductInfo(szProduct, szProperty, path, ref pcchValueBuf);
                if (returnVal == MSIERROR.ERROR_SUCCESS)
                {
                    lpValueBuf = path.ToString();
                    return returnVal;
                }
            }
            // Any failure leaves an empty string in the output and returns the error code.
            lpValueBuf = "";
            return returnVal;
        }

        /// <summary>
        /// Fills the FullPath of every shortcut and component row that still lacks one, trying its
        /// sources in order and writing a row back only when a path was found. The lists hold
        /// structs, so each row is copied, changed and stored back by index; GetFullPath writes
        /// through the same index i.
        /// </summary>
        public static bool GetShortcutFullPath(string product, ref List<MsiShortcut> shortcuts,ref List<MsiComponent> components,ref List<MsiDirectory> directories)
        {
            // shortcut
            if (shortcuts.Count > 0)
            {
                for (int i = 0; i < shortcuts.Count; i++)
                {
                    // Rows already given a path while the tables were read are left as they are.
                    if (string.IsNullOrEmpty(shortcuts[i].FullPath))
                    {
                        // First the folder is asked of the installed package; on success
                        // GetFullPath stores it in shortcuts[i] itself.
                        GetFullPath(product, shortcuts[i].Directory, "shortcut", i, ref shortcuts, ref components);
                        if (string.IsNullOrEmpty(shortcuts[i].FullPath))
                        {
                            // shortcuts[i] is a copy of the struct, so the change is kept only
                            // when it is assigned back below.
                            MsiShortcut shortcutRow = shortcuts[i];

                            // Fallback: look for a folder in DB.Directory whose DefaultDir name
                            // matches this shortcut's Directory row.
                            shortcutRow.FullPath = GetFullPathByDefDir(shortcuts[i].Directory, ref directories);
                            if (!string.IsNullOrEmpty(shortcutRow.FullPath))
                            {
                                shortcuts[i] = shortcutRow;
                            }
                        }
                    }
                }

            }

            if (components.Count > 0)
            {
                for (int i = 0; i < components.Count; i++)
                {
                    if (string.IsNullOrEmpty(components[i].FullPath))
                    {
                        MsiComponent componentRow = components[i];
                        // Components try their key file name first; a single match in DB.File, or
                        // a match on file size, gives the folder.
                        string fileFullPath = GetFullPathByFileName(componentRow);
                        if (string.IsNullOrEmpty(fileFullPath))
                        {
                            // Next comes the package source path; if GetFullPath stored one in the
                            // list, componentRow is outdated, and the loop moves on without
                            // writing it back.
                            GetFullPath(product, componentRow.Directory, "component", i, ref shortcuts, ref components);
                            if (!string.IsNullOrEmpty(components[i].FullPath))
                            {
                                continue;
                            }
                            // Last comes the DefaultDir match, as for shortcuts.
                            componentRow.FullPath = GetFullPathByDefDir(componentRow.Directory, ref directories);
                        }
                        else
                        {
                            componentRow.FullPath = fileFullPath;
                        }
                        if (!string.IsNullOrEmpty(componentRow.FullPath))
                        {
                            components[i] = componentRow;
                        }
                    }
                }
            }
            // The result is true in every case; callers read the rows to see what was found.
            return true;
        }

        /// <summary>
        /// Looks up the component's key file in DB.File by long name, ignoring case, and returns
        /// the DB.Directory path of that file's component directory. A single match is used
        /// directly; with several, the first whose FileSize equals the component's wins; with none,
        /// or no size match, the result is empty.
        /// </summary>
        public static string GetFullPathByFileName(MsiComponent component)
        {
            string result = String.Empty;
            var n = component.FileName.ToLower();
            // For "APP~1.EXE|App.exe" the compared name is "app.exe"; a name without '|' is used
            // whole.
            string name = (n.Contains("|")) ? n.Substring(n.IndexOf("|") + 1) : n;
            var fileSame = DB.File.Values.Where(delegate(FileRecord d)
                                  {
                                      // Each record's FileName is normalised the same way, so
                                      // short names never take part in the match.
                                      var b = ((d.FileName)).ToString().ToLower();
                                      var temp = (b.Contains("|")) ? b.Substring(b.IndexOf("|") + 1) : b;
                                      return temp.CompareTo(name) == 0;
                                  }
                                 );

            // A unique name match is trusted without checking the size.
            if (fileSame.Count() == 1)
            {
                result = DB.Directory.GetPath(DB.Component[fileSame.FirstOrDefault().Component_].Directory);
            }
            else
            {
                foreach (var q in fileSame)
                {
                    // Sizes are compared as read from the package; a component whose size field
                    // was empty or not numeric carries 0.
                    if (q.FileSize == component.FileSize)
                    {
                        result = DB.Directory.GetPath(DB.Component[q.Component_].Directory);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the DB.Directory path of the folder whose DefaultDir matches the long DefaultDir
        /// of the package row named dir. The result is empty when no record matches, or when
        /// several match and none has a matching parent. Names are compared lowercased, with every
        /// ".:" removed.
        /// </summary>
        public static string GetFullPathByDefDir(string dir,ref List<MsiDirectory> directories)
        {
            string result = string.Empty;

            // The package row is found by its key, ignoring case.
            MsiDirectory dirRow = directories.Find(d => d.Directory.ToLower().CompareTo(dir.ToLower()) == 0);

            string n = dirRow.DefaultDir.ToLower();
            // "PROGRA~1|Program Files" becomes "program files"; lowercasing comes before the
            // removal of ".:", and each DB.Directory record is normalised the same way in the
            // filter below.
            string defDirFull = (n.Contains("|")) ? n.Substring(n.IndexOf("|") + 1) : n;
            defDirFull = defDirFull.Replace(".:", "");
            IEnumerable<BusinessLayer.Tables.Core.Directory.DirectoryRecord> defDirFullCount = DB.Directory.Values.Where(delegate(BusinessLayer.Tables.Core.Directory.DirectoryRecord d)
                    {
                        var b = ((d.DefaultDir)).ToString();
                        var temp = ((b.Contains("|")) ? b.Substring(b.IndexOf("|") + 1) : b).ToLower().Replace(".:", "");
                        return temp.CompareTo(defDirFull) == 0;
                    }
                                   );
            // A unique name match is used without looking at parents.
            if (defDirFullCount.Count() == 1)
            {
                result = DB.Directory.GetPath(defDirFullCount.FirstOrDefault().DirectoryId);
            }
            else
            {

                // Several folders share the name, so each candidate's parent DefaultDir in
                // DB.Directory is compared with the DefaultDir of the package row's parent, and
                // the first equal one wins; with no candidates the result stays empty.
                foreach (BusinessLayer.Tables.Core.Directory.DirectoryRecord record in defDirFullCount)
                {
                    // The package-side parent depends only on dirRow, so it is the same on every
                    // pass.
                    MsiDirectory parentDirRow = directories.Find(d => d.Directory.ToLower().CompareTo(dirRow.DirectoryParent.ToLower()) == 0);

                    string parentDefDir = parentDirRow.DefaultDir.Contains("|") ? parentDirRow.DefaultDir.Substring(parentDirRow.DefaultDir.IndexOf("|") + 1) : parentDirRow.DefaultDir;
                    parentDefDir = parentDefDir.ToLower().Replace(".:", "");
                    // The candidate's parent is the record whose DirectoryId equals the
                    // candidate's Directory_Parent.
                    var t1parent = DB.Directory.Values.Where(d => d.DirectoryId == record.Directory_Parent).FirstOrDefault();
                    string pDefDir = (t1parent.DefaultDir.ToString().Contains("|")) ? t1parent.DefaultDir.ToString().Substring(t1parent.DefaultDir.ToString().IndexOf("|") + 1).ToLower() :
                        t1parent.DefaultDir.ToString().ToLower();
                    pDefDir = pDefDir.Replace(".:", "");
                    if (parentDefDir.CompareTo(pDefDir) == 0)
                    {
                        result = DB.Directory.GetPath(record.DirectoryId);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Get path for shortcut
        /// </summary>
        /// <param name="product">Product code.</param>
        /// <param name="dir">Directory code.</param>
        /// <param name="type">type of input.</param>
        /// <param name="i">input/out index</param>
        /// <param name="shortcuts">Shortcut table</param>
        /// <param name="components">Component table.</param>
        public static void GetFullPath(string product, string dir, string type, int i, ref List<MsiShortcut> shortcuts, ref List<MsiComponent> components)
        {
            // temp holds the package handle so that the finally block can close it, whether the
            // method returns early, finishes or throws.
            var temp = IntPtr.Zero;
            try
            {
                var sourcePath = new StringBuilder(100);
                // A length of 0 makes the first MsiGetSourcePath call report the size it needs as
                // ERROR_MORE_DATA.
                uint bufferLength = 0;
                // The installed product is opened by its product code; if that fails, the rows are
                // left untouched.
                MSIERROR result = MSIAPI.MsiOpenPackage(product, out temp);
                if (result == MSIERROR.ERROR_SUCCESS)
                {
                    // MsiGetSourcePath gives the source path of the folder whose Directory key is
                    // dir in the opened package.
                    result = MSIAPI.MsiGetSourcePath(temp, dir, sourcePath, ref bufferLength);
                    if (result == MSIERROR.ERROR_MORE_DATA)
                    {
                        // The reported size excludes the null terminator, so one is added before
                        // the retry.
                        bufferLength++;
                        sourcePath = new StringBuilder((int)bufferLength);
                        result = MSIAPI.MsiGetSourcePath(temp, dir, sourcePath, ref bufferLength);
                    }

                    // On failure or an empty path nothing is written, so the caller sees FullPath
                    // still empty and tries its next source.
                    if (result != MSIERROR.ERROR_SUCCESS || sourcePath.Length <= 0)
                    {
                        return;
                    }

                    // type picks which list index i refers to, and any other value writes nothing;
                    // each row is a struct copy, so it is stored back by index.
                    switch (type)
                    {
                        case "shortcut":
                            MsiShortcut shortcutRow = shortcuts[i];
                            shortcutRow.FullPath = sourcePath.ToString();
                            shortcuts[i] = shortcutRow;
                            break;
                        case "component":
                            MsiComponent componentRow = components[i];
                            componentRow.FullPath = sourcePath.ToString();
                            components[i] = componentRow;
                            break;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // The handle is closed only when MsiOpenPackage produced one. Exceptions are
                // swallowed above, so a caller sees a failure only as a row that stays empty.
                if (temp != IntPtr.Zero)
                {
                    MSIAPI.MsiCloseHandle(temp);
                }
            }
        }

        /// <summary>
        /// Get data from msi
        /// </summary>
        /// <param name="hDatabase">msi instance</param>
        /// <param name="query">query to execute</param>
        /// <param name="rows">count of rows to execute</param>
        /// <param name="table">output result</param>
        /// <param name="product">product code</param>
        /// <returns>operation result</returns>
        private static bool GetMsiShortcutData(IntPtr hDatabase, string query, long rows, ref List<MsiShortcut> table,string product)
        {
            // Appends every row of the query to table as MsiShortcut values, mapping record fields
            // 1 to rows onto the properties in SELECT order. It returns false only when the
            // database state is -1, the view can't be opened, or memory runs out.
            try
            {
                var hRec = IntPtr.Zero;
                // The buffer and bufferLength are shared by all fields and rows. The starting
                // length of 0 forces ERROR_MORE_DATA with the needed size, and after each
                // successful read the length holds that string's length, so a later longer value
                // triggers the grow step again.
                var sbBuffer = new StringBuilder(100);
                uint bufferLength = 0;

                // A database state of -1 stops the read before any view is opened.
                if (MSIAPI.MsiGetDatabaseState(hDatabase) == -1)
                {
                    return false;
                }

                MSIERROR result = MSIERROR.ERROR_FUNCTION_FAILED;

                IntPtr viewHandle;
                // The query must list its columns in the order the switch below expects.
                result = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out viewHandle);
                if (result != MSIERROR.ERROR_SUCCESS)
                {
                    return false;
                }

                result = MSIAPI.MsiViewExecute(viewHandle, IntPtr.Zero);

                while (true)
                {
                    // The fetch ends with ERROR_NO_MORE_ITEMS; a zero record handle also stops the
                    // loop, which covers other fetch failures.
                    result = MSIAPI.MsiViewFetch(viewHandle, ref hRec);
                    if (hRec == IntPtr.Zero || result == MSIERROR.ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }

                    MsiShortcut row = new MsiShortcut();
                    for (int i = 1; i <= rows; i++)
                    {
                        // Field numbers in an MSI record start at 1.
                        result = MSIAPI.MsiRecordGetString(hRec, (uint)i, sbBuffer, ref bufferLength);
                        if (result == MSIERROR.ERROR_MORE_DATA)
                        {
                            // One more than the reported length leaves room for the null
                            // terminator; a 120-character value gets a 121-character buffer.
                            bufferLength++;
                            sbBuffer = new StringBuilder((int)bufferLength);
                            result = MSIAPI.MsiRecordGetString(hRec, (uint)i, sbBuffer, ref bufferLength);
                        }

                        // Empty or unreadable fields leave the property null, which the later
                        // IsNullOrEmpty checks rely on.
                        if (result == MSIERROR.ERROR_SUCCESS && sbBuffer.Length > 0)
                        {
                            switch (i)
                            {
                                case 1:
                                    row.Shortcut = sbBuffer.ToString();
                                    break;
                                case 2:
                                    row.Directory = sbBuffer.ToString();
                                    break;
                                case 3:
                                    row.Name = sbBuffer.ToString();
                                    break;
                                case 4:
                                    row.Component = sbBuffer.ToString();
                                    break;
                                case 5:
                                    row.Arguments = sbBuffer.ToString();
                                    break;
                                case 6:
                                    row.Description = sbBuffer.ToString();
                                    break;
                                case 7:
                                    row.ShowCmd = sbBuffer.ToString();
                                    break;
                                case 8:
                                    row.WkDir = sbBuffer.ToString();
                                    break;
                                case 9:
                                    row.ComponentId = sbBuffer.ToString();
                                    string fullPath;
                                    // The component GUID from field 9 is resolved at once with the
                                    // product code. Only a locally installed component with a
                                    // non-empty path sets FullPath; any other row is left for
                                    // GetShortcutFullPath to resolve.
                                    InstallState state = (InstallState)GetComponentPath(product, row.ComponentId, out fullPath);
                                    if (state == InstallState.LocalInstalled && !string.IsNullOrEmpty(fullPath))
                                    {
                                        row.FullPath = fullPath;
                                    }
                                    break;
                            }
                        }
                    }
                    table.Add(row);
                    // Each record handle is closed and reset to zero, so the exit check on the
                    // next fetch sees only the new record.
                    MSIAPI.MsiCloseHandle(hRec);
                    hRec = IntPtr.Zero;
                }

                // The view is closed once all rows are read; the early returns above happen before
                // it is opened.
                MSIAPI.MsiCloseHandle(viewHandle);
                return true;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Get data from msi
        /// </summary>
        /// <param name="hDatabase">msi instance</param>
        /// <param name="query">query to execute</param>
        /// <param name="rows">count of rows to execute</param>
        /// <param name="table">output result</param>
        /// <param name="product">product code</param>
        /// <returns>operation result</returns>
        private static bool GetMsiComponentData(IntPtr hDatabase, string query, long rows, ref List<MsiComponent> table, string product)
        {
            // Same read loop as GetMsiShortcutData, filling MsiComponent rows from the five
            // component columns in SELECT order.
            try
            {
                var hRec = IntPtr.Zero;
                var sbBuffer = new StringBuilder(100);
                uint bufferLength = 0;

                if (MSIAPI.MsiGetDatabaseState(hDatabase) == -1)
                {
                    return false;
                }

                MSIERROR result = MSIERROR.ERROR_FUNCTION_FAILED;

                IntPtr viewHandle;
                result = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out viewHandle);
                if (result != MSIERROR.ERROR_SUCCESS)
                {
                    return false;
                }

                result = MSIAPI.MsiViewExecute(viewHandle, IntPtr.Zero);

                while (true)
                {
                    result = MSIAPI.MsiViewFetch(viewHandle, ref hRec);
                    if (hRec == IntPtr.Zero || result == MSIERROR.ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }

                    MsiComponent row = new MsiComponent();
                    for (int i = 1; i <= rows; i++)
                    {
                        result = MSIAPI.MsiRecordGetString(hRec, (uint)i, sbBuffer, ref bufferLength);
                        if (result == MSIERROR.ERROR_MORE_DATA)
                        {
                            bufferLength++;
                            sbBuffer = new StringBuilder((int)bufferLength);
                            result = MSIAPI.MsiRecordGetString(hRec, (uint)i, sbBuffer, ref bufferLength);
                        }

                        if (result == MSIERROR.ERROR_SUCCESS && sbBuffer.Length > 0)
                        {
                            switch (i)
                            {
                                case 1:
                                    row.Component = sbBuffer.ToString();
                                    break;
                                case 2:
                                    row.Directory = sbBuffer.ToString();
                                    break;
                                case 3:
                                    row.ComponentId = sbBuffer.ToString();
                                    string fullPath;
                                    // As with shortcuts, a component installed locally gets its
                                    // path now; any other row waits for GetShortcutFullPath.
                                    InstallState state = (InstallState)GetComponentPath(product, row.ComponentId, out fullPath);
                                    if (state == InstallState.LocalInstalled && !string.IsNullOrEmpty(fullPath))
                                    {
                                        row.FullPath = fullPath;
                                    }
                                    break;
                                case 4:
                                    row.FileName = sbBuffer.ToString();
                                    break;
                                case 5:
                                    try
                                    {
                                        // FileSize is parsed as a 64-bit number; text that does
                                        // not parse sets 0, the same value an empty field leaves.
                                        row.FileSize = Convert.ToInt64(sbBuffer.ToString());
                                    }
                                    catch (Exception)
                                    {
                                        row.FileSize = 0;
                                    }
                                    break;
                            }
                        }
                    }
                    table.Add(row);
                    MSIAPI.MsiCloseHandle(hRec);
                    hRec = IntPtr.Zero;
                }

                MSIAPI.MsiCloseHandle(viewHandle);
                return true;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Get data from msi
        /// </summary>
        /// <param name="hDatabase">msi instance</param>
        /// <param name="query">query to execute</param>
        /// <param name="rows">count of rows to execute</param>
        /// <param name="table">output result</param>
        /// <param name="product">product code</param>
        /// <returns>operation result</returns>
        private static bool GetMsiDirectoryData(IntPtr hDatabase, string query, long rows, ref List<MsiDirectory> table, string product)
        {
            // Same read loop again, filling MsiDirectory rows; the switch maps fields 1 to 3 onto
            // Directory, DirectoryParent and DefaultDir.
            try
            {
                var hRec = IntPtr.Zero;
                var sbBuffer = new StringBuilder(100);
                uint bufferLength = 0;

                if (MSIAPI.MsiGetDatabaseState(hDatabase) == -1)
                {
                    return false;
                }

                MSIERROR result = MSIERROR.ERROR_FUNCTION_FAILED;

                IntPtr viewHandle;
                result = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out viewHandle);
                if (result != MSIERROR.ERROR_SUCCESS)
                {
                    return false;
                }

                result = MSIAPI.MsiViewExecute(viewHandle, IntPtr.Zero);

                while (true)
                {
                    result = MSIAPI.MsiViewFetch(viewHandle, ref hRec);
                    if (hRec == IntPtr.Zero || result == MSIERROR.ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }

                    MsiDirectory row = new MsiDirectory();
                    for (int i = 1; i <= rows; i++)
                    {
                        result = MSIAPI.MsiRecordGetString(hRec, (uint)i, sbBuffer, ref bufferLength);
                        if (result == MSIERROR.ERROR_MORE_DATA)
                        {
                            bufferLength++;
                            sbBuffer = new StringBuilder((int)bufferLength);
                            result = MSIAPI.MsiRecordGetString(hRec, (uint)i, sbBuffer, ref bufferLength);
                        }

                        if (result == MSIERROR.ERROR_SUCCESS && sbBuffer.Length > 0)
                        {
                            switch (i)
                            {
                                case 1:
                                    row.Directory = sbBuffer.ToString();
                                    break;
                                case 2:
                                    row.DirectoryParent = sbBuffer.ToString();
                                    break;
                                case 3:
                                    row.DefaultDir = sbBuffer.ToString();
                                    break;
                            }
                        }
                    }
                    // Every fetched record becomes a row, even when all its fields were empty.
                    table.Add(row);
                    MSIAPI.MsiCloseHandle(hRec);
                    hRec = IntPtr.Zero;
                }

                MSIAPI.MsiCloseHandle(viewHandle);
                return true;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

        #endregion
        #region Nested types

        /// <summary>
        /// An MSI Shortcut. Defines data structure for data acceptor
        /// </summary>
        public struct MsiShortcut
        {
            /// <summary>
            /// Gets or sets the shortcut short name.
            /// </summary>
            /// <value>
            /// The shortcut file.
            /// </value>
            public string Shortcut { get; set; }
            /// <summary>
            /// Get or sets directory.
            /// </summary>
            /// <value>
            /// Target directory.
            /// </value>
            public string Directory { get; set; }
            /// <summary>
            /// Gets or sets the shortcut full name.
            /// </summary>
            /// <value>
            /// The shortcut name.
            /// </value>
            public string Name { get; set; }
            /// <summary>
            /// Gets or sets component.
            /// </summary>
            /// <value>
            /// Gets component.
            /// </value>
            public string Component { get; set; }
            /// <summary>
            /// Gets or sets the command line args.
            /// </summary>
            /// <value>
            /// The args.
            /// </value>
            public string Arguments { get; set; }
            /// <summary>
            /// Gets or sets description.
            /// </summary>
            /// <value>
            /// Shortcut description.
            /// </value>
            public string Description { get; set; }
            /// <summary>
            /// Gets or sets the show command.
            /// </summary>
            /// <value>
            /// Way of start.
            /// </value>
            public string ShowCmd { get; set; }
            /// <summary>
            /// Gets or sets the working directory.
            /// </summary>
            /// <value>
            /// Folder, open after run of script.
            /// </value>
            public string WkDir { get; set; }
            /// <summary>
            /// Gets or sets the component ID.
            /// </summary>
            /// <value>
            /// id of component.
            /// </value>
            public string ComponentId { get; set; }
            /// <summary>
            /// Gets or sets the full path to script.
            /// </summary>
            /// <value>
            /// The full path.
            /// </value>
            public string FullPath { get; set; }
        }

        /// <summary>
        /// Cached data of an already read MSI package.
        /// </summary>
        public struct MsiOld
        {
            /// <summary>
            /// MSI file
            /// </summary>
            public string Path;
            /// <summary>
            /// Shortcuts of the package.
            /// </summary>
            public List<MsiShortcut> Shortcut;

            /// <summary>
            /// Components of the package.
            /// </summary>
            public List<MsiComponent> Components;

            /// <summary>
            /// Directories of the package.
            /// </summary>
            public List<MsiDirectory> Directories;
        }

        /// <summary>
        /// An MSI Component. Defines data structure for data acceptor
        /// </summary>
        public struct MsiComponent
        {
            /// <summary>
            /// Gets or sets the component.
            /// </summary>
            /// <value>
            /// The component.
            /// </value>
            public string Component { get; set; }

            /// <summary>
            /// Gets or sets the directory.
            /// </summary>
            /// <value>
            /// The directory.
            /// </value>
            public string Directory { get; set; }

            /// <summary>
            /// Gets or sets the file name.
            /// </summary>
            /// <value>
            /// The file name.
            /// </value>
            public string FileName { get; set; }
            /// <summary>
            /// Gets or sets the file size.
            /// </summary>
            /// <value>
            /// The file size.
            /// </value>
            public long FileSize { get; set; }
            /// <summary>
            /// Gets or sets the component ID.
            /// </summary>
            /// <value>
            /// id of component.
            /// </value>
            public string ComponentId { get; set; }
            /// <summary>
            /// Gets or sets the full path to script.
            /// </summary>
            /// <value>
            /// The full path.
            /// </value>
            public string FullPath { get; set; }
        }
        /// <summary>
        /// An MSI directory. Defines utils structure for data acceptor
        /// </summary>
        public struct MsiDirectory
        {
            /// <summary>
            /// Gets or sets the directory.
            /// </summary>
            /// <value>
            /// The directory.
            /// </value>
            public string Directory { get; set; }

            /// <summary>
            /// Gets or sets the directory parent.
            /// </summary>
            /// <value>
            /// The directory parent.
            /// </value>
            public string DirectoryParent { get; set; }
            /// <summary>
            /// Gets or sets the default dir.
            /// </summary>
            /// <value>
            /// Default directory name.
            /// </value>
            public string DefaultDir { get; set; }
        }
        #endregion
    }
    }
