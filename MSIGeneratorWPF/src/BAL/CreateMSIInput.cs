namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// The arguments of a package build from the command line (-p): the capture file and the
	/// package to write. <see cref="MsiMaker.CreateMsi"/> hands it to its worker.
	/// </summary>
	public class CreateMSIInput
	{
		public CreateMSIInput(string diffFileLocation, string msiFileName)
		{
			DiffFileLocation = diffFileLocation;
			MsiFileName = msiFileName;
		}

		public string DiffFileLocation { get; private set; }

		public string MsiFileName { get; private set; }
	}
}
