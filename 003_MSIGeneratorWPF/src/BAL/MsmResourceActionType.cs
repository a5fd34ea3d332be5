namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// What a build does with a captured file that a found merge module also holds.
	/// </summary>
	public enum MsmResourceActionType
	{
		/// <summary>
		/// Nothing decided: the captured file stays in the package.
		/// </summary>
		None = 0,

		/// <summary>
		/// The merge module installs the same file at the same place, so the captured copy is left
		/// out of the package.
		/// </summary>
		RemoveFromPackage = 1
	}
}
