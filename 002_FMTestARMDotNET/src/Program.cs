/*
 * Starts the application on an STA thread, running MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace FMTestARMDotNET
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
