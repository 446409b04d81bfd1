/*
 * Checks an offline licence token made of three base64url segments (header, payload, signature)
 * joined by dots. The header and payload are parsed as JSON and must match the expected algorithm,
 * type, issuer, licence key and device, with a token version of at least 2. Only then is the ECDSA
 * signature over the first two segments checked against the stored public key, and last the dates
 * are compared with the given or current time. Malformed JSON, base64 or key data makes Verify
 * return false instead of throwing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Verifies the signed PC-LICENSE envelope used for offline licence checks.
/// </summary>
public sealed class LicenseTokenVerifier
{
    /// <summary>
    /// DER SubjectPublicKeyInfo of the verification key, base64-encoded; the constructor decodes it
    /// once.
    /// </summary>
    public const string ProductionPublicKeyDerBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEl94wjei9fJhnyn7CR7vNUlVufwG9uVQqo6AzSfVV3ypK/u/U3yvdfHtwjTUrAnrKb0677ex7EbpyvG5mjtI5ew==";
    private readonly byte[] _publicKeyDer;
    private readonly string _issuer;

    /// <summary>
    /// A malformed key string throws FormatException here at construction rather than inside
    /// Verify.
    /// </summary>
    public LicenseTokenVerifier(string publicKeyDerBase64 = ProductionPublicKeyDerBase64, string issuer = "api.licensing.example")
    {
        _publicKeyDer = Convert.FromBase64String(publicKeyDerBase64);
        _issuer = issuer;
    }

    public bool Verify(string token, string expectedLicenseKey, string expectedDeviceId, DateTimeOffset? now = null)
    {
        var parts = token.Split('.');
        // Exactly three segments are required, and each must decode before any JSON is parsed.
        if (parts.Length != 3 || !TryDecode(parts[0], out var headerBytes) || !TryDecode(parts[1], out var payloadBytes) || !TryDecode(parts[2], out var signature))
            return false;
        try
        {
            var header = JsonSerializer.Deserialize<SignedLicenseHeader>(headerBytes);
            var payload = JsonSerializer.Deserialize<SignedLicensePayload>(payloadBytes);
            // The licence key is compared ignoring case, while the issuer and device ID must match
            // exactly.
            if (header is null || header.Algorithm != "ES256" || header.Type != "PC-LICENSE" || payload is null ||
                payload.Issuer != _issuer || !string.Equals(payload.LicenseKey, expectedLicenseKey, StringComparison.OrdinalIgnoreCase) ||
                payload.DeviceId != expectedDeviceId || payload.TokenVersion < 2)
                return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(_publicKeyDer, out _);
            // The signature covers the header and payload segments exactly as received, not
            // re-serialised JSON, so any change to their text invalidates it.
            var signedData = System.Text.Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");
            // The signature must be a DER ASN.1 sequence, not the fixed-length r||s pair used by
            // JWS ES256.
            if (!ecdsa.VerifyData(signedData, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return false;
            var current = now ?? DateTimeOffset.UtcNow;
            // The licence expiry is a date that holds through the end of that day in UTC, and a
            // missing expires_at means no expiry. The offline deadline is a full timestamp that
            // must lie strictly after the current time, so the token stops working at that exact
            // instant.
            return (payload.ExpiresAt is null || !DateOnly.TryParse(payload.ExpiresAt, out var expiry) || expiry.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc) >= current.UtcDateTime) &&
                DateTimeOffset.TryParse(payload.OfflineValidUntil, out var offlineExpiry) && offlineExpiry > current;
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static bool TryDecode(string value, out byte[] result)
    {
        // Converts base64url to standard base64 and restores padding. A 6-character segment gets
        // (4 - 2) % 4 = 2 '=' characters, and an 8-character segment gets none.
        var base64 = value.Replace('-', '+').Replace('_', '/');
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        try { result = Convert.FromBase64String(base64); return true; }
        catch (FormatException) { result = []; return false; }
    }

    private sealed record SignedLicenseHeader([property: System.Text.Json.Serialization.JsonPropertyName("alg")] string Algorithm, [property: System.Text.Json.Serialization.JsonPropertyName("typ")] string Type);
    private sealed record SignedLicensePayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("iss")] string Issuer,
        [property: System.Text.Json.Serialization.JsonPropertyName("license_key")] string LicenseKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("device_id")] string DeviceId,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("offline_valid_until")] string OfflineValidUntil,
        [property: System.Text.Json.Serialization.JsonPropertyName("token_version")] int TokenVersion);
}
