using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;
using BusinessLayer.TreeProcessing.ImportExport;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// The permission part of a diff file: the files, folders and registry keys whose explicit
    /// access rules differ between two permission snapshots. It serializes like PermissionList,
    /// file entries under "localdrives" as "filedir" items and registry keys under "registry" as
    /// "key" items.
    /// </summary>
    [XmlRoot("permissions")]
    public class PermissionDifferenceList
    {
        public PermissionDifferenceList()
        {
            FileSystemPermissions = new List<PermissionDifferenceObject<FileSystemRights>>();
            RegistryPermissions = new List<PermissionDifferenceObject<RegistryRights>>();
        }

        /// <summary>
        /// Compares the snapshot taken before (first) with the one taken after (second). Objects
        /// that only the first has no longer exist and are left out; an object that only the
        /// second has gets all its rules as added ones.
        /// </summary>
        public PermissionDifferenceList(PermissionList first, PermissionList second)
            : this()
        {
            FileSystemPermissions = Compare(first.FileSystemPermissions, second.FileSystemPermissions,
                                            item => item.FileSystemPermissions, rule => rule.Rights);
            RegistryPermissions = Compare(first.RegistryPermissions, second.RegistryPermissions,
                                          item => item.RegistryPermissions, rule => rule.Rights);
        }

        [XmlArray("localdrives")]
        [XmlArrayItem("filedir")]
        public List<PermissionDifferenceObject<FileSystemRights>> FileSystemPermissions { get; set; }

        [XmlArray("registry")]
        [XmlArrayItem("key")]
        public List<PermissionDifferenceObject<RegistryRights>> RegistryPermissions { get; set; }

        /// <summary>
        /// All objects, files and folders first.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<IPermissionDifferenceObject> IObjects
        {
            get
            {
                return FileSystemPermissions.Cast<IPermissionDifferenceObject>()
                                            .Concat(RegistryPermissions.Cast<IPermissionDifferenceObject>());
            }
        }

        /// <summary>
        /// Excludes every rule of the objects whose resource is excluded from the diff. Paths are
        /// compared without case and without a trailing backslash.
        /// </summary>
        public void ExcludePermsForExclResources(IEnumerable<TDirectory> excludedDirs, IEnumerable<TFile> excludedFiles,
                                                 IEnumerable<TRegKey> excludedRegKeys)
        {
            var dirs = new HashSet<string>(excludedDirs.Select(dir => Normalize(dir.FullPath)), StringComparer.OrdinalIgnoreCase);
            var files = new HashSet<string>(excludedFiles.Select(file => Normalize(file.FullPath)), StringComparer.OrdinalIgnoreCase);
            var keys = new HashSet<string>(excludedRegKeys.Select(key => Normalize(key.FullPath)), StringComparer.OrdinalIgnoreCase);

            foreach (var item in FileSystemPermissions)
            {
                var excluded = item.Type == PermissonType.Directory ? dirs : files;
                if (excluded.Contains(Normalize(item.Path)))
                {
                    Exclude(item.Rules);
                }
            }

            foreach (var item in RegistryPermissions)
            {
                if (keys.Contains(Normalize(item.Path)))
                {
                    Exclude(item.Rules);
                }
            }
        }

        private static void Exclude<TRights>(IEnumerable<PermissionDifferenceRule<TRights>> rules)
            where TRights : struct
        {
            foreach (var rule in rules)
            {
                rule.IsIncluded = IncExcl.Exclude;
            }
        }

        private static string Normalize(string path)
        {
            return (path ?? string.Empty).TrimEnd('\\');
        }

        /// <summary>
        /// Objects match by type and path (without case), rules by SID, inheritance and
        /// propagation (PermissionRuleBase.Equals). Only objects with at least one added, changed
        /// or removed rule are returned.
        /// </summary>
        private static List<PermissionDifferenceObject<TRights>> Compare<TObject, TRule, TRights>(
            IEnumerable<TObject> first, IEnumerable<TObject> second,
            Func<TObject, IEnumerable<TRule>> rulesOf, Func<TRule, TRights> rightsOf)
            where TObject : PermissionObjectBase
            where TRule : PermissionRuleBase
            where TRights : struct
        {
            var before = new Dictionary<string, TObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in first)
            {
                string key = (int)item.Type + "|" + item.Path;
                if (!before.ContainsKey(key))
                {
                    before.Add(key, item);
                }
            }

            var result = new List<PermissionDifferenceObject<TRights>>();
            foreach (var item in second)
            {
                TObject old;
                before.TryGetValue((int)item.Type + "|" + item.Path, out old);
                var oldRules = old == null ? new List<TRule>() : rulesOf(old).ToList();

                var difference = new PermissionDifferenceObject<TRights>(item.Path, item.Type);
                foreach (var rule in rulesOf(item))
                {
                    var oldRule = oldRules.FirstOrDefault(candidate => candidate.Equals(rule));
                    if (oldRule == null)
                    {
                        difference.Rules.Add(new PermissionDifferenceRule<TRights>(rule, rightsOf(rule), default(TRights), State.Added));
                        continue;
                    }

                    oldRules.Remove(oldRule);
                    difference.Rules.Add(new PermissionDifferenceRule<TRights>(rule, rightsOf(rule), rightsOf(oldRule),
                        rightsOf(rule).Equals(rightsOf(oldRule)) ? State.NA : State.Changed));
                }

                foreach (var oldRule in oldRules)
                {
                    difference.Rules.Add(new PermissionDifferenceRule<TRights>(oldRule, rightsOf(oldRule), rightsOf(oldRule), State.Removed));
                }

                if (difference.Rules.Any(rule => rule.State != State.NA))
                {
                    result.Add(difference);
                }
            }

            return result;
        }
    }
}
