using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Quaverix.UpdateClient.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Host_checks_for_updates_in_background_and_reports_them()
    {
        using var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new { version = "1.2.0", downloadUrl = "https://dl.test/1.2.0" }),
        });
        var builder = Host.CreateApplicationBuilder();
        server.Register(builder.Services);
        using var host = builder.Build();
        var status = host.Services.GetRequiredService<IUpdateStatusProvider>();
        var reported = new TaskCompletionSource();
        status.StatusChanged += (_, _) => reported.TrySetResult();

        await host.StartAsync();
        await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await host.StopAsync();

        Assert.Equal("1.2.0", status.AvailableUpdate?.Version);
        Assert.Equal("https://dl.test/1.2.0", status.AvailableUpdate?.DownloadUrl);
        Assert.Contains("/api/v1/updates/check", server.Bodies[0]);
        Assert.Contains("\"channel\":\"payroll-pro-stable\"", server.Bodies[0]);
    }

    [Fact]
    public async Task Up_to_date_gives_null_and_a_failing_server_throws()
    {
        using var upToDate = new FakeServer(HttpStatusCode.NoContent);
        using var failing = new FakeServer(HttpStatusCode.InternalServerError);

        Assert.Null(await upToDate.Services().GetRequiredService<IUpdateService>().CheckForUpdateAsync());
        await Assert.ThrowsAsync<HttpRequestException>(
            () => failing.Services().GetRequiredService<IUpdateService>().CheckForUpdateAsync());
    }
}
