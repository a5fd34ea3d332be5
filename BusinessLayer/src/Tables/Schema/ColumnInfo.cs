using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Globalization;

namespace BusinessLayer.Tables.Schema
{
    /// <summary>
    /// One column of a table schema, read from XML; Type holds the IDT type code such as "s72" or
    /// "i2".
    /// </summary>
    [XmlRoot("column")]
    public class ColumnInfo
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("number")]
        public int Number { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

		/// <summary>
		/// One type letter (s, l, i, v in either case) followed by decimal digits, nothing else.
		/// </summary>
		private static Regex rxIdtType = new Regex(@"^([slivSLIV])(\d+)$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
		[XmlIgnore]
		public string SqlType
		{
			// Translates the IDT code into a column definition for CREATE TABLE; a lowercase
			// letter means the column is NOT NULL.
			get
			{
				// Regex for IDT column type format:
				if (Type == null) return null;

				Match m = rxIdtType.Match(Type);

				if (!m.Success)
					throw new FormatException("Wrong MSI column type format.");

				// Extracting the type letter and the size value from IDT column type format.
				char typeLetter = m.Groups[1].Value[0];
				// Example: "s72" gives "CHAR(72) NOT NULL", while "S72" gives "CHAR(72)" with
				// nulls allowed.
				string canNull = char.IsLower(typeLetter) ? " NOT NULL" : string.Empty;

				// Checking the size for extra cases.
				short size;
				// Digits too large for a short, such as "s99999", fail here with the same format
				// error.
				if (!short.TryParse(m.Groups[2].Value, out size))
					throw new FormatException("Wrong MSI column type format.");

				string result;

				switch (char.ToLowerInvariant(typeLetter))
				{
					// "s0" becomes "LONGCHAR" and any other size a fixed CHAR of that length.
					case 's': // Char size required to be >= 0. RTF-Value must be 0.
						result = (size == 0) ? "LONGCHAR" + canNull : "CHAR(" + size.ToString(CultureInfo.InvariantCulture) + ")" + canNull;
						break;
					// Same as 's' with LOCALIZABLE appended, for example "L0" gives "LONGCHAR
					// LOCALIZABLE".
					case 'l': // Char size required to be >= 0. RTF-Value must be 0.
						result = (size == 0) ? "LONGCHAR" + canNull + " LOCALIZABLE" : "CHAR(" + size.ToString(CultureInfo.InvariantCulture) + ")" + canNull + " LOCALIZABLE";
						break;
					// "i2" becomes INT and "i4" becomes LONG; any other size is rejected.
					case 'i': // Int size required to be 2 or 4.
						if (size == 2)
							result = "INT" + canNull;
						else if (size == 4)
							result = "LONG" + canNull;
						else
							throw new FormatException("Wrong MSI column type format.");
						break;
					// Only "v0" or "V0" is accepted and becomes OBJECT.
					case 'v': // No-size type. RTF-Value must be 0.
						if (size == 0)
							result = "OBJECT" + canNull;
						else
							throw new FormatException("Wrong MSI column type format.");
						break;
					default:
						throw new FormatException("Wrong MSI column type format.");
				}

				return result;
			}
		}

		[XmlAttribute("key")]
        public bool IsKey { get; set; }

        [XmlElement("validation")]
        public ValidationInfo Validation { get; set; }
    }
}
