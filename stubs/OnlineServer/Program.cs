// Stand-in for the vendor's online licence and update server, so that the library's calls can be
// tried here. As a licence server's stand-in it refuses every licence call (401) and knows no key;
// the update check does real work over the releases file.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var releasesPath = app.Configuration["Releases"] ?? Path.Combine(app.Environment.ContentRootPath, "releases.json");

app.MapPost("api/v1/license/activate", () => Results.Unauthorized());
app.MapPost("api/v1/license/validate", () => Results.Unauthorized());
app.MapPost("api/v1/license/deactivate", () => Results.Unauthorized());

app.MapPost("api/v1/updates/check", async (UpdateCheck check) =>
{
    if (!Version.TryParse(check.CurrentVersion, out var current))
        return Results.BadRequest();

    var releases = JsonSerializer.Deserialize<Release[]>(
        await File.ReadAllTextAsync(releasesPath), JsonSerializerOptions.Web) ?? [];
    var newest = releases
        .Where(r => r.Channel == check.Channel && r.Platform == check.Platform && Version.Parse(r.Version) > current)
        .MaxBy(r => Version.Parse(r.Version));

    return newest == null ? Results.NoContent() : Results.Ok(new { newest.Version, newest.DownloadUrl });
});

app.Run();

record UpdateCheck(string? CurrentVersion, string? Platform, string? Channel);

record Release(string Channel, string Platform, string Version, string DownloadUrl);
