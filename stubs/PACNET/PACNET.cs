// Stand-in for the device maker's SDK (namespace PACNET), with only the members this program
// calls. The registry calls work on Microsoft.Win32.Registry; the serial number is this stand-in
// device's own; the watchdog only says that it was armed.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PACNET
{
    public static class PAC_Reg
    {
        /// <summary>
        /// A path is "hive\key...\valueName" with '\' or '/' between the parts; a path that names
        /// no hive is under HKEY_LOCAL_MACHINE. Returns the key path and the value name.
        /// </summary>
        private static string Split(string path, out string valueName)
        {
            string p = path.Replace('/', '\\').Trim('\\');
            if (!p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                p = @"HKEY_LOCAL_MACHINE\" + p;
            int i = p.LastIndexOf('\\');
            valueName = p.Substring(i + 1);
            return p.Substring(0, i);
        }

        private static RegistryKey Hive(string path)
        {
            string hive = path.ToUpperInvariant();
            return hive.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser
                : hive.StartsWith("HKEY_USERS") ? Registry.Users
                : hive.StartsWith("HKEY_CLASSES_ROOT") ? Registry.ClassesRoot
                : Registry.LocalMachine;
        }

        private static RegistryKey Open(string keyPath, bool create)
        {
            string sub = keyPath.Substring(keyPath.IndexOf('\\') + 1);
            return create ? Hive(keyPath).CreateSubKey(sub) : Hive(keyPath).OpenSubKey(sub, true);
        }

        /// <summary>
        /// True when the key that holds the value exists.
        /// </summary>
        public static bool RegKeyExist(string path)
        {
            string valueName;
            using (RegistryKey key = Open(Split(path, out valueName), false))
                return key != null;
        }

        public static bool RegCreateKey(string path)
        {
            string valueName;
            using (RegistryKey key = Open(Split(path, out valueName), true))
                return key != null;
        }

        /// <summary>
        /// Writes at most size bytes of the UTF-16 text, as a REG_SZ write with that byte count does.
        /// </summary>
        public static bool RegSetString(string path, string value, uint size)
        {
            string valueName;
            using (RegistryKey key = Open(Split(path, out valueName), true))
                key.SetValue(valueName, value.Substring(0, (int)Math.Min((uint)value.Length, size / 2)), RegistryValueKind.String);
            return true;
        }

        public static bool RegSetDWORD(string path, uint value)
        {
            string valueName;
            using (RegistryKey key = Open(Split(path, out valueName), true))
                key.SetValue(valueName, unchecked((int)value), RegistryValueKind.DWord);
            return true;
        }

        /// <summary>
        /// Writes the hive's pending changes to storage.
        /// </summary>
        public static bool RegSave(string hive)
        {
            Hive(hive).Flush();
            return true;
        }
    }

    public static class Sys
    {
        /// <summary>
        /// This stand-in device's serial: the first eight bytes of the machine id, as "01-23-...".
        /// </summary>
        public static string GetSerialNumber()
        {
            string id = File.ReadAllText("/etc/machine-id").Trim();
            return string.Join("-", Enumerable.Range(0, 8).Select(i => id.Substring(i * 2, 2).ToUpperInvariant()));
        }

        public static class WDT
        {
            /// <summary>
            /// The device would reset once the timeout passes unfed; the stand-in only says so.
            /// </summary>
            public static void EnableWatchDog(int mode, int timeoutMs)
            {
                Console.WriteLine("PACNET stand-in: watchdog armed (mode {0}, {1} ms); the device would reset now.", mode, timeoutMs);
            }
        }
    }
}
