namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer.Layers
{
    /// <summary>
    /// Scores text by how rare control bytes are; tab, LF, FF and CR are left out because they
    /// occur in ordinary text.
    /// </summary>
    internal class BinarySymbolsLayer: Layer
    {
        private double a = 0.01;
        private double pA = 0.75;
        private double pB = 0.1;

        public BinarySymbolsLayer(int dataSize): base(dataSize)
        {
        }

        protected override void FillRange()
        {
            range.Add(0x00, null);  /*нуль-символ*/
            range.Add(0x01, null);  /*начало заголовка*/
            range.Add(0x02, null);  /*начало текста*/
            range.Add(0x03, null);  /*конец текста*/
            range.Add(0x04, null);  /*конец передачи*/
            range.Add(0x05, null);  /*запрос*/
            range.Add(0x06, null);  /*подтверждение*/
            range.Add(0x07, null);  /*звонок*/
            range.Add(0x08, null);  /*забой, backspace, <-*/
            range.Add(0x0B, null);  /*вертикальная табуляция*/
            range.Add(0x0E, null);  /*переключение регистра вкл*/
            range.Add(0x0F, null);  /*переключение регистра выкл*/
            range.Add(0x10, null);  /*переключение режимов передачи*/
            range.Add(0x11, null);  /*Xon, возобновление передачи*/
            range.Add(0x12, null);  /*включение вспомагательного аппарата*/
            range.Add(0x13, null);  /*приостановка передачи*/
            range.Add(0x14, null);  /*выключение вспомагательного аппарата*/
            range.Add(0x15, null);  /*отрицательное подтверждение*/
            range.Add(0x16, null);  /*синхронизация*/
            range.Add(0x17, null);  /*конец блока данных*/
            range.Add(0x18, null);  /*отмена текста*/
            range.Add(0x19, null);  /*конец носителя*/
            range.Add(0x1A, null);  /*строка вниз*/
            range.Add(0x1B, null);  /*escape, esc*/
            range.Add(0x1C, null);  /*разделитель файлов*/
            range.Add(0x1D, null);  /*разделитель групп*/
            range.Add(0x1E, null);  /*разделитель записей*/
            range.Add(0x1F, null);  /*разделитель элементов*/
        }

        /// <summary>
        /// Share of control bytes at or below which the layer gives full score.
        /// </summary>
        protected override double CreateHypothesy()
        {
            return 0.005;
        }

        /// <summary>
        /// At up to 0.5% the score is 1; up to 1% it falls toward 0.75; above 1% it falls from 0.1
        /// toward 0 at a share of 1. Example: 0.0075 gives 1 - 0.0025*0.25/0.005 = 0.875.
        /// </summary>
        public override double GetUpdatedHypothesy()
        {
            double P = (double) bytesInRangeCount/(double) dataSize;

            if(P <= initialHypothesy)       
            {
                return 1;
            }

            if(P >= initialHypothesy && P <= a)       
            {
                return GetP(initialHypothesy, a, P, 1, pA);
            }

            if(P > a)       
            {
                return GetP(a, 1, P, pB, 0);
            }

            return 0;
        }
    }
}
