/*
 * Wraps one key under HKEY_LOCAL_MACHINE, opened for writing in either the 32-bit or the 64-bit
 * registry view, with helpers to get, set and delete. Both constructors create the key when it
 * doesn't exist. The one-argument constructor records that case through isnull, while the
 * forced-view constructor leaves isnull false. Dispose closes both the key and the base key.
 */
using Microsoft.Win32;
using System;

namespace Library
{
    public class Registry : IDisposable
    {
        private RegistryKey key;
        private RegistryKey hklm;
        private string path;
        private bool isnullp;
        public Registry(string path)
        {
            this.path = path;

            // The view follows the OS bitness: 64-bit for a 64-bit process or for a 32-bit process
            // under WOW64, and 32-bit otherwise.
            if (8 == IntPtr.Size || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            key = hklm.OpenSubKey(path, true);
            isnullp = (key == null);

            // A missing key is created and reopened, so later calls have a key to work on. isnull
            // still stays true, so callers treat the key as not found.
            if (key == null)
            {
                hklm.CreateSubKey(path).Close();
                isnullp = true;
                key = hklm.OpenSubKey(path, true);
            }
        }

        /// <summary>
        /// force32 selects the 32-bit view; otherwise the 64-bit view is used whatever the OS.
        /// CreateSubKey opens or creates the key, so isnull is never set here.
        /// </summary>
        public Registry(string path, bool force32)
        {
            this.path = path;
            if (force32)
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            else
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            key = hklm.CreateSubKey(path);
        }

        public void SetValue(string Key, string Value)
        {
            key.SetValue(Key, Value);
        }

        public void SetValue(string Key, string Value, RegistryValueKind rvk)
        {
            key.SetValue(Key, Value, rvk);
        }

        public object GetValue(string Key)
        {
            return key.GetValue(Key);
        }
        /// <summary>
        /// Removes the key at path from the base key. It returns false when removal throws, for
        /// example because the key has subkeys or does not exist.
        /// </summary>
        public bool Delete()
        {
            try
            {
                hklm.DeleteSubKey(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Passing false makes a missing value name not an error, so deleting an absent value also
        /// returns true.
        /// </summary>
        public bool DeleteValue(string KeyName)
        {
            try
            {
                key.DeleteValue(KeyName,false);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool isnull { get { return isnullp; } }
        public void Dispose()
        {
            key.Close();
            hklm.Close();
            path = string.Empty;
        }
    }
}
