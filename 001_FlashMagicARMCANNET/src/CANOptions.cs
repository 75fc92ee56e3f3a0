using System.Runtime.InteropServices;

namespace FlashMagicARMCANNET
{
    public enum CANInterfaces
    {
        PCAN = 1
    }

    /// <summary>
    /// Connect copies this struct to native memory with StructureToPtr, so it holds value types
    /// only, in the order and sizes that the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CANOptions
    {
        public CANInterfaces interfacetype;
        public int highspeed;
        public uint flashbank;
        /// <summary>
        /// In kbaud.
        /// </summary>
        public int baudrate;
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int sdotimeout;
        /// <summary>
        /// Oscillator frequency in MHz.
        /// </summary>
        public double osc;
        public Devices selecteddevice;
        public int nodeid;
    }
}
