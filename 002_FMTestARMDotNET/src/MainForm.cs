/*
 * Runs a Windows Forms tool that puts a CAN-connected LPC1785 into its bootloader and then erases,
 * programs and verifies its flash from a hex file through the FlashMagic library. The visible
 * Program button drives the whole sequence. EnterBootloadMode talks to the device over PCan, then
 * ConnectViaFlashMagic opens the library connection. GetSignature confirms the link, and then
 * Erase, Program2 and Verify run before the connection is closed. One FlashMagic instance is
 * shared by every handler and holds the connection between calls, so a connect must precede any
 * device operation. Library progress callbacks flow through ProgressHandler into a log box, and
 * the single-operation buttons and that log box are hidden by the designer settings.
 */
using System;
using System.Windows.Forms;
using FlashMagicARMCANNET;
using System.Collections.Generic;
using System.Drawing;
using EVTAREL_drive_update;


namespace FMTestARMDotNET
{
    /// <summary>
    /// Main window; all device work runs synchronously on the UI thread inside the click handlers.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer container that owns the ToolTips component and is released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Button ConnectButton;
        private System.Windows.Forms.ToolTip ToolTips;
        private System.Windows.Forms.Button DisconnectButton;
        private System.Windows.Forms.Button ReadSignatureButton;
        private System.Windows.Forms.Button EraseButton;
        private System.Windows.Forms.TextBox CallbackOutput;
        private System.Windows.Forms.Button ReadButton;
        private System.Windows.Forms.Button ProgramButton;
        private System.Windows.Forms.OpenFileDialog SelectHexFile;
        private System.Windows.Forms.Button BlankCheckButton;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel DriverVersion;
        private System.Windows.Forms.ToolStripStatusLabel BaudrateDisplay;
        private System.Windows.Forms.Button ReadSecurityButton;
        private System.Windows.Forms.Button Program;
        private System.Windows.Forms.TextBox FileNameTextBox;
        private System.Windows.Forms.TextBox StatusTextBox;
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.Label ProgramFile;
        private System.Windows.Forms.TextBox UIDTextBox;
        private System.Windows.Forms.Label UIDLabel;
        /// <summary>
        /// Shared library object; its connection state persists across handlers, so Connect and
        /// Disconnect calls in different handlers act on the same session.
        /// </summary>
        FlashMagic FlashMagicCortex = new FlashMagic();

