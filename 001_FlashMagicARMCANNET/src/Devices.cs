/*
 * Device types that CANOptions.selecteddevice can name; the LPC1785 is listed.
 */
namespace FlashMagicARMCANNET
{
    public enum Devices
    {
        LPC1785 = 1
    }
}
