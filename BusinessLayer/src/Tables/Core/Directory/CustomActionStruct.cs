namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// A custom action that sets a directory at install time, as the diff file gives it in the
    /// CA_* attributes of a folder. An empty Action means the folder has no such action.
    /// </summary>
    public struct CustomActionStruct
    {
        /// <summary>
        /// Name of the action (the CustomAction table key).
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Type of the action as text, such as "51".
        /// </summary>
        public string Type { get; set; }

        public string Source { get; set; }

        public string Target { get; set; }

        /// <summary>
        /// Condition of the InstallExecuteSequence row.
        /// </summary>
        public string Condition { get; set; }

        /// <summary>
        /// Where the action goes in the sequence: an order flag ("A" after, else before), a
        /// separator and the anchor action, such as "A_CostFinalize".
        /// </summary>
        public string Sequence { get; set; }
    }
}
