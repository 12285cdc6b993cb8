using System.IO;
using WISERuntime.Properties;

namespace WebBox.Helpers
{
    public static class WISEDiscovery
    {
        /// <summary>
        /// The system SNMP agent DLL, the one MainForm.UpgradeSnmpDLL replaces.
        /// </summary>
        public static string SnmpAgentDllPath
        {
            get { return Path.Combine(PathHelper.DefaultSystemPath, Resources.FNAME_SnmpAgentDll); }
        }
    }
}
