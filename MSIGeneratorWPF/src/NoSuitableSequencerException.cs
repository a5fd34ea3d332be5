using System;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Thrown when no suitable sequencer is found. The original cause is kept as the inner
    /// exception.
    /// </summary>
    public class NoSuitableSequencerException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoSuitableSequencerException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="ex">The inner exception.</param>
        public NoSuitableSequencerException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
