/*
 * Declares cancellable, asynchronous desktop shell operations for clipboard text, files,
 * directories and URIs.
 */
namespace TalnoVel.Windows.Services;

/// <summary>
/// Desktop system integration (clipboard, file opening, etc.)
/// </summary>
public interface IDesktopIntegration
{
    Task CopyTextAsync(string text, CancellationToken cancellationToken = default);
    Task OpenFileAsync(string path, CancellationToken cancellationToken = default);
    Task OpenDirectoryAsync(string path, CancellationToken cancellationToken = default);
    Task RevealFileAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a Uri rather than a string, so callers must build a Uri before making the call.
    /// </summary>
    Task OpenUriAsync(Uri uri, CancellationToken cancellationToken = default);
}
