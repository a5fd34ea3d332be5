namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// What a build does with a captured file that a found merge module also holds; a file with no
	/// action (the default) stays in the package.
	/// </summary>
	public enum MsmResourceActionType
	{
		/// <summary>
		/// The merge module installs the same file at the same place, so the captured copy is left
		/// out of the package.
		/// </summary>
		RemoveFromPackage = 1
	}
}
