// Stand-in for the update feed, the download host and the diagnostics service. At start it makes
// an installer file and signs a release manifest for it with the feed's private key (the program
// holds only the public half); diagnostics uploads are kept in diagnostics.jsonl.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ProviderStandIn;

public static class UpdateRoutes
{
    private const string FeedHost = "updates.talnovel.example", DownloadHost = "downloads.talnovel.example", DiagnosticsHost = "diagnostics.talnovel.example";
    public const string ReleaseVersion = "1.1.0";
    public const int ReleaseBuild = 7;

    private const string FeedPrivateKeyPem = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgc7jl0YtYrGPVs6Vi
        J9UQ3t1ay5exFhUnjD4q5eUka4ChRANCAATAYpb30J93RBDpWcGZvWOL3PqResrW
        OAAS4yMsSwm5Od0fT0MntgN2haUSC0ZRHkcBFEAOvQf8DspMKX4UTF79
        -----END PRIVATE KEY-----
        """;

    public static void Map(WebApplication app, StandInState state)
    {
        var installerName = $"TalnoVel-{ReleaseVersion}-setup.exe";
        var installer = Encoding.UTF8.GetBytes($"TalnoVel {ReleaseVersion} build {ReleaseBuild} installer stand-in, made {DateTimeOffset.UtcNow:O}\n" + new string('#', 4096));
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            appVersion = ReleaseVersion, build = ReleaseBuild, sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)), sizeBytes = installer.LongLength,
            url = $"https://{DownloadHost}/windows/{installerName}", notes = "Stand-in release served on this machine.",
        });
        using var key = ECDsa.Create();
        key.ImportFromPem(FeedPrivateKeyPem);
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)) });

        app.MapGet("/windows/latest.json", () => Results.Bytes(envelope, "application/json")).RequireHost(FeedHost);
        app.MapGet("/windows/{name}", (string name) => name == installerName ? Results.Bytes(installer, "application/octet-stream") : Results.NotFound()).RequireHost(DownloadHost);
        app.MapPost("/v1/events", async (HttpRequest request) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)) return Results.Unauthorized();
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            using (JsonDocument.Parse(body)) { }
            await File.AppendAllTextAsync(Path.Combine(state.DataDirectory, "diagnostics.jsonl"), body.ReplaceLineEndings(" ") + "\n");
            return Results.Accepted();
        }).RequireHost(DiagnosticsHost);
    }
}
