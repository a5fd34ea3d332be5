using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppSettings;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// One registry value node. The element text holds the data as captured: decimal text for
    /// DWORD and QWORD values, plain text for strings (multi-strings joined with "[~]"), or, with
    /// enc="1", Base64 of the UTF-16 bytes. A changed value keeps its old data in "origin", an
    /// appended one its added part in "appended".
    /// </summary>
    [XmlRoot("value")]
    public class TRegValue : TNode, ICanHaveAppSettings
    {
        private string xmlValue;

        public TRegValue()
        {
            ItemType = NodeType.RegValue;
            ParamIDs = new HashSet<string>();
        }

        /// <summary>
        /// Builds a value from one line of a .reg file, such as "Path"=hex(2):41,00,00,00 or
        /// @="text"; regEditVersion is 4 for REGEDIT4 files (ANSI hex strings) and 5 for version 5
        /// files (UTF-16 hex strings). "name"=- gives a removed value.
        /// </summary>
        public TRegValue(string line, int regEditVersion)
            : this()
        {
            var match = TRegistry.RxValue.Match(line);
            if (!match.Success) throw new FormatException("Registry value line is incorrect.");

            string name = match.Groups["name"].Value;
            Name = name == "@" ? name : UnescapeString(name.Substring(1, name.Length - 2));
            ID = Name.ToLower();

            string type = match.Groups["type"].Value;
            string data = match.Groups["value"].Value;
            RegType = RegValueHelper.TypeFromString(type);

            IValue value;
            if (type.Length == 0)
            {
                if (data == "-")
                {
                    // A deletion carries no data.
                    State = State.Removed;
                    return;
                }
                value = StringValue(data.Length > 1 && data.StartsWith("\"") && data.EndsWith("\"")
                    ? UnescapeString(data.Substring(1, data.Length - 2))
                    : data);
            }
            else if (type.Equals("dword", StringComparison.OrdinalIgnoreCase))
            {
                value = new RegValueNum(Convert.ToUInt32(data.Trim(), 16));
            }
            else
            {
                byte[] bytes = RegValueHelper.BytesFromRegHex(data);
                switch (RegType)
                {
                    case RegistryDataType.REG_SZ:
                    case RegistryDataType.REG_EXPAND_SZ:
                    case RegistryDataType.REG_LINK:
                        value = StringValue(RegValueHelper.StringFromBytes(bytes, regEditVersion).TrimEnd('\0'));
                        break;
                    case RegistryDataType.REG_MULTI_SZ:
                        // The parts are escaped and joined as the snapshot does: {"a","b[1]"}
                        // gives "a[~]b[\[]1[\]]".
                        value = StringValue(string.Join("[~]",
                            RegValueHelper.StringFromBytes(bytes, regEditVersion).TrimEnd('\0').Split('\0')
                                .Select(part => Regex.Replace(part, @"[\[\]]", bracket => bracket.Value == "[" ? @"[\[]" : @"[\]]")).ToArray()));
                        break;
                    case RegistryDataType.REG_DWORD:
                    case RegistryDataType.REG_QWORD:
                        // Little-endian bytes, padded to eight.
                        byte[] number = new byte[8];
                        Array.Copy(bytes, number, Math.Min(bytes.Length, number.Length));
                        value = new RegValueNum(BitConverter.ToUInt64(number, 0));
                        break;
                    default:
                        value = new RegValueBinary(bytes);
                        Encoded = Encoded.True;
                        break;
                }
            }

            XmlValue = value.XmlString;
        }

        /// <summary>
        /// Old text and added text of changed or appended values, as stored in the "origin" and
        /// "appended" elements.
        /// </summary>
        public class TextElement
        {
            [XmlAttribute("enc")]
            [DefaultValue(Encoded.False)]
            public Encoded Encoded { get; set; }

            [XmlText]
            public string Value { get; set; }
        }

        [XmlAttribute("name")]
        public override string Name { get; set; }

        [XmlAttribute("type")]
        public RegistryDataType RegType { get; set; }

        [XmlAttribute("enc")]
        [DefaultValue(Encoded.False)]
        public Encoded Encoded { get; set; }

        /// <summary>
        /// Checksum of data that was too long or binary to keep; the data is then read from the
        /// registry of the machine that builds the package.
        /// </summary>
        [XmlAttribute("cs")]
        public string CheckSum { get; set; }

        /// <summary>
        /// Serialized form of AppendType: "1" or "2", omitted for a value that is not appended.
        /// </summary>
        [XmlAttribute("app")]
        public string AppendTypeString
        {
            get
            {
                return AppendType == RegistryAppendType.None
                    ? null
                    : ((byte)AppendType).ToString(CultureInfo.InvariantCulture);
            }
            set
            {
                byte appendType;
                AppendType = byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out appendType)
                    ? (RegistryAppendType)appendType
                    : RegistryAppendType.None;
            }
        }

        /// <summary>
        /// How the value is merged with the one already on the machine: app="1" puts the added
        /// text in front of the old value, app="2" behind it.
        /// </summary>
        [XmlIgnore]
        public RegistryAppendType AppendType { get; set; }

        /// <summary>
        /// The element text as stored. Never null, so an element holding only child elements is
        /// written without indentation that would come back as text.
        /// </summary>
        [XmlText]
        public string XmlValue
        {
            get { return xmlValue ?? string.Empty; }
            set { xmlValue = value; }
        }

        [XmlElement("origin")]
        public TextElement Origin { get; set; }

        [XmlElement("appended")]
        public TextElement Appended { get; set; }

        [XmlAttribute("app_param_id")]
        public string ParamIDsString
        {
            // Joined with commas and omitted when empty, as for ini values.
            get { return ParamIDs == null || ParamIDs.Count == 0 ? null : string.Join(",", ParamIDs); }
            set { ParamIDs = String.IsNullOrEmpty(value) ? new HashSet<string>() : new HashSet<string>(value.Split(',')); }
        }

        [XmlIgnore]
        public HashSet<string> ParamIDs { get; set; }

        [XmlIgnore]
        public TRegKey ParentKey { get; set; }

        private bool isVisibleIncl = true;

        private bool isVisibleExcl = true;

        /// <summary>
        /// Whether the value shows in the editor's included tree. As for files and keys, setting
        /// it to true shows the parent key and its ancestors there too.
        /// </summary>
        [XmlIgnore]
        public bool IsVisibleIncl
        {
            get { return isVisibleIncl; }
            set
            {
                isVisibleIncl = value;
                if (value && ParentKey != null && !ParentKey.IsVisibleIncl)
                    ParentKey.IsVisibleIncl = true;
            }
        }

        /// <summary>
        /// Whether the value shows in the editor's excluded tree; true shows its ancestors there too.
        /// </summary>
        [XmlIgnore]
        public bool IsVisibleExcl
        {
            get { return isVisibleExcl; }
            set
            {
                isVisibleExcl = value;
                if (value && ParentKey != null && !ParentKey.IsVisibleExcl)
                    ParentKey.IsVisibleExcl = true;
            }
        }

        public override string FullPath
        {
            get
            {
                if (ParentKey == null)
                {
                    return Name;
                }

                return ParentKey.FullPath + @"\" + Name;
            }
        }

        /// <summary>
        /// The data as text: encoded strings decoded, numbers in decimal, and "&lt;binary&gt;" for
        /// binary data.
        /// </summary>
        [XmlIgnore]
        public string Text
        {
            get
            {
                if (Encoded == Encoded.True && IsStringType(RegType))
                {
                    return Decode(XmlValue, Encoded);
                }

                return GetValue().ToString();
            }
        }

        /// <summary>
        /// Text of the value before it changed; null when no old value is stored.
        /// </summary>
        [XmlIgnore]
        public string OldText
        {
            get { return Origin == null ? null : Decode(Origin.Value, Origin.Encoded); }
        }

        /// <summary>
        /// The added part of an appended value, encoded like the value itself; null when there is
        /// none.
        /// </summary>
        [XmlIgnore]
        public string AppendedText
        {
            get { return Appended == null ? null : Decode(Appended.Value, Encoded); }
        }

        /// <summary>
        /// The value as one line of a version 5 .reg file, such as "Path"="C:\\App" or
        /// @=dword:00000001; a removed value gives "name"=-.
        /// </summary>
        [XmlIgnore]
        public string RegEditString
        {
            get
            {
                string name = Name == "@" ? Name : "\"" + Name.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
                if (State == State.Removed)
                {
                    return name + "=-";
                }

                return name + "=" + GetValue().RegFileString(RegType, 5);
            }
        }

        /// <summary>
        /// The first call, with ostream null, creates the file as UTF-16 and writes the version 5
        /// header. Every call writes the parent key header and this value, so several values can
        /// share one writer. The caller must dispose the writer that is returned.
        /// </summary>
        public StreamWriter Export(string targetfile, StreamWriter ostream = null)
        {
            StreamWriter pstream = ostream;
            if (pstream == null)
            {
                pstream = new StreamWriter(targetfile, false, Encoding.Unicode);
                pstream.AutoFlush = true;
                pstream.WriteLine("Windows Registry Editor Version 5.00");
                pstream.WriteLine(";Registry file generated by MsiGenerator");
            }

            pstream.WriteLine();
            if (ParentKey != null)
            {
                pstream.WriteLine("[" + ParentKey.FullPath + "]");
            }
            pstream.WriteLine(RegEditString);
            return pstream;
        }

        /// <summary>
        /// The data as stored in XmlValue, held by the kind of value that reads and writes it:
        /// Base64 bytes when encoded, a number for DWORD and QWORD, UTF-16 bytes of the text for
        /// binary data (as the registry parse strategy reads it), else text.
        /// </summary>
        private IValue GetValue()
        {
            if (Encoded == Encoded.True)
            {
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(XmlValue);
                }
                catch (FormatException)
                {
                    bytes = Encoding.Unicode.GetBytes(XmlValue);
                }
                return new RegValueBinary(bytes);
            }

            switch (RegType)
            {
                case RegistryDataType.REG_DWORD:
                case RegistryDataType.REG_QWORD:
                    return new RegValueNum(ParseNumber(XmlValue, RegType));
                case RegistryDataType.REG_BINARY:
                    return new RegValueBinary(Encoding.Unicode.GetBytes(XmlValue));
                default:
                    return new RegValueString(XmlValue);
            }
        }

        /// <summary>
        /// Reads decimal text; a negative number, as the snapshot stores a DWORD above
        /// int.MaxValue, is taken as its two's complement. Text that is no number gives 0.
        /// </summary>
        private static ulong ParseNumber(string text, RegistryDataType type)
        {
            ulong unsignedValue;
            if (ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out unsignedValue))
            {
                return unsignedValue;
            }

            long signedValue;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out signedValue))
            {
                return type == RegistryDataType.REG_DWORD
                    ? unchecked((uint)signedValue)
                    : unchecked((ulong)signedValue);
            }

            return 0;
        }

        /// <summary>
        /// Text that XML cannot hold (control characters other than tab, CR and LF) is stored
        /// encoded, as the snapshot does.
        /// </summary>
        private IValue StringValue(string text)
        {
            if (text.Any(symbol => symbol < ' ' && symbol != '\t' && symbol != '\r' && symbol != '\n'))
            {
                Encoded = Encoded.True;
                return new RegValueBinary(Encoding.Unicode.GetBytes(text));
            }

            return new RegValueString(text);
        }

        private static bool IsStringType(RegistryDataType type)
        {
            return type == RegistryDataType.REG_SZ || type == RegistryDataType.REG_EXPAND_SZ
                || type == RegistryDataType.REG_MULTI_SZ || type == RegistryDataType.REG_LINK;
        }

        /// <summary>
        /// Encoded text is Base64 of UTF-16 bytes; text that is not Base64 is returned as it is.
        /// </summary>
        private static string Decode(string text, Encoded encoded)
        {
            if (text == null || encoded != Encoded.True)
            {
                return text;
            }

            try
            {
                return Encoding.Unicode.GetString(Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>
        /// Undoes the .reg file escapes of a quoted string: \\ gives \ and \" gives ".
        /// </summary>
        private static string UnescapeString(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == '\\' || text[i + 1] == '"'))
                {
                    i++;
                }
                result.Append(text[i]);
            }

            return result.ToString();
        }
    }
}
