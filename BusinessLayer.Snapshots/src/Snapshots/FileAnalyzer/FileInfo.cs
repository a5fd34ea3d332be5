/*
 * Result of Analyzer.Analyze: the text-or-binary verdict plus the text encoding kind it assigns.
 */
namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer
{
    public class FileInfo
    {
        public FileType FileType { get; set; }
        public TextFileType TextFileType { get; set; }
    }
}
