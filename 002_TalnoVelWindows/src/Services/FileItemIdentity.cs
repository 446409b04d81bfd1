/*
 * Matches a gallery card to a provider output by remote URL or by local file path.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>Whether a gallery card already holds a given provider output.</summary>
public static class FileItemIdentity
{
    /// <summary>
    /// Either match suffices. Remote URLs compare exactly, and only when the output has one; local
    /// paths compare as full paths, ignoring case.
    /// </summary>
    public static bool Belongs(GalleryItemViewModel item, MaterializedImage image) =>
        !string.IsNullOrWhiteSpace(image.RemoteUrl) && string.Equals(item.Record.RemoteUrl, image.RemoteUrl, StringComparison.Ordinal)
        || item.Record.LocalPath is { } local && string.Equals(Path.GetFullPath(local), Path.GetFullPath(image.LocalPath), StringComparison.OrdinalIgnoreCase);
}
