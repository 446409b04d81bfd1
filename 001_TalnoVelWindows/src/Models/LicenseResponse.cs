/*
 * Deserialized license server reply. JsonRequired makes deserialization fail when "active" is
 * absent, while every other field may be missing. ToActivation turns an active reply into a
 * LicenseActivation and fills in defaults; otherwise it throws LicenseException.
 */
using System.Text.Json.Serialization;

namespace TalnoVel.Windows.Models;

public sealed record LicenseResponse(
    [property: JsonPropertyName("active"), JsonRequired] bool Active,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("license_key")] string? LicenseKey,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("expires_at")] string? ExpiresAt,
    [property: JsonPropertyName("features")] IReadOnlyList<string>? Features,
    [property: JsonPropertyName("max_devices")] int? MaxDevices,
    [property: JsonPropertyName("activated_devices")] int? ActivatedDevices,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("signed_token")] string? SignedToken)
{
    public LicenseActivation ToActivation(string fallbackLicenseKey)
    {
        // An inactive reply throws with the server's message, else its reason, else a generic
        // text, and no status code is attached.
        if (!Active)
        {
            throw new LicenseException(Message ?? Reason ?? "License is not active.");
        }

        // The signed token takes precedence over the plain one, and a whitespace-only token counts
        // as missing.
        string? token = SignedToken ?? Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new LicenseException("License server returned no activation token.");
        }

        // Missing fields fall back to the caller's key, plan "pro", no features and one device
        // each.
        return new LicenseActivation(
            LicenseKey: LicenseKey ?? fallbackLicenseKey,
            Plan: Plan ?? "pro",
            ExpiresAt: ExpiresAt,
            Features: Features ?? [],
            MaxDevices: MaxDevices ?? 1,
            ActivatedDevices: ActivatedDevices ?? 1,
            Token: token,
            TokenVersion: SignedToken is null ? 1 : 2,
            ValidatedAt: DateTimeOffset.UtcNow);
    }
}
