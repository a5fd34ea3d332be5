namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Choice between adding registry values of an unsupported kind as binary or dropping them.
    /// </summary>
    public enum UnsupportedRegistryBehaviour
    {
        AddAsBinary = 0,

        /// <summary>
        /// The value is written in hex as binary: the same as AddAsBinary.
        /// </summary>
        ConvertToHex = AddAsBinary,
        Suppress = 1
    }
}
