// PCANBasic.cs - a stand-in for the members of the CAN adapter API in Peak.Can.Basic that PCan
// calls. No adapter or drive is here, so this simulates the bus with the drive's application on
// it. When the setting SIM_DRIVE_UID holds a UID in hex (e.g. 12345678), the drive answers every
// read with a frame of ID 0x041120B0 carrying that UID, until it gets a frame of ID 0x0411200E
// whose data is that UID; then it sits in its bootloader and sends nothing more. With no UID set,
// the drive is already in its bootloader. Another UID puts another drive on the bus.
using System;

namespace Peak.Can.Basic
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0,
        PCAN_ERROR_QRCVEMPTY = 1,
        PCAN_ERROR_INITIALIZE = 2
    }

    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_100K = 100
    }

    [Flags]
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0,
        PCAN_MESSAGE_EXTENDED = 2
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public static class PCANBasic
    {
        public const ushort PCAN_USBBUS1 = 1;

        const uint UIDFrame = 0x041120B0;
        const uint ResetFrame = 0x0411200E;
        static bool Initialized;
        // The UID of the drive that took the reset frame and now sits in its bootloader.
        static string ResetUID;

        public static TPCANStatus Initialize(ushort Channel, TPCANBaudrate Baudrate)
        {
            if (Channel != PCAN_USBBUS1)
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            Initialized = true;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Uninitialize(ushort Channel)
        {
            Initialized = false;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        static string DriveUID()
        {
            string UID = Environment.GetEnvironmentVariable("SIM_DRIVE_UID");
            return string.IsNullOrEmpty(UID) || UID == ResetUID ? null : UID;
        }

        public static TPCANStatus Read(ushort Channel, out TPCANMsg MessageBuffer)
        {
            MessageBuffer = new TPCANMsg();
            MessageBuffer.DATA = new byte[8];
            if (!Initialized)
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            string UID = DriveUID();
            if (UID == null)
                return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
            MessageBuffer.ID = UIDFrame;
            MessageBuffer.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            MessageBuffer.LEN = (byte)(UID.Length / 2);
            for (int i = 0; i < MessageBuffer.LEN; i++)
                MessageBuffer.DATA[i] = Convert.ToByte(UID.Substring(2 * i, 2), 16);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Write(ushort Channel, ref TPCANMsg MessageBuffer)
        {
            if (!Initialized)
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            string UID = DriveUID();
            if (UID != null && MessageBuffer.ID == ResetFrame && BitConverter.ToString(MessageBuffer.DATA, 0, MessageBuffer.LEN).Replace("-", "") == UID.ToUpper())
                ResetUID = UID;
            return TPCANStatus.PCAN_ERROR_OK;
        }
    }
}
