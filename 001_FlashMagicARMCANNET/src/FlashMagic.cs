/*
 * Wraps the native functions of FlashMagicARMCAN.dll in a managed class that connects to a target,
 * then selects, erases, programs, verifies, reads and configures a device, and also offers a raw
 * byte channel. Each native entry point returns a pointer to a RESULTS block. Each wrapper copies
 * that block into managed memory and checks its result code against the success value it expects;
 * on failure it stores a new exception in LastError and throws it. Numeric answers are rebuilt
 * from the leading bytes of the block's data array in big-endian order, and text answers come from
 * its details field. Long operations take a PROGRESSFUNC and an object, which the wrapper parks in
 * instance fields while the DLL reports through InternalProgressCallbackHandler.
 */
using System;
using System.Runtime.InteropServices;

namespace FlashMagicARMCANNET
{
    /// <summary>
    /// The native functions take no session handle, so nothing in an instance tells one connection
    /// from another. Two instances call the same DLL entry points; only the progress fields and
    /// LastError belong to the instance.
    /// </summary>
    public class FlashMagic
    {
        /// <summary>
        /// Every DllImport below binds against this file name. Each EntryPoint string names its
        /// export explicitly with a leading underscore, so renaming a C# extern does not change
        /// which export is bound.
        /// </summary>
        const string DLLName = "FlashMagicARMCAN.dll";

        /// <summary>
        /// This is the signature the DLL actually calls, with a raw IntPtr as its last parameter.
        /// Cdecl has to match the native caller, or the stack is left unbalanced after each
        /// callback on x86.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int INTERNALPROGRESSFUNC(OperationStatus Status, uint Value, uint Value2, IntPtr CallbackParam);
        /// <summary>
        /// This is the form handed to callers. The arguments match INTERNALPROGRESSFUNC except the
        /// last, which is the managed object supplied with the operation and never seen by the DLL.
        /// Its int return goes back to the DLL unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PROGRESSFUNC(OperationStatus Status, uint Value, uint Value2, Object CallbackParam);
        /// <summary>
        /// Holds the handler of the operation that set it. Each method taking a PROGRESSFUNC
        /// overwrites it, and it stays set after that method returns, so the latest such call
        /// decides where reports go.
        /// </summary>
        private PROGRESSFUNC ProgressCallbackHandler;
        /// <summary>
        /// This object is forwarded to ProgressCallbackHandler in place of the native parameter,
        /// and it is always assigned together with the handler.
        /// </summary>
        private Object CallbackParam;
        /// <summary>
        /// Holds the most recent failure for GetLastError. Successful calls never clear it, so it
        /// can describe an error older than the last call.
        /// </summary>
        private System.Exception LastError;

        /// <summary>
        /// Managed image of the block returned by every native call that has a result. Pack = 1
        /// places the fields back to back with no padding, so the offsets of data and details
        /// depend only on the size of the result field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        private struct RESULTS
        {
            /// <summary>
            /// Most wrappers treat only Errors.FM_OK as success. BlankCheck instead accepts
            /// FM_OK_BLANK and FM_OK_NOTBLANK.
            /// </summary>
            public Errors result;
            /// <summary>
            /// A fixed 128-byte inline buffer for binary answers. Wrappers read at most its first
            /// 96 bytes, for example four bytes for a 32-bit value.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] data;
            /// <summary>
            /// A fixed 400-character ANSI buffer that the marshaler turns into a managed string. It
            /// carries either the error text given to FMException or the text answer of Version,
            /// LongVersion, ReadSignature, BootloaderVersion and SerialNumber.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 400)]
            public string details;
        };

        /// <summary>
        /// Each import that returns IntPtr hands back a RESULTS block. The wrappers only read it
        /// through Marshal.PtrToStructure and never free it.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_version", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_version();

