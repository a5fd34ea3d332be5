using System;

namespace BusinessLayer.Tables.Exceptions
{
    /// <summary>
    /// Carries the diff file name for a target configuration section that was not found.
    /// </summary>
    public class TargetConfigSectionNotFoundException : Exception
    {
        public TargetConfigSectionNotFoundException()
        {
        }

        /// <summary>
        /// The base exception message is left at its default.
        /// </summary>
        public TargetConfigSectionNotFoundException(string diffFileName)
        {
            DiffFileName = diffFileName;
        }

        public TargetConfigSectionNotFoundException(string diffFileName, string message, Exception innerException)
            : base(message, innerException)
        {
            DiffFileName = diffFileName;
        }

        public string DiffFileName { get; set; }
    }
}
