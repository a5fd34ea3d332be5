using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsmPool.Interfaces;

namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// A file of a found merge module: either the pool's own file (in the module) or a captured
	/// file that matches it. Location is the folder and Name the file name, so Location + "\" + Name
	/// is the full path.
	/// </summary>
	public class FoundMsmFile
	{
		/// <summary>
		/// A file the merge module installs, with its path resolved for this machine.
		/// </summary>
		public FoundMsmFile(IFileItem file)
		{
			IsInMsm = true;
			Name = file.Name;
			Location = GetLocation(file.FullPath);
		}

		/// <summary>
		/// A captured file that matches a file of the merge module.
		/// </summary>
		public FoundMsmFile(IMsiFileItem file)
		{
			IsInMsm = false;
			Name = file.Name;
			Location = GetLocation(file.MsiFullPath);
		}

		public string Name { get; private set; }

		public string Location { get; private set; }

		/// <summary>
		/// True for the merge module's own file, false for a captured one.
		/// </summary>
		public bool IsInMsm { get; private set; }

		public MsmResourceActionType Action { get; set; }

		/// <summary>
		/// A captured file stays in the package unless the merge module installs the same file at
		/// the same place (<see cref="MsmResourceActionType.RemoveFromPackage"/>).
		/// </summary>
		public bool IsLeavedInPackage
		{
			get { return !IsInMsm && Action != MsmResourceActionType.RemoveFromPackage; }
		}

		private static string GetLocation(string fullPath)
		{
			int pos = fullPath.LastIndexOf('\\');
			return pos == -1 ? string.Empty : fullPath.Substring(0, pos);
		}
	}
}
