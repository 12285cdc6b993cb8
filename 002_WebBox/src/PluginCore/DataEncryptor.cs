/*
 * Encrypts ASCII text with DES into uppercase hex and decrypts such hex back, with key and IV
 * supplied as ASCII strings by CodecMethods. Either method returns its input unchanged when any
 * step throws.
 */
using System;
using System.Text;

using System.Security.Cryptography;

namespace PluginCore
{
    public class DataEncryptor
    {
        public static string EncryptDES(string original, string key, string iv)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(iv);

                byte[] buffer = Encoding.ASCII.GetBytes(original);
                ICryptoTransform encryptor = des.CreateEncryptor();

                // The provider's default CBC mode and PKCS7 padding make the output a multiple of
                // 8 bytes; BitConverter's dashes are stripped, leaving 16 uppercase hex characters
                // per block.
                return BitConverter.ToString(
                    encryptor.TransformFinalBlock(buffer, 0, buffer.Length)).Replace("-", string.Empty);
            }
            catch { return original; }
        }

        public static string DecryptDES(string hexString, string key, string iv)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(iv);

                // Parses two characters at a time; an odd trailing character is dropped by the
                // integer division.
                byte[] buffer = new byte[hexString.Length / 2];

                int ct = 0;
                for (int i = 0; i < hexString.Length / 2; i++)
                {
                    buffer[i] = byte.Parse(hexString[ct].ToString() + hexString[ct + 1].ToString(),
                        System.Globalization.NumberStyles.HexNumber);
                    ct += 2;
                }

                ICryptoTransform decryptor = des.CreateDecryptor();
                byte[] ret = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);

                // Decrypted bytes are read as ASCII, matching how EncryptDES encoded the text.
                return Encoding.ASCII.GetString(ret, 0, ret.Length);
            }
            catch { return hexString; }
        }
    }
}
