/*
 * Encrypts a string with AES under a key derived from a URL and returns uppercase hex, and pulls
 * the version number out of an assembly's full name.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obritia.Utilities
{
    public static class ObritiaEncryptionHelper
    {
        //AES算法加密，密钥为URL的MD5后果
        public static string Aes(this string secretData, string url)
        {
            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(secretData);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(url);
            MD5 md5 = MD5.Create();
            // MD5 yields 16 bytes, which fit the 128-bit key size and the 16-byte block, so the
            // same bytes serve as both key and IV.
            byte[] keyBytes = md5.ComputeHash(passwordBytes);

            using (AesManaged aes = new AesManaged() { KeySize = 128, Key = keyBytes, IV = keyBytes })
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // FlushFinalBlock pads and writes the last block before ToArray reads the
                        // buffer; with the default CBC mode and PKCS7 padding, a 5-byte input
                        // gives 16 bytes, or 32 hex characters.
                        cs.FlushFinalBlock();
                        var sb = new StringBuilder();
                        byte[] value = ms.ToArray();
                        foreach (byte id in value)
                        {

                            sb.AppendFormat("{0:X2}", id);
                        }
                        return sb.ToString();
                    }
                }
            }
        }
    }

    public static class ObritiaAssemblyHelper
    {
        //获取程序集版本
        public static string GetAssemblyVersion(string assemblyFullInfo)
        {
            var reg = new System.Text.RegularExpressions.Regex(@"Version=\S*,", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var match = reg.Match(assemblyFullInfo);
            if (match.Success)
            {
                return match.Value.Replace("Version=", "").Replace(",", "");
            }
            else
            {
                return "0.0.0.0";
            }
        }
        //获取当前程序集版本
        public static string GetAssemblyVersion()
        {
            // GetCallingAssembly names the assembly whose code called this overload.
            return GetAssemblyVersion(System.Reflection.Assembly.GetCallingAssembly().ToString());
        }
    }
}
