/*
 * Converts registry values between strings, byte arrays and the comma-separated hex text of .reg
 * files. Strings become bytes as UTF-16 code units, two bytes per char in BitConverter's machine
 * byte order. StringFromBytes reads bytes back as two-byte chars for regEditVersion 5 or as one
 * byte per char for version 4. UnreplaceBrackets restores the placeholders [~], [\[] and [\]] to a
 * null char, [ and ]. TypeFromString maps a .reg type prefix to a RegistryDataType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BusinessLayer.TreeProcessing.ImportExport {
	static class RegValueHelper {
		/// <summary>
		/// Converts the string to a comma-separated list of hex bytes
		/// terminated with a null character.
		/// </summary>
		/// <param name="val">String to transform.</param>
		/// <returns>Hex representation received.</returns>
		public static string RegFileHex(string val) {
			// Example: "A" gives 41,00, and the two added 00 items make "41,00,00,00".
			List<string> values = new List<string>(from byte bt in StringToBytes(val) select bt.ToString("x2"));
			values.Add("00");
			values.Add("00");
			return string.Join(",", values.ToArray());
		}

		public static string RegFileHex(ulong val) {
			// BitConverter always yields eight bytes here, low byte first on little-endian
			// machines, so 1 gives "01,00,00,00,00,00,00,00".
			List<string> values = new List<string>(from byte bt in BitConverter.GetBytes(val) select bt.ToString("x2"));
			return string.Join(",", values.ToArray());
		}

		public static string RegFileHex(byte[] val) {
			List<string> values = new List<string>(from byte bt in val select bt.ToString("x2"));
			return string.Join(",", values.ToArray());
		}

		public static string UnreplaceBrackets(string str) {
			// Example: "a[~]b" becomes "a", a null char and "b", and "x[\[]y" becomes "x[y".
			return str.Replace("[~]", "\x00").Replace(@"[\[]", "[").Replace(@"[\]]", "]");
		}

		public static byte[] UnreplaceBrackets(byte[] bytes, int regEditVersion) {
			// Decodes by regEditVersion, restores placeholders and re-encodes as two bytes per
			// char, so version 4 input doubles in length.
			return StringToBytes(UnreplaceBrackets(StringFromBytes(bytes, regEditVersion)));
		}

		/// <summary>
		/// Converts a comma-separated list of hex bytes to a byte array,
		/// skipping items that can't be parsed.
		/// </summary>
		/// <param name="val">Hex representation to transform.</param>
		/// <returns>Byte array received.</returns>
		public static byte[] BytesFromRegHex(string val) {
			byte tempbyte = 0;
			string parse = val.Replace(',', ' ');

			// Commas become spaces, so "41,00" and "41 00" parse alike. Items that fail are
			// dropped: "41,zz,1ff,0a" gives 0x41 and 0x0a, because zz is not hex and 1ff does not
			// fit in a byte.
			return (from string hex in parse.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
					where byte.TryParse(hex, NumberStyles.HexNumber, null, out tempbyte)
					select tempbyte).ToArray<byte>();
		}

		public static string StringFromBytes(byte[] bytes, int regEditVersion) {
			try {
				string str = string.Empty;

				// Each byte pair is one char. With an odd length, ToChar throws on the last byte
				// and the catch below reports it.
				if (regEditVersion == 5) {
					for (int i = 0; i < bytes.Length; i += 2)
						str += new string(BitConverter.ToChar(bytes, i), 1);
				}

				// Each byte is widened to a char, so 0x41 becomes 'A'. A version other than 4 or 5
				// returns an empty string.
				if (regEditVersion == 4) {
					for (int i = 0; i < bytes.Length; i++) {
						byte[] twoBytes = { bytes[i], 0 };
						str += new string(BitConverter.ToChar(twoBytes, 0), 1);
					}
				}
				
				return str;
			}
			catch {
				// Any failure while decoding surfaces as a plain Exception carrying this message.
				throw new Exception("Cann't convert bytes to string.");
			}
		}

		public static byte[] StringToBytes(string str) {
			List<byte> result = new List<byte>();
			// This is the reverse of version 5 decoding in StringFromBytes.
			foreach (char ch in str.ToCharArray())
				result.AddRange(BitConverter.GetBytes(ch));
			
			return result.ToArray();
		}

		public static string StringFromRegHex(string val, int regEditVersion) {
			// Example: "41,00,42,00" gives "AB" with version 5. With version 4 it gives A, null,
			// B, null.
			return StringFromBytes(BytesFromRegHex(val), regEditVersion);
		}

		public static RegistryDataType TypeFromString(string typestr) {
			// The pattern captures one hex digit and is not anchored, so "hex(7):" matches, while
			// "hex(10)" falls through to the switch and gives REG_NONE.
			Regex rxHex = new Regex(@"hex\((?<num>[\da-f])\)", RegexOptions.IgnoreCase);
            
            if (rxHex.IsMatch(typestr))
            {
                int typenum = 0;
                // A number above REG_QWORD's value gives REG_NONE.
                if (int.TryParse(rxHex.Match(typestr).Groups["num"].Value, NumberStyles.HexNumber, null, out typenum) && (typenum <= (int)RegistryDataType.REG_QWORD))                
                    return (RegistryDataType)(byte)typenum;                
                else                
                    return RegistryDataType.REG_NONE;                
            }
            else
            {
                switch (typestr.ToLower())
                {
                    // The comparison is case-insensitive through ToLower. An empty prefix is
                    // REG_SZ, the type RegValueString writes as a quoted string.
                    case "":
                        return RegistryDataType.REG_SZ;
                    case "hex":
                        return RegistryDataType.REG_BINARY;
                    case "dword":
                        return RegistryDataType.REG_DWORD;
                    default:
                        break;
                }

                // Any other prefix, such as "qword", gives REG_NONE.
                return RegistryDataType.REG_NONE;
            }			
		}
	}
}
