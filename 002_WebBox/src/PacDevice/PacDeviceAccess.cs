/*
 * Reads and writes device EEPROM through a native library, and builds a serial-number check and a
 * device-info programming routine on top of it. ReadMemory and WriteMemory pin a managed array and
 * pass its pointer to the native calls. Each write, and in VerifySerialNumber the read-back as
 * well, sits between PacEnableEEPROM(true) and PacEnableEEPROM(false). EncodeBytes and DecodeBytes
 * form a reversible byte transform used for the stored serial data. Failures come back as false or
 * 0 rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace PacDevice
{
    class PacDeviceAccess
    {        
        /// <summary>
        /// This is the start of the 8 stored serial bytes that ProgramDeviceInfo compares. 0x3151 +
        /// 8 = 0x3159 is the status byte, and 0x315A, right after it, is where the info block is
        /// written.
        /// </summary>
        public static uint ReadAddress = 0x3151;
        /// <summary>
        /// The info buffer is 0x320 = 800 bytes. The block actually written is 691 bytes, so it
        /// fits.
        /// </summary>
        public static uint BufferSize = 0x320;

        [DllImport("PAC_Private.dll", EntryPoint = "pac_read_memory")]
        public extern static unsafe bool PacReadMemory(uint address, byte* val, uint size, int chk_sum);

        [DllImport("PAC_Private.dll", EntryPoint = "pac_write_memory")]
        public extern static unsafe bool PacWriteMemory(uint address, byte* val, uint size, int chk_sum);

        [DllImport("PAC_Private.dll", EntryPoint = "pac_enable_EEPROM")]
        public extern static void PacEnableEEPROM(bool enable);

        /// <summary>
        /// The fixed statement pins the array so the garbage collector cannot move it during the
        /// native call. Only the pointer crosses over, so size_l must not exceed the array length.
        /// </summary>
        public static unsafe bool ReadMemory(uint address_l, byte[] val_l, uint size_l, int chk_sum_l)
        {
            fixed (byte* ptr_l = val_l)
            {
                return PacReadMemory(address_l, ptr_l, size_l, chk_sum_l);
            }
        }

        public static unsafe bool WriteMemory(uint address_l, byte[] val_l, uint size_l, int chk_sum_l)
        {
            fixed (byte* ptr_l = val_l)
            {
                return PacWriteMemory(address_l, ptr_l, size_l, chk_sum_l);
            }
        }

        /// <summary>
        /// Round-trips the transformed serial through EEPROM address 0x3333. Returns true only when
        /// the bytes read back equal the bytes written and, once decoded and half-byte inverted
        /// again, give back the same hex string as base_str. Any exception gives false.
        /// </summary>
        public static bool VerifySerialNumber()
        { 
            bool retSN = false;
            byte[] buf_l = null;
            string base_str = string.Empty;
            try
            {
                // Dashes are removed so the serial forms one hex string before the codec steps.
                base_str = PACNET.Sys.GetSerialNumber().Replace("-", "");
                base_str = PluginCore.CodecMethods.EnRandomString(base_str);
                buf_l = PluginCore.CodecMethods.HexStringToBytes(base_str);
                buf_l = PluginCore.CodecMethods.InverseHalfByte(buf_l);

                byte[] encBytes = EncodeBytes(buf_l);
                byte[] getBytes = new byte[buf_l.Length];
                PacEnableEEPROM(true);
                WriteMemory(0x3333, encBytes, (uint)encBytes.Length, 1);
                ReadMemory(0x3333, getBytes, (uint)getBytes.Length, 1);
                PacEnableEEPROM(false);
                string encStr = PluginCore.CodecMethods.BytesToHexString(encBytes);
                string getStr = PluginCore.CodecMethods.BytesToHexString(getBytes);

                byte[] decBytes = DecodeBytes(getBytes);
                decBytes = PluginCore.CodecMethods.InverseHalfByte(decBytes);
                string decStr = PluginCore.CodecMethods.BytesToHexString(decBytes);
                if ((encStr != getStr) || (base_str != decStr))
                    retSN = false;
                else retSN = true;
            }
            catch (Exception ex) { }
            return retSN;        
        }

        /// <summary>
        /// Returns the single byte at 0x3159 as 0 to 255, or 0 when reading throws. A false result
        /// from ReadMemory also yields 0, because the fresh buffer is zero-filled.
        /// </summary>
        public static int ReadStatusByte()
        {
            int rs485Mode = 0;
            try
            {
                byte[] rs485flagBuf = new byte[1];               
                ReadMemory(0x3159, rs485flagBuf, 1, 1);
                rs485Mode= rs485flagBuf[0];
            }
            catch { }
            return rs485Mode;
        }

        /// <summary>
        /// Writes the info block only when the 8 bytes at ReadAddress, after DecodeBytes, equal the
        /// first 8 serial bytes. Returns false on a mismatch, a failed read, a failed write or any
        /// exception, and the exception path also disables EEPROM access.
        /// </summary>
        public static bool ProgramDeviceInfo(int encode)
        {
            bool ret = true;
            try
            {
                PacEnableEEPROM(true);
                string sn_l = PACNET.Sys.GetSerialNumber();
                string[] hexArray = sn_l.Split('-');
                byte[] snbyte_l = new byte[hexArray.Length];
                int count_l = 0;
                for (count_l = 0; count_l < hexArray.Length; ++count_l)
                {
                    // Each dash-separated group is parsed as hex and cast to byte, so a group
                    // above 0xFF keeps only its low byte. A non-hex group throws and ends in the
                    // catch.
                    snbyte_l[count_l] = (byte)Convert.ToInt16(hexArray[count_l], 16);
                }
                //Serial Number
                PacEnableEEPROM(false);
                // If the serial has fewer than 8 groups, snbyte_l[i] throws in the loop below and
                // the method returns false through the catch.
                byte[] snbuf = new byte[8];
                if (ReadMemory(ReadAddress, snbuf, 8, 1))
                {
                    byte[] decBytes = DecodeBytes(snbuf);
                    for (int i = 0; i < 8; i++)
                    {
                        if (decBytes[i] != snbyte_l[i])
                        {
                            ret = false;
                            break;
                        }
                    }
                }
                else
                {
                    ret = false;
                }
                if (ret)
                {
                    // addr is both the write position and, at the end, the byte count. Fields land
                    // at offsets 0, 33, 49, 65-72, 73, 89-91, 140 and 156, and the trailing skips
                    // bring addr to 691.
                    uint addr = 0;
                    var buffer = new byte[BufferSize];
                    Array.Clear(buffer, 0, (int)BufferSize);
                    buffer[addr] = 0x00;
                    addr++;
                    // Skipped bytes stay zero from the new array, so each string field is
                    // zero-padded to its slot width.
                    addr += 32;
                    string from = "452";
                    if (from != null)
                    {
                        byte[] fromByte = System.Text.Encoding.Default.GetBytes(from);
                        Array.Copy(fromByte, 0, buffer, addr, fromByte.Length);
                    }
                    addr += 16;
                    string user = "root";
                    if (user != null)
                    {
                        byte[] userByte = System.Text.Encoding.Default.GetBytes(user);
                        Array.Copy(userByte, 0, buffer, addr, userByte.Length);
                    }
                    addr += 16;
                    buffer[addr] = 0x00;
                    addr++;
                    buffer[addr] = 0x01;
                    addr++;
                    // BitConverter gives the int's four bytes in platform byte order and only the
                    // first two are stored. On a little-endian device those are the low byte then
                    // the high byte, e.g. 502 = 0x01F6 stores F6 01.
                    byte[] snmpport = BitConverter.GetBytes(502);
                    buffer[addr] = snmpport[0];
                    addr++;
                    buffer[addr] = snmpport[1];
                    addr++;
                    byte[] webport = BitConverter.GetBytes(80);
                    buffer[addr] = webport[0];
                    addr++;
                    buffer[addr] = webport[1];
                    addr++;
                    byte[] ftpport = BitConverter.GetBytes(21);
                    buffer[addr] = ftpport[0];
                    addr++;
                    buffer[addr] = ftpport[1];
                    addr++;
                    string ethType = "IPv4";
                    if (ethType != null)
                    {
                        byte[] typeByte = System.Text.Encoding.Default.GetBytes(ethType);
                        Array.Copy(typeByte, 0, buffer, addr, typeByte.Length);
                    }
                    addr += 16;
                    buffer[addr] = 0x00;
                    addr++;
                    buffer[addr] = 0x01;
                    addr++;
                    buffer[addr] = 0x00;
                    addr++;
                    string IPAddr = "1.1.1.1";
                    // The 48 bytes before the IP string are skipped and left zero.
                    addr += 48;
                    if (IPAddr != null)
                    {
                        byte[] ipByte = System.Text.Encoding.Default.GetBytes(IPAddr);
                        Array.Copy(ipByte, 0, buffer, addr, ipByte.Length);
                    }
                    addr += 16;
                    var currentTicks = "1111111-222-33-4444-5555";
                    if (currentTicks != null)
                    {
                        byte[] cpuDateByte = System.Text.Encoding.Default.GetBytes(currentTicks);
                        // Math.Min caps the copy at the 16-byte slot, so this 24-byte string is
                        // cut to its first 16 bytes.
                        Array.Copy(cpuDateByte, 0, buffer, addr, Math.Min(cpuDateByte.Length, 16));
                    }
                    addr += 16;
                    addr += 19;
                    addr += 100;
                    addr += 300;
                    addr += 100;
                    PacEnableEEPROM(true);
                    // Writes addr bytes, 691, starting at 0x315A. The next write's result is ANDed
                    // with this one, so either failure makes the method return false.
                    ret = WriteMemory(0x315A, buffer, addr, 1);
                    var clearInfo = new byte[400];
                    Array.Clear(clearInfo, 0, 400);
                    ret = WriteMemory(0x3600, clearInfo, 400, 1) && ret;
                    PacEnableEEPROM(false);
                }
            }
            catch (Exception ex){                 
                PacEnableEEPROM(false);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// XORs each byte with 0x61, then adds 0xC5 and keeps the low 8 bits. For example, 0x10 ^
        /// 0x61 = 0x71, plus 0xC5 = 0x136, stored as 0x36. The output has the same length as the
        /// input.
        /// </summary>
        public static byte[] EncodeBytes(byte[] bytesData)
        {
            int len_l = bytesData.Length;
            byte[] retData = new byte[len_l];
            byte salt_l = 0x61;
            byte longSalt_l = 0xC5;
            for (int i = 0; i < len_l; ++i)
                retData[i] = (byte)((bytesData[i] ^ salt_l) + longSalt_l);
            return retData;
        }

        /// <summary>
        /// Inverts EncodeBytes. Subtracting 0xC5 can go negative as an int, but only the low 8 bits
        /// survive the XOR and cast. For example, 0x36 - 0xC5 = -143, whose low byte is 0x71, and
        /// XOR 0x61 gives back 0x10.
        /// </summary>
        public static byte[] DecodeBytes(byte[] bytesData)
        {
            int len_l = bytesData.Length;
            byte[] retData = new byte[len_l];
            byte salt_l = 0x61;
            byte longSalt_l = 0xC5;
            for (int i = 0; i < len_l; ++i)
            {
                retData[i] = (byte)((bytesData[i] - longSalt_l) ^ salt_l);
            }
            return retData;
        }
    }
}
