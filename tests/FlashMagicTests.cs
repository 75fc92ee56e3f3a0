/*
 * Exercises the FlashMagic wrapper end to end against one LPC1785 reached over CAN. Most tests
 * start from Connected, which starts the bootloader and connects with DriveOptions, then run
 * erase, program, verify, read and configuration calls and check the results. HexFile and Bytes
 * make repeatable data, so what was programmed can be read back and compared byte for byte.
 * Failures are checked through Fails, which expects an FMException and hands back its Errors code.
 * Most tests erase the whole device first, because contents written by an earlier test would
 * otherwise still be there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FlashMagicARMCANNET;
using Xunit;

// The native stand-in holds one device for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriveUpdateTests
{
    public class FlashMagicTests
    {
        /// <summary>
        /// Builds the connection settings that every test and the form tests use: PCAN at 100
        /// kbaud, a 1000 ms SDO timeout, a 12 MHz oscillator, the LPC1785 and CAN node 0x7D.
        /// Connect returns the baud rate, so L2 expects 100. Setting SIM_NODE_ID to 0x7C, which
        /// differs from this node, makes Connect get no response.
        /// </summary>
        public static CANOptions DriveOptions()
        {
            CANOptions Options = new CANOptions();
            Options.interfacetype = CANInterfaces.PCAN;
            Options.flashbank = 1;
            Options.baudrate = 100;
            Options.sdotimeout = 1000;
            Options.osc = 12.0;
            Options.selecteddevice = Devices.LPC1785;
            Options.nodeid = 0x7D;
            return Options;
        }

        /// <summary>
        /// Returns a FlashMagic that is connected. SIM_NODE_ID is cleared first so that a value
        /// left by another test cannot make Connect fail. StartBootloader has to come before
        /// Connect: L15 shows that after a Jump reset, Connect gets no response until
        /// StartBootloader runs again.
        /// </summary>
        static FlashMagic Connected()
        {
            Environment.SetEnvironmentVariable("SIM_NODE_ID", null);
            FlashMagic FM = new FlashMagic();
            FM.StartBootloader("COM1", 9600, "bootloader", 0, 0, Interfaces.None);
            FM.Connect(DriveOptions());
            return FM;
        }

        /// <summary>
        /// Writes Data at Address as an Intel HEX file and returns its path.
        /// </summary>
        public static string HexFile(uint Address, byte[] Data)
        {
            StringBuilder Text = new StringBuilder();
            // Emits two records for each 16 data bytes. The first is an extended linear address
            // record (type 04) carrying the upper 16 address bits. The second is a data record for
            // up to 16 bytes at the lower 16 bits. Repeating the 04 record every time lets the
            // data cross a 64 KiB boundary, as L8 does from 0xFFF0.
            for (int i = 0; i < Data.Length; i += 16)
            {
                uint Upper = (uint)(Address + i) >> 16;
                // The checksum is the two's complement of the byte sum. The fixed bytes 02, 00, 00
                // and 04 add up to 6, so the checksum is 0 - 6 - high byte - Upper, and the byte
                // cast keeps only the low byte of the result. Example: Upper 0x0001 gives
                // (byte)(-7) = 0xF9, so the line is :020000040001F9.
                Text.AppendFormat(":02000004{0:X4}{1:X2}\n", Upper, (byte)(0 - 6 - (Upper >> 8) - Upper));
                // Data record header: the length (16, or fewer for the last chunk), the low 16
                // address bits as two bytes, and record type 00, followed by the data. Example:
                // 5000 bytes at 0x10000 make the last chunk start at i = 4992 and hold 8 bytes.
                byte[] Record = new byte[] { (byte)Math.Min(16, Data.Length - i), (byte)((Address + i) >> 8), (byte)(Address + i), 0 }.Concat(Data.Skip(i).Take(16)).ToArray();
                // The negated byte sum of the header and data makes all the bytes of the line,
                // checksum included, add up to zero modulo 256.
                Text.AppendFormat(":{0}{1:X2}\n", BitConverter.ToString(Record).Replace("-", ""), (byte)(0 - Record.Sum(b => b)));
            }
            // End-of-file record, which closes the file.
            Text.Append(":00000001FF\n");
            // Each call writes a new temporary file and leaves it on disk.
            string Path = System.IO.Path.GetTempFileName();
            File.WriteAllText(Path, Text.ToString());
            return Path;
        }

        /// <summary>
        /// Byte i is (i * 7 + Seed) modulo 256. Different seeds give different data, and a
        /// read-back can be compared exactly. Example: Bytes(4, 1) is 01 08 0F 16.
        /// </summary>
        public static byte[] Bytes(int Count, int Seed)
        {
            return Enumerable.Range(0, Count).Select(i => (byte)(i * 7 + Seed)).ToArray();
        }

        static byte[] Read(FlashMagic FM, uint Start, uint End)
        {
            // The range is inclusive, so 0 to 0xFFF needs 4096 bytes.
            byte[] Buffer = new byte[End - Start + 1];
            FM.ReadDataToBuffer(Start, End, Buffer, null, null);
            return Buffer;
        }

        static Errors Fails(Action Call)
        {
            // xUnit's Assert.Throws requires exactly FMException, not a subtype, and the native
            // code comes from its Error.
            return Assert.Throws<FMException>(Call).Error;
        }

        [Fact]
        public void L1_VersionIsReported()
        {
            FlashMagic FM = new FlashMagic();
            // Version must not be empty and must begin LongVersion.
            Assert.NotEqual("", FM.Version());
            Assert.StartsWith(FM.Version(), FM.LongVersion());

            // The results block is the native library's own: reading it takes no memory that
            // stays behind, so many calls leave the process no larger.
            System.Diagnostics.Process Self = System.Diagnostics.Process.GetCurrentProcess();
            long Before = Self.PrivateMemorySize64;
            for (int i = 0; i < 100000; i++)
                FM.Version();
            // Process caches its figures after the first read, and without Refresh the second read
            // would return the old value, so the check could never fail.
            Self.Refresh();
            Assert.True(Self.PrivateMemorySize64 - Before < 10000000);
        }

        [Fact]
        public void L2_ConnectReturnsTheBaudRateAndDisconnectEndsTheLink()
        {
            FlashMagic FM = new FlashMagic();
            FM.StartBootloader("COM1", 9600, "bootloader", 0, 0, Interfaces.None);
            Assert.Equal(100, FM.Connect(DriveOptions()));
            FM.ReadSignature();
            // After Disconnect a device call fails with ERROR_NOT_CONNECTED instead of reaching
            // the device.
            FM.Disconnect();
            Assert.Equal(Errors.ERROR_NOT_CONNECTED, Fails(() => FM.ReadSignature()));
        }

        [Fact]
        public void L2_FailedConnectDisconnectsAndThrows()
        {
            FlashMagic FM = Connected();
            CANOptions Options = DriveOptions();
            // A rate other than the device's 100 kbaud gets no response, and the failed Connect
            // also drops the link that was open before.
            Options.baudrate = 250;
            Assert.Equal(Errors.ERROR_NO_RESPONSE, Fails(() => FM.Connect(Options)));
            Assert.Equal(Errors.ERROR_NOT_CONNECTED, Fails(() => FM.ReadSignature()));

            // A node other than the 0x7D in DriveOptions also gets no response. The finally block
            // clears it so that later tests can connect.
            Environment.SetEnvironmentVariable("SIM_NODE_ID", "0x7C");
            try
            {
                Assert.Equal(Errors.ERROR_NO_RESPONSE, Fails(() => FM.Connect(DriveOptions())));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SIM_NODE_ID", null);
            }
        }

        [Fact]
        public void L3_DeviceIsSelectedAndIdentified()
        {
            FlashMagic FM = Connected();
            FM.SelectDevice(FM.GetDeviceFromName("lpc1785"), 1);
            // ReadSignature returns the signature as a decimal string, and converting it to hex
            // gives 281D3F47.
            Assert.Equal("281D3F47", int.Parse(FM.ReadSignature()).ToString("X"));
            Assert.Equal("1.0", FM.BootloaderVersion());
            Assert.NotEqual("", FM.SerialNumber());
        }

        [Fact]
        public void L3_UnknownDeviceNameIsRejected()
        {
            FlashMagic FM = new FlashMagic();
            Exception Error = Assert.Throws<Exception>(() => FM.GetDeviceFromName("lpc2000"));
            // The name is matched in upper case, since lpc2000 is reported as LPC2000. The text of
            // the plain Exception is also stored as the last error.
            Assert.Equal("Device name LPC2000 is not recognized", Error.Message);
            Assert.Equal(Error.Message, FM.GetLastError());
        }

        [Fact]
        public void L4_EraseClearsTheDeviceOrTheFlaggedSectorsAndPages()
        {
            FlashMagic FM = Connected();
            // Starts from a blank device, then fills 0x0 to 0x1FFF (8 KiB) so that sector 1 and
            // the pages below it hold data to clear.
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            FM.Program(HexFile(0, Bytes(0x2000, 1)), 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);

            // One flag per sector, with only index 1 set. The checks show that sector 1 spans
            // 0x1000 to 0x1FFF and that sector 0 (0x0 to 0xFFF) keeps its data.
            int[] Sectors = new int[22];
            Sectors[1] = 1;
            int Reported = 0;
            // Erasing the one flagged sector reports progress exactly once.
            FM.Erase(EraseTypes.BLOCKS, Sectors, 1, (Status, Value, Value2, Param) => { Reported++; return 1; }, null, "");
            Assert.Equal(1, Reported);
            Assert.Equal(BlankCheckStatus.BLANK, FM.BlankCheck(0x1000, 0x1FFF).Status);
            Assert.Equal(Bytes(0x1000, 1), Read(FM, 0, 0xFFF));

            // One flag per page. Clearing page 0 blanks 0x0 to 0xFF, so the first non-blank
            // address becomes 0x100, which shows 256-byte pages.
            int[] Pages = new int[1024];
            Pages[0] = 1;
            FM.ErasePages(Pages, 1, null, null);
            Assert.Equal(0x100u, FM.BlankCheck(0, 0xFFF).FirstNonBlankAddress);

            // CompleteErase has the same value as DEVICE. Even though no flag in the array is set,
            // the whole range up to 0x3FFFF ends up blank.
            FM.Erase(EraseTypes.CompleteErase, new int[128], 1, null, null, "");
            Assert.Equal(BlankCheckStatus.BLANK, FM.BlankCheck(0, 0x3FFFF).Status);
        }

        [Fact]
        public void L5_L6_ProgramThenVerifyTheFile()
        {
            FlashMagic FM = Connected();
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            string Path = HexFile(0x10000, Bytes(5000, 3));
            FM.Program2(Path, 0, 0, 0, 1, new ProductionTask[0], ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);
            Assert.Equal(Bytes(5000, 3), Read(FM, 0x10000, 0x10000 + 4999));
            // Verify throws on a mismatch, so returning without an exception is the pass.
            FM.Verify(Path, 0, null, null);

            // Flash bits are only cleared, so programming other data without an erase fails to verify.
            string Other = HexFile(0x10000 + 16, new byte[] { 0xFF, 0x00 });
            FM.Program(Other, 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);
            FMException Error = Assert.Throws<FMException>(() => FM.Verify(Other, 0, null, null));
            Assert.Equal(Errors.ERROR_VERIFY, Error.Error);
            Assert.Contains("0x00010010", Error.Message);
        }

        [Fact]
        public void L5_ChecksumAndFillAreApplied()
        {
            FlashMagic FM = Connected();
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            string Path = HexFile(0, Bytes(32, 5));
            // With these arguments, as the checks below show, a vector checksum is written into
            // the first 32 bytes and the rest of the first 256 bytes is filled with 0xAA.
            FM.Program(Path, 1, 1, 0xAA, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);

            byte[] Vectors = Read(FM, 0, 31);
            // The eight little-endian 32-bit words at 0 to 31 add up to zero modulo 2^32. The uint
            // sum wraps, which is what makes the zero total possible.
            Assert.Equal(0u, Enumerable.Range(0, 8).Aggregate(0u, (Sum, Word) => Sum + BitConverter.ToUInt32(Vectors, Word * 4)));
            // The fill covers 32 to 255 (224 bytes), and the blank check from 256 shows it stops
            // at that boundary.
            Assert.Equal(Enumerable.Repeat((byte)0xAA, 224), Read(FM, 32, 255));
            Assert.Equal(BlankCheckStatus.BLANK, FM.BlankCheck(256, 0x3FFFF).Status);
            // With 0 as the second argument, Verify fails because the checksum word changed the
            // vector area. With 1 it passes.
            Assert.Equal(Errors.ERROR_VERIFY, Fails(() => FM.Verify(Path, 0, null, null)));
            FM.Verify(Path, 1, null, null);
        }

        [Fact]
        public void L7_BlankCheckGivesTheFirstNonBlankAddress()
        {
            FlashMagic FM = Connected();
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            Assert.Equal(BlankCheckStatus.BLANK, FM.BlankCheck(0, 0x3FFFF).Status);
            // A single byte at 0x23456 becomes the first non-blank address, and a check starting
            // one byte later finds everything after it blank.
            FM.Program(HexFile(0x23456, new byte[] { 0x12 }), 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);

            BlankCheckResult Result = FM.BlankCheck(0, 0x3FFFF);
            Assert.Equal(BlankCheckStatus.NOTBLANK, Result.Status);
            Assert.Equal(0x23456u, Result.FirstNonBlankAddress);
            Assert.Equal(BlankCheckStatus.BLANK, FM.BlankCheck(0x23457, 0x3FFFF).Status);
        }

        [Fact]
        public void L8_ReadDataWritesAHexFileThatVerifies()
        {
            FlashMagic FM = Connected();
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            FM.Program(HexFile(0xFFF0, Bytes(64, 9)), 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);
            string Path = System.IO.Path.GetTempFileName();
            // Reads 0xFFE8 to 0x1002F: 8 erased bytes before the 64 programmed ones, across the 64
            // KiB boundary at 0x10000.
            FM.ReadData(0xFFE8, 0x1002F, Path, null, null);

            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            // Programming the written file onto a blank device and verifying it shows that its
            // records and addresses came out right.
            FM.Program(Path, 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);
            FM.Verify(Path, 0, null, null);
            Assert.Equal(Bytes(64, 9), Read(FM, 0xFFF0, 0x1002F));
        }

        [Fact]
        public void L9_SecurityBitsAreProgrammedAndRead()
        {
            FlashMagic FM = Connected();
            FM.ProgramSecurityBits(new int[] { 2 });
            Assert.Equal(2, FM.ReadSecurityBits()[0]);
            FM.ProgramAdditionalSecurityBits(new int[] { 1, 0, 3 });
            Assert.Equal(new int[] { 1, 0, 3 }, FM.ReadAdditionalSecurityBits());
            FM.EraseAdditionalSecurityBits();
            Assert.Equal(new int[3], FM.ReadAdditionalSecurityBits());
            // Sets the security bits back to 0 before the test ends, because the tests that follow
            // use the same device.
            FM.ProgramSecurityBits(new int[] { 0 });
        }

        [Fact]
        public void L10_BootVectorAndStatusByte()
        {
            FlashMagic FM = Connected();
            FM.ProgramBootVector(0x1FFC);
            FM.ProgramStatusByte(0x5A);
            BootVectorStatusByte Read = FM.ReadBootVectorStatusByte();
            Assert.Equal(0x1FFCu, Read.BootVector);
            Assert.Equal(0x5A, Read.StatusByte);
            FM.EraseBootVectorStatusByte();
            // After the erase the boot vector reads 0xFFFF.
            Assert.Equal(0xFFFFu, FM.ReadBootVectorStatusByte().BootVector);
        }

        [Fact]
        public void L11_ConfigurationIsProtectedUntilCleared()
        {
            FlashMagic FM = Connected();
            // Each ProgramConfiguration turns protection on, so a second write fails with
            // ERROR_PROTECTED until the protection is cleared. Clearing it first also covers a
            // configuration left by an earlier run.
            FM.ClearConfigurationProtection();
            FM.ProgramConfiguration(0x12345678);
            Assert.Equal(0x12345678u, FM.ReadConfiguration());
            Assert.Equal(Errors.ERROR_PROTECTED, Fails(() => FM.ProgramConfiguration(0)));
            FM.ClearConfigurationProtection();
            FM.ProgramConfiguration(0x87654321);
            Assert.Equal(0x87654321u, FM.ReadConfiguration());

            FM.ProgramClocksBit();
            Assert.Equal(1, FM.ReadClocksBit());
        }

        [Fact]
        public void L12_ChecksumsFollowTheBytesOfTheBlock()
        {
            FlashMagic FM = Connected();
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            // With no argument, ReadCRC and ReadMISR cover the whole device. On a blank device,
            // blocks 0 and 1 hold the same bytes and give equal values.
            uint Device = FM.ReadCRC();
            byte[] DeviceMISR = FM.ReadMISR();
            Assert.Equal(FM.ReadCRC(0), FM.ReadCRC(1));
            Assert.Equal(FM.ReadMISR(0), FM.ReadMISR(1));

            // A single 0x00 at 0x1000 changes block 1 only. Its checksums then differ from block
            // 0's, and the device-wide values change too.
            FM.Program(HexFile(0x1000, new byte[] { 0 }), 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);
            Assert.NotEqual(FM.ReadCRC(0), FM.ReadCRC(1));
            Assert.NotEqual(FM.ReadMISR(0), FM.ReadMISR(1));
            Assert.NotEqual(Device, FM.ReadCRC());
            Assert.NotEqual(DeviceMISR, FM.ReadMISR());
        }

        [Fact]
        public void L13_PasswordIsSetVerifiedAndReset()
        {
            FlashMagic FM = Connected();
            byte[] Password = Encoding.ASCII.GetBytes("drive");
            FM.SetPassword(Password, Password.Length);
            FM.VerifyPassword(Password, Password.Length);
            // Only the first 4 of the 5 password bytes are given, so verification fails.
            Assert.Equal(Errors.ERROR_PASSWORD, Fails(() => FM.VerifyPassword(Password, 4)));
            FM.ResetPassword();
            // After ResetPassword the old password no longer verifies.
            Assert.Equal(Errors.ERROR_PASSWORD, Fails(() => FM.VerifyPassword(Password, Password.Length)));
        }

        [Fact]
        public void L14_EEPROMIsProgrammedReadAndErased()
        {
            FlashMagic FM = Connected();
            // The EEPROM is written from a hex file (64 bytes at 64) and from a buffer (10 bytes
            // at offset 200), and both are read back.
            FM.ProgramEEPROM(HexFile(64, Bytes(64, 11)), 0, 0, 0, "", "", 0, null, null);
            FM.ProgramEEPROMFromBuffer(Bytes(10, 13), 200, 10);
            byte[] Buffer = new byte[10];
            FM.ReadEEPROMToBuffer(Buffer, 200, 10);
            Assert.Equal(Bytes(10, 13), Buffer);
            Buffer = new byte[64];
            FM.ReadEEPROMToBuffer(Buffer, 64, 64);
            Assert.Equal(Bytes(64, 11), Buffer);

            uint Page1 = FM.ReadEEPROMCRC(1);
            int[] Pages = new int[63];
            Pages[1] = 1;
            FM.EraseEEPROMPages(Pages, null, null);
            // After the erase, page 1's CRC equals page 0's, so both pages now hold the same
            // contents.
            Assert.NotEqual(Page1, FM.ReadEEPROMCRC(1));
            Assert.Equal(FM.ReadEEPROMCRC(0), FM.ReadEEPROMCRC(1));

            int[] Bits = new int[63];
            // Sets the last of 63 EEPROM security bits.
            Bits[62] = 1;
            FM.ProgramEEPROMSecurityBits(Bits);
            Assert.Equal(1, FM.ReadEEPROMSecurityBits()[62]);
        }

        [Fact]
        public void L15_ResetAndBootloaderControl()
        {
            FlashMagic FM = Connected();
            string Log = Path.GetTempFileName();
            // The log goes to this file. It is read only after debug mode is disabled, and by then
            // it holds the bootloader_version line.
            FM.SelectDebugMode(DebugModes.Enable, Log);
            FM.ActivateFlashBank(1);
            FM.EnableSoftICE();
            // The bootloader version comes from the two bytes at address 0, so 2, 5 gives "2.5".
            // Writing 1, 0 afterwards puts back the 1.0 that L3 expects.
            FM.UpdateBootloader(HexFile(0, new byte[] { 2, 5 }), null, null);
            Assert.Equal("2.5", FM.BootloaderVersion());
            FM.UpdateBootloader(HexFile(0, new byte[] { 1, 0 }), null, null);
            FM.SelectDebugMode(DebugModes.Disable, "");
            Assert.Contains("bootloader_version: 0 2.5", File.ReadAllText(Log));

            // A Jump reset leaves the bootloader. The link is gone, Connect gets no response, and
            // only StartBootloader followed by Connect brings the link back.
            FM.Reset(ResetTypes.Jump, 0, ResetOptions.None, 0);
            Assert.Equal(Errors.ERROR_NOT_CONNECTED, Fails(() => FM.ReadSignature()));
            Assert.Equal(Errors.ERROR_NO_RESPONSE, Fails(() => FM.Connect(DriveOptions())));
            FM.StartBootloader("COM1", 9600, "bootloader", 0, 0, Interfaces.None);
            Assert.Equal(100, FM.Connect(DriveOptions()));
        }

        [Fact]
        public void L16_LinkSettingsAreTaken()
        {
            FlashMagic FM = Connected();
            FM.SetTimeouts(500, 5000);
            FM.SetDefaultTimeouts();
            FM.SetAutobaudConfiguration(100, 100, 3);
            FM.CancelAutobaud();
            // The link still answers after these settings.
            FM.ReadSignature();
        }

        [Fact]
        public void L17_RawLinkLoopsBack()
        {
            FlashMagic FM = new FlashMagic();
            FM.RawConnect("COM1", 115200, RawHardwareConfigurations.None, Interfaces.None);
            FM.RawTransmit(new byte[] { 1, 2, 3, 4 }, 4);
            byte[] Buffer = new byte[8];
            uint Count;
            // Bytes come back in the order sent. Asking for 3 of the 4 sent returns exactly 3.
            FM.RawReceive(Buffer, 3, out Count);
            Assert.Equal(3u, Count);
            Assert.Equal(new byte[] { 1, 2, 3 }, Buffer.Take(3));
            // After RawCancelReceive the next receive returns no bytes, even though one of the
            // four sent bytes had not been read.
            FM.RawCancelReceive();
            FM.RawReceive(Buffer, 8, out Count);
            Assert.Equal(0u, Count);
            FM.RawDisconnect();
            Assert.Equal(Errors.ERROR_NOT_CONNECTED, Fails(() => FM.RawTransmit(Buffer, 1)));
        }

        [Fact]
        public void L18_NativeFailureCarriesItsCodeAndText()
        {
            FlashMagic FM = Connected();
            // No error has been recorded on this connection yet.
            Assert.Equal("", FM.GetLastError());
            string Path = HexFile(0, new byte[] { 1, 2 });
            File.WriteAllText(Path, File.ReadAllText(Path).Replace("0102", "0103"));

            FMException Error = Assert.Throws<FMException>(() => FM.Program(Path, 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null));
            Assert.Equal(Errors.ERROR_HEX_CHECKSUM, Error.Error);
            Assert.Equal("Bad record checksum in line 2 of " + Path, Error.Message);
            // ToString appends the Errors name in parentheses to the message.
            Assert.Equal(Error.Message + " (ERROR_HEX_CHECKSUM)", Error.ToString());
            // A later successful call leaves the last error text in place.
            FM.ReadSignature();
            Assert.Equal(Error.Message, FM.GetLastError());
        }

        [Fact]
        public void ProgressIsReportedAndAReturnOfZeroStops()
        {
            FlashMagic FM = Connected();
            FM.Erase(EraseTypes.DEVICE, null, 1, null, null, "");
            string Path = HexFile(0, Bytes(0x3000, 1));
            FM.Program(Path, 0, 0, 0, 1, "", "", 0, ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, null, null);

            var Seen = new System.Collections.Generic.List<string>();
            // Verifying 0x3000 (12288) bytes reports after every 4096 bytes, which makes 3 calls.
            // Param carries back the string given to Verify.
            FM.Verify(Path, 0, (Status, Value, Value2, Param) => { Seen.Add(Status + " " + Value + "/" + Value2 + " " + Param); return 1; }, "verify");
            Assert.Equal(new[] { "VERIFYING 4096/12288 verify", "VERIFYING 8192/12288 verify", "VERIFYING 12288/12288 verify" }, Seen);

            int Calls = 0;
            // Stop returns 1 on the first call and 0 on the second, which cancels.
            FlashMagic.PROGRESSFUNC Stop = (Status, Value, Value2, Param) => ++Calls < 2 ? 1 : 0;
            Assert.Equal(Errors.ERROR_CANCELLED, Fails(() => FM.ReadDataToBuffer(0, 0x3FFFF, new byte[0x40000], Stop, null)));
            // Calls is 2, so no callback came after the 0.
            Assert.Equal(2, Calls);
            // Calls is already 2, so Stop returns 0 at the erase's first callback. The data
            // programmed at 0x2000 to 0x2FFF above is still there.
            Assert.Equal(Errors.ERROR_CANCELLED, Fails(() => FM.Erase(EraseTypes.DEVICE, null, 1, Stop, null, "")));
            Assert.Equal(BlankCheckStatus.NOTBLANK, FM.BlankCheck(0x2000, 0x2FFF).Status);
        }
    }
}
