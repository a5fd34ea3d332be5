using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// A file, folder or registry key whose explicit access rules differ between the two
    /// snapshots, with all its rules of the second snapshot and the ones that were removed.
    /// </summary>
    public class PermissionDifferenceObject<TRights> : IPermissionDifferenceObject
        where TRights : struct
    {
        /// <summary>
        /// Registry hives as security templates name them.
        /// </summary>
        private static readonly string[,] InfHives =
        {
            { "HKEY_LOCAL_MACHINE", "MACHINE" },
            { "HKEY_USERS", "USERS" },
            { "HKEY_CLASSES_ROOT", "CLASSES_ROOT" },
            { "HKEY_CURRENT_USER", "CURRENT_USER" }
        };

        public PermissionDifferenceObject()
        {
            Rules = new List<PermissionDifferenceRule<TRights>>();
        }

        public PermissionDifferenceObject(string path, PermissonType type)
            : this()
        {
            Path = path;
            Type = type;
        }

        [XmlAttribute("path")]
        public string Path { get; set; }

        [XmlAttribute("type")]
        public PermissonType Type { get; set; }

        [XmlElement("rule")]
        public List<PermissionDifferenceRule<TRights>> Rules { get; set; }

        [XmlIgnore]
        public IEnumerable<IPermissionDifferenceRule> IRules
        {
            get { return Rules.Cast<IPermissionDifferenceRule>(); }
        }

        /// <summary>
        /// Counts the included differences; unchanged rules do not count.
        /// </summary>
        [XmlIgnore]
        public uint IncludedRulesCount
        {
            get { return (uint)Rules.Count(rule => rule.State != State.NA && rule.IsIncluded == IncExcl.Include); }
        }

        /// <summary>
        /// The object's line of a security template: its path (registry keys with the template's
        /// hive names, such as MACHINE\SOFTWARE\App), mode 0 (configure, then propagate inheritable
        /// rules) and its resulting DACL, which keeps the inherited rules ("D:AR"). Null when no
        /// difference is included, so nothing has to be set.
        /// </summary>
        [XmlIgnore]
        public string InfFileString
        {
            get
            {
                if (IncludedRulesCount == 0)
                {
                    return null;
                }

                string path = Path;
                if (Type == PermissonType.RegKey)
                {
                    for (int i = 0; i < InfHives.GetLength(0); i++)
                    {
                        if (path.StartsWith(InfHives[i, 0], StringComparison.OrdinalIgnoreCase))
                        {
                            path = InfHives[i, 1] + path.Substring(InfHives[i, 0].Length);
                            break;
                        }
                    }
                }

                return string.Format("\"{0}\",0,\"D:AR{1}\"", path,
                                     string.Concat(Rules.Select(rule => rule.ResultingAce()).Where(ace => ace != null).ToArray()));
            }
        }
    }
}
