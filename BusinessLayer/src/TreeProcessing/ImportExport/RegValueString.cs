/*
 * Holds a registry string value. It is stored in XML unchanged and written to a .reg file in the
 * form its registry type needs.
 */
using System.Windows;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	class RegValueString: IValue
	{
		public RegValueString(string str)
		{
			val = str;
		}

		private string val;

		public string XmlString
		{
			get
			{
				return val;
			}
			set
			{
				val = value;
			}
		}

		public string RegFileString(RegistryDataType type, int regEditVersion)
		{
			// REG_SZ is quoted, with backslashes and quotes escaped: a\b becomes "a\\b".
			if (type == RegistryDataType.REG_SZ)
				return "\"" + val.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
			else if (type == RegistryDataType.REG_MULTI_SZ)
				return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(RegValueHelper.UnreplaceBrackets(val)) + ",00,00";
			else 
				return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(val);
		}

		public override string ToString()
		{
			return val;
		}
	}
}
