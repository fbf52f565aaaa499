using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Quaverix.UpdateClient.Models;

namespace Quaverix.UpdateClient.Tests;

public class LicenseServiceTests
{
    // A token whose signature is not valid under any key: {"alg":"EdDSA"}.{"sub":"test"}.AAAA
    private const string UnsignedToken = "eyJhbGciOiJFZERTQSJ9.eyJzdWIiOiJ0ZXN0In0.AAAA";

    private static void Store(FakeServer server)
    {
        TokenStorage.Save(Path.Combine(server.DataDirectory, "license.dat"), UnsignedToken);
        File.WriteAllText(Path.Combine(server.DataDirectory, "license.key"), "SOME-KEY");
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, ActivationStatus.KeyNotFound)]
    [InlineData(HttpStatusCode.Forbidden, ActivationStatus.KeyRevoked)]
    [InlineData(HttpStatusCode.Conflict, ActivationStatus.AlreadyAtMaxSeats)]
    [InlineData(HttpStatusCode.InternalServerError, ActivationStatus.ServerError)]
    public async Task Refused_activation_maps_status_and_stores_nothing(HttpStatusCode answer, ActivationStatus expected)
    {
        using var server = new FakeServer(answer);
        var license = server.Services().GetRequiredService<ILicenseService>();

        var result = await license.ActivateAsync("SOME-KEY");

        Assert.Equal(expected, result.Status);
        Assert.False(license.HasStoredToken());
        Assert.Null(license.GetStoredLicenseKey());
    }

    [Fact]
    public async Task Activation_against_unreachable_server_is_a_network_error()
    {
        using var server = FakeServer.Unreachable();
        var license = server.Services().GetRequiredService<ILicenseService>();

        Assert.Equal(ActivationStatus.NetworkError, (await license.ActivateAsync("SOME-KEY")).Status);
    }

    [Fact]
    public async Task Validation_fails_with_nothing_stored_and_when_server_rejects_key()
    {
        using var server = new FakeServer(HttpStatusCode.Unauthorized);
        var license = server.Services().GetRequiredService<ILicenseService>();
        Assert.False((await license.ValidateAsync()).Valid);
        Assert.Empty(server.Bodies);

        Store(server);
        Assert.False((await license.ValidateAsync()).Valid);
        Assert.False(license.HasStoredToken());
    }

    [Theory]
    [InlineData(null)]
    [InlineData(StorageAndSignatureTests.PublicKeyPem)]
    public async Task Offline_validation_rejects_unsigned_token(string? publicKeyPem)
    {
        using var server = FakeServer.Unreachable();
        Store(server);
        var license = server.Services(publicKeyPem).GetRequiredService<ILicenseService>();

        Assert.False((await license.ValidateAsync()).Valid);
        Assert.Single(server.Bodies);
    }

    [Fact]
    public async Task Deactivation_tells_server_and_clears_local_data_though_refused()
    {
        using var server = new FakeServer(HttpStatusCode.Unauthorized);
        Store(server);
        var license = server.Services().GetRequiredService<ILicenseService>();

        await license.DeactivateAsync();

        Assert.Contains("/api/v1/license/deactivate", server.Bodies[0]);
        Assert.Contains(UnsignedToken, server.Bodies[0]);
        Assert.Contains(MachineId.Get(), server.Bodies[0]);
        Assert.False(license.HasStoredToken());
        Assert.Null(license.GetStoredLicenseKey());
    }
}
