/*
 * Pairs a text-file and a binary-file likelihood value; both are set by the constructor and can be
 * reassigned through their public setters.
 */
namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer
{
    internal class Hypothesy
    {
        public double TextFile { get; set; }
        public double BinaryFile { get; set; }

        public Hypothesy(double textFileHyp, double binaryFileHyp)
        {
            TextFile = textFileHyp;
            BinaryFile = binaryFileHyp;
        }
    }
}
