/*
 * Holds the device's fixed directory and executable paths, all rooted at \, plus a few computed
 * ones. InfoPath, EventLogDir and DebugDir are recomputed from SDPath on every read. LogDirPath is
 * a field fixed once from SDPath's value when the type initializes.
 */
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Drawing.Imaging;

namespace WebBox.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// With SDPath = \ and InfoDirStr = Info, this gives \Info.
        /// </summary>
        public static string InfoPath { get { return Path.Combine(SDPath, InfoDirStr); } }
        #region  app call from which dir
        /// <summary>
        /// CodeBase is a URI string, not a plain file path; AppDir converts it to a local path
        /// before taking its directory.
        /// </summary>
        public static string AppLocation
        {
            get { System.Reflection.Assembly assem = System.Reflection.Assembly.GetExecutingAssembly(); 
                string dic = assem.GetName().CodeBase;
                return dic; }
        }
        public static string AppDir
        {
            get
            {
                System.Reflection.Assembly assem = System.Reflection.Assembly.GetExecutingAssembly(); 
                string dic = assem.GetName().CodeBase;
                return Path.GetDirectoryName(new System.Uri(dic).LocalPath);
            }
        }
        #endregion

        #region wise5000 Location Without with SD
        public static string EventLogDir { get { return Path.Combine(SDPath, @"EventLogs"); } }
        public static string DebugDir { get { return Path.Combine(SDPath, "Debug"); } }
        /// <summary>
        /// Takes the parent of DefaultWISERoot, \wwwroot, giving \wwwroot\SwUpdate.exe.
        /// </summary>
        public static string SwUpdateAP { get { string wiseroot = Path.GetDirectoryName(DefaultWISERoot); return Path.Combine(wiseroot, "SwUpdate.exe"); } }

        #endregion
        #region default setting
        public static string DefaultSDPath = @"\";
        public static string DefaultFtpRoot = @"\";
        public static string DefaultWwwRoot = @"\wwwroot";
        public static string DefaultWISERoot = @"\wwwroot\cgi-bin";
        public static string DefaultSystemPath = @"\wwwroot\cgi-bin\WISE-52xx_SDK";
        public static string DefaultTempPath = @"\wwwroot\cgi-bin\Temp";
        public static string DefaultAutoInitPath = @"\wwwroot\_program\cgi-bin\Temp";
        public static string SystemDiskPath = @"\simulator\SystemDISK";
        public static string SDPath = @"\";
        public static string FtpRoot = @"\";
        /// <summary>
        /// Static fields initialize in text order, so SDPath above is already set. Later changes to
        /// SDPath do not update this value.
        /// </summary>
        public static string LogDirPath = Path.Combine(SDPath, "Logs");
        public static string InfoDirStr = "Info";
        public static string DefaultWISEAP = @"\wwwroot\cgi-bin\WISEProd.exe";
	  public static string WISEWatchDogAP =@"\wwwroot\cgi-bin\WISEWatchDog.exe";
        public static string WISEWatchDogName = @"WISE-52xx_WS";
        // The word that starts an autostart line in the file at DefaultAutoInitPath.
        public static string AP_KeyName = @"AP";
        #endregion
    }
}
