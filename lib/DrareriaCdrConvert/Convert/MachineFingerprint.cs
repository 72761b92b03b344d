using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DrareriaCdrConvert.Convert
{
    /// <summary>
    /// Identifies this machine for licence tickets: the SHA-256 (hex) of the Windows machine GUID.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>The machine id, or "" when it cannot be read; info says what was read or why not.</summary>
        public static string GetMachineId(out string info)
        {
            string guid;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    guid = key == null ? null : key.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception ex)
            {
                info = "machine guid unreadable: " + ex.GetType().Name + " " + ex.Message;
                return string.Empty;
            }
            if (string.IsNullOrWhiteSpace(guid))
            {
                info = "machine guid missing";
                return string.Empty;
            }
            info = "machine guid read";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid.Trim().ToLowerInvariant()));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>True when the ticket's subject is this machine's id.</summary>
        public static bool MatchesMachine(string subject)
        {
            string info;
            string id = GetMachineId(out info);
            return id.Length > 0 && string.Equals(id, subject, StringComparison.OrdinalIgnoreCase);
        }
    }
}
