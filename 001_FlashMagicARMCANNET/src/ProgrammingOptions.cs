/*
 * Option values passed to Program and Program2, each with one member.
 */
namespace FlashMagicARMCANNET
{
    public enum ProgrammingFinishingOptions
    {
        None = 0
    }

    public enum ProgrammingOptions
    {
        FlashAndDisplay = 0
    }
}
