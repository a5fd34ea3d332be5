namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// ToString returns Name, so that is what the struct shows when printed or formatted.
    /// </summary>
    public struct FileInfo
    {
        public string Name { get; set; }

        public bool ParsFail { get; set; }

        public string RealPath { get; set; }

        public string Cp { get; set; }

        #region Public Methods and Operators

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return this.Name;
        }

        #endregion
    }
}
