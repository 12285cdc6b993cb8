namespace WebBox.Helpers
{
    public static class FtpdHelper
    {
        /// <summary>
        /// Writes the FTP server's IsEnabled flag as 1 or 0; false if the registry write fails.
        /// </summary>
        public static bool EnableFtpdService(bool isEnable)
        {
            return RegHelper.SetValue(@"HKEY_LOCAL_MACHINE\Comm\FTPD", "IsEnabled", isEnable ? 1 : 0);
        }
    }
}
