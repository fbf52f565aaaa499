using Quaverix.UpdateClient.Models;

namespace Quaverix.UpdateClient;

public interface ILicenseService
{
    bool HasStoredToken();
    string? GetStoredLicenseKey();
    Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken ct = default);
    Task<LicenseResult> ValidateAsync(CancellationToken ct = default);
    Task DeactivateAsync(CancellationToken ct = default);
}
