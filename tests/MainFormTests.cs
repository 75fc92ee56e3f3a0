/*
 * Drives MainForm as a user would, but calls its private click handlers through reflection on a
 * dedicated STA thread. A Windows Forms timer answers every dialog that appears. Each dialog's
 * text is recorded in Dialogs together with the status box text at that moment, so a test can
 * check what was shown and in what order. Before a run, SIM_DRIVE_UID and SIM_NODE_ID choose what
 * drive the bus presents. Results are read back from the form's private controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FlashMagicARMCANNET;
using FMTestARMDotNET;
using Xunit;

namespace DriveUpdateTests
{
    public class MainFormTests
    {
        /// <summary>
        /// What each dialog showed, with the status text at that moment, in the order they came.
        /// </summary>
        List<string> Dialogs = new List<string>();

        /// <summary>
        /// Runs Action on a UI thread with a MainForm made as Program.Main makes it. A timer reads
        /// and closes every message box; a file dialog gets ChosenFile, or is cancelled when null.
        /// </summary>
        void Run(Action<MainForm> Action, string ChosenFile = null)
        {
            // Exceptions, failed assertions included, are caught on the UI thread and thrown again
            // on the test thread. An exception left unhandled on another thread would end the
            // process instead of failing the test.
            Exception Error = null;
            Thread UI = new Thread(() =>
            {
                try
                {
                    using (MainForm Form = new MainForm())
                    using (System.Windows.Forms.Timer Timer = new System.Windows.Forms.Timer())
                    {
                        // The timer only ticks while the UI thread pumps messages, and a modal
                        // dialog does pump them. That lets the timer close message boxes that the
                        // handler is blocked on.
                        Timer.Interval = 50;
                        Timer.Tick += (Sender, Args) => CloseDialog(Form, ChosenFile);
                        Timer.Start();
                        Action(Form);
                    }
                }
                catch (Exception Ex)
                {
                    Error = Ex;
                }
            });
            // Forms, the timer and especially OpenFileDialog need a single-threaded apartment, and
            // ShowDialog throws on an MTA thread.
            UI.SetApartmentState(ApartmentState.STA);
            UI.Start();
            UI.Join();
            if (Error != null)
                throw Error;
        }

        void CloseDialog(MainForm Form, string ChosenFile)
        {
            // Any open form other than MainForm is taken to be the dialog on screen.
            Form Dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(Open => Open != Form);
            if (Dialog == null)
                return;
            // Message boxes are recognised by their private msgbox_text field. A form without that
            // field is treated as the file dialog.
            FieldInfo Message = Dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            // Types ChosenFile into the dialog's editable name box and clicks Open. When
            // ChosenFile is null, the dialog is recorded and closed instead, which cancels it.
            if (Message == null && ChosenFile != null)
            {
                Controls(Dialog).OfType<ComboBox>().First(Box => Box.DropDownStyle != ComboBoxStyle.DropDownList).Text = ChosenFile;
                Controls(Dialog).OfType<Button>().First(Button => Button.Text == "Open").PerformClick();
                return;
            }
            // Each entry is the message text, or the window title for other dialogs, then " | "
            // and the status text. A cancelled file dialog gives "Open | Select program file".
            Dialogs.Add((Message != null ? Message.GetValue(Dialog) : Dialog.Text) + " | " + Get<TextBox>(Form, "StatusTextBox").Text);
            Dialog.Close();
        }

        static IEnumerable<Control> Controls(Control Parent)
        {
            // Flattens the control tree depth first so that controls nested inside the dialog are
            // found.
            return Parent.Controls.Cast<Control>().SelectMany(Child => new[] { Child }.Concat(Controls(Child)));
        }

        static T Get<T>(MainForm Form, string Name)
        {
            // A wrong name makes GetField return null, and the call then throws.
            return (T)typeof(MainForm).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        static void Click(MainForm Form, string Handler)
        {
            // Invokes the private handler as a click would, with the form as the sender.
            typeof(MainForm).GetMethod(Handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { Form, EventArgs.Empty });
        }

        static string ProgramFile(byte[] Data)
        {
            // Every program image starts at 0x8000.
            return FlashMagicTests.HexFile(0x8000, Data);
        }

        static void Drive(string UID, string NodeID = null)
        {
            // A UID makes the drive send that UID until it takes the reset frame. Null means the
            // drive is already in its bootloader.
            Environment.SetEnvironmentVariable("SIM_DRIVE_UID", UID);
            Environment.SetEnvironmentVariable("SIM_NODE_ID", NodeID);
        }

        /// <summary>
        /// Runs the Program button's job with the file already chosen, or with the dialog answered
        /// by ChosenFile when File is null.
        /// </summary>
        MainForm ProgramDrive(string File, string ChosenFile = null)
        {
            MainForm Result = null;
            Run(Form =>
            {
                // A preset FileName is used as it stands. When File is null, the form shows the
                // file dialog, and CloseDialog answers it.
                if (File != null)
                    Get<OpenFileDialog>(Form, "SelectHexFile").FileName = File;
                Click(Form, "Program_Click");
                Result = Form;
            }, ChosenFile);
            return Result;
        }

        [Fact]
        public void A1_StatusBarShowsTheDriverVersion()
        {
            Run(Form => Assert.Equal("SW Driver Version " + new FlashMagic().Version(), Get<ToolStripStatusLabel>(Form, "DriverVersion").Text));
        }

        [Fact]
        public void A2_CancelledFileChoiceClearsTheName()
        {
            Run(Form =>
            {
                Get<OpenFileDialog>(Form, "SelectHexFile").FileName = "old.hex";
                Get<TextBox>(Form, "FileNameTextBox").Text = "old.hex";
                Click(Form, "FileNameTextBox_Click");
                Assert.Equal("", Get<TextBox>(Form, "FileNameTextBox").Text);
                Assert.Equal("", Get<OpenFileDialog>(Form, "SelectHexFile").FileName);
            });
        }

        [Fact]
        public void A3_ProgramResetsConnectsAndProgramsTheDrive()
        {
            Drive("A1B2C3D4");
            byte[] Data = FlashMagicTests.Bytes(3000, 17);
            MainForm Form = ProgramDrive(null, ProgramFile(Data));

            // The UID is shown with a dash between its bytes.
            Assert.Equal("A1-B2-C3-D4", Get<TextBox>(Form, "UIDTextBox").Text);
            Assert.Equal("Connected at 100 kbaud", Get<ToolStripStatusLabel>(Form, "BaudrateDisplay").Text);
            Assert.Equal(new[] { "Programming completed | Programming done" }, Dialogs);
            Assert.Equal(Get<OpenFileDialog>(Form, "SelectHexFile").FileName, Get<TextBox>(Form, "FileNameTextBox").Text);
            Assert.Equal("Device disconnected", Get<TextBox>(Form, "StatusTextBox").Text);

            // Reads the image back through a separate FlashMagic to check that the bytes landed at
            // 0x8000.
            FlashMagic FM = new FlashMagic();
            FM.Connect(FlashMagicTests.DriveOptions());
            byte[] Buffer = new byte[Data.Length];
            FM.ReadDataToBuffer(0x8000, 0x8000 + (uint)Data.Length - 1, Buffer, null, null);
            FM.Disconnect();
            Assert.Equal(Data, Buffer);

            // The drive took the reset frame, so a second run finds it in its bootloader.
            Form = ProgramDrive(ProgramFile(Data));
            Assert.Equal("Already in bootload - UID unavailable", Get<TextBox>(Form, "UIDTextBox").Text);
        }

        [Fact]
        public void A3_DriveAlreadyInBootloader()
        {
            Drive(null);
            MainForm Form = null;
            Run(Form2 =>
            {
                Click(Form2, "Program_Click");
                Form = Form2;
            }, ProgramFile(new byte[] { 1, 2, 3 }));
            Assert.Equal("Already in bootload - UID unavailable", Get<TextBox>(Form, "UIDTextBox").Text);
            Assert.Equal(new[] { "Programming completed | Programming done" }, Dialogs);
        }

        [Fact]
        public void A3_UnreadableSignatureAsksForManualBootloadMode()
        {
            // With node 0x7C on the bus, the form's connect finds no node 0x7D. The first dialog
            // reports that, and the second shows ERROR_NOT_CONNECTED from the call that follows.
            Drive(null, "0x7C");
            try
            {
                MainForm Form = ProgramDrive(ProgramFile(new byte[] { 1 }));
                Assert.Equal("Set the device in bootload mode manually!", Get<TextBox>(Form, "StatusTextBox").Text);
                Assert.Equal("UID unavailable", Get<TextBox>(Form, "UIDTextBox").Text);
                Assert.Equal(2, Dialogs.Count);
                Assert.Contains("No answer from node 0x7D", Dialogs[0]);
                Assert.Contains("(ERROR_NOT_CONNECTED)", Dialogs[1]);
            }
            finally
            {
                Drive(null);
            }
        }

        [Fact]
        public void A3_CancelledFileChoiceDisconnects()
        {
            Drive(null);
            MainForm Form = ProgramDrive(null);
            Assert.Equal("Device disconnected", Get<TextBox>(Form, "StatusTextBox").Text);
            Assert.Equal(new[] { "Open | Select program file" }, Dialogs);
            // No link is left open, so a new FlashMagic cannot read the signature.
            Assert.Throws<FMException>(() => new FlashMagic().ReadSignature());
        }

        [Fact]
        public void A3_InvalidHexFileShowsTheError()
        {
            Drive(null);
            string File = Path.GetTempFileName();
            System.IO.File.WriteAllText(File, "not hex\n");
            MainForm Form = ProgramDrive(File);
            // The dialog shows the message with its code name while the status still reads the
            // programming text.
            Assert.Equal(new[] { File + " is not a valid hex file (line 1) (ERROR_HEX_FORMAT) | Programming.... Please wait" }, Dialogs);
            Assert.Equal("Device disconnected", Get<TextBox>(Form, "StatusTextBox").Text);
        }

        [Fact]
        public void A4_HiddenServiceButtonsWork()
        {
            Drive(null);
            string File = FlashMagicTests.HexFile(0, FlashMagicTests.Bytes(64, 1));
            Run(Form =>
            {
                // Opening the connection enables the hidden service buttons that follow.
                Click(Form, "ConnectButton_Click");
                Assert.Equal("Connected at 100 kbaud", Get<ToolStripStatusLabel>(Form, "BaudrateDisplay").Text);
                Assert.True(Get<Button>(Form, "EraseButton").Enabled);
                Click(Form, "ReadSignatureButton_Click");
                Click(Form, "EraseButton_Click");
                Click(Form, "BlankCheckButton_Click");
                Click(Form, "ProgramButton_Click");
                Click(Form, "BlankCheckButton_Click");
                Click(Form, "ReadSecurityButton_Click");
                Click(Form, "ReadButton_Click");
                Click(Form, "DisconnectButton_Click");
                Assert.Equal("", Get<ToolStripStatusLabel>(Form, "BaudrateDisplay").Text);
                Assert.True(Get<Button>(Form, "ConnectButton").Enabled);
            }, File);
            // The dialogs follow the clicks: signature, erase, blank check of the erased flash,
            // programming, a blank check that now fails at 0x0, and the security level. The read
            // then shows dash-separated hex, 01-08-0F-16 being the first bytes of Bytes(64, 1).
            Assert.Equal(new[] { "281D3F47", "Erase completed", "First flash block is blank", "Programming completed", "Not blank at 0x0", "Code Read Protection is set to 0x0" }, Dialogs.Take(6).Select(Dialog => Dialog.Split('|')[0].Trim()));
            Assert.StartsWith("01-08-0F-16", Dialogs[6]);
            Assert.Equal(7, Dialogs.Count);
        }
    }
}