        public MainForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // The driver version is queried once at start-up, before any device connection exists.
            DriverVersion.Text = "SW Driver Version " + FlashMagicCortex.Version();
            // Cleared until ConnectViaFlashMagic reports the negotiated baud rate.
            BaudrateDisplay.Text = "";
        }

        private void UpdateCallbackOutput(string Line, UInt32 Value, UInt32 Value2, object CallbackParam)
        {
            // Library callbacks may arrive on another thread, and WinForms controls may only be
            // touched from the thread that created them.
            if (InvokeRequired)
            {
                // Re-queues the same call on the UI thread without waiting, then returns so the
                // off-thread call never touches the control.
                BeginInvoke(new MethodInvoker(() => UpdateCallbackOutput(Line, Value, Value2, CallbackParam)));
                return;
            }

            // Appends one line per callback, e.g. "Status: 10, 200, EraseButton_Click"; the last
            // field is the tag string each caller passes to the library.
            CallbackOutput.Text += String.Format("{0}: {1}, {2}, {3}", Line, Value, Value2, CallbackParam) + Environment.NewLine;
        }

        /// <summary>
        /// Callback handed to Erase, ReadDataToBuffer, Program2 and Verify; it only logs and
        /// returns 1 for every status.
        /// </summary>
        private int ProgressHandler(OperationStatus Status, UInt32 Value, UInt32 Value2, object CallbackParam)
        {
            UpdateCallbackOutput(Status.ToString(), Value, Value2, CallbackParam);
            return 1;
        }
        private void ShowUID(byte[] Input)
        {
            // Uses only the first four bytes, so Input must hold at least four; e.g.
            // {0x12,0x34,0xAB,0xCD} becomes "12-34-AB-CD".
            string UniqueNumber = BitConverter.ToString(new byte[] { Input[0], Input[1], Input[2], Input[3] });
            UIDTextBox.Text = UniqueNumber;
            // Forces an immediate repaint, because the caller keeps the UI thread busy with
            // blocking device calls.
            UIDTextBox.Update();
        }

        private void EnterBootloadMode()
        { 
            Peak.Can.Basic.TPCANMsg inmsg;
            // Identifier passed to ReadMessage when waiting for the device's UID frame.
            uint ReadUID = 0x041120B0;
            uint Format11ExDotNet = 0;
            // Interface value passed to ReadMessage alongside the identifier and format.
            uint StandardPCANInterface = 0x04251030;

        PCan pcan = new PCan();
            // The PCan channel is opened only for this exchange and closed at the end, so it is
            // not held while FlashMagic opens its own connection.
            pcan.InitializeCan();
            // A return of 0 means a frame arrived; its data is reused both as the UID display and
            // as the payload of the reset frame.
            if(pcan.ReadMessage(ReadUID, Format11ExDotNet, null, StandardPCANInterface, out inmsg) == 0)
            {
                uint ResetUID = 0x0411200E;
                // Echoes the first 4 received data bytes back under ResetUID.
                pcan.WriteFrame(ResetUID, 4, inmsg.DATA);
                ShowUID(inmsg.DATA);
            }
            else
            {
                 // Any non-zero result is treated as "device already in bootloader", so the UID
                 // cannot be shown.
                 UIDTextBox.Text = "Already in bootload - UID unavailable";
                 UIDTextBox.Update();
            }
            pcan.UnInitializeCan();
        }

        private string GetSignature()
        {
            string DeviceSignature;
            try
            {
                // The library returns the signature as decimal text.
                DeviceSignature = FlashMagicCortex.ReadSignature();
                int i;
                // A string that does not parse leaves i at 0, so the result is "0", not an empty
                // string.
                int.TryParse(DeviceSignature, out i);
                // Re-renders in hex, e.g. "637" becomes "27D".
                DeviceSignature = i.ToString("X");
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // An empty string is the failure marker that Program_Click tests for.
                DeviceSignature = "";
            }
            return DeviceSignature;
        }


        private void ConnectViaFlashMagic()
        {
            try
            {
                CANOptions Options = new CANOptions();
                // All settings below are fixed; changing target device, baud rate or node id means
                // editing this block.
                Options.interfacetype = CANInterfaces.PCAN;
                Options.highspeed = 0;               //Do not use high baudrate.
                Options.flashbank = 1;               //Use flash bank 1.
                Options.baudrate = 100;              //100 kbaud.
                Options.sdotimeout = 1000;          //1000 ms before CAN timeout.
                Options.osc = 12.0;                 //Oscillator frequency 12 MHz.
                Options.selecteddevice = Devices.LPC1785;
                Options.nodeid = 0x7D;                          //Use communication object 0x7D.
                // Connect returns the baud rate actually used; the buttons are enabled only if it
                // returns without throwing.
                int Result = FlashMagicCortex.Connect(Options);
                ConnectButton.Enabled = false;
                DisconnectButton.Enabled = true;
                ReadSignatureButton.Enabled = true;
                EraseButton.Enabled = true;
                ReadButton.Enabled = true;
                ProgramButton.Enabled = true;
                BlankCheckButton.Enabled = true;
                ReadSecurityButton.Enabled = true;
                BaudrateDisplay.Text = "Connected at " + Result.ToString() + " kbaud";
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ConnectButton_Click(object sender, System.EventArgs e)
        {
            //Call C++ library.

            try
            {
                // A failure to reach the bootloader is reported but does not stop the connect
                // attempt that follows.
                EnterBootloadMode();
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


            ConnectViaFlashMagic();

        }

        private void DisconnectButton_Click(object sender, System.EventArgs e)
        {
            //Call C++ library.
            FlashMagicCortex.Disconnect();
            // Restores the button states to the reverse of those set in ConnectViaFlashMagic.
            ConnectButton.Enabled = true;
            DisconnectButton.Enabled = false;
            ReadSignatureButton.Enabled = false;
            EraseButton.Enabled = false;
            ReadButton.Enabled = false;
            ProgramButton.Enabled = false;
            BlankCheckButton.Enabled = false;
            ReadSecurityButton.Enabled = false;
            BaudrateDisplay.Text = "";
            // Runs after Disconnect, once the session is already closed.
            FlashMagicCortex.SelectDebugMode(DebugModes.Disable, "C:\\Users\\jdoe.WELRELIA\\Desktop\\Ny mappe\\FMTestArmDotNET.fmd");
        }

        private void ReadSignatureButton_Click(object sender, System.EventArgs e)
        {
            //Call C++ library.
            try
            {
                int i;
                string str = FlashMagicCortex.ReadSignature();
                // Same decimal-to-hex conversion as GetSignature; unparsable text shows as "0".
                int.TryParse(str, out i);
                MessageBox.Show(i.ToString("X"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EraseButton_Click(object sender, System.EventArgs e)
        {
            //Call C++ library.
            try
            {
                // A zeroed sector list; with CompleteErase the whole device is targeted.
                int[] SectorList = new int[128];
                // "EraseButton_Click" is the tag echoed in each CallbackOutput line.
                FlashMagicCortex.Erase(EraseTypes.CompleteErase, SectorList, 1, ProgressHandler, "EraseButton_Click", "");
                MessageBox.Show("Erase completed", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReadButton_Click(object sender, System.EventArgs e)
        {
            //Call C++ library.
            byte[] Buffer = new Byte[50000];

            ConnectViaFlashMagic();

            try
            {
                // Reads 49152 bytes from address 0 into a 50000-byte buffer; the last 848 bytes
                // stay zero.
                FlashMagicCortex.ReadDataToBuffer(0, 49152, Buffer, ProgressHandler, "ReadButton_Click");
                // Only the first 64 bytes are displayed, as hyphenated hex.
                MessageBox.Show(BitConverter.ToString(Buffer, 0, 64), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Writes the whole 50000-byte buffer, including the unread zero tail.
                System.IO.File.WriteAllBytes("C:\\sandbox\\test.txt", Buffer);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.IO.IOException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reuses the Disconnect handler so the button states are reset too.
            DisconnectButton_Click(sender, e);
        }

        private void ProgramButton_Click(object sender, System.EventArgs e)
        {
            // Cancelling the dialog leaves the device untouched.
            if (SelectHexFile.ShowDialog() != DialogResult.OK)
                return;

            // An empty task list, so Program2 receives a zero-length array.
            List<ProductionTask> TaskFunctions = new List<ProductionTask>();
            
            //Call C++ library.
            try
            {
                FlashMagicCortex.Program2(SelectHexFile.FileName, 0, 0, 0, 1, TaskFunctions.ToArray(), ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, ProgressHandler, "ProgramButton_Click");
                MessageBox.Show("Programming completed", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BlankCheckButton_Click(object sender, System.EventArgs e)
        {
            //Call C++ library.
            try
            {
                // Checks only the range 0 to 4095 passed here; a non-blank result carries the
                // first failing address.
                BlankCheckResult result = FlashMagicCortex.BlankCheck(0, 4095);
                if (result.Status == BlankCheckStatus.BLANK)
                    MessageBox.Show("First flash block is blank", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(String.Format("Not blank at 0x{0:X}", result.FirstNonBlankAddress), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        private void ReadSecurityButton_Click(object sender, EventArgs e)
        {
            //Call C++ library.
            try
            {
                // Only the first element of the returned array is used.
                UInt32 Security = (UInt32)FlashMagicCortex.ReadSecurityBits()[0];
                MessageBox.Show(string.Format("Code Read Protection is set to 0x{0:X}", Security), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void ChangeStatusText(string Event)
        {
            StatusTextBox.Text = Event;
            // Repaints now; otherwise the text would stay stale until the blocking calls in
            // Program_Click finish.
            StatusTextBox.Update();
        }


        private void Program_Click(object sender, System.EventArgs e)
        {

            // The designer sets ConnectButton.Visible to false, so with those settings this branch
            // always runs and the handler connects by itself.
            if (!ConnectButton.Visible)
            {
                try
                {
                    ChangeStatusText("Entering bootload mode.... Please wait");
                    EnterBootloadMode();
                }
                catch (FMException Ex)
                {
                    MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Runs even when entering bootload mode threw, so a device already in its
                // bootloader can still be reached.
                ConnectViaFlashMagic();
            }

            // GetSignature returns "" only after an FMException, which is taken to mean the link
            // is not working.
            if(GetSignature()=="")
            {
                ChangeStatusText("Set the device in bootload mode manually!");
                UIDTextBox.Text = "UID unavailable";
                UIDTextBox.Update();
                // Closes the session opened above before giving up.
                FlashMagicCortex.Disconnect();
                return;
            }

            // FileNameTextBox_Click resets FileName to "" on cancel, which makes this prompt
            // appear again.
            if(SelectHexFile.FileName == "")
            {
                ChangeStatusText("Select program file");
                 if (SelectHexFile.ShowDialog() != DialogResult.OK)
                {
                    ChangeStatusText("Device disconnected");
                    FlashMagicCortex.Disconnect();
                    return;
                }
                FileNameTextBox.Text = SelectHexFile.FileName;
                FileNameTextBox.Update();
                    
            }

            List<ProductionTask> TaskFunctions = new List<ProductionTask>();

            //Call C++ library.
            Program.Enabled = false;
            try
            {
                // Erase, program and verify must run in this order, and an FMException at any step
                // skips the steps after it.
                ChangeStatusText("Erase.... Please wait");
                int[] SectorList = new int[128];
                FlashMagicCortex.Erase(EraseTypes.CompleteErase, SectorList, 1, ProgressHandler, "ProgramButton_Click", "");

                ChangeStatusText("Programming.... Please wait");
                FlashMagicCortex.Program2(SelectHexFile.FileName, 0, 0, 0, 1, TaskFunctions.ToArray(), ProgrammingFinishingOptions.None, ProgrammingOptions.FlashAndDisplay, ProgressHandler, "ProgramButton_Click");

                ChangeStatusText("Verifying.... Please wait");
                // Compares the device contents against the same hex file that was just programmed.
                FlashMagicCortex.Verify(SelectHexFile.FileName, 1, ProgressHandler, "ProgramButton_Click");
                ChangeStatusText("Programming done");
                MessageBox.Show("Programming completed", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FMException Ex)
            {
                MessageBox.Show(Ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached after success or a caught FMException, so the session is closed in both
            // cases.
            ChangeStatusText("Device disconnected");
            FlashMagicCortex.Disconnect();

            Program.Enabled = true;
        }

        private void FileNameTextBox_TextChanged(object sender, EventArgs e)
        {

        }

        private void FileNameTextBox_Click(object sender, EventArgs e)
        {
            // On cancel, both the dialog's remembered file and the display are cleared, not left
            // at the previous choice.
            if (SelectHexFile.ShowDialog() != DialogResult.OK)
            {
                SelectHexFile.FileName = "";
                FileNameTextBox.Text = SelectHexFile.FileName;
                FileNameTextBox.Update();
                return;
            }
            FileNameTextBox.Text = SelectHexFile.FileName;
            FileNameTextBox.Update();
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose, not during
            // finalization.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // Lets the Form base class release its own handle and child controls.
            base.Dispose(disposing);
        }


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ConnectButton = new System.Windows.Forms.Button();
            this.ToolTips = new System.Windows.Forms.ToolTip(this.components);
            this.DisconnectButton = new System.Windows.Forms.Button();
            this.ReadSignatureButton = new System.Windows.Forms.Button();
            this.EraseButton = new System.Windows.Forms.Button();
            this.CallbackOutput = new System.Windows.Forms.TextBox();
            this.ReadButton = new System.Windows.Forms.Button();
            this.ProgramButton = new System.Windows.Forms.Button();
            this.BlankCheckButton = new System.Windows.Forms.Button();
            this.ReadSecurityButton = new System.Windows.Forms.Button();
            this.SelectHexFile = new System.Windows.Forms.OpenFileDialog();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.DriverVersion = new System.Windows.Forms.ToolStripStatusLabel();
            this.BaudrateDisplay = new System.Windows.Forms.ToolStripStatusLabel();
            this.Program = new System.Windows.Forms.Button();
            this.FileNameTextBox = new System.Windows.Forms.TextBox();
            this.StatusTextBox = new System.Windows.Forms.TextBox();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.ProgramFile = new System.Windows.Forms.Label();
            this.UIDTextBox = new System.Windows.Forms.TextBox();
            this.UIDLabel = new System.Windows.Forms.Label();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ConnectButton
            // 
            this.ConnectButton.Location = new System.Drawing.Point(0, 44);
            this.ConnectButton.Name = "ConnectButton";
            this.ConnectButton.Size = new System.Drawing.Size(65, 23);
            this.ConnectButton.TabIndex = 0;
            this.ConnectButton.Text = "Connect";
            this.ToolTips.SetToolTip(this.ConnectButton, "Connect to the device");
            this.ConnectButton.UseVisualStyleBackColor = true;
            this.ConnectButton.Visible = false;
            this.ConnectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // DisconnectButton
            // 
            this.DisconnectButton.Enabled = false;
            this.DisconnectButton.Location = new System.Drawing.Point(98, 0);
            this.DisconnectButton.Name = "DisconnectButton";
            this.DisconnectButton.Size = new System.Drawing.Size(75, 23);
            this.DisconnectButton.TabIndex = 1;
            this.DisconnectButton.Text = "Disconnect";
            this.ToolTips.SetToolTip(this.DisconnectButton, "Disconnect from the device");
            this.DisconnectButton.UseVisualStyleBackColor = true;
            this.DisconnectButton.Visible = false;
            this.DisconnectButton.Click += new System.EventHandler(this.DisconnectButton_Click);
            // 
            // ReadSignatureButton
            // 
            this.ReadSignatureButton.Enabled = false;
            this.ReadSignatureButton.Location = new System.Drawing.Point(160, 0);
            this.ReadSignatureButton.Name = "ReadSignatureButton";
            this.ReadSignatureButton.Size = new System.Drawing.Size(108, 23);
            this.ReadSignatureButton.TabIndex = 2;
            this.ReadSignatureButton.Text = "Read Signature";
            this.ToolTips.SetToolTip(this.ReadSignatureButton, "Read the signature of the device");
            this.ReadSignatureButton.UseVisualStyleBackColor = true;
            this.ReadSignatureButton.Visible = false;
            this.ReadSignatureButton.Click += new System.EventHandler(this.ReadSignatureButton_Click);
            // 
            // EraseButton
            // 
            this.EraseButton.Enabled = false;
            this.EraseButton.Location = new System.Drawing.Point(393, 23);
            this.EraseButton.Name = "EraseButton";
            this.EraseButton.Size = new System.Drawing.Size(92, 23);
            this.EraseButton.TabIndex = 3;
            this.EraseButton.Text = "Erase Device";
            this.ToolTips.SetToolTip(this.EraseButton, "Erases the entire device except for the bootloader");
            this.EraseButton.UseVisualStyleBackColor = true;
            this.EraseButton.Visible = false;
            this.EraseButton.Click += new System.EventHandler(this.EraseButton_Click);
            // 
            // CallbackOutput
            // 
            this.CallbackOutput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CallbackOutput.BackColor = System.Drawing.SystemColors.Window;
            this.CallbackOutput.Location = new System.Drawing.Point(12, 162);
            this.CallbackOutput.Multiline = true;
            this.CallbackOutput.Name = "CallbackOutput";
            this.CallbackOutput.ReadOnly = true;
            this.CallbackOutput.Size = new System.Drawing.Size(461, 26);
            this.CallbackOutput.TabIndex = 4;
            this.ToolTips.SetToolTip(this.CallbackOutput, "A record of callbacks received");
            this.CallbackOutput.Visible = false;
            // 
            // ReadButton
            // 
            this.ReadButton.Enabled = false;
            this.ReadButton.Location = new System.Drawing.Point(364, 0);
            this.ReadButton.Name = "ReadButton";
            this.ReadButton.Size = new System.Drawing.Size(121, 23);
            this.ReadButton.TabIndex = 5;
            this.ReadButton.Text = "Read From Device";
            this.ToolTips.SetToolTip(this.ReadButton, "Read the first 64 bytes of flash memory");
            this.ReadButton.UseVisualStyleBackColor = true;
            this.ReadButton.Visible = false;
            this.ReadButton.Click += new System.EventHandler(this.ReadButton_Click);
            // 
            // ProgramButton
            // 
            this.ProgramButton.Location = new System.Drawing.Point(0, 23);
            this.ProgramButton.Name = "ProgramButton";
            this.ProgramButton.Size = new System.Drawing.Size(65, 23);
            this.ProgramButton.TabIndex = 6;
            this.ProgramButton.Text = "Program";
            this.ToolTips.SetToolTip(this.ProgramButton, "Program the device with a hex file");
            this.ProgramButton.UseVisualStyleBackColor = true;
            this.ProgramButton.Visible = false;
            this.ProgramButton.Click += new System.EventHandler(this.ProgramButton_Click);
            // 
            // BlankCheckButton
            // 
            this.BlankCheckButton.Enabled = false;
            this.BlankCheckButton.Location = new System.Drawing.Point(0, 0);
            this.BlankCheckButton.Name = "BlankCheckButton";
            this.BlankCheckButton.Size = new System.Drawing.Size(92, 23);
            this.BlankCheckButton.TabIndex = 7;
            this.BlankCheckButton.Text = "Blank Check";
            this.ToolTips.SetToolTip(this.BlankCheckButton, "Check if the device is blank");
            this.BlankCheckButton.UseVisualStyleBackColor = true;
            this.BlankCheckButton.Visible = false;
            this.BlankCheckButton.Click += new System.EventHandler(this.BlankCheckButton_Click);
            // 
            // ReadSecurityButton
            // 
            this.ReadSecurityButton.Enabled = false;
            this.ReadSecurityButton.Location = new System.Drawing.Point(274, 0);
            this.ReadSecurityButton.Name = "ReadSecurityButton";
            this.ReadSecurityButton.Size = new System.Drawing.Size(94, 23);
            this.ReadSecurityButton.TabIndex = 9;
            this.ReadSecurityButton.Text = "Read Security";
            this.ToolTips.SetToolTip(this.ReadSecurityButton, "Reads the current security setting");
            this.ReadSecurityButton.UseVisualStyleBackColor = true;
            this.ReadSecurityButton.Visible = false;
            this.ReadSecurityButton.Click += new System.EventHandler(this.ReadSecurityButton_Click);
            // 
            // SelectHexFile
            // 
            this.SelectHexFile.DefaultExt = "hex";
            this.SelectHexFile.Filter = "Hex Files|*.hex|All Files|*.*";
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DriverVersion,
            this.BaudrateDisplay});
            this.statusStrip1.Location = new System.Drawing.Point(0, 191);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(485, 25);
            this.statusStrip1.TabIndex = 8;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // DriverVersion
            // 
            this.DriverVersion.Name = "DriverVersion";
            this.DriverVersion.Size = new System.Drawing.Size(97, 20);
            this.DriverVersion.Text = "DriverVersion";
            // 
            // BaudrateDisplay
            // 
            this.BaudrateDisplay.Name = "BaudrateDisplay";
            this.BaudrateDisplay.Size = new System.Drawing.Size(118, 20);
            this.BaudrateDisplay.Text = "BaudrateDisplay";
            // 
            // Program
            // 
            this.Program.Location = new System.Drawing.Point(127, 29);
            this.Program.Name = "Program";
            this.Program.Size = new System.Drawing.Size(244, 42);
            this.Program.TabIndex = 10;
            this.Program.Text = "Program";
            this.Program.UseVisualStyleBackColor = true;
            this.Program.Click += new System.EventHandler(this.Program_Click);
            // 
            // FileNameTextBox
            // 
            this.FileNameTextBox.Location = new System.Drawing.Point(127, 132);
            this.FileNameTextBox.Name = "FileNameTextBox";
            this.FileNameTextBox.ReadOnly = true;
            this.FileNameTextBox.Size = new System.Drawing.Size(346, 20);
            this.FileNameTextBox.TabIndex = 11;
            this.FileNameTextBox.Click += new System.EventHandler(this.FileNameTextBox_Click);
            this.FileNameTextBox.TextChanged += new System.EventHandler(this.FileNameTextBox_TextChanged);
            // 
            // StatusTextBox
            // 
            this.StatusTextBox.Location = new System.Drawing.Point(127, 77);
            this.StatusTextBox.Name = "StatusTextBox";
            this.StatusTextBox.ReadOnly = true;
            this.StatusTextBox.Size = new System.Drawing.Size(244, 20);
            this.StatusTextBox.TabIndex = 12;
            // 
            // StatusLabel
            // 
            this.StatusLabel.AutoSize = true;
            this.StatusLabel.Location = new System.Drawing.Point(12, 80);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(44, 15);
            this.StatusLabel.TabIndex = 13;
            this.StatusLabel.Text = "Status:";
            // 
            // ProgramFile
            // 
            this.ProgramFile.AutoSize = true;
            this.ProgramFile.Location = new System.Drawing.Point(12, 132);
            this.ProgramFile.Name = "ProgramFile";
            this.ProgramFile.Size = new System.Drawing.Size(77, 15);
            this.ProgramFile.TabIndex = 14;
            this.ProgramFile.Text = "Program file:";
            // 
            // UIDTextBox
            // 
            this.UIDTextBox.Location = new System.Drawing.Point(127, 106);
            this.UIDTextBox.Name = "UIDTextBox";
            this.UIDTextBox.Size = new System.Drawing.Size(244, 20);
            this.UIDTextBox.TabIndex = 15;
            // 
            // UIDLabel
            // 
            this.UIDLabel.AutoSize = true;
            this.UIDLabel.Location = new System.Drawing.Point(12, 106);
            this.UIDLabel.Name = "UIDLabel";
            this.UIDLabel.Size = new System.Drawing.Size(31, 15);
            this.UIDLabel.TabIndex = 16;
            this.UIDLabel.Text = "UID:";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(485, 216);
            this.Controls.Add(this.UIDLabel);
            this.Controls.Add(this.UIDTextBox);
            this.Controls.Add(this.ProgramFile);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.StatusTextBox);
            this.Controls.Add(this.FileNameTextBox);
            this.Controls.Add(this.Program);
            this.Controls.Add(this.ReadSecurityButton);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.BlankCheckButton);
            this.Controls.Add(this.ProgramButton);
            this.Controls.Add(this.ReadButton);
            this.Controls.Add(this.EraseButton);
            this.Controls.Add(this.ReadSignatureButton);
            this.Controls.Add(this.DisconnectButton);
            this.Controls.Add(this.ConnectButton);
            this.Controls.Add(this.CallbackOutput);
            this.Name = "MainForm";
            this.Text = "EVTAREL-drive-update";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
