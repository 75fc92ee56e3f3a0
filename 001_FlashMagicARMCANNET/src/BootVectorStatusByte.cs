/*
 * Carries the boot vector and status byte that ReadBootVectorStatusByte returns together.
 */
namespace FlashMagicARMCANNET
{
    public struct BootVectorStatusByte
    {
        public uint BootVector;
        public byte StatusByte;
    }
}
