using Quaverix.UpdateClient.Models;

namespace Quaverix.UpdateClient;

/// <summary>
/// What the app reads of the latest background update check.
/// </summary>
public interface IUpdateStatusProvider
{
    UpdateInfo? AvailableUpdate { get; }
    event EventHandler? StatusChanged;
}

public class UpdateStatusProvider : IUpdateStatusProvider
{
    public UpdateInfo? AvailableUpdate { get; private set; }
    public event EventHandler? StatusChanged;

    public void Report(UpdateInfo? update)
    {
        AvailableUpdate = update;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
