/*
 * Keeps the program to one running instance through a named mutex. The first process owns the
 * mutex and starts normally. A later process cannot take it, so it broadcasts a registered window
 * message that lets the running window bring itself forward, then exits.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace EldaTia
{
    public partial class App : Application
    {
        private static Mutex mutex = new Mutex(true, "{5B7E1C3A-2F4D-4E8B-9A61-0C7D3E2F1A94}");

        protected override void OnStartup(StartupEventArgs e)
        {
            // A second start finds the mutex owned by the first: it asks the running window to
            // come forward (MainWindow.WndProc) and exits.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                // HWND_BROADCAST posts to every top-level window, and only a window that knows the
                // WM_SHOWME id reacts to it.
                NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                Environment.Exit(0);
            }
            base.OnStartup(e);
        }

        internal class NativeMethods
        {
            public const int HWND_BROADCAST = 0xffff;
            /// <summary>
            /// RegisterWindowMessage returns the same id in every process for the same string, so
            /// both instances agree on the message.
            /// </summary>
            public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

            [DllImport("user32")]
            public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

            [DllImport("user32")]
            public static extern int RegisterWindowMessage(string message);
        }
    }
}
