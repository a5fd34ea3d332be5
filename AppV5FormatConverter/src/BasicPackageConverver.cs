namespace AppV5FormatConverter
{
    using System;

    /// <summary>
    /// A converter from the package at SourcePackagePath to the one at DestinationPackagePath; it
    /// reports each step of the conversion through ConversionProgressChanged.
    /// </summary>
    public abstract class BasicPackageConverver
    {
        public event EventHandler<ConversionProgressEventArgs> ConversionProgressChanged;

        public string SourcePackagePath { get; set; }

        public string DestinationPackagePath { get; set; }

        public abstract ConversionResults ConvertPackage();

        protected void OnConversionProgressChanged(ConversionSteps conversionStep)
        {
            EventHandler<ConversionProgressEventArgs> handler = this.ConversionProgressChanged;
            if (handler != null)
            {
                handler(this, new ConversionProgressEventArgs(ProgressMessageType.Log, conversionStep.ToString()));
            }
        }
    }
}
