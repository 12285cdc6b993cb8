/*
 * Keeps the device's SNMP service set up for one agent library. It writes registry values under
 * HKLM, swaps in a newer copy of the library staged in DefaultWISERoot, and pulses a named reload
 * event after changes. Proc_SnmpAgentDllSetting and CheckSnmpAllSetting are the entry points. Both
 * run _ReplaceNewSnmpAgentDll and CheckSnmpAgentDllRegistry, and call RegHelper.SaveRegToFlash
 * only when the registry check reports a change. Every writer of the enterprise root string reads
 * the static WISE_PEV array, so Set_MIB_Type must run before them to take effect. GetFileVersion
 * reads version data through Coredll.dll, the Windows CE core library, so the replacement step can
 * compare versions.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.IO;
using NumberParsing;

namespace WebBox.Helpers
{
    public static class SnmpHelper
    {
        /// <summary>
        /// Event name passed to PMCWatchDog.EventHelper.CreateEvent; only code using the same name
        /// can observe the set/reset pulse sent by ResetSnmpServices.
        /// </summary>
        static private readonly string _ReloadEventName = "WISE_SnmpAgentX_PEVSDK"; // 20140325_C5+_SNMP_MIB;
        /// <summary>
        /// Cached handle that stays IntPtr.Zero until a creation succeeds, then is reused by every
        /// later pulse and is not closed in this class.
        /// </summary>
        static private IntPtr hReloadEvent = IntPtr.Zero;
        #region 20140325_C5+_SNMP_MIB
        /// <summary>
        /// Enterprise root written to the EntPOID value, joined element by element with dots, so
        /// {1,3,6} would become "1.3.6".
        /// </summary>
        static private uint[] WISE_PEV = new uint[] { 1, 3, 6, 1, 4, 1, 34321, 30, 5200 };
        /// <summary>
        /// Alternative root that Set_MIB_Type(1) assigns to WISE_PEV by reference.
        /// </summary>
        static private uint[] WISE_PEV_Old = new uint[] { 1, 3, 6, 1, 4, 1, 37784, 30, 5200 };

        /// <summary>
        /// Gives the byte size of the file's version resource, or 0 when it has none;
        /// GetFileVersion sizes its unmanaged buffer from it.
        /// </summary>
        [DllImport("Coredll.dll", EntryPoint = "GetFileVersionInfoSize", SetLastError = true)]
        private static extern int GetFileVersionInfoSize(string filename, out IntPtr handle);

        /// <summary>
        /// Copies the version resource into the caller's buffer of len bytes and reports success.
        /// </summary>
        [DllImport("Coredll.dll", EntryPoint = "GetFileVersionInfo", SetLastError = true)]
        private static extern bool GetFileVersionInfo(string filename, IntPtr handle, int len, IntPtr buffer);

        /// <summary>
        /// Returns a pointer into the block for the requested subblock and that data's length.
        /// </summary>
        [DllImport("Coredll.dll", EntryPoint = "VerQueryValue", SetLastError = true)]
        private static extern bool VerQueryValue(IntPtr block, string subBlock, out IntPtr buffer, out int len);

        /**
         * type 0 : WISE_PEV
         *      1 : WISE_PEV_Old
         */
        public static void Set_MIB_Type(int type)
        {
            // Only 1 changes anything; 0 and every other value leave WISE_PEV as it is. After a
            // switch the first array is no longer referenced, so a later call with 0 does not
            // switch back.
            switch (type)
            {
                case 1: WISE_PEV = WISE_PEV_Old; break;
            }
        }
        #endregion  // 20140325_C5+_SNMP_MIB

        #region Registry Setting
        /// <summary>
        /// Writes the dotted WISE_PEV root to the EntPOID value when the stored value is missing,
        /// empty or different. Returns true when a write was needed, false when the stored value
        /// already matched or an exception came before that decision.
        /// </summary>
        public static bool CheckSnmpMIBRootRegSetting()
        {
            bool bResult = false;
            try
            {
                // 20131021_UERT_Upgrade_Mechenism;
                string strTmp = WISE_PEV[0].ToString();

                // Starts at 1 because element 0 was added without a leading dot; {1,3,6} gives
                // "1", then ".3", then ".6".
                for (int i = 1; i < WISE_PEV.Length; i++)
                {
                    strTmp += "." + WISE_PEV[i].ToString();
                }

                string strCurRoot = RegHelper.GetValue(RegHelper.MIB2SysRoot, RegHelper.SnmpEntPOID, string.Empty);

                // A missing value comes back as the string.Empty default, so it is treated like a
                // mismatch and written.
                if (string.IsNullOrEmpty(strCurRoot))
                {
                    bResult = true; // NULL_String
                }
                else
                {
                    if (strCurRoot != strTmp)
                    {
                        bResult = true;
                    }
                }
                if (bResult)
                {
                    RegHelper.SetValue(RegHelper.MIB2SysRoot, RegHelper.SnmpEntPOID, strTmp);
                }


            }

            catch
            {
            }

            return bResult;
        }

        /// <summary>
        /// Resets four SNMP keys to fixed defaults. Each key is opened on its own and skipped if
        /// absent; the result is true when at least one key was opened and rewritten. An exception
        /// skips all later keys, and the result keeps whatever value it had then.
        /// </summary>
        public static bool RestoreDefaultSnmpRegSetting()
        {
            bool bResult = false;
            try
            {
                // Service\SNMP\RfcOptions
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                            RegHelper.SnmpRfcOptions.Replace(RegHelper.RegKeyPrefix, ""), true);
                // The RegHelper paths carry the root prefix, which is stripped so the rest opens
                // relative to Registry.LocalMachine with write access.
                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    string valueName;
                    // Every RfcOptions value is removed; passing false to DeleteValue means a name
                    // that is already gone raises no exception.
                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        valueName = valueNames[i];
                        rk.DeleteValue(valueName, false);
                    }
                    rk.Close();
                    bResult = true;
                }

                // Service\SNMP\ConfigurationFiles
                rk = Registry.LocalMachine.OpenSubKey(
                            RegHelper.SnmpConfigurationFiles.Replace(RegHelper.RegKeyPrefix, ""), true);
                if (rk != null)
                {
                    string[] subKeyNames = rk.GetSubKeyNames();
                    string subKeyName;
                    // All subkeys under ConfigurationFiles are deleted, and then only an empty
                    // extensions.WEBVISU subkey is created again.
                    for (int i = 0; i < subKeyNames.Length; i++)
                    {
                        subKeyName = subKeyNames[i];
                        rk.DeleteSubKey(subKeyName, false);
                    }

                    rk.CreateSubKey("extensions.WEBVISU");

                    rk.Close();
                    bResult = true;
                }
                // Service\SNMP\Parameters
                rk = Registry.LocalMachine.OpenSubKey(
                            RegHelper.SnmpParameters.Replace(RegHelper.RegKeyPrefix, ""), true);

                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    string valueName;
                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        valueName = valueNames[i];
                        rk.DeleteValue(valueName, false);
                    }

                    // After the reset Parameters holds only these two DWORDs, the same pair
                    // CheckSnmpAgentDllRegistry writes.
                    rk.SetValue("AsnEncoding", 0x00000004, RegistryValueKind.DWord);
                    rk.SetValue("MaxAgentSize", 0x00000008, RegistryValueKind.DWord);

                    rk.Close();

                    bResult = true;
                }

                // Service\SNMP\extensions.WEBVISU
                rk = Registry.LocalMachine.OpenSubKey(
                        RegHelper.SnmpExtensionsWebVisu.Replace(RegHelper.RegKeyPrefix, ""), true);
                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    string valueName;
                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        valueName = valueNames[i];
                        rk.DeleteValue(valueName, false);
                    }

                    // The WEBVISU extension key is left with a single Timeout DWORD of 1.
                    rk.SetValue("Timeout", 0x00000001, RegistryValueKind.DWord);

                    rk.Close();
                    bResult = true;
                }


            }

            catch
            {
            }

            return bResult;

        }

        /// <summary>
        /// Creates the event on first use, then sets it and at once resets it, so the event ends
        /// non-signalled. If creation returns IntPtr.Zero, nothing is signalled and the next call
        /// tries to create it again.
        /// </summary>
        public static void ResetSnmpServices()
        {
            if (hReloadEvent == IntPtr.Zero)
            {
                hReloadEvent = PMCWatchDog.EventHelper.CreateEvent(IntPtr.Zero, false, false, _ReloadEventName);
            }
            if (hReloadEvent != IntPtr.Zero)
            {
                PMCWatchDog.EventHelper.EventModify(hReloadEvent, PMCWatchDog.EventHelper.EVENTType.SET);
                PMCWatchDog.EventHelper.EventModify(hReloadEvent, PMCWatchDog.EventHelper.EVENTType.RESET);
            }

        }

        /// <summary>
        /// The registry check runs before the library file is looked at, so bNeedSaveReg reflects
        /// only that check. Defaults are restored when no file exists at SnmpAgentDllPath, a staged
        /// newer copy is moved in, and the root value is checked again. Saving to flash depends on
        /// the first check alone, while the reset pulse is sent on every call.
        /// </summary>
        public static void Proc_SnmpAgentDllSetting()
        {
            // 20131025_UERT_Upgrade_Mechenism;
            bool bNeedSaveReg = CheckSnmpAgentDllRegistry();

            // 20131014_UERT_SNMP_Check_Default;
            if (!File.Exists(WISEDiscovery.SnmpAgentDllPath)) RestoreDefaultSnmpRegSetting();

            // 20131014_UERT_SNMP_New_Dll;
            _ReplaceNewSnmpAgentDll();

            #region 20131016_UERT_SNMP_Change : Replace EntPOID.0.XXXX = 1.3.6.1.4.1.34321.30.5200
            CheckSnmpMIBRootRegSetting();
            #endregion
            if (bNeedSaveReg)
            {
                RegHelper.SaveRegToFlash();
            }
            ResetSnmpServices();
        }


        // 20131025_UERT_Upgrade_Mechenism : To return a value to decide whether to save registry;
        public static bool CheckSnmpAgentDllRegistry()
        {
            // True when any change was needed: a missing or duplicate WEBVISU entry, a duplicate
            // agent-library entry, a wrong PEVSDK path, or a missing or different EntPOID root.
            // Resetting Parameters and removing .bak entries do not set it. On an exception a
            // message goes to the main form and the result gathered so far is returned.
            bool NeedChangeResult = false;

            try
            {
                bool _bFindWebVisu = false;
                bool _bFindAgentDll = false;
                // Starts at 4. With no WEBVISU entry and all numeric names at 4 or lower, WEBVISU
                // is added under "5"; with names up to 6 it goes under "7".
                int _iWebVisuIndex = 4;

                // Service\SNMP\Parameters\Extensions
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                        RegHelper.SnmpExtensionsRoot.Replace(RegHelper.RegKeyPrefix, ""), true);
                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    string valueName;
                    int _iTemp;
                    string _TmpVal;

                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        valueName = valueNames[i];
                        // 注意valueName=="Extensions"的用處
                        _iTemp = NumberParser.ParseIntOrDefault(valueName, 0);
                        // An entry whose data is not a string is not examined further, but its
                        // number still counts toward the highest index.
                        _TmpVal = rk.GetValue(valueName) as string;
                        if (_TmpVal != null)
                        {
                            // WEBVISU
                            if (_TmpVal.ToLower() == RegHelper.SnmpExtensionsWebVisuIndex.ToLower())
                            {
                                // The first WEBVISU entry is kept and its number remembered; each
                                // later one is deleted as a duplicate.
                                if (!_bFindWebVisu)
                                {
                                    _bFindWebVisu = true;
                                    _iWebVisuIndex = _iTemp;
                                }
                                else
                                {
                                    rk.DeleteValue(valueName, false);
                                    NeedChangeResult = true;
                                }
                            }
                            // PEVSDK
                            else
                            {
                                // Other entries hold a key path relative to HKLM; that key's
                                // Pathname value names the library it loads, read as string.Empty
                                // when absent.
                                string _PathName = RegHelper.GetValue(RegHelper.RegKeyPrefix + _TmpVal, RegHelper.PathName, string.Empty);
                                // Only the first extension whose key points at the agent library
                                // is kept, so the library stays registered exactly once. Every
                                // later one is dropped with its key's path; the PEVSDK path is
                                // written again below.
                                bool _bAgentDll = _PathName.ToLower() == WISEDiscovery.SnmpAgentDllPath.ToLower();
                                if (_bAgentDll && _bFindAgentDll)
                                {
                                    rk.DeleteValue(valueName);
                                    NeedChangeResult = true;
                                    RegistryKey subRK = Registry.LocalMachine.OpenSubKey(_TmpVal, true);
                                    if (subRK != null)
                                    {
                                        subRK.DeleteValue(RegHelper.PathName);
                                        subRK.Close();
                                    }
                                }
                                // Set after the check, so the first matching entry only records
                                // that the library was seen and just the later matches are
                                // removed.
                                _bFindAgentDll |= _bAgentDll;
                            }
                        }
                        // Get Largest index;
                        if (!_bFindWebVisu && _iWebVisuIndex < _iTemp) _iWebVisuIndex = _iTemp;
                    }
                    rk.Close();
                }

                // 20131021_UERT_Upgrade_Mechenism : WEBVISU should be always at the last index and keep the original usage;

                if (!_bFindWebVisu)
                {
                    // WEBVISU is appended one past the largest number seen. The search stops
                    // raising the index once WEBVISU is found, but in that case nothing is
                    // written.
                    RegHelper.SetValue(RegHelper.SnmpExtensionsRoot, (_iWebVisuIndex + 1).ToString(), RegHelper.SnmpExtensionsWebVisuIndex);
                    NeedChangeResult = true;
                }

                // Registry.GetValue takes the full key name and returns null when the key does not
                // exist, or the string.Empty default when only Pathname is missing; both lead to
                // the path being written.
                string _TmpVal_PEVSDK = Microsoft.Win32.Registry.GetValue(RegHelper.SnmpExtensionsPev, RegHelper.PathName, string.Empty) as string;
                if (_TmpVal_PEVSDK != null && _TmpVal_PEVSDK.ToLower() == WISEDiscovery.SnmpAgentDllPath.ToLower())
                {
                }
                else
                {
                    RegHelper.SetValue(RegHelper.SnmpExtensionsPev, RegHelper.PathName, WISEDiscovery.SnmpAgentDllPath);
                    NeedChangeResult = true;
                }
                // EntPOID
                string _WISE_PEV = WISE_PEV[0].ToString();
                // Builds the same dotted root as CheckSnmpMIBRootRegSetting, so that method
                // normally finds nothing to change when it runs after this one.
                for (int i = 1; i < WISE_PEV.Length; i++)
                {
                    _WISE_PEV += "." + WISE_PEV[i].ToString();
                }
                string strCurRoot = RegHelper.GetValue(RegHelper.MIB2SysRoot, RegHelper.SnmpEntPOID, string.Empty);

                if (string.IsNullOrEmpty(strCurRoot))
                {
                    NeedChangeResult = true; // NULL_String
                }
                else
                {
                    if (strCurRoot != _WISE_PEV)
                    {
                        NeedChangeResult = true;
                    }
                }
                // NeedChangeResult also carries earlier changes, so any extension change rewrites
                // EntPOID even if it already matched; the written text is the same.
                if (NeedChangeResult)
                {
                    RegHelper.SetValue(RegHelper.MIB2SysRoot, RegHelper.SnmpEntPOID, _WISE_PEV);
                }

                // "PEVSDK" scalar group can not be exported when querying SNMP property: sysServices (2013/09/24);
                rk = Registry.LocalMachine.OpenSubKey(RegHelper.SnmpRfcOptions.Replace(RegHelper.RegKeyPrefix, ""), true);
                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        // Only the first RfcOptions value whose data equals the PEVSDK key path
                        // plus ".bak" is removed.
                        if ((string)rk.GetValue(valueNames[i]) == RegHelper.SnmpExtensionsPev + ".bak")
                        {
                            rk.DeleteValue(valueNames[i], false);
                            break;
                        }
                    }
                    rk.Close();
                }
                // for Reset: "PEVSDK";
                rk = Registry.LocalMachine.OpenSubKey(
                        RegHelper.SnmpConfigurationFiles.Replace(RegHelper.RegKeyPrefix, "") + (@"\" + RegHelper.SnmpExtensionsPev.Substring(RegHelper.SnmpExtensionsPev.LastIndexOf('\\') + 1)), true);
                // The ConfigurationFiles subkey opened here is named after the last segment of the
                // PEVSDK key path, the text after its final backslash.
                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        if ((string)rk.GetValue(valueNames[i]) == RegHelper.SnmpExtensionsPev + ".bak")
                        {
                            rk.DeleteValue(valueNames[i], false);
                            break;
                        }
                    }
                    rk.Close();
                }

                // Service\SNMP\Parameter
                rk = Registry.LocalMachine.OpenSubKey(
                        RegHelper.SnmpParameters.Replace(RegHelper.RegKeyPrefix, ""), true);
                // Parameters is cleared and its two DWORDs rewritten on each call without marking
                // a change, so this step alone never triggers a flash save.
                if (rk != null)
                {
                    string[] valueNames = rk.GetValueNames();
                    // 2013_09_18 modify , 強制修改此兩處;
                    for (int i = 0; i < valueNames.Length; i++)
                    {
                        rk.DeleteValue(valueNames[i], false);
                    }

                    rk.SetValue("AsnEncoding", 0x00000004, RegistryValueKind.DWord);
                    rk.SetValue("MaxAgentSize", 0x00000008, RegistryValueKind.DWord);

                    rk.Close();
                }
            }
            catch
            {
                // 20131016_UERT_Catch_Change;
                WISERuntime.MainForm.Instance.AddMsg("registry opration failed!!");
            }

            return NeedChangeResult;
        }
        // 20131014_UERT_SNMP_New_Dll;
        private static bool _ReplaceNewSnmpAgentDll()
        {
            bool bResult = false;
            try
            {
                string srcPath = System.IO.Path.Combine(PathHelper.DefaultWISERoot, System.IO.Path.GetFileName(WISEDiscovery.SnmpAgentDllPath));

                if (File.Exists(srcPath))
                {
                    Version destVersion = GetFileVersion(srcPath);
                    Version currentVersion = GetFileVersion(WISEDiscovery.SnmpAgentDllPath);

                    if (destVersion == null ||
                       (currentVersion != null && destVersion.CompareTo(currentVersion) <= 0))
                    {
                        File.Delete(srcPath);
                        return false;
                    }

                    // Replace Action;
                    if (File.Exists(WISEDiscovery.SnmpAgentDllPath))
                    {
                        // Before the installed file is removed, the PEVSDK key loses its Pathname
                        // and the reload event is pulsed; the path is written back afterwards,
                        // before the copy is moved in.
                        RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                            RegHelper.SnmpExtensionsPev.Replace(RegHelper.RegKeyPrefix, ""), true);
                        if (rk != null)
                        {
                            rk.DeleteValue(RegHelper.PathName);
                            rk.Close();
                        }

                        ResetSnmpServices();

                        System.Threading.Thread.Sleep(1000); // 避免刪除過快導致檔案還原;

                        try
                        {
                            File.Delete(WISEDiscovery.SnmpAgentDllPath);
                        }
                        catch
                        {
                            // If deleting fails, the installed file is renamed by appending a
                            // 16-digit invariant-culture timestamp to free the name. If the rename
                            // fails too, the move below throws and the method returns false.
                            try
                            {
                                string dateStr = WISEDiscovery.SnmpAgentDllPath +
                                                    DateTime.Now.ToString("yyyyMMddHHmmssff", System.Globalization.CultureInfo.InvariantCulture);
                                File.Move(WISEDiscovery.SnmpAgentDllPath, dateStr);
                            }
                            catch
                            {
                            }
                        }
                        RegHelper.SetValue(RegHelper.SnmpExtensionsPev, RegHelper.PathName, WISEDiscovery.SnmpAgentDllPath);
                    }
                    File.Move(srcPath, WISEDiscovery.SnmpAgentDllPath);

                    bResult = true;
                }
            }
            catch
            {
            }
            return bResult;
        }

        /// <summary>
        /// Replaces the library before checking the registry, and saves and pulses the reload event
        /// only when that check changed something.
        /// </summary>
        public static bool CheckSnmpAllSetting()
        {
            bool bResult = true;
            _ReplaceNewSnmpAgentDll();
            bool bNeedSaveReg = CheckSnmpAgentDllRegistry();
            if (bNeedSaveReg)
            {
                RegHelper.SaveRegToFlash();
                ResetSnmpServices();
            }
            return bResult;
        }

        #endregion

        #region GetFileVersion
        /// <summary>
        /// Returns the fixed file version of path, or null when the file is missing, has no version
        /// resource or cannot be read. The buffer is freed in finally, on the early return too.
        /// Each 32-bit half packs two 16-bit parts: FileVersionMS 0x00020005 and FileVersionLS
        /// 0x00030007 give 2.5.3.7.
        /// </summary>
        public static Version GetFileVersion(string path)
        {
            if (!File.Exists(path)) return null;

            IntPtr _Unused;
            int FileSize = GetFileVersionInfoSize(path, out _Unused);

            if (FileSize > 0)
            {
                IntPtr ptrData = Marshal.AllocHGlobal(FileSize);
                try
                {
                    if (!GetFileVersionInfo(path, _Unused, FileSize, ptrData)) return null;

                    IntPtr p;
                    int len;

                    // The subblock "\\" selects the root VS_FIXEDFILEINFO block, whose fields
                    // FileVersionInfo mirrors in order.
                    VerQueryValue(ptrData, "\\", out p, out len);
                    FileVersionInfo info = (FileVersionInfo)Marshal.PtrToStructure(p, typeof(FileVersionInfo));
                    Version version = new Version(
                        ((int)info.FileVersionMS) >> 16,
                        ((int)info.FileVersionMS) & 0xFFFF,
                        ((int)info.FileVersionLS) >> 16,
                        ((int)info.FileVersionLS) & 0xFFFF);

                    return version;
                }
                finally
                {
                    Marshal.FreeHGlobal(ptrData);
                }
            }
            return null;
        }

        /// <summary>
        /// Thirteen 32-bit fields laid out like VS_FIXEDFILEINFO so PtrToStructure can read the
        /// block directly; Dispose does nothing.
        /// </summary>
        private struct FileVersionInfo : IDisposable
        {
            public uint Signature;
            public uint StructVersion;
            public uint FileVersionMS;
            public uint FileVersionLS;
            public uint ProductVersionMS;
            public uint ProductVersionLS;
            public uint FileFlagsMask;
            public uint FileFlags;
            public FileOS OperatingSystem;
            public FileType FileKind;
            public uint FileSubtype;
            public uint FileDateMS;
            public uint FileDateLS;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Values match the VOS_ operating-system constants of a version resource, which sit in the
        /// high word.
        /// </summary>
        public enum FileOS : uint
        {
            Unknown = 0,
            DOS = 0x00010000,
            OS2_16 = 0x00020000,
            OS2_32 = 0x00030000,
            NT = 0x00040000,
            WindowsCE = 0x00050000,
        }

        /// <summary>
        /// Values match the VFT_ file type constants and, like them, skip 6.
        /// </summary>
        public enum FileType : uint
        {
            Unknown = 0,
            Application = 1,
            DLL = 2,
            Driver = 3,
            Font = 4,
            VXD = 5,
            StaticLib = 7,
        }
        #endregion
    }
}
