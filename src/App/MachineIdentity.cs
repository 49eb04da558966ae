/*
 * Builds a machine ID that stays the same across runs. It reads the Windows MachineGuid, or falls
 * back to the machine name, then normalizes and hashes that value.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrasaRia.App;

public static class MachineIdentity
{
    public static string Get()
    {
        string? raw = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var view = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = view?.GetValue("MachineGuid") as string;
            }
            catch { }
        }
        raw ??= Environment.MachineName;
        // The tag prefix, trimming and upper-casing all feed the SHA-256 hash. Only its first 16
        // bytes are kept, so the result is 32 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("BrasaRia|" + raw.Trim().ToUpperInvariant())), 0, 16);
    }
}
