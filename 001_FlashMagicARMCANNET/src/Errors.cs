namespace FlashMagicARMCANNET
{
    /// <summary>
    /// Result codes of the native library, carried in the first four bytes of every results
    /// block. The numbers must match the native side.
    /// </summary>
    public enum Errors
    {
        FM_OK = 0,
        FM_OK_BLANK = 1,
        FM_OK_NOTBLANK = 2,
        ERROR_GENERIC = 100,
        ERROR_NOT_CONNECTED = 101,
        ERROR_NO_RESPONSE = 102,
        ERROR_INVALID_PARAMETER = 103,
        ERROR_FILE = 104,
        ERROR_HEX_FORMAT = 105,
        ERROR_HEX_CHECKSUM = 106,
        ERROR_ADDRESS_RANGE = 107,
        ERROR_VERIFY = 108,
        ERROR_CANCELLED = 109,
        ERROR_PASSWORD = 110,
        ERROR_PROTECTED = 111
    }
}
