using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Quaverix.UpdateClient.Models;
using Microsoft.Extensions.Logging;

namespace Quaverix.UpdateClient;

public interface IUpdateService
{
    /// <summary>
    /// Asks the server for a release newer than the current version.
    /// Returns null when up to date; throws when the server fails.
    /// </summary>
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default);
}

public class UpdateService : IUpdateService
{
    private readonly HttpClient _http;
    private readonly IUpdateConfig _config;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(HttpClient http, IUpdateConfig config, ILogger<UpdateService> logger)
    {
        _http = http;
        _config = config;
        _logger = logger;

        _http.BaseAddress = new Uri(config.ServerBaseUrl.TrimEnd('/') + "/");
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var request = new
        {
            currentVersion = _config.CurrentVersion,
            platform = PlatformHelper.GetPlatform(_config),
            channel = PlatformHelper.GetChannel(_config),
        };

        var response = await _http.PostAsJsonAsync("api/v1/updates/check", request, ct);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.LogDebug("No update available for {Version}", _config.CurrentVersion);
            return null;
        }

        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<UpdateCheckResponse>(cancellationToken: ct);
        if (result?.Version == null || result.DownloadUrl == null)
            return null;

        _logger.LogInformation("Update available: {Version}", result.Version);
        return new UpdateInfo(result.Version, result.DownloadUrl);
    }

    private sealed class UpdateCheckResponse
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }
    }
}
