using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace Quaverix.UpdateClient.Tests;

/// <summary>
/// Plays the online server in a test: answers each request with the given status (or throws, when
/// unreachable) and keeps the request bodies. Also gives each test its own data directory.
/// </summary>
public sealed class FakeServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

    public FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    public FakeServer(HttpStatusCode status) : this(_ => new HttpResponseMessage(status)) { }

    public static FakeServer Unreachable() => new(_ => throw new HttpRequestException("Connection refused"));

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("quaverix-test-").FullName;
    public List<string> Bodies { get; } = [];

    public void Register(IServiceCollection services, string? publicKeyPem = null)
    {
        services.AddLogging();
        services.AddQuaverixUpdateClient(config =>
        {
            config.ServerBaseUrl = "http://licensing.test/";
            config.DataDirectory = DataDirectory;
            config.PublicKeyPem = publicKeyPem;
            config.AppName = "Payroll";
            config.AppVariant = "Pro";
            config.Channel = "Stable";
            config.CurrentVersion = "1.0.0";
            config.GracePeriodDays = 7;
        });
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => this));
    }

    public ServiceProvider Services(string? publicKeyPem = null)
    {
        var services = new ServiceCollection();
        Register(services, publicKeyPem);
        return services.BuildServiceProvider();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Bodies.Add(request.RequestUri!.AbsolutePath + " " + await request.Content!.ReadAsStringAsync(ct));
        return _answer(request);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Directory.Exists(DataDirectory))
            Directory.Delete(DataDirectory, recursive: true);
    }
}
