using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.MsiParser.Interfaces;
using System.Text.RegularExpressions;
using BusinessLayer.Utils.MachineConfiguration;
namespace BusinessLayer.MsiParser
{
    public class MsiDirectory : IMsiDirectory
    {
        /// <summary>
        /// Matches a trailing ".&lt;GUID&gt;" suffix that uses underscores instead of hyphens, in
        /// any letter case. This is the suffix compared against ModuleSignature rows.
        /// </summary>
        private static readonly Regex RegexMsmTale;
        static MsiDirectory()
        {
            RegexMsmTale = new Regex(@"\.[\dA-F]{8,8}_[\dA-F]{4,4}_[\dA-F]{4,4}_[\dA-F]{4,4}_[\dA-F]{12,12}$"
                , RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        private readonly MachineConfiguration machineConfig;
        private readonly MsiParsed msiParsed;

        public MsiDirectory(string id, MsiDirectory parent, MsiDirectoryName name, MsiParsed msi, MachineConfiguration machineConfig)
        {
            Id = id;
            // Example: "INSTALLDIR.0A1B2C3D_1111_2222_3333_444455556666" becomes "INSTALLDIR". Ids
            // without the suffix stay unchanged.
            IdWithoutPackageCode = RegexMsmTale.Replace(id, string.Empty);
            Parent = parent;
            Name = name;
            msiParsed = msi;
            this.machineConfig = machineConfig;
            // Without a machine configuration the directory is never standard, and TargetPath and
            // AllTargetPaths throw.
            if (machineConfig != null)
            {
                if (machineConfig.IsCustomDir(IdWithoutPackageCode))
                {
                    IsStandardDir = true;
                }
            }

            // IsMsmDir is set only when the suffix also appears in the package's ModuleSignature
            // table.
            var msmTale = RegexMsmTale.Match(id);
            if (msmTale.Success)
            {
                IsMsmDir = CheckIfCurrentDirectoryBelongToMsm(msmTale.Value);
            }
        }

        public string Id { get; private set; }

        /// <summary>
        /// Id without PackageCode Tale
        /// </summary>
        public string IdWithoutPackageCode { get; private set; }

        public bool IsMsmDir { get; private set; }

        public bool IsStandardDir { get; private set; }

        public IMsiDirectory Parent { get; private set; }

        public MsiDirectoryName Name { get; private set; }

        public string MsiPath 
        {
            get
            {
                // Roots and standard directories end the recursion, so their path is their bare
                // id. A name of "." adds no segment. Example: parent "TARGETDIR" plus name "App"
                // gives "TARGETDIR\App".
                if (Parent == null || IsStandardDir) return IdWithoutPackageCode;
                if (Name == ".") return Parent.MsiPath;
                return Parent.MsiPath + "\\" + (string)Name;
            }
        }

        public string TargetPath 
        {
            get
            {
                // A resolved property keyed by the full id, suffix included, takes priority over
                // the configured mapping. Its trailing backslashes are trimmed.
                if (msiParsed.Formatter.PropIsResolved(Id))
                {
                    return msiParsed.Formatter.GetProp(Id).TrimEnd('\\');
                }
                if (machineConfig == null)
                {
                    throw new ArgumentNullException();
                }

                return machineConfig.GetTargetPath(MsiPath);
            }
        }

        public string ResolvedPath { get; set; }

        public List<string> AllTargetPaths 
        {
            get
            {
                if (machineConfig == null)
                {
                    throw new ArgumentNullException();
                }

                List<string> fullPaths = machineConfig.GetAllPath(MsiPath);

                // If ResolvedPath is not among the configured paths, including when none are
                // returned, the list is replaced by ResolvedPath alone.
                if (fullPaths.All((item) => !item.Equals(ResolvedPath)))
                {
                    fullPaths.Clear();
                    fullPaths.Add(ResolvedPath);
                }
                
                return fullPaths;
            }
        }



        /// <summary>
        /// Returns false when the table is absent. The suffix comparison ignores case.
        /// </summary>
        private bool CheckIfCurrentDirectoryBelongToMsm(string guidTale)
        {
            bool res = false;
            Tordadex.MsiEditor.MsiTable table = msiParsed.Msi.GetTable("modulesignature");
            if (table != null)
            {
                foreach (Tordadex.MsiEditor.MsiRow item in table.Rows)
                {
                    string id = item[0] as string;
                    //Check special case if id is null (e.g. few packages was built under same project).
                    if (id != null)
                    {
                        Match match = RegexMsmTale.Match(id);
                        if (match.Success)
                        {
                            if (string.Equals(match.Value.ToLower(), guidTale.ToLower()))
                            {
                                res = true;
                                break;
                            }
                        }
                    }
                }
                
            }
            return res;
        }

    }
}
