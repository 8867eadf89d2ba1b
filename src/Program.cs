/*
 * Entry point: runs FrmOPC as the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace DorlaLio
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FrmOPC());
        }
    }
}
