using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BusinessLayer.MsiParser.Interfaces;
using MachineConfiguration = BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer.MsiParser.Formatted
{
    /// <summary>
    /// Holds the properties of a parsed package and resolves Formatted text against them, the way
    /// Windows Installer formats it: [Property] gives the value of the property, [%Variable] the
    /// environment variable, [#FileKey] and [!FileKey] the full long and short path of the file,
    /// [$ComponentKey] the directory of the component, [~] a null character and [\x] the character
    /// x. References may be nested, such as [[DirProperty]], and are resolved from the inside out.
    /// A reference that cannot be resolved gives an empty string. Text in braces is kept as it is.
    /// </summary>
    public class FormattedResolveHelper
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly MachineConfiguration.MachineConfiguration _machineConfig;
        private readonly MsiParsed _msiParsed;

        /// <param name="machineConfig">Gives the environment variables; without it they are read
        /// from the current process.</param>
        /// <param name="msiParsed">Gives the files and components of the package.</param>
        public FormattedResolveHelper(MachineConfiguration.MachineConfiguration machineConfig, MsiParsed msiParsed)
        {
            _machineConfig = machineConfig;
            _msiParsed = msiParsed;
        }

        /// <summary>
        /// Sets the property, replacing any earlier value. Property names are case-sensitive.
        /// </summary>
        public void SetProp(string name, string value)
        {
            _properties[name] = value ?? string.Empty;
        }

        /// <summary>
        /// Returns the value of the property, or an empty string when it is not set.
        /// </summary>
        public string GetProp(string name)
        {
            string value;
            if (name != null && _properties.TryGetValue(name, out value))
            {
                return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes the property, as setting it to an empty value does in Windows Installer.
        /// </summary>
        public void DeleteProp(string name)
        {
            _properties.Remove(name);
        }

        /// <summary>
        /// True when the property is set to a value that is not empty.
        /// </summary>
        public bool PropIsResolved(string name)
        {
            return !string.IsNullOrEmpty(GetProp(name));
        }

        /// <summary>
        /// Replaces every bracketed reference of the Formatted text with its value. Null gives an
        /// empty string. For example, with INSTALLDIR set to "C:\App\", "[INSTALLDIR]bin" gives
        /// "C:\App\bin".
        /// </summary>
        public string Resolve(string formatted)
        {
            if (string.IsNullOrEmpty(formatted))
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            int index = 0;
            while (index < formatted.Length)
            {
                char current = formatted[index];
                if (current != '[')
                {
                    result.Append(current);
                    index++;
                    continue;
                }

                // [\x] gives x without further processing.
                if (IsEscape(formatted, index))
                {
                    result.Append(formatted[index + 2]);
                    index += 4;
                    continue;
                }

                int end = FindClosingBracket(formatted, index);
                if (end < 0)
                {
                    // An opening bracket without its closing one is plain text.
                    result.Append(formatted, index, formatted.Length - index);
                    break;
                }

                string reference = Resolve(formatted.Substring(index + 1, end - index - 1));
                result.Append(ResolveReference(reference));
                index = end + 1;
            }
            return result.ToString();
        }

        private static bool IsEscape(string text, int index)
        {
            return index + 3 < text.Length && text[index + 1] == '\\' && text[index + 3] == ']';
        }

        /// <summary>
        /// Index of the bracket that closes the one at start, skipping nested references and
        /// escapes, or -1 when there is none.
        /// </summary>
        private static int FindClosingBracket(string text, int start)
        {
            int depth = 0;
            int index = start;
            while (index < text.Length)
            {
                if (text[index] == '[')
                {
                    if (IsEscape(text, index))
                    {
                        index += 4;
                        continue;
                    }
                    depth++;
                }
                else if (text[index] == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return index;
                    }
                }
                index++;
            }
            return -1;
        }

        private string ResolveReference(string reference)
        {
            if (reference.Length == 0)
            {
                return string.Empty;
            }
            if (reference == "~")
            {
                return "\0";
            }

            string key = reference.Substring(1);
            switch (reference[0])
            {
                case '%':
                    return GetEnvironment(key);
                case '#':
                    return GetFilePath(key, false);
                case '!':
                    return GetFilePath(key, true);
                case '$':
                    return GetComponentDirectory(key);
                default:
                    return GetProp(reference);
            }
        }

        private string GetEnvironment(string name)
        {
            if (_machineConfig != null)
            {
                return _machineConfig.GetEnvironment(name);
            }
            return Environment.GetEnvironmentVariable(name) ?? string.Empty;
        }

        /// <summary>
        /// Path of the directory of the file followed by its long or short name; empty when the
        /// package has no such file.
        /// </summary>
        private string GetFilePath(string fileKey, bool shortName)
        {
            if (_msiParsed == null || _msiParsed.Files == null)
            {
                return string.Empty;
            }

            IMsiFileItem file = _msiParsed.Files.FirstOrDefault(item => item.FileId == fileKey);
            if (file == null || file.Directory == null)
            {
                return string.Empty;
            }

            string directory = PropIsResolved(file.Directory.Id) ? GetProp(file.Directory.Id) : file.Directory.TargetPath;
            string name = shortName ? file.Name.Short : file.Name.Long;
            return directory.TrimEnd('\\') + "\\" + name;
        }

        /// <summary>
        /// Value of the directory property of the component; empty when the package has no such
        /// component.
        /// </summary>
        private string GetComponentDirectory(string componentKey)
        {
            if (_msiParsed == null || _msiParsed.Components == null)
            {
                return string.Empty;
            }

            MsiComponentItem component = _msiParsed.Components.FirstOrDefault(item => item.Name == componentKey);
            if (component == null)
            {
                return string.Empty;
            }
            return GetProp(component.DirId);
        }
    }
}
