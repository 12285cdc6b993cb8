using System;

namespace WebBox.Helpers
{
    public static class FtpdHelper
    {
        /// <summary>
        /// Writes the FTP server's IsEnabled flag as 1 or 0 and returns false if the registry write
        /// throws.
        /// </summary>
        public static bool EnableFtpdService(bool isEnable)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\FTPD", "IsEnabled", isEnable ? 1 : 0);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
