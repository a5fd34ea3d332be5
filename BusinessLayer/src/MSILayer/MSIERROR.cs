namespace MSILayer
{
    /// <summary>
    /// Return codes of the msi.dll functions.
    /// </summary>
    public enum MSIERROR : uint
    {
        ERROR_SUCCESS = 0,
        ERROR_MORE_DATA = 234,
        ERROR_NO_MORE_ITEMS = 259,
        ERROR_FUNCTION_FAILED = 1627
    }
}
