namespace AppV5FormatConverter.Exceptions
{
    using System;

    /// <summary>
    /// Thrown when the registry names no App-V 5 Sequencer folder.
    /// </summary>
    public class SequencerNotFoundException : Exception
    {
        public SequencerNotFoundException()
            : base("The App-V 5 Sequencer was not found.")
        {
        }
    }
}
