namespace TalnoVel.Windows.Services;

/// <summary>
/// The outcome of importing a user-selected media file: either a stored path or a user-facing
/// error.
/// </summary>
public sealed record MediaImportResult(bool IsSuccess, string? StoredPath, string? Error)
{
    /// <summary>
    /// Exactly one of StoredPath and Error is non-null, as set by these factories.
    /// </summary>
    public static MediaImportResult Success(string storedPath) => new(true, storedPath, null);
    public static MediaImportResult Failure(string error) => new(false, null, error);
}
