/*
 * Produces a per-machine identifier by reading an OS-specific raw value, prefixing it with the
 * platform name and hashing it with SHA-256 into 64 lowercase hex characters, cached for the life
 * of the process. Each platform reader falls back to the machine name when its source is missing
 * or throws. The hash is sent to the server and also seeds the token encryption key in
 * TokenStorage, so changing the raw format changes the identifier and previously stored tokens no
 * longer decrypt.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Quaverix.UpdateClient;

public static class MachineId
{
    /// <summary>
    /// Once set, later calls return the same value even if the underlying source changes while the
    /// process runs.
    /// </summary>
    private static string? _cached;

    public static string Get()
    {
        if (_cached != null) return _cached;

        var raw = GetRawIdentifier();
        _cached = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        return _cached;
    }

    private static string GetRawIdentifier()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return GetWindowsMachineId();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return GetLinuxMachineId();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return GetMacMachineId();

        // Fallback for unsupported platforms
        return Environment.MachineName;
    }

    /// <summary>
    /// Without a readable MachineGuid, the fallback includes the user name, so different users on
    /// one machine get different identifiers.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string GetWindowsMachineId()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrEmpty(guid))
                return $"win:{guid}";
        }
        catch { }

        // Fallback: combine machine name + username
        return $"win:{Environment.MachineName}:{Environment.UserName}";
    }

    private static string GetLinuxMachineId()
    {
        try
        {
            var path = "/etc/machine-id";
            if (File.Exists(path))
                return $"linux:{File.ReadAllText(path).Trim()}";
        }
        catch { }

        return $"linux:{Environment.MachineName}";
    }

    private static string GetMacMachineId()
    {
        try
        {
            // Try /etc/machine-id first
            if (File.Exists("/etc/machine-id"))
            {
                var id = File.ReadAllText("/etc/machine-id").Trim();
                return $"mac:{id}";
            }

            // Fallback: IOPlatformSerialNumber via ioreg
            var psi = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var proc = Process.Start(psi);
            if (proc != null)
            {
                var output = proc.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so the wait is bounded at five seconds
                // and its result is not checked.
                proc.WaitForExit(5000);

                var match = Regex.Match(output, @"""IOPlatformSerialNumber""\s*=\s*""([^""]+)""");
                if (match.Success)
                    return $"mac:{match.Groups[1].Value}";
            }
        }
        catch { }

        return $"mac:{Environment.MachineName}";
    }
}
