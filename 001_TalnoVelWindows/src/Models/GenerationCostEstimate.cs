namespace TalnoVel.Windows.Models;

/// <summary>
/// IsMinimum marks Total as a lower bound rather than an exact figure.
/// </summary>
public sealed record GenerationCostEstimate(double UnitPrice, double Total, string Currency, string Unit, bool UsesLivePricing, bool IsMinimum = false);
