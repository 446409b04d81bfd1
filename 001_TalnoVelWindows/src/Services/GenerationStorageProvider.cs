/*
 * Keeps the folder where generated media are saved and a recovery journal of generation tasks. The
 * provider holds a fixed default folder and an optional custom folder under a lock. It derives
 * media subfolders and the managed-path check from whichever folder is current. The journal merges
 * record snapshots into a JSON array file under a gate shared by the whole process.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class GenerationStorageProvider : IGenerationStorageProvider
{
    private readonly string _defaultDirectory;
    private string? _customDirectory;
    private readonly object _sync = new();

    public GenerationStorageProvider(string defaultDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultDirectory);
        // The default folder is stored as a full path and created at once. A blank argument throws
        // before this line.
        _defaultDirectory = Path.GetFullPath(defaultDirectory);
        Directory.CreateDirectory(_defaultDirectory);
    }

    public string DefaultDirectory => _defaultDirectory;

    public string CurrentDirectory
    {
        get
        {
            lock (_sync)
                return _customDirectory ?? _defaultDirectory;
        }
    }

    public string? CustomDirectory
    {
        get
        {
            lock (_sync)
                return _customDirectory;
        }
    }

    public void UseDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            lock (_sync)
                _customDirectory = null;
            Directory.CreateDirectory(_defaultDirectory);
            return;
        }

        var selected = Path.GetFullPath(directory.Trim());
        if (File.Exists(selected))
            throw new IOException("The selected generation storage path is a file, not a folder.");
        // Creating and probing come before the lock, so an unwritable folder makes VerifyWritable
        // throw and leaves the current choice unchanged.
        Directory.CreateDirectory(selected);
        VerifyWritable(selected);
        // Choosing the default folder itself stores null. This comparison ignores trailing
        // separators and, on Windows, letter case.
        lock (_sync)
            _customDirectory = PathsEqual(selected, _defaultDirectory) ? null : selected;
    }

    /// <summary>
    /// Kinds are trimmed and matched case-insensitively, so " Video " gives Videos and any unknown
    /// kind gives Media. The folder is not created here.
    /// </summary>
    public string GetMediaDirectory(string mediaKind) => Path.Combine(
        CurrentDirectory,
        mediaKind.Trim().ToLowerInvariant() switch { "image" => "Images", "video" => "Videos", "audio" => "Audio", _ => "Media" });

    public bool IsManagedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }

        // Files under the default folder stay managed after a custom folder is chosen. Paths that
        // GetFullPath rejects return false instead of throwing.
        return IsInside(fullPath, _defaultDirectory) || IsInside(fullPath, CurrentDirectory);
    }

    private static void VerifyWritable(string directory)
    {
        var probe = Path.Combine(directory, $".talnovel-write-test-{Guid.NewGuid():N}.tmp");
        try
        {
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
            stream.WriteByte(0);
            stream.Flush(true);
        }
        finally
        {
            // The probe is deleted even when the write throws, and the exception still reaches
            // UseDirectory.
            if (File.Exists(probe)) File.Delete(probe);
        }
    }

    private static bool IsInside(string candidate, string root)
    {
        // The appended separator keeps siblings out: with root C:\Gen, C:\Gen\a.png is inside, but
        // C:\Generated\a.png and C:\Gen itself are not.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return candidate.StartsWith(prefix, PathComparison);
    }

    private static bool PathsEqual(string left, string right)
        => string.Equals(Path.TrimEndingDirectorySeparator(left), Path.TrimEndingDirectorySeparator(right), PathComparison);

    private static StringComparison PathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

public sealed class GenerationTaskJournal
{
    /// <summary>
    /// The gate is static, so all journal instances share one writer gate whatever their path. Read
    /// does not take it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly string path;

    public GenerationTaskJournal(string path) => this.path = path;

    public IReadOnlyList<GenerationRecord> Read(DateTimeOffset since)
    {
        if (!File.Exists(path)) return [];
        // A missing file reads as empty. Rows older than since, or lacking a RequestId, are
        // filtered out.
        return (JsonSerializer.Deserialize<List<GenerationRecord>>(File.ReadAllText(path))
                ?? throw new InvalidDataException("The task recovery journal is unreadable. Its original file was preserved."))
            .Where(row => row.CreatedAt >= since && !string.IsNullOrWhiteSpace(row.RequestId)).ToArray();
    }

    public async Task UpsertAsync(IEnumerable<GenerationRecord> records)
    {
        // Rows without a RequestId are dropped. If none remain, the file is left untouched.
        var copies = records.Where(row => !string.IsNullOrWhiteSpace(row.RequestId)).Select(row => row.Snapshot()).ToArray();
        if (copies.Length == 0) return;
        await Gate.WaitAsync().ConfigureAwait(false);
        string? temporary = null;
        try
        {
            // Only the last 48 hours are kept, so older rows vanish on each rewrite. Duplicate Ids
            // in the file make ToDictionary throw.
            var byId = Read(DateTimeOffset.UtcNow.AddHours(-48)).ToDictionary(row => row.Id, StringComparer.Ordinal);
            foreach (var row in copies)
            {
                if (byId.TryGetValue(row.Id, out var existing))
                {
                    // A merged row keeps the earliest CreatedAt. A completed row is not replaced
                    // by a non-completed one with the same RequestId.
                    if (existing.CreatedAt < row.CreatedAt) row.CreatedAt = existing.CreatedAt;
                    if (existing.RequestId == row.RequestId && existing.State == "completed"
                        && row.State != "completed")
                        continue;
                }
                byId[row.Id] = row;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(byId.Values.OrderByDescending(row => row.CreatedAt))).ConfigureAwait(false);
            // Rows are written newest first to a temporary file and then moved over the journal,
            // so the journal is only replaced by a fully written file.
            File.Move(temporary, path, overwrite: true);
        }
        finally { try { if (temporary is not null && File.Exists(temporary)) File.Delete(temporary); } finally { Gate.Release(); } }
    }
}
