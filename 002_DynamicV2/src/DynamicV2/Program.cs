/*
 * Runs the main window's message loop on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace DynamicV2
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new Mainwindow());
        }
    }
}
