/*
 * Exercises account services against canned HTTP answers from StubHttp: LicenseManager's licence
 * check, FalUsageService's report fetching with its file cache and error states, and
 * DiagnosticsPrivacy's text sanitising. Secrets returns whichever keys a test supplies. Each test
 * works in its own new temporary directory, so caches and device identity never carry over between
 * tests.
 */
using System.Net;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

public class AccountServiceTests
{
    private sealed class Secrets(string? license = null, string? fal = null) : ISecretProvider
    {
        public string? GetFalApiKey() => fal;
        public string? GetLicenseKey() => license;
    }

    /// <summary>
    /// Builds a LicenseManager over the given client, with an in-memory activation store and a
    /// device identity rooted in a fresh temporary directory; key is what the licence secret
    /// returns.
    /// </summary>
    private static LicenseManager Manager(HttpClient http, string? key) =>
        new(new LicenseClient(http, new Uri("https://license.test")), new VolatileActivationStore(), new LicenseTokenVerifier(),
            new Secrets(key), new DeviceIdentityProvider(new AppPaths(Directory.CreateTempSubdirectory().FullName)), "1.0.0");

    [Fact]
    public async Task RefusedLicenceStaysInactiveAndSaysWhy()
    {
        var gateway = new StubHttp(_ => (HttpStatusCode.Forbidden, """{"active":false,"message":"License key is not valid"}"""));
        // A 403 answer with active false must give an inactive result that carries the server's
        // message, after exactly one request to the validate path.
        var result = await Manager(gateway.Client(), "TV-TEST-KEY").CheckAsync();
        Assert.False(result.IsActive);
        Assert.Contains("License key is not valid", result.Message);
        Assert.Equal("/api/validate", gateway.Requests.Single().RequestUri!.AbsolutePath);

        // With no key stored, the message must be exactly "License key required".
        var noKey = await Manager(gateway.Client(), null).CheckAsync();
        Assert.Equal("License key required", noKey.Message);
    }

    [Fact]
    public async Task UsageReportIsBuiltFromTheUsageApiAndCached()
    {
        var api = new StubHttp(_ => (HttpStatusCode.OK, """
            {"has_more":false,"time_series":[{"bucket":"2026-12-13T00:00:00Z","results":[
              {"endpoint_id":"fal-ai/flux-2-pro/edit","request_count":2,"cost":0.5},
              {"endpoint_id":"fal-ai/minimax/speech-2.8-hd","request_count":1,"cost":0.25}]}]}
            """));
        var cache = Path.Combine(Directory.CreateTempSubdirectory().FullName, "usage.json");
        var service = new FalUsageService(api.Client(), new Secrets(fal: "fal-key"), cache, timezone: TimeZoneInfo.Utc);
        var start = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);
        // The one day holds 0.5 + 0.25 = 0.75; the costlier edit endpoint is expected as the first
        // line item.
        var report = await service.GetReportAsync(start, start.AddDays(1));
        Assert.Equal(0.75, report.TotalCost, 6);
        Assert.Equal("fal-ai/flux-2-pro/edit", report.LineItems[0].Endpoint);
        Assert.Equal("Key fal-key", api.Requests[0].Headers.Authorization!.ToString());

        // A new service over the same cache file gets the same range without a second request, so
        // the cache is kept in the file, not in the instance.
        await new FalUsageService(api.Client(), new Secrets(fal: "fal-key"), cache, timezone: TimeZoneInfo.Utc).GetReportAsync(start, start.AddDays(1));
        Assert.Single(api.Requests);
    }

    [Fact]
    public async Task UsageErrorsSayWhatFailed()
    {
        var api = new StubHttp(_ => (HttpStatusCode.Unauthorized, "{}"));
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "usage.json");
        var start = DateTimeOffset.UtcNow.AddDays(-1);
        // A 401 answer maps to AuthenticationFailed, and a missing usage key maps to MissingToken.
        var rejected = await Assert.ThrowsAsync<UsageServiceException>(() => new FalUsageService(api.Client(), new Secrets(fal: "k"), path).GetReportAsync(start, start.AddHours(2)));
        Assert.Equal(UsageServiceState.AuthenticationFailed, rejected.State);
        var missing = await Assert.ThrowsAsync<UsageServiceException>(() => new FalUsageService(api.Client(), new Secrets(), path).GetReportAsync(start, start.AddHours(2)));
        Assert.Equal(UsageServiceState.MissingToken, missing.State);
    }

    [Fact]
    public void DiagnosticsHideSecretsAndFolders()
    {
        // Each listed secret becomes [redacted], the null entry is skipped, a listed path shrinks
        // to its file name, and the tab becomes a space. A limit of 10 cuts a 50-character string
        // to 10.
        var text = DiagnosticsPrivacy.Sanitize("key TV-SECRET failed for /home/ann/Clips/shot.mp4\tnow", 60, ["TV-SECRET", null], ["/home/ann/Clips/shot.mp4"]);
        Assert.Equal("key [redacted] failed for shot.mp4 now", text);
        Assert.Equal(10, DiagnosticsPrivacy.Sanitize(new string('x', 50), 10, []).Length);
    }
}
