/*
 * Base for the byte-share layers: it counts how many first bytes of each pair fall in a key set,
 * and subclasses turn that count into a score.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer.Layers
{
    internal abstract class Layer
    {
        protected int dataSize;
        protected int bytesInRangeCount;
        protected Dictionary<Byte, object> range = new Dictionary<byte, object>(); 

        protected double initialHypothesy;

        /// <summary>
        /// CreateHypothesy and FillRange run from this constructor, before any derived constructor
        /// body; derived field initializers such as a and pA have already run.
        /// </summary>
        protected Layer(int dataSize)
        {
            this.dataSize = dataSize;
            this.initialHypothesy = CreateHypothesy();
            FillRange();
        }

        protected abstract void FillRange();
        protected abstract double CreateHypothesy();
            
        public abstract double GetUpdatedHypothesy();

        /// <summary>
        /// Linear interpolation: starts at the larger of firstP and secondP and subtracts the
        /// distance from firstVal, scaled by the P span over the value span. Example: GetP(0.8,
        /// 0.6, 0.7, 1, 0.75) = 0.875.
        /// </summary>
        protected double GetP(double firstVal, double secondVal, double realVal, double firstP, double secondP )
        {
            double abs1 = Math.Abs(realVal - firstVal);
            double abs2 = Math.Abs(firstVal - secondVal);
            double absP = Math.Abs(firstP - secondP);
            return (firstP > secondP ? firstP : secondP) - ((abs1 * absP)/abs2);
        }

        public virtual void ProcessSymbol(byte first, byte second)
        {
            if(range.ContainsKey(first))
            {
                bytesInRangeCount++;
            }
        }
    }
}
