/*
 * Builds the MsiAssemblyName table, one name/value row for each identity attribute of a
 * component's assembly. The .NET overload reads the attributes from a reflection-loaded Assembly,
 * and the Win32 overload copies them from a Win32AssemblyInfo. Both pass every pair to one private
 * AddRecord that keys the row by component and value. Each record writes Component_, Name and
 * Value, with component and name as its key.
 */
using System;
using System.Text;
using log4net;

using BusinessLayer.Tables.Base;
using BusinessLayer.Utils;
using MSILayer;
using MSILayer.ColumnDataTypes;
using DataLayer;
using static DataLayer.DataHelper;
using System.Reflection;
using BusinessLayer.Common;
using BusinessLayer.Common.Utils;

namespace BusinessLayer.Tables.NET
{
  internal class MsiAssemblyName : CompositeIdentifierTable<MsiAssemblyNameRecord, String>
  {
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public override String TableName
    {
      get { return TableNames.MsiAssemblyName; }
    }

    /// <summary>
    /// Renders bytes as lowercase hex, two digits each: a one-digit byte such as 0x7 gets a leading
    /// 0, so { 0x07, 0xab } becomes "07ab", and an empty array gives an empty string.
    /// </summary>
    private static String ConvertByteArrayToString(byte[] bytes)
    {
      StringBuilder str = new StringBuilder();
      for (Int32 i = 0; i < bytes.GetLength(0); i++)
      {
        String part = String.Format("{0:x}", bytes[i]);
        if (part.Length == 2)
        {
          str.AppendFormat("{0:x}", bytes[i]);
        }
        else
        {
          str.Append("0");
          str.AppendFormat("{0:x}", bytes[i]);
        }
      }
      return (str.ToString());
    }

    /// <summary>
    /// Any exception while reading the name is logged and swallowed, and rows added before it stay
    /// in the table.
    /// </summary>
    public void AddRecord(Assembly assembly, Identifier component)
    {
      try
      {
        AssemblyName assemblyName = assembly.GetName();
        AddRecord(component, "Name", assemblyName.Name);
        AddRecord(component, "Version", assemblyName.Version.ToString());

        String culture = assemblyName.CultureInfo.Name;
        // An empty culture name, as for the invariant culture, is stored as "neutral".
        AddRecord(component, "Culture", String.IsNullOrEmpty(culture) ? "neutral" : culture);

        Byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
        // An unsigned assembly yields an empty token, which converts to an empty string, so no row
        // is added.
        if (publicKeyToken != null && !String.IsNullOrEmpty(ConvertByteArrayToString(publicKeyToken)))
        {
          AddRecord(component, "PublicKeyToken", ConvertByteArrayToString(publicKeyToken));
        }

        String processorArchitecture = assemblyName.ProcessorArchitecture.ToString();
        // ProcessorArchitecture.None has the text "None" and is left out; other values are stored
        // by enum name, such as MSIL or X86.
        if (processorArchitecture.CompareTo("None") != 0)
        {
          AddRecord(component, "ProcessorArchitecture", processorArchitecture);
        }
      }
      catch (Exception ex)
      {
        _log.Error(ex.Message, ex);
      }
    }

    /// <summary>
    /// Win32 attribute names are written in lower case, unlike the .NET ones above; only the public
    /// key token is skipped when null.
    /// </summary>
    public void AddRecord(Win32AssemblyInfo info, Identifier component)
    {
      AddRecord(component, "name", info.Name);
      AddRecord(component, "version", info.Version);
      AddRecord(component, "processorArchitecture", info.ProcessorArchitecture);
      if (info.PublicKeyToken != null)
      {
        AddRecord(component, "publicKeyToken", info.PublicKeyToken);
      }
      AddRecord(component, "type", info.Type);
    }

    private void AddRecord(Identifier component, String name, String value)
    {
      // The composite key pairs the component with the value, not the attribute name; when two
      // attributes of one component have the same value, NewCompositeUniqueKey numbers the second
      // key, so both rows are kept.
      Pair<Identifier, String> cKey = NewCompositeUniqueKey(component.ToString(), value);
      this[cKey] = new MsiAssemblyNameRecord(component, name, value);
    }
  }

  internal class MsiAssemblyNameRecord : RecordBase, IRecord
  {
    public Identifier Component { get; set; }
    public String Name { get; set; }
    public String Value { get; set; }

    public MsiAssemblyNameRecord(Identifier component, String name, String value)
    {
      // A record must name its component; name and value may be null.
      if (component == null)
        throw new ArgumentNullException("component");
      Component = component;
      Name = name;
      Value = value;
    }

    public override String ToString()
    {
      return String.Format("{0}, {1}={2}", Component, Name, Value);
    }

    public override bool IsCorrectConvert(Int32 codePage)
    {
      // Name and value are joined so a single check covers every character written as text.
      String name = Name;
      String value = Value;
      String all = name + value;

      if (CodePageChecker.FitCodePage(all, codePage))
        return true;

      return false;
    }

    public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
    {
      // Component_ and Name together form the key, so the written table holds one row per
      // attribute name of a component.
      SqlConstructor[] constructors = new SqlConstructor[3];
      constructors[0] = new SqlConstructor
      {
        Field = "Component_",
        IsKey = true,
        Type = "Str",
        Value = Component.ToString()
      };
      constructors[1] = new SqlConstructor
      {
        Field = "Name",
        IsKey = true,
        Type = "Str",
        Value = Name
      };
      constructors[2] = new SqlConstructor
      {
        Field = "Value",
        IsKey = false,
        Type = "Str",
        Value = Value
      };
      return DataHelper.SetData(hDatabase, TableNames.MsiAssemblyName, constructors);
    }
  }
}
