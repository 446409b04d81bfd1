namespace TalnoVel.Windows.Models;

/// <summary>
/// IsMinimum marks Total as a lower bound rather than an exact figure. ReferenceTokenNote says a
/// token-billed part could not be counted and is left out of Total.
/// </summary>
public sealed record GenerationCostEstimate(double UnitPrice, double Total, string Currency, string Unit, bool UsesLivePricing = false, bool IsMinimum = false, bool ReferenceTokenNote = false);
