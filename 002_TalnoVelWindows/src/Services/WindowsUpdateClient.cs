using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

/// <summary>Where updates come from: the feed, the hosts installers may be fetched from, and the feed's public key.</summary>
public static class UpdateFeedConfiguration
{
    public static Uri WindowsFeed { get; } = new("https://updates.talnovel.example/windows/latest.json");

    public static IReadOnlyList<string> AllowedDownloadHosts { get; } = ["downloads.talnovel.example"];

    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwGKW99Cfd0QQ6VnBmb1ji9z6kXrK
        1jgAEuMjLEsJuTndH09DJ7YDdoWlEgtGUR5HARRADr0H/A7KTCl+FExe/Q==
        -----END PUBLIC KEY-----
        """;
}

/// <summary>The version and build of the running program.</summary>
public sealed record WindowsInstalledVersion(Version Version, int Build)
{
    /// <summary>The assembly's version; its fourth part is the build.</summary>
    public static WindowsInstalledVersion Current(Assembly assembly)
    {
        var version = assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        return new(new Version(version.Major, version.Minor, Math.Max(0, version.Build)), Math.Max(0, version.Revision));
    }
}

/// <summary>
/// One release from the signed feed: what to download, its size and SHA-256, the notes, and the
/// signed envelope it was read from.
/// </summary>
public sealed record WindowsRelease(string AppVersion, int Build, string Sha256, long SizeBytes, string DownloadUrl, string Notes, string? SignedEnvelopeBase64)
{
    public bool IsNewerThan(WindowsInstalledVersion installed) =>
        Version.TryParse(AppVersion, out var version) && (version > installed.Version || version == installed.Version && Build > installed.Build);
}

/// <summary>
/// Reads the update feed and fetches installers. The feed is an envelope {payload, signature}:
/// the payload is the release's JSON, signed with ECDSA P-256 over SHA-256; a release is only
/// believed when the signature verifies with the configured public key. Installers come only
/// over HTTPS from the allowed hosts and must match the signed size and hash.
/// </summary>
public sealed class WindowsUpdateClient(HttpClient http, string publicKeyPem, IReadOnlyList<string> allowedDownloadHosts)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<WindowsRelease> LatestAsync(Uri feed, CancellationToken cancellationToken = default)
    {
        using var response = await http.GetAsync(feed, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"The update feed answered {(int)response.StatusCode}.", null, response.StatusCode);
        return VerifyManifest(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
    }

    public WindowsRelease VerifyManifest(byte[] envelope)
    {
        Envelope signed;
        byte[] payload, signature;
        try
        {
            signed = JsonSerializer.Deserialize<Envelope>(envelope, JsonOptions) ?? throw new InvalidDataException("The update manifest is empty.");
            payload = Convert.FromBase64String(signed.Payload);
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentNullException)
        {
            throw new InvalidDataException("The update manifest is not readable.", exception);
        }
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("The update manifest's signature does not match.");
        var manifest = JsonSerializer.Deserialize<Manifest>(payload, JsonOptions) ?? throw new InvalidDataException("The update manifest is empty.");
        if (string.IsNullOrWhiteSpace(manifest.AppVersion) || manifest.SizeBytes <= 0 || manifest.Sha256 is not { Length: 64 } || string.IsNullOrWhiteSpace(manifest.Url))
            throw new InvalidDataException("The update manifest is incomplete.");
        return new WindowsRelease(manifest.AppVersion, manifest.Build, manifest.Sha256.ToLowerInvariant(), manifest.SizeBytes, manifest.Url, manifest.Notes ?? "", Convert.ToBase64String(envelope));
    }

    /// <summary>Downloads the installer into the folder and returns its path once size and hash match.</summary>
    public async Task<string> DownloadAsync(WindowsRelease release, string directory, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || !allowedDownloadHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("The update is offered from a host that is not allowed.");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, $"TalnoVel-{release.AppVersion}-{release.Build}-setup.exe");
        var partial = target + ".part";
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var file = File.Create(partial))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > release.SizeBytes) throw new InvalidDataException("The update is larger than its signed size.");
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(total * 100.0 / release.SizeBytes);
                }
            }
            await using (var check = File.OpenRead(partial))
            {
                if (check.Length != release.SizeBytes || Convert.ToHexStringLower(await SHA256.HashDataAsync(check, cancellationToken).ConfigureAwait(false)) != release.Sha256)
                    throw new InvalidDataException("The downloaded update failed its integrity check.");
            }
            File.Move(partial, target, overwrite: true);
            return target;
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    private sealed record Envelope(string Payload, string Signature);

    private sealed record Manifest(string AppVersion, int Build, string Sha256, long SizeBytes, string Url, string? Notes);
}
