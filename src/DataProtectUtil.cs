/*
 * Encrypts text with Windows DPAPI tied to this machine and keeps the result as Base64, either as
 * strings or as whole files. EncryptFile reports failure by returning false. DecryptFile and
 * Decrypt let exceptions from reading, Base64 decoding or unprotecting reach the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MitaLia
{
    /// <summary>
    /// DPAPI in machine scope; text is kept as Base64 of the protected UTF-8 bytes.
    /// </summary>
    internal static class DataProtectUtil
    {
        internal static string Encrypt(string text)
        {
            // A null text is encrypted as the empty string. LocalMachine scope lets any account on
            // this computer decrypt the result, but not another computer.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? ""), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        internal static string Decrypt(string text)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text.Trim()), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }

    /// <summary>
    /// Files in the format of DataProtectUtil.
    /// </summary>
    internal class DataProtectTool
    {
        internal bool EncryptFile(string text, string path)
        {
            try
            {
                File.WriteAllText(path, DataProtectUtil.Encrypt(text));
                return true;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("EncryptFile failed: " + ex.Message, LogUtil.IndentType.None);
                return false;
            }
        }

        internal string DecryptFile(string path)
        {
            return DataProtectUtil.Decrypt(File.ReadAllText(path));
        }
    }
}
