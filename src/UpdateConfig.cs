namespace Quaverix.UpdateClient;

public interface IUpdateConfig
{
    string ServerBaseUrl { get; }
    string? PublicKeyPem { get; }
    string DataDirectory { get; }
    string AppName { get; }
    string AppVariant { get; }
    string Channel { get; }
    string CurrentVersion { get; }
    int GracePeriodDays { get; }
}

/// <summary>
/// Settings the app fills in the <c>configure</c> action of <c>AddQuaverixUpdateClient</c>.
/// </summary>
public class UpdateConfig : IUpdateConfig
{
    public string ServerBaseUrl { get; set; } = "";
    public string? PublicKeyPem { get; set; }
    public string DataDirectory { get; set; } = "";
    public string AppName { get; set; } = "";
    public string AppVariant { get; set; } = "";
    public string Channel { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public int GracePeriodDays { get; set; }
}
