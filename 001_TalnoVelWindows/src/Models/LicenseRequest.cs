/*
 * Immutable request body whose five string fields serialize under snake_case JSON names through
 * System.Text.Json, pairing the license key and app version with device details.
 */
using System.Text.Json.Serialization;

namespace TalnoVel.Windows.Models;

public sealed record LicenseRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("device_id_source")] string DeviceIdSource);
