/*
 * Creates a shortcut on the all-users desktop and does nothing when a shortcut with the requested
 * name already exists there. The shortcut is built through the Windows Script Host COM object and
 * saved under a fixed temporary name. It is then renamed to the requested name, and the shell is
 * told about the change so the desktop shows it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Library
{
    public static class Desktop
    {
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
        public static void CreateShortcut(string FilePath, string IconLocation, string ShortCutName, string Description)
        {
            string CommonDesktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();
            if (System.IO.File.Exists(CommonDesktopDirectory + "\\" + ShortCutName + ".lnk"))
                return;
            // The shortcut is saved under a fixed name first and only gets the caller's name
            // through the move below, so a file with the requested name appears only after Save
            // has finished.
            string fulPath = CommonDesktopDirectory + "\\" + "EldaTia.lnk";
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(fulPath);
            shortcut.Description = Description;
            shortcut.IconLocation = IconLocation;
            shortcut.TargetPath = FilePath;
            shortcut.Save();
            File.Move(CommonDesktopDirectory + "\\" + "EldaTia.lnk", CommonDesktopDirectory + "\\" + ShortCutName + ".lnk");
            // Sends the shell a change notification with both item pointers empty, after the
            // rename, so the desktop reflects the final file.
            SHChangeNotify(0x8000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
