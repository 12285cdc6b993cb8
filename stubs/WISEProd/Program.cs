// Stand-in for the runtime web app (WISEProd.exe) that the installer installs and SwUpdate starts
// and calls by reflection. Each start and each call is appended to WISEProd.log beside the exe.
using System;
using System.IO;

namespace WISEProd
{
    static class Program
    {
        internal static void Log(string line)
        {
            // Started as "\wwwroot\cgi-bin/WISEProd.exe", Mono puts the working folder before that
            // path in Location; the part from the first '\' is the path itself.
            string location = typeof(Program).Assembly.Location;
            if (location.IndexOf('\\') > 0) location = location.Substring(location.IndexOf('\\'));
            string dir = Path.GetDirectoryName(location);
            File.AppendAllText(Path.Combine(dir, "WISEProd.log"), line + Environment.NewLine);
        }

        static void Main(string[] args)
        {
            Log("started " + string.Join(" ", args));
        }
    }

    public class SD_Helper
    {
        public bool SdMountLog_File()
        {
            Program.Log("SD_Helper.SdMountLog_File");
            return true;
        }

        public bool CF_to_SD_Disk()
        {
            Program.Log("SD_Helper.CF_to_SD_Disk");
            return true;
        }

        /// <summary>
        /// A null path means back to the default root.
        /// </summary>
        public bool ProfileRootPath_Change_to_SD(string path)
        {
            Program.Log("SD_Helper.ProfileRootPath_Change_to_SD " + (path ?? "(default root)"));
            return true;
        }
    }

    public class DeviceHelper
    {
        public bool Reboot()
        {
            Program.Log("DeviceHelper.Reboot");
            return true;
        }
    }
}
