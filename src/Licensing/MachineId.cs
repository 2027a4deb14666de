using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AntennaCore.Licensing;

/// <summary>A hardware ID: it says which machine a licence is for. Sixteen characters over 32
/// symbols, written as four groups of four.</summary>
public static class MachineId
{
    /// <summary>
    /// 32 symbols, so masking with Length - 1 (31) keeps five bits.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>This machine's ID, from the machine GUID the system keeps, or from its name where
    /// there is none.</summary>
    public static string Current() => FromSeed(ReadMachineGuid() ?? Environment.MachineName);

    /// <summary>Sixteen characters from a hash of the seed, in four groups.</summary>
    public static string FromSeed(string seed)
    {
        // The seed is trimmed and put in lower case so a GUID read in another case or with padding
        // gives the same ID; the product prefix gives another product a different ID for the same
        // machine.
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes($"{LicenseKeys.Product}|{seed.Trim().ToLowerInvariant()}"));
        // Base32: five bits per character.
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        // Ten bytes are 80 bits, exactly sixteen five-bit characters, so no bits are left over.
        foreach (var b in raw.AsSpan(0, 10))
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & Alphabet.Length - 1]); bits -= 5; }
        }
        var s = sb.ToString();
        // Always sixteen characters, so the four groups are always full.
        return $"{s[..4]}-{s[4..8]}-{s[8..12]}-{s[12..]}";
    }

    /// <summary>A pasted ID as letters and digits in upper case, written in groups of four. False when
    /// it is not sixteen characters of the alphabet.</summary>
    public static bool TryNormalize(string input, out string id)
    {
        var s = new string(input?.Where(char.IsLetterOrDigit).ToArray() ?? []).ToUpperInvariant();
        // O, I and L are not in the alphabet: read them as the digits they look like.
        s = s.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        id = "";
        // Checked after the swap, so a pasted "O" or "I" still passes.
        if (s.Length != 16 || s.Any(c => !Alphabet.Contains(c))) return false;
        id = $"{s[..4]}-{s[4..8]}-{s[8..12]}-{s[12..]}";
        return true;
    }

    private static string? ReadMachineGuid()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            { return null; }
        }
        if (OperatingSystem.IsLinux())
        {
            foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                // An empty file is passed over so the next path, or the machine name, is used.
                try { if (File.Exists(p)) { var s = File.ReadAllText(p).Trim(); if (s.Length > 0) return s; } }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                using var ps = Process.Start(new ProcessStartInfo(
                    "/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
                if (ps is null) return null;
                // Output is read to the end before waiting, so a full pipe cannot hold the process
                // up.
                var output = ps.StandardOutput.ReadToEnd();
                ps.WaitForExit(5000);
                var m = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
        }
        // Here Current falls back to the machine name, so a rename changes the ID.
        return null;
    }
}
