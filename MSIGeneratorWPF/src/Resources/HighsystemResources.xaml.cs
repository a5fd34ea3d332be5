/*
 * Partial ResourceDictionary class whose parameterless constructor contains no code.
 */
namespace MSIGeneratorWPF.Resources
{
    using System.Windows;
	
	public partial class HighsystemResources : ResourceDictionary
	{
        public HighsystemResources()
		{
		}
	}
}
