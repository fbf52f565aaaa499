/*
 * Manages the license on one machine: activation posts the key to the server and stores the
 * returned token, validation refreshes the token online and falls back to the stored token
 * offline, and deactivation notifies the server and then clears local data. The key is kept as
 * plain text in a key file and the token is kept encrypted through TokenStorage in a token file,
 * both under the configured data directory. All three server requests carry the hashed identifier
 * from MachineId, and a token is only accepted when its machineId claim is empty or matches it.
 * The machine, expiry and grace checks live in ParseClaimsJson, which both validation paths share.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quaverix.UpdateClient.Models;
using Microsoft.Extensions.Logging;

namespace Quaverix.UpdateClient;

public class LicenseService : ILicenseService
{
    private readonly HttpClient _http;
    private readonly IUpdateConfig _config;
    /// <summary>
    /// Built once from the configured PEM; when the PEM is missing or not a 32- or 44-byte key,
    /// IsConfigured is false and every offline validation returns Invalid.
    /// </summary>
    private readonly SignatureVerifier _verifier;
    private readonly ILogger<LicenseService> _logger;

    private readonly string _tokenPath;
    private readonly string _keyPath;

    public LicenseService(HttpClient http, IUpdateConfig config, ILogger<LicenseService> logger)
    {
        _http = http;
        _config = config;
        _verifier = new SignatureVerifier(config.PublicKeyPem);
        _logger = logger;

        _tokenPath = Path.Combine(config.DataDirectory, "license.dat");
        _keyPath = Path.Combine(config.DataDirectory, "license.key");

        // The trailing slash makes the relative "api/v1/..." paths resolve beneath any path
        // segment in the server URL instead of replacing its last segment.
        _http.BaseAddress = new Uri(config.ServerBaseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Checks only that the file exists; a token that cannot be decrypted on this machine still
    /// counts here.
    /// </summary>
    public bool HasStoredToken() => File.Exists(_tokenPath);

    /// <summary>
    /// Returns the trimmed key, or null when the file is missing or cannot be read.
    /// </summary>
    public string? GetStoredLicenseKey()
    {
        if (!File.Exists(_keyPath))
            return null;
        try
        {
            return File.ReadAllText(_keyPath).Trim();
        }
        catch
        {
            return null;
        }
    }

    public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var machineId = MachineId.Get();
        // The identifier is 64 hex characters, so the 12-character slice is always in range and
        // only that prefix reaches the log.
        _logger.LogInformation("Activating license for {App} on machine {MachineId}",
            _config.AppName, machineId[..12] + "...");

        try
        {
            var request = new
            {
                licenseKey,
                machineId,
                appVersion = _config.CurrentVersion,
                machineName = Environment.MachineName,
                platform = PlatformHelper.GetPlatform(_config),
            };

            var response = await _http.PostAsJsonAsync("api/v1/license/activate", request, ct);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<ActivationResponse>(cancellationToken: ct);
                // A success reply without a token skips this block and reaches the switch, which
                // reports it as ServerError with the status code, for example "Server returned
                // 200".
                if (result?.Token != null)
                {
                    TokenStorage.Save(_tokenPath, result.Token);
                    SaveLicenseKey(licenseKey);
                    _logger.LogInformation("License activated successfully");
                    return new ActivationResult(ActivationStatus.Success);
                }
            }

            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => new ActivationResult(ActivationStatus.KeyNotFound, "License key not found"),
                System.Net.HttpStatusCode.Forbidden => new ActivationResult(ActivationStatus.KeyRevoked, "License key has been revoked"),
                System.Net.HttpStatusCode.Conflict => new ActivationResult(ActivationStatus.AlreadyAtMaxSeats, "All seats are in use"),
                _ => new ActivationResult(ActivationStatus.ServerError, $"Server returned {(int)response.StatusCode}"),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, so timeouts and cancellation
            // through ct are both reported as NetworkError rather than thrown.
            _logger.LogWarning(ex, "Network error during activation");
            return new ActivationResult(ActivationStatus.NetworkError, ex.Message);
        }
    }

    /// <summary>
    /// Online validation runs only when a key file exists; without one, a stored token goes
    /// straight to the offline check.
    /// </summary>
    public async Task<LicenseResult> ValidateAsync(CancellationToken ct = default)
    {
        // Try to get license key from file first, then fall back to token
        var licenseKey = GetStoredLicenseKey();
        // Null when the file is missing or its decryption fails, for example when the token was
        // written under a different machine identifier.
        var storedToken = TokenStorage.Load(_tokenPath);

        if (licenseKey == null && storedToken == null)
        {
            _logger.LogDebug("No stored license key or token");
            return LicenseResult.Invalid();
        }

        // Try online validation with license key
        if (licenseKey != null)
        {
            try
            {
                var machineId = MachineId.Get();
                var request = new
                {
                    licenseKey,
                    machineId,
                    appVersion = _config.CurrentVersion,
                };

                var response = await _http.PostAsJsonAsync("api/v1/license/validate", request, ct);

                // Any status other than success or 401, and a success reply with no token, fall
                // through to the offline fallback below.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ValidationResponse>(cancellationToken: ct);
                    if (result?.Token != null)
                    {
                        TokenStorage.Save(_tokenPath, result.Token);
                        _logger.LogDebug("License validated online, token refreshed");
                        // Passing isOffline false skips the grace-period check, so a fresh online
                        // reply reports the full configured grace days.
                        return ParseTokenClaims(result.Token, isOffline: false);
                    }
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    _logger.LogWarning("License revoked or invalid (server returned 401)");
                    // Only 401 deletes the stored token; the key file is kept.
                    TokenStorage.Delete(_tokenPath);
                    return LicenseResult.Invalid();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Swallowing the error lets the stored token be tried offline.
                _logger.LogDebug("Online validation failed, falling back to offline: {Error}", ex.Message);
            }
        }

        // Offline fallback using stored token
        if (storedToken != null)
            return ValidateOffline(storedToken);

        return LicenseResult.Invalid();
    }

    /// <summary>
    /// Without a readable token nothing is sent and the key file is left in place. The server reply
    /// status is not inspected, and any exception from the request is logged, so local cleanup
    /// always follows a loaded token.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var token = TokenStorage.Load(_tokenPath);
        if (token == null)
            return;

        try
        {
            var machineId = MachineId.Get();
            var request = new { token, machineId };
            await _http.PostAsJsonAsync("api/v1/license/deactivate", request, ct);
            _logger.LogInformation("License deactivated on server");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to deactivate on server (continuing with local cleanup)");
        }

        TokenStorage.Delete(_tokenPath);
        if (File.Exists(_keyPath))
            File.Delete(_keyPath);
        _logger.LogInformation("Local license data cleared");
    }

    /// <summary>
    /// The token is accepted offline only when its Ed25519 signature checks out; VerifyJwt then
    /// hands back the decoded payload JSON.
    /// </summary>
    private LicenseResult ValidateOffline(string token)
    {
        // Verify Ed25519 signature if we have the public key
        if (_verifier.IsConfigured)
        {
            var claimsJson = _verifier.VerifyJwt(token);
            if (claimsJson == null)
            {
                _logger.LogWarning("Offline token signature verification failed");
                return LicenseResult.Invalid();
            }

            return ParseClaimsJson(claimsJson, isOffline: true);
        }

        // No public key — the token cannot be verified offline, so it is not accepted
        _logger.LogWarning("No public key configured, offline token cannot be verified");
        return LicenseResult.Invalid();
    }

    /// <summary>
    /// Decodes only the middle (payload) segment of a three-part token; any malformed segment
    /// throws and is turned into Invalid.
    /// </summary>
    private LicenseResult ParseTokenClaims(string jwt, bool isOffline)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3)
                return LicenseResult.Invalid();

            var payloadBytes = Base64UrlDecode(parts[1]);
            var claimsJson = Encoding.UTF8.GetString(payloadBytes);
            return ParseClaimsJson(claimsJson, isOffline);
        }
        catch
        {
            return LicenseResult.Invalid();
        }
    }

    /// <summary>
    /// Checks run in order: machine, expiry, then grace; the first failure returns Invalid.
    /// </summary>
    private LicenseResult ParseClaimsJson(string json, bool isOffline)
    {
        try
        {
            var claims = JsonSerializer.Deserialize<TokenClaims>(json);
            if (claims == null)
                return LicenseResult.Invalid();

            // Validate machine ID
            if (!string.IsNullOrEmpty(claims.MachineId) &&
                !string.Equals(claims.MachineId, MachineId.Get(), StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Token machine ID mismatch");
                return LicenseResult.Invalid();
            }

            // Check expiration
            DateTime? expiresAt = null;
            // Exp is Unix seconds; 0, which is also the value when the claim is absent, means no
            // expiry. An Exp of 1700000000 becomes 14 November 2023 22:13:20 UTC.
            if (claims.Exp > 0)
            {
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(claims.Exp).UtcDateTime;
                if (expiresAt < DateTime.UtcNow)
                {
                    _logger.LogWarning("Token expired at {ExpiresAt}", expiresAt);
                    return LicenseResult.Invalid();
                }
            }

            // Check grace period
            int graceDaysRemaining = _config.GracePeriodDays;
            bool graceExpired = false;

            // With GracePeriodDays 7, a last online validation 3.6 days ago gives 7 − 3 = 4 days
            // remaining, while 7.5 days exceeds 7 and returns Invalid with graceExpired. Exactly
            // 7.0 days is still valid with 0 remaining.
            if (isOffline && claims.LastOnlineValidation > 0)
            {
                var lastOnline = DateTimeOffset.FromUnixTimeSeconds(claims.LastOnlineValidation).UtcDateTime;
                var daysSinceOnline = (DateTime.UtcNow - lastOnline).TotalDays;
                graceDaysRemaining = Math.Max(0, _config.GracePeriodDays - (int)daysSinceOnline);

                if (daysSinceOnline > _config.GracePeriodDays)
                {
                    _logger.LogWarning("Grace period expired ({Days} days since last online validation)",
                        (int)daysSinceOnline);
                    graceExpired = true;
                    return LicenseResult.Invalid(graceExpired: true);
                }
            }

            // Missing claims fall back to tier "starter", no features and an empty customer ID; a
            // missing seats or maxEmployees claim reads as 0.
            return new LicenseResult
            {
                Valid = true,
                IsOffline = isOffline,
                GraceExpired = graceExpired,
                GraceDaysRemaining = graceDaysRemaining,
                Tier = claims.Tier ?? "starter",
                Features = claims.Features ?? [],
                Seats = claims.Seats,
                MaxEmployees = claims.MaxEmployees,
                ExpiresAt = expiresAt,
                CustomerID = claims.Sub ?? "",
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse token claims");
            return LicenseResult.Invalid();
        }
    }

    /// <summary>
    /// Creates the data directory first so activation works on a fresh install.
    /// </summary>
    private void SaveLicenseKey(string licenseKey)
    {
        var dir = Path.GetDirectoryName(_keyPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(_keyPath, licenseKey);
    }

    /// <summary>
    /// Restores the standard alphabet and padding; a 3-character segment such as "abc" gains one
    /// "=". A length with remainder 1 is not valid base64 and throws, which callers catch.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    private sealed class ActivationResponse
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }
    }

    private sealed class ValidationResponse
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }
    }

    /// <summary>
    /// Maps the JSON payload claims; Exp and LastOnlineValidation are Unix seconds and default to 0
    /// when absent, which disables their checks.
    /// </summary>
    private sealed class TokenClaims
    {
        [JsonPropertyName("sub")]
        public string? Sub { get; set; }

        [JsonPropertyName("exp")]
        public long Exp { get; set; }

        [JsonPropertyName("machineId")]
        public string? MachineId { get; set; }

        [JsonPropertyName("tier")]
        public string? Tier { get; set; }

        [JsonPropertyName("features")]
        public string[]? Features { get; set; }

        [JsonPropertyName("seats")]
        public int Seats { get; set; }

        [JsonPropertyName("maxEmployees")]
        public int MaxEmployees { get; set; }

        [JsonPropertyName("lastOnlineValidation")]
        public long LastOnlineValidation { get; set; }
    }
}
