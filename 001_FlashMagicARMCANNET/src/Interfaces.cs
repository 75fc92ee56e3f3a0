namespace FlashMagicARMCANNET
{
    /// <summary>
    /// Hardware between a serial port and the device, for StartBootloader and RawConnect.
    /// </summary>
    public enum Interfaces
    {
        None = 0
    }

    public enum RawHardwareConfigurations
    {
        None = 0
    }
}
