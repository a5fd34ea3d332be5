/*
 * Holds the root keys of a registry snapshot, stored as the "registry" XML element. ImportRegFile
 * reads a .reg file line by line, builds a detached key chain for each "[path]" header with
 * GetKeyFromPath, adds parsed values to the chain's deepest key, and merges the chain into
 * RootKeys through AddKey at the next header or at end of file. Merging defers to TRegKey.AddKey
 * and AddValue, so name collisions can raise the shared overwrite prompt. The other members walk
 * the roots recursively to count or list keys and values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    [XmlRoot("registry")]
    public class TRegistry : Utils.Interfaces.IPostDeserialize
    {
        public TRegistry()
        {
            RootKeys = new List<TRegKey>();
        }

        /// <summary>
        /// A quoted name or "@" for the default value, an optional "dword", "hex" or "hex(n)" type
        /// before a colon, then the value; e.g. "@=dword:00000001" gives name "@", type "dword",
        /// value "00000001".
        /// </summary>
        private static Regex rxValue = new Regex(
            @"^(?<name>"".+""|@)=((?<type>dword|hex(|\([\da-f]+\))):)?(?<value>.+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Properties
        public static Regex RxValue
        {
            get { return rxValue; }
        }

        [XmlElement("key")]
        public List<TRegKey> RootKeys { get; set; }

        public uint IncludedRegistriesCount
        {
            get
            {
                // Sum of each root's recursive count; no roots give 0.
                uint count = 0;
                foreach (TRegKey key in RootKeys)
                    count += key.IncludedRegistriesCount;
                return count;
            }
        }

        // Methods

        public void ImportRegFile(string path)
        {
            TRegKey key = null;
            Regex rxKey = new Regex(@"^\[(?<path>.+)\]$", RegexOptions.Compiled);
            // rxValueEndOfString spots a line ending in a hex pair, comma and backslash, meaning
            // the value continues; rxValueContinueString requires a whole line of such pairs
            // ending in a backslash.
            Regex rxValueContinueString = new Regex(@"^([\da-f]{2},)+\\$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxValueEndOfString = new Regex(@"([\da-f]{2},)+\\$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxClearString = new Regex(@"(^""|""$)", RegexOptions.Compiled);

            TextReader reader = new StreamReader(path, true); // Files in Unicode then read with detecting encoding 
            string line = String.Empty;
            string ln;
            // Stays 0 unless the first line exactly equals one of the two headers, so anything
            // else, including an empty file, throws FormatException; the version is passed to each
            // TRegValue.
            int version = 0;

            // Version reading
            switch (reader.ReadLine())
            {
                case "REGEDIT4":
                    version = 4;
                    break;
                case "Windows Registry Editor Version 5.00":
                    version = 5;
                    break;
            }
            if (version == 0) throw new FormatException("Header of reg file is incorrect.");

            do
            {
                line = reader.ReadLine();
                if (line == null)
                {
                    //End of file, need to save last registry key...
                    if (key != null)
                    {
                        // When the file ends, the last key is stored. A key that has values is
                        // marked Changed unless it was already Added, and a key with no values is
                        // marked Added unless it was marked Removed.
                        if (key.Values.Count > 0 && key.State != State.Added)
                            key.State = State.Changed;
                        else if (key.State != State.Removed)
                            key.State = State.Added;

                        AddKey(key.Root);
                    }
                    break;
                }

                // Trimming lets indented lines match the anchored patterns.
                line = line.Trim();

                if (rxKey.IsMatch(line))
                {
                    // A new header ends the current key: its whole chain is merged by its root
                    // first.
                    if (key != null)
                    {
                        AddKey(key.Root);
                    }
                    ln = rxKey.Match(line).Groups["path"].Value;
                    // A leading '-' marks a deletion: "[-HKCU\Software\X]" builds the chain for
                    // "HKCU\Software\X" and marks X Removed.
                    if (ln[0] == '-')
                    {
                        ln = ln.Remove(0, 1);
                        key = GetKeyFromPath(ln);
                        key.State = State.Removed;
                    }
                    else
                    {
                        key = GetKeyFromPath(ln);
                    }
                }
                else if (RxValue.IsMatch(line))
                {
                    // Continued hex values are joined: trailing backslashes are trimmed and the
                    // next trimmed line appended while it continues, e.g. "\"Bin\"=hex:01,02,\"
                    // then "03,04" gives "\"Bin\"=hex:01,02,03,04".
                    if (rxValueEndOfString.IsMatch(line))
                    {
                        ln = null;
                        do
                        {
                            line = line.TrimEnd('\\');
                            ln = reader.ReadLine().Trim();
                            line += ln;
                        } while (ln != null && rxValueContinueString.IsMatch(ln));
                    }

                    // Values before any header are dropped; comments and blank lines match neither
                    // pattern and are skipped.
                    if (key != null)
                        key.AddValue(new TRegValue(line, version));
                }


            } while (line != null);
        }

        public void AddKey(TRegKey rootKey)
        {
            TRegKey foundKey = null;
            foreach (TRegKey key in RootKeys)
            {
                // Case-insensitive and without an early exit, so with duplicates the last match is
                // used.
                if (key.Name.ToLower() == rootKey.Name.ToLower())
                {
                    foundKey = key;
                }
            }

            if (foundKey == null)
            {
                // An unknown root is attached as is, with its subtree.
                RootKeys.Add(rootKey);
            }
            else
            {
                foundKey.IncludeKey();
                foreach (var k in rootKey.SubKeys)
                    foundKey.AddKey(k);
                foreach (var v in rootKey.Values)
                    foundKey.AddValue(v);
            }
        }

        public TRegKey GetKeyFromPath(string keypath)
        {
            TRegKey rootkey = null;
            // Empty segments are dropped. Each segment is added under the previous new key, whose
            // AddKey attaches and returns it, so "HKCU\Software\X" gives HKCU, Software, X and
            // returns X; an empty path returns null.
            foreach (string key in keypath.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                rootkey = rootkey == null ? 
                    new TRegKey(key) :
                    rootkey.AddKey(new TRegKey(key));
            }
            
            return rootkey;
        }

        public void PostDeserialized()
        {
            foreach (var k in RootKeys)
                k.PostDeserialized();
        }

        public ReadOnlyCollection<TRegValue> GetValues()
        {
            if (RootKeys == null)
                return (new List<TRegValue>()).AsReadOnly();
            return GetValues(RootKeys).AsReadOnly();
        }

        public ReadOnlyCollection<TRegKey> GetAllKeys(Func<TRegKey, bool> condition = null)
        {
            var listKeys = new List<TRegKey>();

            // Pre-order with the condition filtering only what is added.
            foreach (TRegKey key in RootKeys)
            {
                if (condition == null || condition.Invoke(key))
                    listKeys.Add(key);
                listKeys.AddRange(key.GetAllSubkeys(condition));
            }
            return listKeys.AsReadOnly();
        }

        protected byte[] HexToByte(string hexstring)
        {
            // E.g. "0a,ff" gives {10, 255}; an empty part, as from a trailing comma, makes
            // byte.Parse throw FormatException.
            var temp = from tt in hexstring.Split(",".ToCharArray())
                       select byte.Parse(tt, System.Globalization.NumberStyles.HexNumber);
            return (new List<byte>(temp)).ToArray();
        }

        private List<TRegValue> GetValues(List<TRegKey> keys)
        {
            var result = new List<TRegValue>();
            foreach (var key in keys)
            {
                // A key's own values precede its subkeys' values.
                result.AddRange(key.Values);
                result.AddRange(GetValues(key.SubKeys));
            }

            return result;
        }

        public Dictionary<State,uint> RegistryValuesInfo(IncExcl type)
        {
            Dictionary<State, uint> registryValuesInfo = new Dictionary<State,uint>();

            // Seeded with 0 so increments during the walk find each key; reading a missing
            // Dictionary key throws KeyNotFoundException.
            registryValuesInfo[State.All] = 0;
            registryValuesInfo[State.Added] = 0;
            registryValuesInfo[State.Changed] = 0;
            registryValuesInfo[State.Removed] = 0;

            foreach (var rk in RootKeys)
                rk.IncrementRegistryValuesInfo(ref registryValuesInfo,type);
            
            return registryValuesInfo;
        }
    }
}
