namespace TalnoVel.Windows.Services;

/// <summary>
/// Service for trimming media files.
/// </summary>
public interface IMediaTrimService
{
    /// <summary>
    /// Exports a trimmed range of a media file.
    /// </summary>
    Task<TrimExportResult> ExportAsync(
        TrimExportRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensures a video file has a frame rate within the given limits.
    /// </summary>
    /// <param name="sourcePath">Path to the source video file.</param>
    /// <param name="minimumFrameRate">Minimum allowed frame rate (default 24).</param>
    /// <param name="maximumFrameRate">Maximum allowed frame rate (default 60).</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<VideoCompatibilityResult> EnsureCompatibleVideoAsync(
        string sourcePath,
        double minimumFrameRate = 24.0,
        double maximumFrameRate = 60.0,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The range of a source file to export, and the source's full length for checking the range.
/// </summary>
public sealed record TrimExportRequest(string SourcePath, TimeSpan Start, TimeSpan End, bool IsVideo, TimeSpan SourceDuration);
