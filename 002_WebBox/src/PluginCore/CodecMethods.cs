/*
 * Static helpers that turn serial numbers and strings into encoded forms and back. The serial path
 * runs from EncryptMethod into EncryptPrime, which parses hex pairs to bytes and applies XOR/add
 * behind a leading flag byte. EncryptMethod then flips nibbles in the first nine bytes and writes
 * lowercase hex. DecryptMethod applies the same flips, which undo themselves because they are
 * XORs, then calls DecryptPrime and returns dash-separated hex. For strings, EncryptDesMethod
 * scrambles character order with a stride-7 permutation and then DES-encrypts through
 * DataEncryptor, and DecryptDesMethod runs those steps in reverse. The byte-array reordering and
 * nibble-flip helpers change their argument in place and return that same array.
 */
using System;
using System.Text;

namespace PluginCore
{
    public class CodecMethods
    {
        //Bytes to string(ascii)
        static public string BytesToString(byte[] aVal)
        {
            // Decodes with ASCII, so each byte of 0x80 or above comes back as '?' and such text
            // cannot round-trip through StringToBytes.
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            return ascii.GetString(aVal, 0, aVal.Length);
        }

        static public byte[] StringToBytes(string str)
        {
            // One byte per character; characters outside 7-bit ASCII are encoded as '?'.
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            return ascii.GetBytes(str);
        }

