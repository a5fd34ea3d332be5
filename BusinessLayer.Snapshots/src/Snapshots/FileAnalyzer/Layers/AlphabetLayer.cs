/*
 * Scores how much the sample looks like readable text by the share of bytes that are spaces,
 * common punctuation, Latin letters or bytes 0xC0 to 0xFF. The base Layer counts bytes found in
 * range, and GetUpdatedHypothesy maps that share to a score between 0 and 1 along two straight
 * lines that meet the thresholds 0.6 and 0.8.
 */
namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer.Layers
{
    internal class AlphabetLayer: Layer
    {
        /// <summary>
        /// Lower threshold; shares between this and the 0.8 from CreateHypothesy score 0.75 to 1.
        /// </summary>
        private double a = 0.6;
        private double pA = 0.75;
        /// <summary>
        /// Score ceiling for shares below a; pB and pA leave a jump from 0.25 to 0.75 at the
        /// threshold.
        /// </summary>
        private double pB = 0.25;

        public AlphabetLayer(int dataSize)
            : base(dataSize)
        { }

        /// <summary>
        /// Share of in-range bytes at or above which the sample scores a full 1; the base
        /// constructor stores this as initialHypothesy.
        /// </summary>
        protected override double CreateHypothesy()
        {
            return 0.8;
        }

        /// <summary>
        /// Only the keys matter, and the values stay null; adding a byte that is already present
        /// makes Dictionary.Add throw during construction.
        /// </summary>
        protected override void FillRange()
        {
            range.Add(0x20, null);  /*пробел*/
            range.Add(0x21, null);  /*!*/
            range.Add(0x22, null);  /*"*/
            range.Add(0x27, null);  /*'*/
            range.Add(0x2C, null);  /*,*/
            range.Add(0x2D, null);  /*-*/
            range.Add(0x2E, null);  /*.*/
            range.Add(0x3A, null);  /*:*/
            range.Add(0x3B, null);  /*;*/
            range.Add(0x3F, null);  /*?*/
            range.Add(0x41, null);  /*A*/
            range.Add(0x42, null);  /*B*/
            range.Add(0x43, null);  /*C*/
            range.Add(0x44, null);  /*D*/
            range.Add(0x45, null);  /*E*/
            range.Add(0x46, null);  /*F*/
            range.Add(0x47, null);  /*G*/
            range.Add(0x48, null);  /*H*/
            range.Add(0x49, null);  /*I*/
            range.Add(0x4A, null);  /*J*/
            range.Add(0x4B, null);  /*K*/
            range.Add(0x4C, null);  /*L*/
            range.Add(0x4D, null);  /*M*/
            range.Add(0x4E, null);  /*N*/
            range.Add(0x4F, null);  /*O*/
            range.Add(0x50, null);  /*P*/
            range.Add(0x51, null);  /*Q*/
            range.Add(0x52, null);  /*R*/
            range.Add(0x53, null);  /*S*/
            range.Add(0x54, null);  /*T*/
            range.Add(0x55, null);  /*U*/
            range.Add(0x56, null);  /*V*/
            range.Add(0x57, null);  /*W*/
            range.Add(0x58, null);  /*X*/
            range.Add(0x59, null);  /*Y*/
            range.Add(0x5A, null);  /*Z*/
            range.Add(0x61, null);  /*a*/
            range.Add(0x62, null);  /*b*/
            range.Add(0x63, null);  /*c*/
            range.Add(0x64, null);  /*d*/
            range.Add(0x65, null);  /*e*/
            range.Add(0x66, null);  /*f*/
            range.Add(0x67, null);  /*g*/
            range.Add(0x68, null);  /*h*/
            range.Add(0x69, null);  /*i*/
            range.Add(0x6A, null);  /*j*/
            range.Add(0x6B, null);  /*k*/
            range.Add(0x6C, null);  /*l*/
            range.Add(0x6D, null);  /*m*/
            range.Add(0x6E, null);  /*n*/
            range.Add(0x6F, null);  /*o*/
            range.Add(0x70, null);  /*p*/
            range.Add(0x71, null);  /*q*/
            range.Add(0x72, null);  /*r*/
            range.Add(0x73, null);  /*s*/
            range.Add(0x74, null);  /*t*/
            range.Add(0x75, null);  /*u*/
            range.Add(0x76, null);  /*v*/
            range.Add(0x77, null);  /*w*/
            range.Add(0x78, null);  /*x*/
            range.Add(0x79, null);  /*y*/
            range.Add(0x7A, null);  /*z*/
            range.Add(0xC0, null);    /* À */
            range.Add(0xC1, null);    /* Á */
            range.Add(0xC2, null);    /* Â */
            range.Add(0xC3, null);    /* Ã */
            range.Add(0xC4, null);    /* Ä */
            range.Add(0xC5, null);    /* Å */
            range.Add(0xC6, null);    /* Æ */
            range.Add(0xC7, null);    /* Ç */
            range.Add(0xC8, null);    /* È */
            range.Add(0xC9, null);    /* É */
            range.Add(0xCA, null);    /* Ê */
            range.Add(0xCB, null);    /* Ë */
            range.Add(0xCC, null);    /* Ì */
            range.Add(0xCD, null);    /* Í */
            range.Add(0xCE, null);    /* Î */
            range.Add(0xCF, null);    /* Ï */
            range.Add(0xD0, null);    /* Ð */
            range.Add(0xD1, null);    /* Ñ */
            range.Add(0xD2, null);    /* Ò */
            range.Add(0xD3, null);    /* Ó */
            range.Add(0xD4, null);    /* Ô */
            range.Add(0xD5, null);    /* Õ */
            range.Add(0xD6, null);    /* Ö */
            range.Add(0xD7, null);    /* × */
            range.Add(0xD8, null);    /* Ø */
            range.Add(0xD9, null);    /* Ù */
            range.Add(0xDA, null);    /* Ú */
            range.Add(0xDB, null);    /* Û */
            range.Add(0xDC, null);    /* Ü */
            range.Add(0xDD, null);    /* Ý */
            range.Add(0xDE, null);    /* Þ */
            range.Add(0xDF, null);    /* ß */
            range.Add(0xE0, null);    /* à */
            range.Add(0xE1, null);    /* á */
            range.Add(0xE2, null);    /* â */
            range.Add(0xE3, null);    /* ã */
            range.Add(0xE4, null);    /* ä */
            range.Add(0xE5, null);    /* å */
            range.Add(0xE6, null);    /* æ */
            range.Add(0xE7, null);    /* ç */
            range.Add(0xE8, null);    /* è */
            range.Add(0xE9, null);    /* é */
            range.Add(0xEA, null);    /* ê */
            range.Add(0xEB, null);    /* ë */
            range.Add(0xEC, null);    /* ì */
            range.Add(0xED, null);    /* í */
            range.Add(0xEE, null);    /* î */
            range.Add(0xEF, null);    /* ï */
            range.Add(0xF0, null);    /* ð */
            range.Add(0xF1, null);    /* ñ */
            range.Add(0xF2, null);    /* ò */
            range.Add(0xF3, null);    /* ó */
            range.Add(0xF4, null);    /* ô */
            range.Add(0xF5, null);    /* õ */
            range.Add(0xF6, null);    /* ö */
            range.Add(0xF7, null);    /* ÷ */
            range.Add(0xF8, null);    /* ø */
            range.Add(0xF9, null);    /* ù */
            range.Add(0xFA, null);    /* ú */
            range.Add(0xFB, null);    /* û */
            range.Add(0xFC, null);    /* ü */
            range.Add(0xFD, null);    /* ý */
            range.Add(0xFE, null);    /* þ */
            range.Add(0xFF, null);    /* ÿ */
        }

        public override double GetUpdatedHypothesy()
        {
            // The count covers dataSize - 1 pairs but is divided by dataSize, so a 10-byte sample
            // of only letters gives 9/10 = 0.9. A zero-byte sample gives 0/0, which is NaN; every
            // comparison below fails, and the final return 0 is reached.
            double P = (double) bytesInRangeCount/(double) dataSize;

            if(P >= initialHypothesy)        
            {
                return 1;
            }

            if(P >= a && P < initialHypothesy)       
            {
                // Linear between (0.6, 0.75) and (0.8, 1): P = 0.7 gives 1 - 0.1 * 0.25 / 0.2 =
                // 0.875.
                return GetP(initialHypothesy, a, P, 1, pA);
            }

            if(P < a)       
            {
                // Linear between (0, 0) and (0.6, 0.25): P = 0.3 gives 0.25 - 0.3 * 0.25 / 0.6 =
                // 0.125.
                return GetP(a, 0, P, pB, 0);
            }

            return 0;
        }
    }
}
