namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// A wrapper for the command line window.
    /// </summary>
    public class GlobalReportingWrapper : Wrapper
    {
        /// <summary>
        /// constructor
        /// </summary>
        public GlobalReportingWrapper()
        {
        }
        
        /// <summary>
        /// Checks the data against this wrapper to see if it could have been created by this wrapper.
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="data"></param>
        /// <returns>true/false</returns>
        public override bool IsMatch(string paramName, string data)
        {
            // Always false, so no parameter name or data is ever claimed by this wrapper.
            return false;
        }

        /// <summary>
        /// does nothing
        /// </summary>
        protected override void InternalPersist()
        {
        }
    }
}
