/*
 * Turns debug logging to the file given to SelectDebugMode on or off.
 */
namespace FlashMagicARMCANNET
{
    public enum DebugModes
    {
        Disable = 0,
        Enable = 1
    }
}
