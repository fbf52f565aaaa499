/*
 * Builds the lowercase platform string sent with activation from app name, variant, OS and CPU,
 * and the lowercase update channel name from app name, variant and channel.
 */
using System.Runtime.InteropServices;

namespace Quaverix.UpdateClient;

internal static class PlatformHelper
{
    internal static string GetPlatform(IUpdateConfig config)
    {
        var arch = RuntimeInformation.OSArchitecture;
        // Every architecture other than Arm64 maps to "x64"; AppName "App", variant "Pro" on Linux
        // Arm64 gives "app-pro-linux-arm64", and an unlisted OS gives "app-pro-unknown".
        var cpu = arch == Architecture.Arm64 ? "arm64" : "x64";

        var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"win-{cpu}"
               : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? $"linux-{cpu}"
               : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? $"osx-{cpu}"
               : "unknown";

        // Server platform: payroll-community-win-x64, payroll-pro-linux-arm64, etc.
        return $"{config.AppName.ToLowerInvariant()}-{config.AppVariant.ToLowerInvariant()}-{os}";
    }

    internal static string GetChannel(IUpdateConfig config)
    {
        // payroll-community-beta, payroll-pro-stable
        return $"{config.AppName.ToLowerInvariant()}-{config.AppVariant.ToLowerInvariant()}-{config.Channel.ToLowerInvariant()}";
    }
}
