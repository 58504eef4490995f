/*
 * Starts the Windows Forms message loop with the installer window as the main form.
 */
using System;
using System.Windows.Forms;

namespace MGS1CZ
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new InstallerForm());
        }
    }
}
