/*
 * Derives an identifier for this installation and user. The Windows machine GUID from the
 * registry, or the machine name, is joined with the current user's SID, or the user name, after a
 * fixed prefix. The result is hashed with SHA-256 and returned as 64 lowercase hex characters.
 */
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DraleNor.Infrastructure;

internal static class DeviceFingerprint
{
    public static string Create()
    {
        string machineGuid = ReadMachineGuid();
        // Because the SID is part of the input, another Windows account on the same machine gets a
        // different fingerprint.
        string userSid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        byte[] raw = Encoding.UTF8.GetBytes("DraleNor.Device.v1|" + machineGuid + "|" + userSid);
        try
        {
            return Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
        }
        finally
        {
            // The joined input bytes are wiped after hashing, whether or not hashing succeeds.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static string ReadMachineGuid()
    {
        // The 64-bit registry view is tried first, then the 32-bit one; the first non-blank value
        // wins and is trimmed.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            if (key?.GetValue("MachineGuid") is string id && !string.IsNullOrWhiteSpace(id))
            {
                return id.Trim();
            }
        }
        // If no GUID can be read, the machine name is used, so the fingerprint then changes when
        // the machine is renamed.
        return Environment.MachineName;
    }
}
