using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TalnoVel.Windows.Services;

/// <summary>One generation's diagnostic report, its texts already sanitized by the caller.</summary>
public sealed record DiagnosticsEvent(string AppVersion, string DeviceId, string License, string Category, string Severity, string MediaType,
    string Model, string Endpoint, string Outcome, string? Prompt, string? CompiledPrompt, string? Error, double? ElapsedSeconds,
    string? Summary, string OperatingSystem);

/// <summary>Sends diagnostic reports to the diagnostics service, authenticated by the licence token.</summary>
public sealed class DiagnosticsClient(HttpClient http)
{
    private static readonly Uri Endpoint = new("https://diagnostics.talnovel.example/v1/events");

    public async Task SendAsync(DiagnosticsEvent diagnostic, string licenseToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = JsonContent.Create(diagnostic) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseToken);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}
