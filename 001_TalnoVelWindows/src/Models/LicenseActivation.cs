/*
 * Immutable record of a validated license activation, including its token, token version and
 * validation time, and a masked form of the key for display.
 */
namespace TalnoVel.Windows.Models;

public sealed record LicenseActivation(
    string LicenseKey,
    string Plan,
    string? ExpiresAt,
    IReadOnlyList<string>? Features,
    int MaxDevices,
    int ActivatedDevices,
    string Token,
    int TokenVersion,
    DateTimeOffset ValidatedAt)
{
    public string MaskedKey
    {
        get
        {
            // Keys with five or more dash-separated parts keep the first two and last groups, so
            // "AAAA-BBBB-CCCC-DDDD-EEEE" becomes "AAAA-BBBB-••••-••••-EEEE"; shorter keys are
            // returned unmasked.
            string[] parts = LicenseKey.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 5)
            {
                return $"{parts[0]}-{parts[1]}-••••-••••-{parts[^1]}";
            }

            return LicenseKey;
        }
    }
}
