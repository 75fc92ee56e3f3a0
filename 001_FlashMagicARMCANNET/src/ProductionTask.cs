using System.Runtime.InteropServices;

namespace FlashMagicARMCANNET
{
    /// <summary>
    /// A task run after programming, handed to fm_program2 as an array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProductionTask
    {
    }
}
