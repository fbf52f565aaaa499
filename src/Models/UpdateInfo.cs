namespace Quaverix.UpdateClient.Models;

/// <summary>
/// A newer release that the update check found.
/// </summary>
public sealed record UpdateInfo(string Version, string DownloadUrl);
