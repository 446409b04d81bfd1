/*
 * Persists the workspace snapshot as indented, web-style JSON. SaveAsync and SaveNowAsync share a
 * one-slot semaphore, so saves run one at a time and SaveNowAsync returns only once no save is
 * running. LoadAsync tries state.json first, then state.json.backup, then an empty snapshot.
 * TryReadAsync turns I/O, JSON and access errors into null, which lets LoadAsync choose the next
 * fallback.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The workspace in state.json. Writes go to a temporary file that then replaces state.json, with
/// the previous file kept as state.json.backup, so an interrupted save leaves a whole file. An
/// unreadable state.json is set aside and the backup, if readable, is loaded instead.
/// </summary>
public sealed class JsonAppStateStore(AppPaths paths) : IAppStateStore, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// One slot means two overlapping SaveAsync calls never race on the backup copy or the final
    /// move.
    /// </summary>
    private readonly SemaphoreSlim _writes = new(1, 1);

    public string StateFilePath => paths.StateFilePath;

    public async Task<AppStateLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(StateFilePath))
            return File.Exists(StateFilePath + ".backup") && await TryReadAsync(StateFilePath + ".backup", cancellationToken) is { } saved
                ? new AppStateLoadResult(saved, false, "The last save was interrupted; the previous workspace was restored.")
                : new AppStateLoadResult(new AppStateSnapshot(), true, null);
        if (await TryReadAsync(StateFilePath, cancellationToken) is { } state) return new AppStateLoadResult(state, false, null);
        // The damaged file is kept beside the workspace so nothing is lost.
        File.Copy(StateFilePath, StateFilePath + ".damaged-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), overwrite: true);
        // A missing backup also yields null here, because FileNotFoundException is an IOException,
        // so this falls through to a new workspace.
        return await TryReadAsync(StateFilePath + ".backup", cancellationToken) is { } backup
            ? new AppStateLoadResult(backup, false, "The workspace file was damaged; its backup was loaded. The damaged file is kept.")
            : new AppStateLoadResult(new AppStateSnapshot(), false, "The workspace file could not be read and was kept aside; a new workspace was started.");
    }

    public async Task SaveAsync(AppStateSnapshot state, CancellationToken cancellationToken = default)
    {
        await _writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A fresh GUID per save keeps a temporary file left over from a failed save from clashing
        // with the next one.
        var temporary = StateFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
            await using (var file = File.Create(temporary))
            {
                await JsonSerializer.SerializeAsync(file, state, JsonOptions, cancellationToken).ConfigureAwait(false);
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Copying before the move leaves .backup holding the state as it was before this save.
            if (File.Exists(StateFilePath)) File.Copy(StateFilePath, StateFilePath + ".backup", overwrite: true);
            File.Move(temporary, StateFilePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone, so this only removes it when
            // writing, the copy or the move failed or was cancelled.
            if (File.Exists(temporary)) File.Delete(temporary);
            _writes.Release();
        }
    }

    /// <summary>Waits until a save in progress has reached the disk.</summary>
    public async Task SaveNowAsync(CancellationToken cancellationToken = default)
    {
        // Writes nothing itself; acquiring and releasing the slot proves no save holds it.
        await _writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        _writes.Release();
    }

    public void Dispose() => _writes.Dispose();

    private static async Task<AppStateSnapshot?> TryReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var file = File.OpenRead(path);
            // A document containing only JSON null deserialises to null and is treated like an
            // unreadable file.
            return await JsonSerializer.DeserializeAsync<AppStateSnapshot>(file, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
