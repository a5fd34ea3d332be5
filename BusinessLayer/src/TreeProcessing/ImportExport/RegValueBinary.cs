/*
 * Holds a binary registry value. In XML it is stored as Base64 text. In a .reg file it is written
 * as hex(n): followed by comma-separated bytes, where n is the registry type number in lowercase
 * hex.
 */
using System.Windows;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	class RegValueBinary: IValue // RegistryValueKind.Binary
	{
		public RegValueBinary(byte[] binary)
		{
			val = binary;
		}

		private byte[] val;

		public string XmlString
		{
			get
			{
				return System.Convert.ToBase64String(val);
			}
			set
			{
				val = System.Convert.FromBase64String(value);
			}
		}

		public string RegFileString(RegistryDataType type, int regEditVersion)
		{
			switch (type)
			{
				
                // String types get two extra zero bytes as a UTF-16 null terminator.
                case RegistryDataType.REG_SZ:
				case RegistryDataType.REG_EXPAND_SZ:
				case RegistryDataType.REG_LINK:
					return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(val) + ",00,00";
				case RegistryDataType.REG_MULTI_SZ:
					// The bytes are decoded according to regEditVersion, their placeholders are
					// restored, and the result is re-encoded as UTF-16. Four zero bytes end the
					// multi-string list.
					return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(RegValueHelper.UnreplaceBrackets(val, regEditVersion)) + ",00,00,00,00";
				default:
					return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(val);
			}
		}

		public override string ToString()
		{
			return "<binary>";
		}
	}
}
