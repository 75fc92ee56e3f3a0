namespace FlashMagicARMCANNET
{
    public enum EraseTypes
    {
        /// <summary>
        /// Only the sectors flagged in the Blocks array.
        /// </summary>
        BLOCKS = 0,
        /// <summary>
        /// The whole device. ReadCRC() and ReadMISR() pass it as their block selector, so it lies
        /// past every sector number.
        /// </summary>
        DEVICE = 255,
        CompleteErase = DEVICE
    }
}
