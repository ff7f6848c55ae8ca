/*
 * Entry point: on Windows NT 6 or later it marks the process DPI aware, then sets up visual styles
 * and GDI text rendering, calls Theme.Init, and runs MainForm's message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Garbenia.Ped
{
    internal static class Program
    {
        // HiDPI: must run before the first window is created.
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")] private static extern bool SetProcessDPIAware();
        [STAThread]
        static void Main(string[] args)
        {
            // SetProcessDPIAware is only present from NT 6.0 on, and any failure is ignored.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
                try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            // Must be called before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs before MainForm is constructed.
            Theme.Init();
            Application.Run(new MainForm());
        }
    }
}
