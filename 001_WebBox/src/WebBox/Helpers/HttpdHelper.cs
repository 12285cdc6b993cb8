/*
 * Switches the device's HTTPD web server on and off and adjusts its settings, mostly through the
 * registry and an external tool started from \WindowsCE\Enterprise. Settings are written with
 * SetRegValue. Each Run, Start and Refresh method first seeds the IA_USE_HTTPD flag if GetRegValue
 * reports it missing, runs the tool, waits up to two seconds before killing it, then rereads that
 * flag to decide what to return. The flag is parsed with int.Parse, so a value that is not a
 * number throws out of these methods. ActiveHTTPD and StopHTTPD instead call Coredll service
 * functions directly.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WebBox.Helpers
{
    public static class HttpdHelper
    {
        #region 调用Coredll.dll来操作HTTPD的服务

        [DllImport("Coredll.dll", EntryPoint = "ActivateService")]
        private static extern int ActivateService(string lpszDevKey, int dwClientInfo);

        [DllImport("Coredll.dll", EntryPoint = "GetServiceHandle")]
        private static extern int GetServiceHandle(string szPrefix, string szDllName, int pdwDllBuf);

        [DllImport("Coredll.dll", EntryPoint = "DeregisterService")]
        private static extern bool DeregisterService(int hDevice);

        public const short FILE_ATTRIBUTE_NORMAL = 0x0080;
        public const short INVALID_HANDLE_VALUE = -1;
        public const uint GENERIC_READ = 0x80000000;
        public const uint GENERIC_WRITE = 0x40000000;
        public const int FILE_SHARE_READ = 0x00000001;
        public const int CREATE_NEW = 1;
        public const int CREATE_ALWAYS = 2;
        public const int OPEN_EXISTING = 3;

        // Use interop to call the CreateFile function.
        // For more information about CreateFile,
        // see the unmanaged MSDN reference library.
        [DllImport("Coredll.dll", EntryPoint = "CreateFile")]
        private static extern int CreateFile(string lpFileName,
            uint dwDesiredAccess,
            int dwShareMode,
            int lpSecurityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            int hTemplateFile);

        [DllImport("Coredll.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        internal static extern int DeviceIoControlCE(
            int hDevice,
            int dwIoControlCode,
            byte[] lpInBuffer,
            int nInBufferSize,
            byte[] lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("Coredll.dll", EntryPoint = "DeviceIoControl")]
        private static extern int DeviceIoControl(int hDevice, int dwIoControlCode,
            string lpInBuffer, int nInBufferSize,
            string lpOutBuffer, int nOutBufferSize,
            int lpBytesReturned, int lpOverlapped);

        [DllImport("Coredll.dll", EntryPoint = "DeviceIoControl")]
        private static extern int DeviceIoControl2(int hDevice, int dwIoControlCode,
            string lpInBuffer, int nInBufferSize,
            string lpOutBuffer, int nOutBufferSize,
            ref int lpBytesReturned, int lpOverlapped);

        // Use interop to call the CloseHandle function.
        // For more information about CloseHandle,
        // see the unmanaged MSDN reference library.
        [DllImport("Coredll.dll", EntryPoint = "CloseHandle")]
        private static extern int CloseHandle(int hObject);

        #endregion

        /// <summary>
        /// Reads a value from the fixed INC key under HKEY_LOCAL_MACHINE\SOFTWARE. A multi-string
        /// value gives its first entry, and the text is cut at the first NUL, so a 1 followed by a
        /// NUL and other characters becomes 1. A missing key (GetValue returns null) or any
        /// exception yields defaultValue, and for a missing value name GetValue itself returns
        /// defaultValue.
        /// </summary>
        private static string GetRegValue(string regItemName, string defaultValue)
        {
            try
            {
                object val = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\INTERMEC\\INC", regItemName, defaultValue);
                if (val != null)
                {
                    string value;
                    if (val.GetType() == typeof(string[]))
                        value = ((string[])val)[0].ToString();
                    else
                        value = val.ToString();
                    int nulIndex = value.IndexOf('\0');
                    if (nulIndex >= 0)
                    {
                        value = value.Substring(0, nulIndex);
                    }
                    return value;
                }
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Reports failure as false instead of throwing, because any exception from
        /// Registry.SetValue is swallowed.
        /// </summary>
        private static bool SetRegValue(string regKeyName, string regItemName, object value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(regKeyName, regItemName, value);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// A shortcut that targets the same INC key GetRegValue reads.
        /// </summary>
        private static bool SetRegValue(string regItemName, object value)
        {
            return SetRegValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\INTERMEC\\INC", regItemName, value);
        }

        /// <summary>
        /// Stores the flag as 1 or 0, and Registry.SetValue writes the int as a DWORD. Only the
        /// registry changes here; nothing is started or stopped.
        /// </summary>
        public static bool EnableHttpdService(bool isEnable)
        {
            if (SetRegValue("IA_USE_HTTPD", isEnable ? 1 : 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Points the web server's root, the virtual root "/", at the given folder.
        /// </summary>
        public static bool SetRootDefaultValue(string rootPath)
        {
            return SetRegValue(@"HKEY_LOCAL_MACHINE\Comm\HTTPD\VROOTS", "/", rootPath);
        }

        /// <summary>
        /// Writes Port under the HTTPD key as an int and returns false only when the write throws.
        /// </summary>
        public static bool SetHttpdPort(int port)
        {
            return SetRegValue(@"HKEY_LOCAL_MACHINE\Comm\HTTPD", "Port", port);
        }

        /// <summary>
        /// Asks for the server on (true) or off (false) and reports whether IA_USE_HTTPD ends at 1
        /// or 0 to match. The two argument strings differ only in the last port: 80 when enabling
        /// and 8080 when disabling.
        /// </summary>
        public static bool RunHttpd(bool isEnable)
        {
            // GetRegValue returns "-1" when the value can't be read, so -1 means unset. The flag
            // is then seeded with the wanted state before the tool runs, and the result of that
            // write is ignored.
            int result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));

            if (result == -1)
            {
                EnableHttpdService(isEnable);
            }

            Process p = new Process();
            p.StartInfo = new ProcessStartInfo();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WorkingDirectory = @"\WindowsCE\Enterprise";
            p.StartInfo.FileName = "SwitchHttpd.exe";
            if (isEnable)
            {
                p.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 80";
            }
            else
            {
                p.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 8080";
            }
            p.Start();
            try
            {
                // Waits up to 2000 ms and then kills the tool if it is still running. The empty
                // catch absorbs the exception Kill raises when the process has already exited.
                p.WaitForExit(2000);
                p.Kill();
            }
            catch
            {
            }
            p.Close();

            result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));
            // One retry with the same arguments runs when the flag doesn't match: 0 is wanted for
            // off and 1 for on. For example, enabling and reading 0 starts a second run and then
            // rereads the flag.
            if ((result != 0 && !isEnable) || ((result != 1) && isEnable))
            {
                Process pRetry = new Process();
                pRetry.StartInfo = new ProcessStartInfo();
                pRetry.StartInfo.UseShellExecute = false;
                pRetry.StartInfo.WorkingDirectory = @"\WindowsCE\Enterprise";
                pRetry.StartInfo.FileName = "SwitchHttpd.exe";
                if (isEnable)
                {
                    pRetry.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 80";
                }
                else
                {
                    pRetry.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 8080";
                }
                pRetry.Start();
                try
                {
                    pRetry.WaitForExit(2000);
                    pRetry.Kill();
                }
                catch
                {
                }
                pRetry.Close();
                result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));
            }

            // Turning off succeeds only on flag 0. Flag 1 returns isEnable, so it counts as
            // success for enabling and as failure for disabling, and any other value, such as -1,
            // returns false.
            if (result == 0 && !isEnable)
            {
                return true;
            }
            else if (result == 1)
            {
                return isEnable;
            }

            return false;
        }
        /// <summary>
        /// Does the same single run as the enabling case of RunHttpd, without the retry, and
        /// returns true only if the flag reads 1 afterwards.
        /// </summary>
        public static bool StartHttpd()
        {
            int result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));

            if (result == -1)
            {
                EnableHttpdService(true);
            }

            Process p = new Process();
            p.StartInfo = new ProcessStartInfo();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WorkingDirectory = @"\WindowsCE\Enterprise";
            p.StartInfo.FileName = "SwitchHttpd.exe";
            p.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 80";
            p.Start();
            try
            {
                p.WaitForExit(2000);
                p.Kill();
            }
            catch
            {
            }
            p.Close();

            result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));

            return result == 1;
        }


        /// <summary>
        /// Runs the tool with the reload switch. Success is judged by the enable flag being 1 and
        /// not by the reload itself, so a reload while the flag is 0 returns false.
        /// </summary>
        public static bool RefreshHTTPD()
        {
            int result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));

            if (result == -1)
            {
                EnableHttpdService(true);
            }

            Process p = new Process();
            p.StartInfo = new ProcessStartInfo();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WorkingDirectory = @"\WindowsCE\Enterprise";
            p.StartInfo.FileName = "SwitchHttpd.exe";
            p.StartInfo.Arguments = "/reload_httpd";
            p.Start();
            try
            {
                p.WaitForExit(2000);
                p.Kill();
            }
            catch
            {
            }
            p.Close();

            result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));

            return result == 1;
        }


        /// <summary>
        /// Passes the raw result of ActivateService for the HTTPD key back to the caller without
        /// checking it.
        /// </summary>
        public static int ActiveHTTPD()
        {
            int hHTTPD=ActivateService("HTTPD",0);
            return hHTTPD;
        }

        /// <summary>
        /// Looks up the service handle with no DLL name and no buffer. Only a handle above zero is
        /// deregistered; otherwise the method returns false.
        /// </summary>
        public static bool StopHTTPD()
        {
            bool Ret = false;

            int hHTTPD=GetServiceHandle("HTTPD",null,0);

            if (hHTTPD>0)
            {
                Ret=DeregisterService(hHTTPD);
            }

            return Ret;
        }

        /// <summary>
        /// A variant of RunHttpd whose first run uses only the enable switches or only the disable
        /// switch.
        /// </summary>
        public static bool RunHttpd222(bool isEnable)
        {
            int result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));

            if (result == -1)
            {
                EnableHttpdService(isEnable);
            }

            Process p = new Process();
            p.StartInfo = new ProcessStartInfo();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WorkingDirectory = @"\WindowsCE\Enterprise";
            p.StartInfo.FileName = "SwitchHttpd.exe";
            if (isEnable)
            {
                p.StartInfo.Arguments = "/enable_httpd 80 /httpd_port 80";
            }
            else
            {
                p.StartInfo.Arguments = "/disable_httpd 0";
            }
            p.Start();
            try
            {
                p.WaitForExit(2000);
                p.Kill();
            }
            catch
            {
            }
            p.Close();

            result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));
            // This is printed only when DebugHelper.EnableDebug is on.
            DebugHelper.WriteLn("HTTPD=" + result.ToString());
            // Disabling always takes the retry, while enabling retries only when the flag isn't 1.
            // The retry uses RunHttpd's combined argument strings.
            if (!isEnable || ((result != 1) && isEnable))
            {
                Process pRetry = new Process();
                pRetry.StartInfo = new ProcessStartInfo();
                pRetry.StartInfo.UseShellExecute = false;
                pRetry.StartInfo.WorkingDirectory = @"\WindowsCE\Enterprise";
                pRetry.StartInfo.FileName = "SwitchHttpd.exe";
                if (isEnable)
                {
                    pRetry.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 80";
                }
                else
                {
                    pRetry.StartInfo.Arguments = "/disable_httpd 0 /enable_httpd 80 /httpd_port 8080";
                }
                pRetry.Start();
                try
                {
                    pRetry.WaitForExit(2000);
                    pRetry.Kill();
                }
                catch
                {
                }
                pRetry.Close();
                result = int.Parse(GetRegValue("IA_USE_HTTPD", "-1"));
            }

            // Disabling returns true whatever the flag reads, while enabling returns true only
            // when the flag ends at 1.
            if (isEnable)
            {
                if (result == 1)
                {
                    return isEnable;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

    }
}
