namespace TalnoVel.Windows.Services;

/// <param name="UnitUSD">Rate per unit of usage.</param>
/// <param name="TotalUSD">The charge for the request being configured when the form supplies a
/// usage duration; null while only the per-unit rate is known.</param>
public sealed record FalConfigurationQuote(double UnitUSD, double? TotalUSD, string Unit = "second");
