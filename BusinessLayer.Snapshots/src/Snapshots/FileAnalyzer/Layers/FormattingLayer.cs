/*
 * Scores formatting bytes, meaning tabs, form feeds and CR LF pairs, with a peak of 1 when their
 * share equals 0.02. The score falls linearly to 0 for a share of 0 or 1.
 */
using System.Linq;

namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer.Layers
{
    internal class FormattingLayer: Layer
    {
        public FormattingLayer(int dataSize): base(dataSize)
        {

        }

        protected override void FillRange()
        {
            range.Add(0x09, null);    /*горизонтальная табуляция*/
            range.Add(0x0C, null);    /*прогон страницы, new page, NP*/
        }

        protected override double CreateHypothesy()
        {
            return 0.02;
        }

        public override double GetUpdatedHypothesy()
        {
            double P = (double) bytesInRangeCount/(double) dataSize;

            if(P >= initialHypothesy)       
            {
                // Example: P = 0.51 gives 1 - 0.49 / 0.98 = 0.5.
                return GetP(initialHypothesy, 1, P, 1, 0); 
            }

            // Example: P = 0.01 gives 1 - 0.01 / 0.02 = 0.5.
            return GetP(initialHypothesy, 0, P, 1, 0);
        }

        public override void ProcessSymbol(byte first, byte second)
        {
           // A CR LF pair is counted once, at the CR, because the LF byte itself is not in range.
           if(first == 0x0D && second == 0x0A)
            {
                bytesInRangeCount++;
            }
            else if(range.Keys.Contains(first))
            {
                bytesInRangeCount++; 
            }
        }
    }
}
