using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsmPool.Interfaces;

namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// A registry key or value of a found merge module: either the pool's own entry (in the module)
	/// or a captured entry that matches it. Key is the full key path with its hive first (for
	/// example HKLM\Software\A); Name is the value's name.
	/// </summary>
	public class FoundMsmReg
	{
		/// <summary>
		/// A key or value the merge module writes.
		/// </summary>
		public FoundMsmReg(IRegistryItem registry)
		{
			IsInMsm = true;
			Key = registry.FullPath;
			IRegistryValueItem value = registry as IRegistryValueItem;
			IsValue = value != null;
			if (value != null)
			{
				Name = value.Name;
			}
		}

		/// <summary>
		/// A captured key or value that matches an entry of the merge module. As in the pool, an
		/// entry with neither name nor value stands for the key itself.
		/// </summary>
		public FoundMsmReg(IMsiRegistryItem registry)
		{
			IsInMsm = false;
			Key = registry.FullPath;
			Name = registry.Name;
			IsValue = !(string.IsNullOrEmpty(registry.Name) && registry.Value == null);
		}

		public string Key { get; private set; }

		public string Name { get; private set; }

		public bool IsValue { get; private set; }

		/// <summary>
		/// True for the merge module's own entry, false for a captured one.
		/// </summary>
		public bool IsInMsm { get; private set; }

		/// <summary>
		/// Set for a captured entry that is to stay in the package although the module has it.
		/// </summary>
		public bool IsLeavedInPackage { get; set; }
	}
}
