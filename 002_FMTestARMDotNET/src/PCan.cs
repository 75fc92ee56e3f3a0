using System;
using System.Threading;
using Peak.Can.Basic;

namespace EVTAREL_drive_update
{
    /// <summary>
    /// Talks to the drive's application over the first PCAN adapter, at 100 kbaud.
    /// </summary>
    public class PCan
    {
        const ushort Channel = PCANBasic.PCAN_USBBUS1;
        /// <summary>
        /// How long ReadMessage waits for its frame, in milliseconds.
        /// </summary>
        const int ReadTimeout = 1000;

        public TPCANStatus InitializeCan()
        {
            return PCANBasic.Initialize(Channel, TPCANBaudrate.PCAN_BAUD_100K);
        }

        public TPCANStatus UnInitializeCan()
        {
            return PCANBasic.Uninitialize(Channel);
        }

        /// <summary>
        /// Sends Length bytes of Data in a frame with identifier ID, extended when ID does not fit
        /// in 11 bits.
        /// </summary>
        public TPCANStatus WriteFrame(uint ID, byte Length, byte[] Data)
        {
            TPCANMsg Message = new TPCANMsg();
            Message.ID = ID;
            Message.MSGTYPE = ID > 0x7FF ? TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD;
            Message.LEN = Length;
            Message.DATA = new byte[8];
            Array.Copy(Data, Message.DATA, Length);
            return PCANBasic.Write(Channel, ref Message);
        }

        /// <summary>
        /// Waits up to ReadTimeout for a frame with identifier ID whose message type has the flags
        /// in Format set (0 takes any). A Request, when given, is first sent with identifier
        /// RequestID to ask for the frame. Returns PCAN_ERROR_OK (0) with the frame in Message,
        /// or the status of the last read when none came.
        /// </summary>
        public TPCANStatus ReadMessage(uint ID, uint Format, byte[] Request, uint RequestID, out TPCANMsg Message)
        {
            TPCANStatus Status;
            int End = Environment.TickCount + ReadTimeout;

            if (Request != null)
                WriteFrame(RequestID, (byte)Request.Length, Request);
            do
            {
                Status = PCANBasic.Read(Channel, out Message);
                if (Status == TPCANStatus.PCAN_ERROR_OK && Message.ID == ID && ((uint)Message.MSGTYPE & Format) == Format)
                    return Status;
                if (Status != TPCANStatus.PCAN_ERROR_OK)
                    Thread.Sleep(10);
            } while (Environment.TickCount - End < 0);

            return Status == TPCANStatus.PCAN_ERROR_OK ? TPCANStatus.PCAN_ERROR_QRCVEMPTY : Status;
        }
    }
}
