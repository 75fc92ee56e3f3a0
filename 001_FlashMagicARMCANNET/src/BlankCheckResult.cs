/*
 * Pairs a blank check's outcome with the first address found not blank.
 */
namespace FlashMagicARMCANNET
{
    public enum BlankCheckStatus
    {
        BLANK,
        NOTBLANK
    }

    public struct BlankCheckResult
    {
        public BlankCheckStatus Status;
        public uint FirstNonBlankAddress;
    }
}
