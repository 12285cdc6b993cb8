/*
 * Reads, writes and deletes registry values and keys through Microsoft.Win32.Registry and the
 * PAC_Reg calls, with constants for the SNMP key paths. Each method that touches the registry
 * catches exceptions and reports failure through its return value or a default.
 */
using System;

using Microsoft.Win32;

using PACNET;
using PluginCore;

namespace WebBox.Helpers
{
    public static class RegHelper
    {
        // The hive prefix that callers strip before Registry.LocalMachine.OpenSubKey.
        public const string RegKeyPrefix = @"HKEY_LOCAL_MACHINE\";
        /// <summary>
        /// These paths start with the hive prefix because Registry.GetValue and SetValue need a
        /// root key name; DeleteSubKey strips it again to open the key.
        /// </summary>
        public const string MIB2SysRoot = RegKeyPrefix + @"Services\SNMP\MIB2\System";
        /// <summary>
        /// SnmpEntPOID and PathName are item names, not key paths.
        /// </summary>
        public const string SnmpEntPOID = "EntPOID";
        public const string SnmpRfcOptions = RegKeyPrefix + @"Services\SNMP\RfcOptions";
        public const string SnmpConfigurationFiles = RegKeyPrefix + @"Services\SNMP\ConfigurationFiles";
        public const string SnmpParameters = RegKeyPrefix + @"Services\SNMP\Parameters";
        public const string SnmpExtensionsRoot = SnmpParameters + @"\Extensions";
        public const string SnmpExtensionsWebVisu = RegKeyPrefix + @"Services\SNMP\extensions.WEBVISU";
        // The WEBVISU key path without the hive prefix, as the Extensions list holds it.
        public const string SnmpExtensionsWebVisuIndex = @"Services\SNMP\extensions.WEBVISU";
        public const string SnmpExtensionsPev = RegKeyPrefix + @"Services\SNMP\extensions.PEVSDK";
        public const string PathName = "Pathname";

        static public string GetValue(string regKeyName, string regItemName, string defaultValue)
        {
            try
            {
                //Registry.GetValue() will return null when the registry key does not exist.
                object value = Registry.GetValue(regKeyName, regItemName, defaultValue);

                // A key that exists without the item yields defaultValue from the call itself, and
                // a null from a missing key falls through to the same default below.
                if (null != value)
                {
                    string sVal;

                    // For a multi-string value only the first entry is used; an empty array throws
                    // and the default is returned.
                    if (value.GetType() == typeof(string[]))
                        sVal = ((string[])value)[0].ToString();
                    else
                        sVal = value.ToString();

                    // Text is cut at the first NUL, so "abc\0\0" becomes "abc".
                    int p = sVal.IndexOf('\0');
                    if (p >= 0)
                        sVal = sVal.Substring(0, p);

                    return sVal;
                }
            }
            catch (Exception)
            {
            }

            return defaultValue;
        }

        static public bool SetValue(string regKeyName, string regItemName, object value)
        {
            bool ret = false;
            try
            {
                // The PAC_Reg calls receive key and item joined into one path.
                string fullRegKeyName = regKeyName + "\\" + regItemName;
                if (!PAC_Reg.RegKeyExist(fullRegKeyName))
                {
                    PAC_Reg.RegCreateKey(fullRegKeyName);
                }

                if (value is string)
                {
                    string s_Value = value as string;
                    // The size passed is two bytes per UTF-16 character, with no terminating NUL
                    // counted.
                    ret = PAC_Reg.RegSetString(fullRegKeyName, s_Value, (uint)(s_Value.Length * 2));
                }
                else if (IsInteger(value as ValueType))
                {
                    // Integers go through Int64 and are cast unchecked to uint, keeping the low 32
                    // bits, so -1 is stored as 0xFFFFFFFF; a UInt64 above Int64.MaxValue throws in
                    // Convert.ToInt64 and the method returns false.
                    long nValue = Convert.ToInt64(value);
                    uint uValue = (uint)nValue;
                    ret = PAC_Reg.RegSetDWORD(fullRegKeyName, uValue);
                }
                else
                {
                    // Other types, including non-integer numbers, go to Registry.SetValue with the
                    // separate key and item names.
                    Registry.SetValue(regKeyName, regItemName, value);
                    ret = true;
                }

                return ret;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Set Reg value fail!" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 刪除登錄機碼  
        /// </summary>
        static public bool DeleteSubKey(string regKeyName, string subKeyName)
        {
            bool ret = false;
            RegistryKey regKey = null;

            //No "Delete All" permission.
            if (string.IsNullOrEmpty(regKeyName) || string.IsNullOrEmpty(subKeyName))
                return false;

            try
            {
                // The hive prefix picks the root key and the rest is opened writable; a name with
                // any other prefix leaves regKey null and the method returns false.
                if (regKeyName.StartsWith(@"HKEY_LOCAL_MACHINE\"))
                    regKey = Registry.LocalMachine.OpenSubKey(regKeyName.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                else if (regKeyName.StartsWith(@"HKEY_CURRENT_USER\"))
                    regKey = Registry.CurrentUser.OpenSubKey(regKeyName.Replace(@"HKEY_CURRENT_USER\", ""), true);
                else if (regKeyName.StartsWith(@"HKEY_USERS\"))
                    regKey = Registry.Users.OpenSubKey(regKeyName.Replace(@"HKEY_USERS\", ""), true);
                else if (regKeyName.StartsWith(@"HKEY_CLASSES_ROOT\"))
                    regKey = Registry.ClassesRoot.OpenSubKey(regKeyName.Replace(@"HKEY_CLASSES_ROOT\", ""), true);

                if (null != regKey)
                {
                    // Passing false means a missing subkey is not an error and the method still
                    // returns true; a subkey that has subkeys of its own throws and the catch
                    // returns false.
                    regKey.DeleteSubKey(subKeyName, false);
                    regKey.Close();
                    ret = true;
                }

                return ret;
            }
            catch
            {
                return false;
            }
        }

        static public bool IsInteger(ValueType value)
        {
            // Only the eight built-in integer types count; char, bool, floating types and null
            // return false.
            return (value is SByte || value is Int16 || value is Int32 || value is Int64 || value is Byte || value is UInt16 || value is UInt32 || value is UInt64);
        }

        static public bool IsNumeric(ValueType value)
        {
            // Adds decimal, double and float to the integer types; char and bool still return
            // false.
            if (value is Byte || value is Int16 || value is Int32 || value is Int64
                || value is SByte || value is UInt16 || value is UInt32 || value is UInt64 || value is Decimal
                || value is Double || value is Single)
                return true;

            return false;
        }

        static public bool SaveRegToFlash()
        {
            try
            {
                // Any exception from the save becomes false.
                return PAC_Reg.RegSave(@"HKEY_CURRENT_USER\");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
