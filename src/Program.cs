/*
 * Entry point: enables visual styles and GDI text rendering, then runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;
using App.Licensing;

namespace KnxScanner
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
