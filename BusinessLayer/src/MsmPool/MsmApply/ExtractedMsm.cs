/*
 * Tracks an extracted module's path and its extracted files, each paired with a sequence number.
 */
using System.Collections.Generic;
using System.IO;

namespace BusinessLayer.MsmPool.MsmApply
{
	public class ExtractedMsm
	{
		public ExtractedMsm(string path) : this()
		{
			Path = path;
		}

		private ExtractedMsm()
		{
			ExtractedFiles = new List<KeyValuePair<string, int>>();
		}

		public string Path { get; private set; }
		public List<KeyValuePair<string, int>> ExtractedFiles
		{
			get;
			private set;
		}

		public void AddFile(string file, int sequence)
		{
			ExtractedFiles.Add(new KeyValuePair<string, int>(file, sequence));
		}

		public void Sort()
		{
			// Sorts the files in place by ascending sequence number; List.Sort is unstable, so
			// files with equal sequences may swap places.
			ExtractedFiles.Sort((pair, valuePair) => pair.Value.CompareTo(valuePair.Value));
		}
	}

}
