/*
 * Immutable device descriptor: an identifier, where that identifier came from, and a display name.
 */
namespace TalnoVel.Windows.Models;

public sealed record DeviceIdentity(
    string DeviceId,
    string Source,
    string DeviceName);
