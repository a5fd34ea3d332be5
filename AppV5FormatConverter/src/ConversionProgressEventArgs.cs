namespace AppV5FormatConverter
{
    using System;

    /// <summary>
    /// One progress report of a conversion: its kind and the step's text.
    /// </summary>
    public class ConversionProgressEventArgs : EventArgs
    {
        public ConversionProgressEventArgs(ProgressMessageType messageType, string conversionStep)
        {
            this.MessageType = messageType;
            this.ConversionStep = conversionStep;
        }

        public ProgressMessageType MessageType { get; private set; }

        public string ConversionStep { get; private set; }
    }
}
