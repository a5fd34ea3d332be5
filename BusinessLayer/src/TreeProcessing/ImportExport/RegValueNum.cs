/*
 * Holds a numeric registry value as a ulong. In XML it is invariant decimal text. In a .reg file
 * it is written as dword: for REG_DWORD, or otherwise as an eight-byte hex(n) list.
 */
using System.Windows;
using System.Globalization;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	class RegValueNum: IValue //DWORD
	{
		public RegValueNum(ulong num)
		{
			val = num;
		}

		private ulong val;

		public string XmlString
		{
			get
			{
				return val.ToString(CultureInfo.InvariantCulture);
			}
			set
			{
				ulong ulValue;
				// Text that does not parse as a ulong, including null and negative numbers, sets
				// the value to 0.
				val = ((ulong.TryParse(value, out ulValue)) ? ulValue : 0);
			}
		}

		public string RegFileString(RegistryDataType type, int regEditVersion)
		{
			// Example: 255 as REG_DWORD gives dword:000000ff.
			if ((type == RegistryDataType.REG_DWORD) && (val <= ulong.MaxValue))
				return "dword:" + val.ToString("x8");
			else
				return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(val);
		}

		public override string ToString()
		{
			return val.ToString(CultureInfo.InvariantCulture);
		}
	}
}