        [DllImport(DLLName, EntryPoint = "_fm_longversion", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_longversion();

        /// <summary>
        /// The options arrive as an untyped pointer plus a byte count, so Connect has to marshal
        /// CANOptions into unmanaged memory itself.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_connect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_connect(IntPtr options, int optionssize);

        [DllImport(DLLName, EntryPoint = "_fm_disconnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_disconnect();

        [DllImport(DLLName, EntryPoint = "_fm_select_device", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_select_device(Devices Device, uint flashbank);

        [DllImport(DLLName, EntryPoint = "_fm_read_signature", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_signature();

        /// <summary>
        /// Blocks is marshaled as a pointer to its int elements, with no element count passed
        /// alongside it. The last argument is the path string, placed after the callback pair.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_erase", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_erase(EraseTypes mode, int[] blocks, int protectisp, INTERNALPROGRESSFUNC progress, IntPtr callbackparam, [MarshalAs(UnmanagedType.LPStr)] string path);

        /// <summary>
        /// All three string arguments go as ANSI char pointers, and a null string is passed as a
        /// null pointer.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_program", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program([MarshalAs(UnmanagedType.LPStr)] string path, int checksums, int fill, byte fillbyte, int protectisp, [MarshalAs(UnmanagedType.LPStr)] string jitcmd, [MarshalAs(UnmanagedType.LPStr)] string jitoptions, int jittimeout, ProgrammingFinishingOptions finishopt, ProgrammingOptions options, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        /// <summary>
        /// Unlike fm_program, this variant takes an array of ProductionTask structures and their
        /// count in place of the JIT command, options and timeout.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_program2", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program2([MarshalAs(UnmanagedType.LPStr)] string path, int checksums, int fill, byte fillbyte, int protectisp, int productiontasknum, [MarshalAs(UnmanagedType.LPArray)] ProductionTask[] productiontasks,  ProgrammingFinishingOptions finishopt, ProgrammingOptions options, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport(DLLName, EntryPoint = "_fm_verify", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_verify([MarshalAs(UnmanagedType.LPStr)] string path, int ignorechecksumlocs, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport(DLLName, EntryPoint = "_fm_read_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_security_bits();

        [DllImport(DLLName, EntryPoint = "_fm_program_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_security_bits(int[] bits);

        [DllImport(DLLName, EntryPoint = "_fm_blank_check", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_blank_check(uint start, uint end);

        [DllImport(DLLName, EntryPoint = "_fm_read_data", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_data(uint start, uint end, [MarshalAs(UnmanagedType.LPStr)] string path, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport(DLLName, EntryPoint = "_fm_read_boot_vector_status_byte", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_boot_vector_status_byte();

        [DllImport(DLLName, EntryPoint = "_fm_erase_boot_vector_status_byte", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_erase_boot_vector_status_byte();

        [DllImport(DLLName, EntryPoint = "_fm_program_boot_vector", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_boot_vector(int value);

        [DllImport(DLLName, EntryPoint = "_fm_program_status_byte", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_status_byte(byte value);

        /// <summary>
        /// The [In, Out] attribute makes the marshaler copy the DLL's writes back into the caller's
        /// array when the call returns.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_read_data_to_buffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_data_to_buffer(uint start, uint end, [In, Out] byte[] buffer, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        /// <summary>
        /// The third argument packs two values into one uint; see Reset for the layout.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_reset", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_reset(ResetTypes type, uint address, uint options);

        [DllImport(DLLName, EntryPoint = "_fm_select_debug_mode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_select_debug_mode(DebugModes mode, [MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport(DLLName, EntryPoint = "_fm_start_bootloader", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_start_bootloader([MarshalAs(UnmanagedType.LPStr)] string comportname, int baudrate, [MarshalAs(UnmanagedType.LPStr)] string command, int halfduplex, int brk, int interfacetype);

        [DllImport(DLLName, EntryPoint = "_fm_read_clocks_bit", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_clocks_bit();

        [DllImport(DLLName, EntryPoint = "_fm_program_clocks_bit", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_clocks_bit();

        [DllImport(DLLName, EntryPoint = "_fm_read_configuration", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_configuration();

        [DllImport(DLLName, EntryPoint = "_fm_program_configuration", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_configuration(uint value);

        [DllImport(DLLName, EntryPoint = "_fm_clear_configuration_protection", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_clear_configuration_protection();

        [DllImport(DLLName, EntryPoint = "_fm_erase_pages", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_erase_pages(int[] pages, int protectisp, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport(DLLName, EntryPoint = "_fm_read_crc", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_crc(uint block);

        [DllImport(DLLName, EntryPoint = "_fm_read_misr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_misr(uint block);

        [DllImport(DLLName, EntryPoint = "_fm_cancelautobaud", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_cancelautobaud();

        /// <summary>
        /// The password bytes and their length travel as separate arguments, so the array is not
        /// measured here.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_set_password", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_set_password(byte[] password, int passwordlength);

        [DllImport(DLLName, EntryPoint = "_fm_reset_password", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_reset_password();

        [DllImport(DLLName, EntryPoint = "_fm_verify_password", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_verify_password(byte[] password, int passwordlength);

        /// <summary>
        /// This import returns nothing, so SetTimeouts and SetDefaultTimeouts have no result block
        /// to check.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_set_timeouts", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern void fm_set_timeouts(uint shorttimeout, uint longtimeout);

        [DllImport(DLLName, EntryPoint = "_fm_set_default_timeouts", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern void fm_set_default_timeouts();

        [DllImport(DLLName, EntryPoint = "_fm_enable_softice", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_enable_softice();

        [DllImport(DLLName, EntryPoint = "_fm_program_addl_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_addl_security_bits(int[] bits);

        [DllImport(DLLName, EntryPoint = "_fm_erase_addl_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_erase_addl_security_bits();

        [DllImport(DLLName, EntryPoint = "_fm_read_addl_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_addl_security_bits();

        [DllImport(DLLName, EntryPoint = "_fm_update_bootloader", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_update_bootloader([MarshalAs(UnmanagedType.LPStr)] string path, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport(DLLName, EntryPoint = "_fm_raw_connect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_raw_connect([MarshalAs(UnmanagedType.LPStr)] string comportname, int baudrate, RawHardwareConfigurations hwconfig, int interfacetype);

        [DllImport(DLLName, EntryPoint = "_fm_raw_disconnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_raw_disconnect();

        [DllImport(DLLName, EntryPoint = "_fm_raw_transmit", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_raw_transmit(byte[] buffer, uint bytestowrite);

        /// <summary>
        /// The count of bytes read comes back through the out parameter, beside the RESULTS
        /// pointer.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_raw_receive", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_raw_receive([In, Out] byte[] buffer, uint bytestoread, out uint bytesread);

        [DllImport(DLLName, EntryPoint = "_fm_raw_cancelreceive", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_raw_cancelreceive();

        [DllImport(DLLName, EntryPoint = "_fm_bootloader_version", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_bootloader_version();

        [DllImport(DLLName, EntryPoint = "_fm_serial_number", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_serial_number();

        [DllImport(DLLName, EntryPoint = "_fm_read_eeprom_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_eeprom_security_bits();

        [DllImport(DLLName, EntryPoint = "_fm_program_eeprom_security_bits", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_eeprom_security_bits(int[] bits);

        [DllImport(DLLName, EntryPoint = "_fm_erase_eeprom_pages", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_erase_eeprom_pages(int[] pages, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        [DllImport(DLLName, EntryPoint = "_fm_read_eeprom_crc", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_eeprom_crc(uint page);

        [DllImport(DLLName, EntryPoint = "_fm_program_eeprom", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_eeprom([MarshalAs(UnmanagedType.LPStr)] string path, int checksums, int fill, byte fillbyte, [MarshalAs(UnmanagedType.LPStr)] string jitcmd, [MarshalAs(UnmanagedType.LPStr)] string jitoptions, int jittimeout, INTERNALPROGRESSFUNC progress, IntPtr callbackparam);

        /// <summary>
        /// Like the timeout setters, this returns void, so no result code is available to the
        /// wrapper.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "_fm_set_autobaud_configuration", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern void fm_set_autobaud_configuration(uint readtimeout, uint writetimeout, int retries);

        [DllImport(DLLName, EntryPoint = "_fm_activate_flash_bank", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_activate_flash_bank(int flashbank);

        [DllImport(DLLName, EntryPoint = "_fm_program_eeprom_from_buffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_program_eeprom_from_buffer(byte[] buffer, uint eepromaddress, uint length);

        [DllImport(DLLName, EntryPoint = "_fm_read_eeprom_to_buffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        static extern IntPtr fm_read_eeprom_to_buffer([In, Out] byte[] buffer, uint eepromaddress, uint length);

        /// <summary>
        /// Only clears LastError. The DLL is not touched until a wrapper method is called.
        /// </summary>
        public FlashMagic()
        {
            LastError = null;
        }

        ~FlashMagic()
        {

        }

        /// <summary>
        /// Bridges the DLL's progress reports during erase, program, verify, read and
        /// bootloader-update calls. The native CallbackParam is ignored, since every wrapper passes
        /// IntPtr.Zero. The object saved in this.CallbackParam is forwarded instead, so no managed
        /// object ever crosses to native code. When no handler was given, it answers 1 to the DLL.
        /// </summary>
        private int InternalProgressCallbackHandler(OperationStatus Status, uint Value, uint Value2, IntPtr CallbackParam)
        {
            // Whatever the caller's handler returns is passed straight back to the DLL.
            if(ProgressCallbackHandler != null)
                return ProgressCallbackHandler(Status, Value, Value2, this.CallbackParam);
            else
                return 1;
        }

        /// <summary>
        /// Returns the details text of the version block, and turns any result other than FM_OK
        /// into an FMException.
        /// </summary>
        public string Version()
        {
            IntPtr ptr;

            /* Version */
            ptr = fm_version();

            // PtrToStructure copies the native block into a new managed value. Later native calls
            // therefore cannot change this local copy.
            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                // The exception is stored before it is thrown, so GetLastError can still report it
                // if the caller catches and discards it.
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// Same steps as Version, but reads the fm_longversion block. Its text must fit the same
        /// 400-character details field.
        /// </summary>
        public string LongVersion()
        {
            IntPtr ptr;

            /* Version */
            ptr = fm_longversion();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// Copies Options into a block from AllocHGlobal sized by Marshal.SizeOf and passes that
        /// size along. It then copies the result and returns the first four data bytes as a
        /// big-endian int. On failure, Disconnect runs before the exception is thrown.
        /// </summary>
        public int Connect(CANOptions Options)
        {
            // The size comes from the marshaled layout of CANOptions, which can differ from its
            // managed size, and the same value is passed to fm_connect.
            IntPtr optionsptr = Marshal.AllocHGlobal(Marshal.SizeOf(Options));
            IntPtr resultsptr;

            Marshal.StructureToPtr(Options, optionsptr, true);
            resultsptr = fm_connect(optionsptr, Marshal.SizeOf(Options));
            RESULTS results = (RESULTS)Marshal.PtrToStructure(resultsptr, typeof(RESULTS));
            // The block is freed before the result code is examined, so the failure path below
            // releases it too.
            Marshal.FreeHGlobal(optionsptr);

            if (results.result != Errors.FM_OK)
            {
                // Disconnect ignores its own result, so the exception still reports the connect
                // error and not a disconnect error.
                Disconnect();
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Example: data 0x00, 0x01, 0x02, 0x03 gives 0x00010203 = 66051. A first byte of 0x80
            // or more lands in the sign bit, so the returned int is negative.
            return (((int)results.data[0]) << 24) | (((int)results.data[1]) << 16) | (((int)results.data[2]) << 8) | (int)results.data[3];
        }

        /// <summary>
        /// Unlike the other wrappers, it discards the returned pointer without reading it. It
        /// therefore never throws an FMException and never changes LastError, which is why Connect
        /// can call it on its failure path.
        /// </summary>
        public void Disconnect()
        {
            /* Disconnect */
            fm_disconnect();
        }

        /// <summary>
        /// Maps a device name to a Devices value by enum name, ignoring case. Enum.Parse also
        /// accepts a numeric string or a comma-separated list of names. A null Name fails at
        /// ToUpper with a NullReferenceException before the try block, so it does not get the "not
        /// recognized" message.
        /// </summary>
        public Devices GetDeviceFromName(string Name)
        {
            Name = Name.ToUpper();

            try
            {
                return (Devices)Enum.Parse(typeof(Devices), Name, true);
            }
            catch(Exception e)
            {
                // The message quotes the upper-cased name, not the text as passed in. The original
                // parse exception is dropped.
                LastError = new Exception("Device name " + Name + " is not recognized");
                throw LastError;
            }
        }

        /// <summary>
        /// Passes the device and flash bank to fm_select_device unchanged and only checks the
        /// result code.
        /// </summary>
        public void SelectDevice(Devices Device, uint FlashBank)
        {
            IntPtr ptr;

            /* Select a device */
            ptr = fm_select_device(Device, FlashBank);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// The signature arrives as text in details, not as bytes in data, and is returned as is.
        /// </summary>
        public string ReadSignature()
        {
            IntPtr ptr;

            /* Read the device signature */
            ptr = fm_read_signature();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// Stores the handler and object in the shared fields before the native call, because
        /// InternalProgressCallbackHandler reads them whenever the DLL reports progress during
        /// fm_erase. Mode, Blocks, ProtectISP and Path pass through unchanged.
        /// </summary>
        public void Erase(EraseTypes Mode, int[] Blocks, int ProtectISP, PROGRESSFUNC Progress, Object CallbackParam, string Path) 
        {
            IntPtr ptr;

            /* Erase the device */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            // A new delegate wrapping InternalProgressCallbackHandler is created for each call.
            // IntPtr.Zero goes as the native parameter because the caller's object is forwarded
            // from this.CallbackParam.
            ptr = fm_erase(Mode, Blocks, ProtectISP, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero, Path);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Follows the Erase pattern: park Progress and CallbackParam, call fm_program, and throw
        /// on any result other than FM_OK. JITCmd, JITOptions and JITTimeout are passed through
        /// unchanged as ANSI strings and an int.
        /// </summary>
        public void Program(string Path, int Checksums, int Fill, byte FillByte, int ProtectISP, string JITCmd, string JITOptions, int JITTimeout, ProgrammingFinishingOptions FinishOpt, ProgrammingOptions Options, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Program the device */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            ptr = fm_program(Path, Checksums, Fill, FillByte, ProtectISP, JITCmd, JITOptions, JITTimeout, FinishOpt, Options, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// A variant of Program that hands over production tasks instead of JIT settings. The task
        /// count is taken from the array rather than from the caller.
        /// </summary>
        public void Program2(string Path, int Checksums, int Fill, byte FillByte, int ProtectISP, ProductionTask[] Tasks, ProgrammingFinishingOptions FinishOpt, ProgrammingOptions Options, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;
            // A null Tasks array is sent with a count of 0 instead of failing on Tasks.Length. The
            // array itself still goes through as a null pointer.
            int TaskCount = 0;

            if (Tasks != null)
                TaskCount = Tasks.Length;

            /* Program the device */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            ptr = fm_program2(Path, Checksums, Fill, FillByte, ProtectISP, TaskCount, Tasks, FinishOpt, Options, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Parks the progress pair, then passes the file path and the IgnoreChecksumLocs flag to
        /// fm_verify. A result other than FM_OK throws.
        /// </summary>
        public void Verify(string Path, int IgnoreChecksumLocs, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Verify the device */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            ptr = fm_verify(Path, IgnoreChecksumLocs, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Widens the first 96 data bytes to ints one to one, so each element lies between 0 and
        /// 255. The remaining 32 bytes of the 128-byte buffer are dropped.
        /// </summary>
        public int[] ReadSecurityBits() 
        {
            int[] Ret = new int[96];
            IntPtr ptr;

            /* Read the security bits */
            ptr = fm_read_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 96; i++)
            {
                Ret[i] = results.data[i];
            }

            return Ret;
        }

        /// <summary>
        /// Bits goes to the DLL as a pointer with no length, so this wrapper does not check the
        /// array's size.
        /// </summary>
        public void ProgramSecurityBits(int[] Bits)
        {
            IntPtr ptr;

            /* Program the security bits */
            ptr = fm_program_security_bits(Bits);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Here success is one of two codes, and each maps to a BlankCheckStatus. FM_OK itself is
        /// not in the accepted set, so a plain FM_OK result throws like any other code.
        /// </summary>
        public BlankCheckResult BlankCheck(uint Start, uint End)
        {
            IntPtr ptr;

            /* Blank Check */
            ptr = fm_blank_check(Start, End);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK_BLANK && results.result != Errors.FM_OK_NOTBLANK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // For a blank range only Status is set, and FirstNonBlankAddress keeps its default
            // value.
            BlankCheckResult Ret = new BlankCheckResult();

            if(results.result == Errors.FM_OK_BLANK)
            {
                Ret.Status = BlankCheckStatus.BLANK;
            }
            else if(results.result == Errors.FM_OK_NOTBLANK)
            {
                Ret.Status = BlankCheckStatus.NOTBLANK;
                // Three big-endian bytes, so the address is at most 0xFFFFFF. For example, 0x01,
                // 0x23, 0x45 gives 0x012345.
                Ret.FirstNonBlankAddress = (((uint)results.data[0]) << 16) | (((uint)results.data[1]) << 8) | ((uint)results.data[2]);
            }

            return Ret;
        }

        /// <summary>
        /// Parks the progress pair and passes Start, End and the output path to fm_read_data
        /// unchanged.
        /// </summary>
        public void ReadData(uint Start, uint End, string Path, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Read Data */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_read_data(Start, End, Path, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Unpacks three data bytes: the first two form the boot vector, and the third is the
        /// status byte.
        /// </summary>
        public BootVectorStatusByte ReadBootVectorStatusByte()
        {
            IntPtr ptr;
            BootVectorStatusByte Ret = new BootVectorStatusByte();

            /* Read Boot Vector and Status Byte */
            ptr = fm_read_boot_vector_status_byte();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            // Big-endian 16-bit value. For example, 0x1F, 0x00 gives 0x1F00.
            Ret.BootVector = (((uint)results.data[0]) << 8) | ((uint)results.data[1]);
            Ret.StatusByte = results.data[2];

            return Ret;
        }

        /// <summary>
        /// Takes no arguments and returns nothing beyond the result check.
        /// </summary>
        public void EraseBootVectorStatusByte()
        {
            IntPtr ptr;

            ptr = fm_erase_boot_vector_status_byte();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        public void ProgramBootVector(uint Value)
        {
            IntPtr ptr;

            // In the default unchecked context, the cast keeps the bit pattern. A Value above
            // int.MaxValue therefore arrives as a negative int with the same 32 bits.
            ptr = fm_program_boot_vector((int)Value);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// The byte is passed as is, with no range to check.
        /// </summary>
        public void ProgramStatusByte(byte Value)
        {
            IntPtr ptr;

            ptr = fm_program_status_byte(Value);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// The caller allocates Buffer. Because of [In, Out], whatever the DLL writes is visible in
        /// that array after a successful return. The progress pair is parked as in ReadData.
        /// </summary>
        public void ReadDataToBuffer(uint Start, uint End, byte[] Buffer, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Read Data */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_read_data_to_buffer(Start, End, Buffer, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        public void Reset(ResetTypes Type, uint Address, ResetOptions Options, ushort CloseDelay)
        {
            IntPtr ptr;

            // Options fills the low 16 bits and CloseDelay the high 16. For example, Options 1 and
            // CloseDelay 100 give 100 × 65536 + 1 = 6553601. Because the halves are combined with
            // +, an Options value of 65536 or more adds into the delay half.
            uint opt = (uint)Options + (((uint)CloseDelay) << 16);

            /* Reset the device */
            ptr = fm_reset(Type, Address, opt);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Passes the mode and the path string to fm_select_debug_mode unchanged.
        /// </summary>
        public void SelectDebugMode(DebugModes Mode, string Path)
        {
            IntPtr ptr;

            /* Select Debug Mode */
            ptr = fm_select_debug_mode(Mode, Path);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// InterfaceType is passed as its int value. HalfDuplex and Brk go as plain ints, and the
        /// port name and command go as ANSI strings.
        /// </summary>
        public void StartBootloader(string ComPortName, int Baudrate, string Command, int HalfDuplex, int Brk, Interfaces InterfaceType)
        {
            IntPtr ptr;

            /* Start Bootloader */
            ptr = fm_start_bootloader(ComPortName, Baudrate, Command, HalfDuplex, Brk, (int)InterfaceType);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Returns only the first data byte, unchanged and not widened.
        /// </summary>
        public byte ReadClocksBit()
        {
            IntPtr ptr;

            /* Read Clocks Bit */
            ptr = fm_read_clocks_bit();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.data[0];
        }

        /// <summary>
        /// Takes no arguments. The wrapper only checks the result code.
        /// </summary>
        public void ProgramClocksBit()
        {
            IntPtr ptr;

            /* Program Clocks Bit */
            ptr = fm_program_clocks_bit();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Four big-endian bytes. For example, 0x12, 0x34, 0x56, 0x78 gives 0x12345678.
        /// </summary>
        public uint ReadConfiguration()
        {
            IntPtr ptr;

            /* Read Configuration */
            ptr = fm_read_configuration();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return (((uint)results.data[0]) << 24) | (((uint)results.data[1]) << 16) | (((uint)results.data[2]) << 8) | ((uint)results.data[3]);
        }

        /// <summary>
        /// Passes the full 32-bit value to the DLL with no masking or splitting.
        /// </summary>
        public void ProgramConfiguration(uint Configuration)
        {
            IntPtr ptr;

            /* Program Configuration */
            ptr = fm_program_configuration(Configuration);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Takes no arguments and only checks the result code.
        /// </summary>
        public void ClearConfigurationProtection()
        {
            IntPtr ptr;

            /* Clear Configuration Protection */
            ptr = fm_clear_configuration_protection();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Unlike EraseEEPROMPages, this takes ProtectISP. Pages goes as a pointer without a count.
        /// </summary>
        public void ErasePages(int[] Pages, int ProtectISP, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* ERase Pages */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            ptr = fm_erase_pages(Pages, ProtectISP, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Rebuilds the CRC from four big-endian data bytes, the same way ReadConfiguration does.
        /// </summary>
        public uint ReadCRC(uint Block)
        {
            IntPtr ptr;

            /* Read CRC */
            ptr = fm_read_crc(Block);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return (((uint)results.data[0]) << 24) | (((uint)results.data[1]) << 16) | (((uint)results.data[2]) << 8) | ((uint)results.data[3]);
        }

        /// <summary>
        /// This overload sends the numeric value of EraseTypes.DEVICE as the block argument instead
        /// of a caller-chosen block. Otherwise it matches ReadCRC(uint).
        /// </summary>
        public uint ReadCRC()
        {
            IntPtr ptr;

            /* Read CRC */
            ptr = fm_read_crc(Convert.ToUInt32(EraseTypes.DEVICE));

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return (((uint)results.data[0]) << 24) | (((uint)results.data[1]) << 16) | (((uint)results.data[2]) << 8) | ((uint)results.data[3]);
        }

        /// <summary>
        /// Copies the first 16 data bytes into a new array, so later calls do not change what is
        /// returned.
        /// </summary>
        public byte[] ReadMISR(uint Block)
        {
            IntPtr ptr;
            byte[] Ret = new Byte[16];

            /* Read MISR */
            ptr = fm_read_misr(Block);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 16; i++)
            {
                Ret[i] = results.data[i];
            }

            return Ret;
        }

        /// <summary>
        /// Like ReadMISR(uint), but uses the numeric value of EraseTypes.DEVICE as the block.
        /// </summary>
        public byte[] ReadMISR()
        {
            IntPtr ptr;
            byte[] Ret = new Byte[16];

            /* Read MISR */
            ptr = fm_read_misr(Convert.ToUInt32(EraseTypes.DEVICE));

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 16; i++)
            {
                Ret[i] = results.data[i];
            }

            return Ret;
        }

        /// <summary>
        /// Only checks the result code, so it throws if the DLL reports anything other than FM_OK.
        /// </summary>
        public void CancelAutobaud()
        {
            IntPtr ptr;

            /* Cancel Autobaud */
            ptr = fm_cancelautobaud();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// PasswordLength is passed separately from the array and is not compared with
        /// Password.Length here.
        /// </summary>
        public void SetPassword(byte[] Password, int PasswordLength)
        {
            IntPtr ptr;

            /* Set Password */
            ptr = fm_set_password(Password, PasswordLength);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// The DLL returns no result here, so this never throws for a native error and leaves
        /// LastError alone.
        /// </summary>
        public void SetAutobaudConfiguration(uint ReadTimeout, uint WriteTimeout, int Retries)
        {
            fm_set_autobaud_configuration(ReadTimeout, WriteTimeout, Retries);
        }

        /// <summary>
        /// Takes no arguments and only checks the result code.
        /// </summary>
        public void ResetPassword()
        {
            IntPtr ptr;

            /* Reset Password */
            ptr = fm_reset_password();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// A mismatch can only surface as a result code other than FM_OK, which becomes an
        /// FMException. No boolean is returned.
        /// </summary>
        public void VerifyPassword(byte[] Password, int PasswordLength)
        {
            IntPtr ptr;

            /* Verify Password */
            ptr = fm_verify_password(Password, PasswordLength);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Both values go to the DLL unchanged, and nothing is checked or returned.
        /// </summary>
        public void SetTimeouts(uint ShortTimeout, uint LongTimeout)
        {
            fm_set_timeouts(ShortTimeout, LongTimeout);
        }

        /// <summary>
        /// Takes no arguments and returns nothing, so there is no failure path in this wrapper.
        /// </summary>
        public void SetDefaultTimeouts()
        {
            fm_set_default_timeouts();
        }

        /// <summary>
        /// Calls fm_enable_softice and only checks the result code.
        /// </summary>
        public void EnableSoftICE()
        {
            /* Enable SoftICE */
            IntPtr ptr;

            ptr = fm_enable_softice();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Like ProgramSecurityBits, but through fm_program_addl_security_bits. The array goes as a
        /// pointer with no length.
        /// </summary>
        public void ProgramAdditionalSecurityBits(int[] Bits)
        {
            IntPtr ptr;

            /* Program Additional Security Bits */
            ptr = fm_program_addl_security_bits(Bits);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Takes no arguments and only checks the result code.
        /// </summary>
        public void EraseAdditionalSecurityBits()
        {
            IntPtr ptr;

            /* Erase Additional Security Bits */
            ptr = fm_erase_addl_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Widens the first 3 data bytes to ints, each between 0 and 255.
        /// </summary>
        public int[] ReadAdditionalSecurityBits()
        {
            IntPtr ptr;
            int[] Ret = new int[3];

            /* Read Additional Security Bits */
            ptr = fm_read_addl_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 3; i++ )
            {
                Ret[i] = results.data[i];
            }

            return Ret;
        }

        /// <summary>
        /// Parks the progress pair and passes the file path to fm_update_bootloader.
        /// </summary>
        public void UpdateBootloader(string Path, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Update Bootloader */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            ptr = fm_update_bootloader(Path, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Passes the port name, baud rate, hardware configuration and the int value of
        /// InterfaceType to fm_raw_connect.
        /// </summary>
        public void RawConnect(string ComPortName, int Baudrate, RawHardwareConfigurations Configuration, Interfaces InterfaceType)
        {
            IntPtr ptr;

            /* Raw Connect */
            ptr = fm_raw_connect(ComPortName, Baudrate, Configuration, (int)InterfaceType);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Unlike Disconnect, this reads the result block and throws on failure.
        /// </summary>
        public void RawDisconnect()
        {
            IntPtr ptr;

            /* Raw Disconnect */
            ptr = fm_raw_disconnect();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// BytesToWrite is passed separately and is not checked against Buffer.Length here.
        /// </summary>
        public void RawTransmit(byte[] Buffer, uint BytesToWrite)
        {
            IntPtr ptr;

            /* Raw Transmit */
            ptr = fm_raw_transmit(Buffer, BytesToWrite);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Because of [In, Out], received bytes land in the caller's Buffer. BytesRead is filled
        /// through the out parameter from the DLL's count.
        /// </summary>
        public void RawReceive(byte[] Buffer, uint BytesToRead, out uint BytesRead)
        {
            IntPtr ptr;

            /* Raw Receive */
            ptr = fm_raw_receive(Buffer, BytesToRead, out BytesRead);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Calls fm_raw_cancelreceive and throws on any result other than FM_OK.
        /// </summary>
        public void RawCancelReceive()
        {
            IntPtr ptr;

            /* Raw Cancel Receive */
            ptr = fm_raw_cancelreceive();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Returns the details text, like Version.
        /// </summary>
        public string BootloaderVersion()
        {
            IntPtr ptr;

            /* Read Bootloader Version */
            ptr = fm_bootloader_version();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// The serial number is returned as the details text, not assembled from data bytes.
        /// </summary>
        public string SerialNumber()
        {
            IntPtr ptr;

            /* Read Serial Number */
            ptr = fm_serial_number();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return results.details;
        }

        /// <summary>
        /// Uses the same 96-byte copy as ReadSecurityBits, but reads the
        /// fm_read_eeprom_security_bits block.
        /// </summary>
        public int[] ReadEEPROMSecurityBits()
        {
            int[] Ret = new int[96];
            IntPtr ptr;

            /* Read the security bits */
            ptr = fm_read_eeprom_security_bits();

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            for (int i = 0; i < 96; i++)
            {
                Ret[i] = results.data[i];
            }

            return Ret;
        }

        /// <summary>
        /// Bits goes as a pointer with no length, as in ProgramSecurityBits.
        /// </summary>
        public void ProgramEEPROMSecurityBits(int[] Bits)
        {
            IntPtr ptr;

            /* Program the EEPROM Security Bits */
            ptr = fm_program_eeprom_security_bits(Bits);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Parks the progress pair like ErasePages but sends no ProtectISP value. Pages goes as a
        /// pointer with no count.
        /// </summary>
        public void EraseEEPROMPages(int[] Pages, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Erase Pages */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            ptr = fm_erase_eeprom_pages(Pages, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Rebuilds the CRC from four big-endian data bytes, the same way ReadCRC does.
        /// </summary>
        public uint ReadEEPROMCRC(uint Page)
        {
            IntPtr ptr;

            /* Read CRC */
            ptr = fm_read_eeprom_crc(Page);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }

            return (((uint)results.data[0]) << 24) | (((uint)results.data[1]) << 16) | (((uint)results.data[2]) << 8) | ((uint)results.data[3]);
        }

        /// <summary>
        /// Parks the progress pair like Program, but passes no ProtectISP, FinishOpt or Options.
        /// Strings go as ANSI char pointers.
        /// </summary>
        public void ProgramEEPROM(string Path, int Checksums, int Fill, byte FillByte, string JITCmd, string JITOptions, int JITTimeout, PROGRESSFUNC Progress, Object CallbackParam)
        {
            IntPtr ptr;

            /* Program the EEPROM */
            ProgressCallbackHandler = Progress;
            this.CallbackParam = CallbackParam;
            
            ptr = fm_program_eeprom(Path, Checksums, Fill, FillByte, JITCmd, JITOptions, JITTimeout, new INTERNALPROGRESSFUNC(InternalProgressCallbackHandler), IntPtr.Zero);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// As in ProgramBootVector, the unchecked cast keeps the 32-bit pattern, so a FlashBank
        /// above int.MaxValue arrives negative.
        /// </summary>
        public void ActivateFlashBank(uint FlashBank)
        {
            IntPtr ptr;

            /* Activate Flash Bank */
            ptr = fm_activate_flash_bank((int)FlashBank);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// EEPROMAddress and Length are passed as given and are not checked against Buffer.Length
        /// here.
        /// </summary>
        public void ProgramEEPROMFromBuffer(byte[] Buffer, uint EEPROMAddress, uint Length)
        {
            IntPtr ptr;

            /* Program EEPROM from Buffer */
            ptr = fm_program_eeprom_from_buffer(Buffer, EEPROMAddress, Length);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Because of [In, Out], the bytes the DLL writes are copied back into Buffer when the call
        /// returns.
        /// </summary>
        public void ReadEEPROMToBuffer(byte[] Buffer, uint EEPROMAddress, uint Length)
        {
            IntPtr ptr;

            /* Read EEPROM into Buffer */
            ptr = fm_read_eeprom_to_buffer(Buffer, EEPROMAddress, Length);

            RESULTS results = (RESULTS)Marshal.PtrToStructure(ptr, typeof(RESULTS));

            if (results.result != Errors.FM_OK)
            {
                LastError = new FMException(results.result, results.details);
                throw LastError;
            }
        }

        /// <summary>
        /// Returns "" when nothing has failed yet on this instance. Otherwise it returns the
        /// message of the last stored exception, which may be an FMException or the plain Exception
        /// from GetDeviceFromName.
        /// </summary>
        public string GetLastError()
        {
            if (LastError == null)
                return "";

            return LastError.Message;
        }
    }
}
