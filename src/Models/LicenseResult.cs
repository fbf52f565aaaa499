namespace Quaverix.UpdateClient.Models;

public sealed record LicenseResult
{
    public bool Valid { get; init; }
    public bool IsOffline { get; init; }
    public bool GraceExpired { get; init; }
    public int GraceDaysRemaining { get; init; }
    public string Tier { get; init; } = "";
    public string[] Features { get; init; } = [];
    public int Seats { get; init; }
    public int MaxEmployees { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public string CustomerID { get; init; } = "";

    public static LicenseResult Invalid(bool graceExpired = false) => new() { GraceExpired = graceExpired };
}
