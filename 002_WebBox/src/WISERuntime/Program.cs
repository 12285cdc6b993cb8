/*
 * Runs the installer window, MainForm, until it closes.
 */
using System;
using System.Windows.Forms;

namespace WISERuntime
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
