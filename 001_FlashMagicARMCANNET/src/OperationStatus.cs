namespace FlashMagicARMCANNET
{
    /// <summary>
    /// What a progress callback reports on. Value is the count of bytes, sectors or pages done
    /// so far and Value2 the count in all.
    /// </summary>
    public enum OperationStatus
    {
        ERASING = 0,
        PROGRAMMING = 1,
        VERIFYING = 2,
        READING = 3
    }
}
