/*
 * Entry point that turns the command-line arguments into a layout flag, a terminal flag and a USB
 * folder, sets up WinForms rendering, and runs the main window around one Controller that carries
 * those three values.
 */
using System;
using System.Windows.Forms;
using PerceelManager2009.Forms;

namespace PerceelManager2009
{
    public static class Program
    {
        /// <summary>
        /// PerceelManager.exe [usb folder] [/terminal] [/selvodex]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool isSelvodex = false;
            bool isTerminal = false;
            string usbFolder = null;
            foreach (string arg in args)
            {
                // Switches match without regard to case, so "/TERMINAL" counts too.
                switch (arg.ToLower())
                {
                    case "/selvodex":
                        isSelvodex = true;
                        break;

                    case "/terminal":
                        isTerminal = true;
                        break;

                    default:
                        // Only the first non-switch argument becomes the USB folder, and later
                        // ones are ignored.
                        usbFolder ??= arg;
                        break;
                }
            }

            // Both calls must come before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Controller controller = new(isSelvodex)
            {
                IsTerminal = isTerminal,
                UsbFolder = usbFolder
            };
            Application.Run(new frmMain(controller));
        }
    }
}
