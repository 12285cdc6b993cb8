/*
 * Writes TCP/IP values for one adapter into the registry and rebinds that adapter through the NDIS
 * device. The setters only write registry values and report success as a bool; ReBindInterface is
 * the step that applies them, so it comes after the setters. The adapter name is a static field
 * shared by the setters and the rebind, so SetInterfaceName changes the target of every later call
 * until it is called again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WebBox.Helpers
{
    /// <summary>
    /// TCP/IP settings of one named network adapter, kept in the registry under
    /// HKLM\Comm\&lt;adapter&gt;\Parms\TcpIp, and the rebind that makes the adapter take them.
    /// </summary>
    public static class NetHelper
    {
        public const string LAN1_INTERFACE = "LAN1";

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const int OPEN_EXISTING = 3;
        private const int IOCTL_NDIS_REBIND_ADAPTER = 0x17002E;

        /// <summary>
        /// Starts as LAN1 and keeps whatever SetInterfaceName last gave it, for all callers in the
        /// process.
        /// </summary>
        private static string interfaceName = LAN1_INTERFACE;

        [DllImport("Coredll.dll", EntryPoint = "CreateFile")]
        private static extern int CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode,
            int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("Coredll.dll", EntryPoint = "DeviceIoControl")]
        private static extern int DeviceIoControl(int hDevice, int dwIoControlCode, byte[] lpInBuffer, int nInBufferSize,
            byte[] lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("Coredll.dll", EntryPoint = "CloseHandle")]
        private static extern int CloseHandle(int hObject);

        private static string TcpIpKey
        {
            // With the default name this gives HKEY_LOCAL_MACHINE\Comm\LAN1\Parms\TcpIp.
            get { return @"HKEY_LOCAL_MACHINE\Comm\" + interfaceName + @"\Parms\TcpIp"; }
        }

        /// <summary>
        /// Any exception from Registry.SetValue is swallowed and becomes false, so callers learn of
        /// a failed write only from the return value.
        /// </summary>
        private static bool SetTcpIpValue(string name, object value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(TcpIpKey, name, value);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static void SetInterfaceName(string name)
        {
            interfaceName = name;
        }

        public static bool SetEnableDHCP(bool isEnable)
        {
            // Stored as a DWORD, 1 for enabled and 0 for disabled.
            return SetTcpIpValue("EnableDHCP", isEnable ? 1 : 0);
        }

        public static bool SetIpAddress(string ip)
        {
            // The address is wrapped in a one-element string array, which Registry.SetValue stores
            // as a multi-string value; the same holds for the mask, gateway and DNS setters below.
            return SetTcpIpValue("IpAddress", new string[] { ip });
        }

        public static bool SetSubnetMask(string mask)
        {
            return SetTcpIpValue("SubnetMask", new string[] { mask });
        }

        public static bool SetGateway(string gateway)
        {
            return SetTcpIpValue("DefaultGateway", new string[] { gateway });
        }

        public static bool SetDNS(string dns)
        {
            return SetTcpIpValue("DNS", new string[] { dns });
        }

        /// <summary>
        /// Asks the NDIS driver to rebind the adapter, so it takes its registry settings again.
        /// The adapter name goes in as a double-NUL-terminated UTF-16 string.
        /// </summary>
        public static bool ReBindInterface()
        {
            // Opens the NDIS device by its device name; both -1 and 0 are treated as failure, and
            // then no rebind is tried.
            int hNdis = CreateFile("NDS0:", GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);
            if (hNdis == -1 || hNdis == 0)
                return false;
            // For LAN1 this is 12 bytes: four characters plus two NULs, two bytes each.
            byte[] name = Encoding.Unicode.GetBytes(interfaceName + "\0\0");
            int returned = 0;
            // No output buffer is wanted. The handle is closed whether or not the call worked, and
            // a nonzero result from DeviceIoControl counts as success.
            int ok = DeviceIoControl(hNdis, IOCTL_NDIS_REBIND_ADAPTER, name, name.Length, null, 0, ref returned, IntPtr.Zero);
            CloseHandle(hNdis);
            return ok != 0;
        }
    }
}
