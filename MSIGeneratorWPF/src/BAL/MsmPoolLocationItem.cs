/*
 * One MSM pool folder path; MsmChecker searches only the enabled ones.
 */
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.BAL
{
	using System.Runtime.CompilerServices;

	public class MsmPoolLocationItem
	{
		public bool IsEnabled { get; set; }

		public string Path { get; set; }
	}
}
