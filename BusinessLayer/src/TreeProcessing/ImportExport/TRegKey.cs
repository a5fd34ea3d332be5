/*
 * Represents one registry key in an in-memory tree of values, subkeys and a parent link that is
 * not serialized and is rebuilt by PostDeserialized. AddKey and AddValue merge by case-insensitive
 * name, mark the key and its ancestors included, and on a collision consult the static Overwrite
 * answer, which is asked once and shared by all keys until OverwriteReset. Export walks the same
 * tree and writes .reg text to one stream created by the first call and passed down to subkeys.
 * Flags travel upward: adding to a removed key marks it and every ancestor Changed, and making a
 * key visible makes hidden ancestors visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    [XmlRoot("key")]
    public class TRegKey : TNode, Utils.Interfaces.IPostDeserialize
    {
        bool isVisibleIncl = true;
        bool isVisibleExcl = true;

        public TRegKey()
        {
            // Lists start empty; ParentKey stays null until AddKey, AddValue's caller or
            // PostDeserialized attaches the key.
            Values = new List<TRegValue>();
            SubKeys = new List<TRegKey>();
            ParentKey = null;
            ItemType = NodeType.RegKey;
        }

        public TRegKey(string name)
            : this()
        {
            Name = name;
            // ID is the lower-cased name, e.g. "Software" gives "software".
            ID = Name.ToLower();
        }

        /// <summary>
        /// Maps short and long root names to the .NET registry roots; the default comparer makes
        /// lookups case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Microsoft.Win32.RegistryKey> registryRoots 
            = new Dictionary<string, Microsoft.Win32.RegistryKey>();
        /// <summary>
        /// Takes the leading "HK" word, stopping at the first backslash, e.g. "HKLM" from
        /// "HKLM\Software".
        /// </summary>
        private static readonly Regex registryRootRegexp
            = new Regex(@"^HK\w+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        
        // static ctor
        static TRegKey()
        {
            registryRoots.Add("HKCR", Microsoft.Win32.Registry.ClassesRoot);
            registryRoots.Add("HKEY_CLASSES_ROOT", Microsoft.Win32.Registry.ClassesRoot);
            registryRoots.Add("HKCU",Microsoft.Win32.Registry.CurrentUser);
            registryRoots.Add("HKEY_CURRENT_USER", Microsoft.Win32.Registry.CurrentUser);
            registryRoots.Add("HKLM", Microsoft.Win32.Registry.LocalMachine);
            registryRoots.Add("HKEY_LOCAL_MACHINE", Microsoft.Win32.Registry.LocalMachine );
            registryRoots.Add("HKU", Microsoft.Win32.Registry.Users);
            registryRoots.Add("HKEY_USERS", Microsoft.Win32.Registry.Users );
            registryRoots.Add("HKCC", Microsoft.Win32.Registry.CurrentConfig);
            registryRoots.Add("HKEY_CURRENT_CONFIG", Microsoft.Win32.Registry.CurrentConfig);
        }

        /// <summary>
        /// With ExplicitCapture only named groups capture, so l1 and l2 are groups 1 and 2 for
        /// "HK$1$2": "HKEY_LOCAL_MACHINE" becomes "HKLM", and "HKEY_USERS", with no l2, becomes
        /// "HKU".
        /// </summary>
        private static readonly Regex longKeyToShort = new Regex(@"^HKEY_((?<l1>L)OCAL_(?<l2>M)ACHINE|(?<l1>C)URRENT_(?<l2>U)SER|(?<l1>U)SERS|(?<l1>C)LASSES_(?<l2>R)OOT|(?<l1>C)URRENT_(?<l2>C)ONFIG)",RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        
        /// <summary>
        /// null means not yet asked; one answer then applies to every collision in every key.
        /// </summary>
        private static bool? overwrite;
        public static bool Overwrite
        {
            get
            {
                // The message box appears only on the first read after a reset; Yes gives true,
                // anything else false.
                if (!overwrite.HasValue)
                {
                    string mes = Messages.GetText("VALUESORKEYS_EXIST") + ".\n" + Messages.GetText("REPLACE_VALUES") + "?";
                    string caption = Messages.GetText("COLLISION");
                    overwrite = System.Windows.Forms.MessageBox.Show(
                        mes,
                        caption, 
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes;
                }
                return overwrite ?? false;
            }
        }
        
        // Properties
        [XmlElement("value")]
        public List<TRegValue> Values { get; set; }

        [XmlElement("key")]
        public List<TRegKey> SubKeys { get; set; }

        [XmlAttribute("path")]
        public override string Name{get; set;}
        
        public uint IncludedRegistriesCount
        {
            get
            {
                uint count = 0;
                // Counts included values not marked Removed, plus each subkey's count recursively.
                foreach (TRegValue rv in Values)
                {
                    if (rv.Included == IncExcl.Include && rv.State != State.Removed)
                        count ++;
                }
                foreach (TRegKey rk in SubKeys)
                {
                    count += rk.IncludedRegistriesCount;
                }
                return count;
            }
        }

        [XmlIgnore]
        [Obsolete]
        public bool IsVisibleIncl
        {
            set 
            { 
                // Only setting true propagates upward; false affects this key alone.
                isVisibleIncl = value;
                if (value) 
                    SetVisibleForParent("Incl");
            }
            get { return isVisibleIncl; }
        }

        [XmlIgnore]
        [Obsolete]
        public bool IsVisibleExcl
        {
            set
            {
                isVisibleExcl = value;
                if (value)
                    SetVisibleForParent("Excl");
            }
            get { return isVisibleExcl; }
        }

        [XmlIgnore]
        public TRegKey ParentKey { get; set; }

        [XmlIgnore]
        public TRegKey Root
        {
            get
            {
                // Follows ParentKey links up to the key with no parent.
                if (ParentKey != null)
                    return ParentKey.Root;

                return this;
            }
        }

        public override string FullPath
        {
            get
            {
                // Joins names from the root down, e.g. root "HKEY_CURRENT_USER" and child
                // "Software" give "HKEY_CURRENT_USER\Software"; it depends on ParentKey links
                // being set.
                if (ParentKey == null)
                {
                    return Name;
                }

                return ParentKey.FullPath + @"\" + Name;
            }
        }
       
        public bool HasExcluded
        {
            get
            {
                // True if any direct value is not included, or any subkey is not included or has
                // such a descendant; an empty key gives false.
                foreach (var val in Values)
                {
                    if (!val.IsIncluded) return true;
                }

                foreach (var key in SubKeys)
                {
                    if(!key.IsIncluded) return true;
                    if (key.HasExcluded) return true;
                }

                return false;
            }
        }

        // Static methods

        public static void OverwriteReset()
        {
            // Clears the cached answer so the next collision asks again.
            overwrite = null;
        }
        
        public string GetShortPath()
        {
            // Only the leading root name is shortened, e.g. "HKEY_CLASSES_ROOT\.txt" gives
            // "HKCR\.txt".
            return longKeyToShort.Replace(FullPath, "HK$1$2");
        }

        public void IncludeKey()
        {
            // Marks this key and every ancestor up to the root as included, so the whole path to
            // it is included.
            for(TRegKey key = this; key != null; key = key.ParentKey)
            {
                key.Included = IncExcl.Include;
            }
        }

        public StreamWriter Export(string targetfile, IncExcl included, StreamWriter ostream = null, bool checkAble = false)
        {
            // Recursive calls reuse the given stream; it is returned, not closed, so the caller
            // must dispose it.
            StreamWriter pstream = ostream;
            if (pstream == null)
            {
                // Overwrites any existing file and writes UTF-16 (Encoding.Unicode), the encoding
                // used by version 5.00 .reg files, flushing after each write.
                pstream = new StreamWriter(targetfile, false, System.Text.Encoding.Unicode);
                pstream.AutoFlush = true;
                pstream.WriteLine("Windows Registry Editor Version 5.00");
                pstream.WriteLine(";Registry file generated by MsiGenerator");
                pstream.WriteLine(";©Tordadex Ukraine");
            }
           
            // In checkable mode an unchecked key writes only its checked values of the requested
            // type, with a header only if there is at least one; subkeys are not visited from
            // here.
            if (checkAble && !IsChecked)
            {
                var vals = from val in Values
                           where val.Included == included && val.IsChecked select val;
                if (vals.Any())
                {
                    pstream.WriteLine();
                    pstream.WriteLine("\n[" + FullPath + "]");
                    foreach (var val in vals)
                    {
                        pstream.WriteLine(val.RegEditString);
                    }
                }
            }
            else
            {

                // A removed key of the requested type becomes a "[-path]" deletion line with no
                // values, and its subkeys are skipped.
                if (State == State.Removed && Included == included)
                {
                    pstream.WriteLine("\n[-" + FullPath + "]");
                }
                else
                {
                    var vals = from val in Values
                               where val.Included == included select val;

                    // Added or Appended keys get a header even with no matching values, so an
                    // empty new key is still created on import.
                    if (new List<TRegValue>(vals).Count > 0 || State == State.Added || State == State.Appended)
                    {
                        pstream.WriteLine();
                        pstream.WriteLine("\n[" + FullPath + "]");
                        foreach (TRegValue val in vals)
                        {
                            if (!checkAble || val.IsChecked) pstream.WriteLine(val.RegEditString);
                        }
                    }
                    // Subkeys are exported only in non-checkable mode; the recursive call shares
                    // the stream and leaves checkAble false.
                    if (!checkAble)
                    {
                        var keys = from key in SubKeys
                            select key;

                        foreach (var key in keys)
                        {
                            key.Export(targetfile, included, pstream);
                        }
                    }
                }
            }
            return pstream;
            
        }

        public TRegValue AddValue(TRegValue value)
        {
            // Runs before the duplicate check, so the path becomes included even when the existing
            // value is kept.
            IncludeKey();
            
            foreach (TRegValue val in Values)
            {
                // On a case-insensitive name match, Overwrite false returns the existing value and
                // drops the new one; true replaces it.
                if (val.Name.ToLower() == value.Name.ToLower())
                {
                    if (!Overwrite)
                        return val;
                    Values.Remove(val);
                    // Leaving the loop right after Remove is required; continuing a foreach over a
                    // modified List throws InvalidOperationException.
                    break;
                }
            }

            if (State == State.Removed)
            {
                State = State.Changed;
                // A root key has no ancestors to mark, so SetChangeState is only called with a
                // parent.
                if (ParentKey != null)
                    SetChangeState(ParentKey);
            }

            value.ParentKey = this;
            Values.Add(value);
            return value;
        }

        public TRegKey AddKey(TRegKey key)
        {
            // As in AddValue, the path is included first.
            IncludeKey();

            bool exist = false;
            foreach (TRegKey rk in SubKeys)
            {
                // A same-named subkey absorbs the incoming key: values and subkeys are merged
                // recursively and the existing key is returned, so the incoming object is not
                // attached.
                if (rk.Name.ToLower() == key.Name.ToLower())
                {
                    exist = true;
                    // Overwrite is read only for an incoming deletion, so only a colliding removed
                    // key prompts here.
                    if (key.State == State.Removed && Overwrite)
                    {
                        rk.State = State.Removed;
                    }
                    foreach (TRegValue val in key.Values)
                        rk.AddValue(val);
                    foreach (TRegKey rkey in key.SubKeys)
                        rk.AddKey(rkey);
                    return rk;
                }
            }

            if (!exist)
            {
                // A new name attaches the incoming object itself, with its subtree, and returns
                // it.
                var added = key;
                SubKeys.Add(added);
                added.ParentKey = this;
                return added;
            }
            return null;
        }

        public void IncrementRegistryValuesInfo(ref Dictionary<State,uint> registryValuesInfo, IncExcl type)
        {
            // Only values whose Included equals type count: each adds to All, Appended counts as
            // Changed, and other unlisted states add to All only. E.g. one Added and one Appended
            // value give All 2, Added 1, Changed 1.
            foreach (var value in Values)
            {
                if (value.Included == type)
                {
                    registryValuesInfo[State.All]++;

                    switch (value.State)
                    {
                        case State.Added:
                            registryValuesInfo[State.Added]++;
                            break;
                        case State.Changed:
                        case State.Appended:
                            registryValuesInfo[State.Changed]++;
                            break;
                        case State.Removed:
                            registryValuesInfo[State.Removed]++;
                            break;
                    }
                }
            }
            foreach (var key in SubKeys)
            {
                key.IncrementRegistryValuesInfo(ref registryValuesInfo, type);
            }
        }

        public List<TRegKey> GetAllSubkeys(Func<TRegKey, bool> condition = null)
        {
            // Pre-order over descendants, this key excluded; the condition filters what is added,
            // but every subtree is searched.
            List<TRegKey> subkeys = new List<TRegKey>();
            foreach (TRegKey key in SubKeys)
            {
                if (condition == null || condition.Invoke(key))
                    subkeys.Add(key);
                subkeys.AddRange(key.GetAllSubkeys(condition));
            }
            return subkeys;
        }

        private void SetChangeState(TRegKey value)
        {
            // Marks the given key and then each ancestor Changed, up to the root.
            value.State = State.Changed;
            if (value.ParentKey != null)
                SetChangeState(value.ParentKey);
        }

        /// <summary>
        /// ParentKey is XmlIgnore, so links are rebuilt here for every value and subkey,
        /// recursively; FullPath and Root rely on them.
        /// </summary>
        public void PostDeserialized()
        {
            foreach (var n in Values)
            {
                n.ParentKey = this;
            }
            foreach (var n in SubKeys)
            {
                n.ParentKey = this;
                n.PostDeserialized();
            }
        }

        private static Microsoft.Win32.RegistryKey GetRoot(string path)
        {
            // A path with no leading "HK" word gives an empty match that is not a dictionary key,
            // so null is returned, as it is for a root name in another case.
            string found = registryRootRegexp.Match(path).Value;
            return registryRoots.ContainsKey(found) ? registryRoots[found] : null;
        }

        private void SetVisibleForParent(string actionType)
        {
            // Stops at the first ancestor already visible. Setting an ancestor's flag runs its own
            // setter, which walks further up itself, so the next loop step finds a visible key and
            // stops.
            TRegKey parentKey = ParentKey;
            while (parentKey != null)
            {
                // "Incl" selects the include flag; any other string selects the exclude flag.
                if (actionType.CompareTo("Incl") == 0)
                {
                    if (parentKey.IsVisibleIncl)
                        break;
                    parentKey.IsVisibleIncl = true;
                }
                else
                {
                    if (parentKey.IsVisibleExcl)
                        break;
                    parentKey.IsVisibleExcl = true;
                }
                parentKey = parentKey.ParentKey;
            }
        }
    }
}
