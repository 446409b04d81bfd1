using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Where older reference copies go when they move into the References folder, and which file
/// names mark a file the program itself stored.
/// </summary>
public static class ReferenceStore
{
    public static IReadOnlyList<string> ReferenceImportPrefixes { get; } = ["reference-", "audio-reference-", "trim-", "normalized-"];

    public static string LegacyPath(string path) => Path.GetFullPath(path);

    /// <summary>The copy's place in the References folder; a second copy of the same name gets "-2".</summary>
    public static string StoredCopyPath(string referenceDirectory, string legacyPath, int suffixIndex = 1) =>
        Path.Combine(referenceDirectory, suffixIndex <= 1
            ? Path.GetFileName(legacyPath)
            : $"{Path.GetFileNameWithoutExtension(legacyPath)}-{suffixIndex}{Path.GetExtension(legacyPath)}");
}

/// <summary>
/// Favourite references in one JSON file: whole records, matched by their full local path.
/// Writes replace the file through a temporary copy.
/// </summary>
public sealed class ReferenceFavoriteStore(string path)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The favourites whose file still exists; an unreadable store reads as empty.</summary>
    public IReadOnlyList<GenerationRecord> Read() =>
        ReadAll().Where(record => record.LocalPath is { } local && File.Exists(local)).ToArray();

    public void SetFavorite(GenerationRecord record, bool favorite)
    {
        var key = record.LocalPath is { } local ? Path.GetFullPath(local) : null;
        var records = ReadAll().Where(existing => existing.Id != record.Id
            && !(key is not null && existing.LocalPath is { } other && string.Equals(Path.GetFullPath(other), key, StringComparison.OrdinalIgnoreCase))).ToList();
        if (favorite) records.Insert(0, record.Snapshot());
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(records, JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private List<GenerationRecord> ReadAll()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<List<GenerationRecord>>(File.ReadAllText(path), JsonOptions) ?? [] : [];
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}

/// <summary>
/// Finds media the user worked with recently that the gallery doesn't list: files in the managed
/// media folder, the editor bridge and frames folders and the References folder, newest first.
/// </summary>
public static class RecentReferenceDiscovery
{
    private const int Limit = 60;
    private static readonly TimeSpan Window = TimeSpan.FromDays(14);

    public static IReadOnlyList<GenerationRecord> Scan(string mediaDirectory, string bridgeDirectory, string? framesDirectory,
        IReadOnlySet<string> knownPaths, CancellationToken cancellationToken, string? referenceDirectory = null)
    {
        var since = DateTime.UtcNow - Window;
        var found = new List<(FileInfo File, string Kind)>();
        foreach (var directory in new[] { mediaDirectory, bridgeDirectory, framesDirectory, referenceDirectory }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory)) continue;
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (file.Name.StartsWith('.') || file.LastWriteTimeUtc < since || knownPaths.Contains(file.FullName)) continue;
                if (FileSystemMediaLibrary.ReferenceKind(file.Extension.ToLowerInvariant()) is { } kind) found.Add((file, kind));
            }
        }
        return found.OrderByDescending(item => item.File.LastWriteTimeUtc).Take(Limit).Select(item => new GenerationRecord
        {
            Id = "recent-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(item.File.FullName)))[..16].ToLowerInvariant(),
            MediaType = item.Kind,
            LocalPath = item.File.FullName,
            Model = "Reference",
            IsInputAsset = true,
            CreatedAt = new DateTimeOffset(item.File.LastWriteTimeUtc, TimeSpan.Zero),
        }).ToArray();
    }
}
