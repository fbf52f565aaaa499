namespace Quaverix.UpdateClient.Models;

public enum ActivationStatus
{
    Success,
    KeyNotFound,
    KeyRevoked,
    AlreadyAtMaxSeats,
    ServerError,
    NetworkError,
}

public sealed record ActivationResult(ActivationStatus Status, string? Message = null);
