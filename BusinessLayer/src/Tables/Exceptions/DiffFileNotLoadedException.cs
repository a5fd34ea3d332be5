using System;

namespace BusinessLayer.Tables.Exceptions
{
    /// <summary>
    /// Carries the name of the diff file that could not be loaded.
    /// </summary>
    public class DiffFileNotLoadedException : Exception
    {
        public DiffFileNotLoadedException()
        {
        }
        
        /// <summary>
        /// The base exception message is left at its default.
        /// </summary>
        public DiffFileNotLoadedException(string diffFileName)
        {
            DiffFileName = diffFileName;
        }

        public DiffFileNotLoadedException(string diffFileName, string message, Exception innerException)
            : base(message, innerException)
        {
            DiffFileName = diffFileName;
        }

        public string DiffFileName { get; set; }
    }
}
