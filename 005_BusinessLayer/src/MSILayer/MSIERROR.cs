namespace MSILayer
{
    /// <summary>
    /// Return codes of the msi.dll functions. Callers name some codes in more than one way; the
    /// aliases share the value.
    /// </summary>
    public enum MSIERROR : uint
    {
        ERROR_SUCCESS = 0,
        MSI_OK = ERROR_SUCCESS,
        OK = ERROR_SUCCESS,
        Ok = ERROR_SUCCESS,
        ERROR_INVALID_HANDLE = 6,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_OPEN_FAILED = 110,
        ERROR_CALL_NOT_IMPLEMENTED = 120,
        ERROR_MORE_DATA = 234,
        MORE_DATA = ERROR_MORE_DATA,
        ERROR_NO_MORE_ITEMS = 259,
        ERROR_UNKNOWN_PRODUCT = 1605,
        ERROR_BAD_QUERY_SYNTAX = 1615,
        ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
        ERROR_FUNCTION_FAILED = 1627,
        MSI_ERROR = ERROR_FUNCTION_FAILED,
        ERROR_INVALID_TABLE = 1628
    }
}