        //Bytes to hex string
        static public string BytesToHexString(byte[] aVal)
        {
            // Each byte adds two lowercase hex digits, so {0x0A, 0xFF} gives "0aff" and an empty
            // array gives an empty string.
            string tmpStr = string.Empty;
            for (int i = 0; i < aVal.Length; i++)
                tmpStr += aVal[i].ToString("x2");

            return tmpStr;
        }
        static public byte[] HexStringToBytes(string hexStr)
        {
            // Expects whole pairs of hex digits: for "0a1f" the count is (4 - 1) / 2 + 1 = 2 and
            // the result is {0x0A, 0x1F}.
            int cnt = (hexStr.Length - 1) / 2 + 1;
            byte[] aVal = new byte[cnt];

            for (int i = 0; i < cnt; i++)
            {
                aVal[i] = byte.Parse(hexStr.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return aVal;
        }


        //序號格式化
        static public string SerialNoFormater(string origStr)
        {
            string tmpStr = string.Empty;

            // Dashes and spaces are removed first so formatted input is regrouped rather than
            // doubled: "a1-b2 c3" and "a1b2c3" both become "a1-b2-c3".
            origStr = origStr.Replace("-", "").Replace(" ", "");
            // Starts empty so no dash comes before the first pair.
            string connChar = string.Empty;

            for (int i = 0; i < origStr.Length; i += 2)
            {
                tmpStr += connChar + origStr.Substring(i, 2);
                connChar = "-";
            }

            return tmpStr;
        }

        //反轉位元數組            
        static public byte[] ReverseOrder(byte[] aVal, int start_idx, int length)
        {
            // Reverses aVal[start_idx .. start_idx + length - 1] in place by swapping from both
            // ends; for {1,2,3,4,5} with start 1 and length 3, end_idx is 3, one swap runs and the
            // array becomes {1,4,3,2,5}.
            int end_idx = start_idx + length - 1;

            // A non-positive length or negative start returns the array untouched; otherwise the
            // whole range has to lie inside the array.
            if (length <= 0 || start_idx < 0)
                return aVal;

            byte w;
            for (int i = start_idx; i < start_idx + length / 2; i++, end_idx--)
            {
                w = aVal[i];
                aVal[i] = aVal[end_idx];
                aVal[end_idx] = w;
            }

            return aVal;
        }

        static public string ReverseOrder(string origStr, int start_idx, int length)
        {
            // Only the chosen slice is reversed, and the untouched head and tail are spliced back
            // around it: "abcdef" with start 1 and length 3 gives "a" + "dcb" + "ef" = "adcbef".
            string strVal = ReverseOrder(origStr.Substring(start_idx, length));
            string retStr = strVal;

            if (start_idx > 0)
                retStr = origStr.Substring(0, start_idx) + retStr;

            if (start_idx + length < origStr.Length)
                retStr = retStr + origStr.Substring(start_idx + length);

            return retStr;
        }

        static public string ReverseOrder(string origStr)
        {
            string revStr = string.Empty;

            // Walks from the last character to the first, so "abc" yields "cba" and an empty
            // string yields an empty string.
            for (int i = origStr.Length - 1; i >= 0; i--)
                revStr += origStr[i];

            return revStr;
        }

        static public byte InverseLowByte(byte val)
        {
            // XOR with 0x0F flips the low four bits, e.g. 0x3A becomes 0x35; applying it twice
            // restores the byte, which lets DecryptMethod reuse the same flips.
            byte retVal = (byte)(val ^ 0x0F);
            return retVal;
        }
        static public byte InverseHighByte(byte val)
        {
            // XOR with 0xF0 flips the high four bits, e.g. 0x3A becomes 0xCA, and is likewise its
            // own inverse.
            byte retVal = (byte)(val ^ 0xF0);
            return retVal;
        }

        //Inverse high 4 bits of bytes 0, 5, 7 and low 4 bits of bytes 1, 2, 4, 6 in every 9 bytes of the array.
        //異或交換低位與高位
        static public byte[] InverseHalfByte(byte[] bVal)
        {
            return InverseHalfByte(bVal, bVal.Length);
        }
        static public byte[] InverseHalfByte(byte[] bVal, int count)
        {
            // Positions are taken mod 9 across the whole array, so bytes 9, 14 and 16 are treated
            // like 0, 5 and 7, and positions 3 and 8 of each group are left alone; only the first
            // count bytes are changed.
            for (int i = 0; i < count; i++)
            {
                switch (i % 9)
                {
                    case 0:
                    case 5:
                    case 7:
                        bVal[i] = InverseHighByte(bVal[i]);
                        break;
                    case 1:
                    case 2:
                    case 4:
                    case 6:
                        bVal[i] = InverseLowByte(bVal[i]);
                        break;
                }
            }

            return bVal;
        }


        static public byte[] EnRandomByteArray(byte[] aVal, int len)
        {
            // Zero or negative len leaves the array unchanged; otherwise aVal needs at least len
            // elements.
            if (!(len > 0))
                return aVal;

            // Reads indexes 7 apart mod len, and when the walk comes back to the index it started
            // from it moves on to the next start. For len 10 the order is 0,7,4,1,8,5,2,9,6,3, so
            // ranByte[1] = aVal[7]; for len 7 every jump lands back on its start and the order
            // stays 0..6.
            byte[] ranByte = new byte[len];
            int step = 0;
            for (int i = 0, j = 0; j < len; i += 7, j++)
            {
                int idx = i % len;

                // The i > 0 test keeps the very first visit of index 0 from counting as a return
                // to the start.
                if (i > 0 && idx == step)
                {
                    i++;
                    step++;
                    idx = step;
                }

                ranByte[j] = aVal[idx];
            }

            // Only the first len bytes are replaced, and aVal itself is returned, so every holder
            // of the array sees the scrambled bytes.
            Array.Copy(ranByte, aVal, len);

            return aVal;
        }
        static public byte[] DeRandomByteArray(byte[] ranVal, int len)
        {
            if (!(len > 0))
                return ranVal;

            byte[] enByte = new byte[len];
            int step = 0;
            for (int i = 0, j = 0; j < len; i += 7, j++)
            {
                int idx = i % len;

                if (i > 0 && idx == step)
                {
                    i++;
                    step++;
                    idx = step;
                }

                // Walks the same index sequence as EnRandomByteArray but writes each input byte
                // back to the position it was read from, undoing that scramble when len matches.
                enByte[idx] = ranVal[j];
            }

            Array.Copy(enByte, ranVal, len);

            return ranVal;
        }

        static public string EnRandomString(string encryptStr)
        {
            return EnRandomString(encryptStr, encryptStr.Length);
        }
        static public string EnRandomString(string encryptStr, int len)
        {
            // A shorter string is padded with spaces to len and a longer one only has its first
            // len characters used, so for a positive len the result is len characters long.
            if (encryptStr.Length < len)
                encryptStr = encryptStr.PadRight(len, ' ');

            string retStr = string.Empty;

            int step = 0;
            for (int i = 0, j = 0; j < len; i += 7, j++)
            {
                int idx = i % len;

                if (i > 0 && idx == step)
                {
                    i++;
                    step++;
                    idx = step;
                }

                // Same stride-7 order as EnRandomByteArray; a 10-character input yields characters
                // 0, 7 and 4 first.
                retStr += encryptStr[idx];
            }

            return retStr;
        }
        static public string DeRandomString(string randomStr)
        {
            return DeRandomString(randomStr, randomStr.Length);
        }
        static public string DeRandomString(string randomStr, int len)
        {
            // Padding added here stays in the result, and spaces padded in by EnRandomString are
            // not trimmed either.
            if (randomStr.Length < len)
                randomStr = randomStr.PadRight(len, ' ');

            char[] encArr = new char[len];

            int step = 0;
            for (int i = 0, j = 0; j < len; i += 7, j++)
            {
                int idx = i % len;

                if (i > 0 && idx == step)
                {
                    i++;
                    step++;
                    idx = step;
                }

                // Each character returns to the index EnRandomString took it from, given the same
                // len.
                encArr[idx] = randomStr[j];
            }

            string retStr = string.Empty;
            for (int i = 0; i < len; i++)
                retStr += encArr[i];

            return retStr;
        }

        //Encrypt(bytes)
        static public byte[] EncryptPrime(byte[] sn)
        {
            int length = sn.Length;
            byte[] sn_new = new byte[length];

            // T2 is XORed into every byte and T3 is added on top unless that could overflow; T1
            // becomes the leading flag that tells DecryptPrime which variant was used.
            byte T1 = 0;
            byte T2 = 13;
            byte T3 = 23;
            int i;
            for (i = 0; i < length; i++)
            {
                // 232 is the largest XOR result that still fits a byte after adding 23 (232 + 23 =
                // 255), so a single byte above it switches the whole array to XOR only.
                if ((sn[i] ^ T2) > 232)
                {
                    T1 = 1;
                    break;
                }
            }

            if (T1 == 1)
            {
                for (i = 0; i < length; i++)
                    sn_new[i] = (byte)(sn[i] ^ T2);
            }
            else
            {
                // Example: 0x01 XOR 13 = 12, plus 23 = 35 (0x23), so {0x01} encodes to {0x00,
                // 0x23}.
                for (i = 0; i < length; i++)
                    sn_new[i] = (byte)((sn[i] ^ T2) + T3);
            }

            // Output is one byte longer than the input, with the flag first.
            byte[] _sn = new byte[length + 1];
            _sn[0] = (byte)(T1);
            Array.Copy(sn_new, 0, _sn, 1, length);

            return _sn;
        }

        static public byte[] EncryptPrime(string snStr)
        {
            // Undashed input is split into two-character groups first, so "0a1b" and "0a-1b" both
            // parse to {0x0A, 0x1B}.
            if (snStr.IndexOf(@"-") < 0)
                snStr = SerialNoFormater(snStr);

            string[] vals = snStr.Split(new char[] { '-' });
            int len = vals.Length;
            byte[] bSn = new byte[len];

            for (int i = 0; i < len; i++)
            {
                bSn[i] = byte.Parse(vals[i], System.Globalization.NumberStyles.HexNumber);
            }

            byte[] retBytes = EncryptPrime(bSn);

            return retBytes;
        }

        //Decrypt(bytes)
        static public byte[] DecryptPrime(byte[] encryptArray)
        {
            // len counts only the payload after the flag byte; an array of zero or one byte is
            // returned as is.
            int len = encryptArray.Length - 1;

            if (len <= 0)
                return encryptArray;

            byte[] _encryptArray = new byte[len];
            byte[] keyArray = new byte[len];

            byte T2 = 13;
            byte T3 = 23;
            byte T1 = encryptArray[0];

            Array.Copy(encryptArray, 1, _encryptArray, 0, len);

            // Flag 0 reverses add-then-XOR: 0x23 = 35, minus 23 = 12, XOR 13 = 1.
            if (T1 == 0)
            {
                for (int i = 0; i < len; i++)
                {
                    keyArray[i] = (byte)((_encryptArray[i] - T3) ^ T2);
                }
            }
            else if (T1 == 1)
            {
                for (int i = 0; i < len; i++)
                {
                    keyArray[i] = (byte)(_encryptArray[i] ^ T2);
                }
            }

            return keyArray;
        }

        static public byte[] DecryptPrime(string encryptStr)
        {
            // Expects hex text, in either case, of a flag byte followed by the payload bytes.
            byte[] encryptArray = HexStringToBytes(encryptStr);
            byte[] retBytes = DecryptPrime(encryptArray);

            return retBytes;
        }

        //Encrypt
        static public string EncryptMethod(string snStr)
        {
            // EncryptPrime adds the flag byte, so a four-byte serial gives five bytes here.
            byte[] sr = EncryptPrime(snStr);
            int sLen = sr.Length;

            byte[] srNew;
            // Short results are zero-padded to nine bytes so the fixed indexes below exist; longer
            // results keep their length and only indexes 0, 1, 2, 4, 5, 6 and 7 are flipped.
            if (sLen < 9)
            {
                srNew = new byte[9];
                Array.Copy(sr, srNew, sLen);
                sr = srNew;
            }

            // These are the flips InverseHalfByte makes on the first group of nine bytes; indexes
            // 3 and 8 stay as they are.
            sr[0] = InverseHighByte(sr[0]);
            sr[1] = InverseLowByte(sr[1]);
            sr[2] = InverseLowByte(sr[2]);
            sr[4] = InverseLowByte(sr[4]);
            sr[5] = InverseHighByte(sr[5]);
            sr[6] = InverseLowByte(sr[6]);
            sr[7] = InverseHighByte(sr[7]);

            // Two lowercase hex characters per byte, so at least 18 characters because of the
            // padding.
            string tmpStr = BytesToHexString(sr);

            return tmpStr;
        }

        static public string DecryptMethod(string encryptStr)
        {
            // Incoming hex is padded and flipped exactly as in EncryptMethod; since each flip is
            // an XOR, repeating it restores the bytes EncryptPrime produced.
            byte[] sr = HexStringToBytes(encryptStr);
            int sLen = sr.Length;

            byte[] srNew;
            if (sLen < 9)
            {
                srNew = new byte[9];
                Array.Copy(sr, srNew, sLen);
                sr = srNew;
            }

            sr[0] = InverseHighByte(sr[0]);
            sr[1] = InverseLowByte(sr[1]);
            sr[2] = InverseLowByte(sr[2]);
            sr[4] = InverseLowByte(sr[4]);
            sr[5] = InverseHighByte(sr[5]);
            sr[6] = InverseLowByte(sr[6]);
            sr[7] = InverseHighByte(sr[7]);

            // DecryptPrime drops the flag byte, so the result has one byte fewer than sr, and any
            // positions added as padding during encryption are decoded along with the real bytes.
            byte[] encrypt2 = DecryptPrime(sr);

            string tmpStr = BytesToHexString(encrypt2);
            // Result is dash-separated lowercase pairs such as "0a-1b".
            string retStr = SerialNoFormater(tmpStr);

            return retStr;
        }

        static public string EncryptDesMethod(string encryptStr)
        {
            // Character order is scrambled before encryption and restored after decryption in
            // DecryptDesMethod, so the two steps must stay paired.
            string stdStr = CodecMethods.EnRandomString(encryptStr);

            // Both strings are eight ASCII characters, giving the 8-byte key and IV DES requires;
            // they must match the ones in DecryptDesMethod.
            string key = "12345678";
            string iv = "PWDIV012";

            string decStr = DataEncryptor.EncryptDES(stdStr, key, iv);

            return decStr;
        }

        static public string DecryptDesMethod(string EnDesStr)
        {
            string key = "12345678";
            string iv = "PWDIV012";

            // If DES decryption throws, DataEncryptor returns the input unchanged, and that raw
            // hex is still passed through DeRandomString.
            string stdStr = DataEncryptor.DecryptDES(EnDesStr, key, iv);
            // The length comes from the decrypted text, which matches the scrambled length because
            // EnRandomString(string) used the full input length.
            string decStr = CodecMethods.DeRandomString(stdStr);

            return decStr;
        }
    }
}
