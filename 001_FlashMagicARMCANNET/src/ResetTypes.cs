namespace FlashMagicARMCANNET
{
    public enum ResetTypes
    {
        /// <summary>
        /// The device leaves its bootloader and runs the code at the given address.
        /// </summary>
        Jump = 0
    }

    public enum ResetOptions
    {
        None = 0
    }
}
