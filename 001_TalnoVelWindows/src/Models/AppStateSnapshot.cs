namespace TalnoVel.Windows.Models;

/// <summary>
/// Represents the persisted representation of the application's complete state.
/// </summary>
public sealed class AppStateSnapshot
{
    /// <summary>
    /// Saved files carry the version they were written with; raise this when the persisted shape
    /// changes.
    /// </summary>
    public const int CurrentSchemaVersion = 9;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public AppSettings Settings { get; set; } = new();
    public List<GenerationRecord> Gallery { get; set; } = [];
    public List<PromptTemplate> PromptTemplates { get; set; } = [];
}

/// <summary>
/// IsNew marks a fresh state with nothing loaded; RecoveryWarning carries text when loading needed
/// recovery.
/// </summary>
public sealed record AppStateLoadResult(AppStateSnapshot State, bool IsNew, string? RecoveryWarning);
