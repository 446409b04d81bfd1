/*
 * Exchanges JSON files with editor extensions through shared folders, with no network connection.
 * The client writes one configuration file and one uniquely named file per hotkey or import
 * request. The inbox polls every half second, turns each valid transfer file into a command for
 * its consumer, deletes the file once the consumer moves on and sets broken files aside. Both
 * sides create their folders on demand, so neither depends on the other having run first.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The Bifrost bridge to the editor extensions (Premiere, DaVinci), through files only: the
/// hotkey configuration, hotkey requests and import requests are JSON files the extension picks
/// up. Each file is written under a temporary name and then moved into place.
/// </summary>
public sealed class FileSystemBifrostBridgeClient(AppPaths paths) : IBifrostBridgeClient
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public Task WriteConfigurationAsync(IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> bindings, CancellationToken cancellationToken = default, string? premiereFrameExportPath = null) =>
        WriteAsync(paths.BridgeConfigurationFilePath, new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["hotkeys"] = bindings.ToDictionary(pair => pair.Key.ToString(), pair => new { accelerator = pair.Value.ElectronAccelerator, display = pair.Value.DisplayText }),
            ["premiere_frame_export_path"] = premiereFrameExportPath,
            ["import_requests"] = paths.BridgeImportRequestsDirectory,
            ["inbox"] = paths.BridgeInboxDirectory,
            ["updated_at"] = DateTimeOffset.UtcNow,
        }, cancellationToken);

    public Task SendHotkeyRequestAsync(BifrostHotkeyAction action, string targetApplication = "premiere", CancellationToken cancellationToken = default)
    {
        var id = NewId();
        return WriteAsync(Path.Combine(paths.BridgeHotkeyRequestsDirectory, id + ".json"), new Dictionary<string, object?>
        {
            ["id"] = id, ["action"] = action.ToString(), ["target"] = targetApplication, ["sent_at"] = DateTimeOffset.UtcNow,
        }, cancellationToken);
    }

    public Task SendImportRequestAsync(string filePath, string mediaKind, string targetApplication, CancellationToken cancellationToken = default)
    {
        // Checked before any request is written, so the extension is never pointed at a path that
        // was already missing.
        if (!File.Exists(filePath)) throw new FileNotFoundException("The file to send is unavailable.", filePath);
        var id = NewId();
        return WriteAsync(Path.Combine(paths.BridgeImportRequestsDirectory, id + ".json"), new Dictionary<string, object?>
        {
            ["id"] = id, ["path"] = Path.GetFullPath(filePath), ["name"] = Path.GetFileName(filePath), ["kind"] = mediaKind,
            ["target"] = targetApplication, ["bin"] = "TalnoVel", ["select"] = "true", ["sent_at"] = DateTimeOffset.UtcNow,
        }, cancellationToken);
    }

    /// <summary>
    /// A UTC timestamp to the millisecond followed by a GUID: ids sort by send time and stay unique
    /// within the same millisecond.
    /// </summary>
    private static string NewId() => $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}";

    private static async Task WriteAsync(string target, object content, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary file sits beside the target, so the move is a rename within one folder and
        // the watching extension never reads a half-written request.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(content, JsonOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, target, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// What the editor extensions send: transfer files dropped into the bridge inbox, oldest first.
/// Each becomes a BridgeCommand, marked stale when it is older than the transfer allows, and its
/// file is removed once handed on. While watching, the inbox keeps a presence file telling the
/// extensions that the program runs and which version it is.
/// </summary>
public sealed class FileSystemBridgeInbox(AppPaths paths, string appVersion) : IBridgeInbox
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    public async IAsyncEnumerable<BridgeCommand> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(paths.BridgeInboxDirectory);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rewritten on every pass, so its updated_at advances about every 500 ms while
            // watching and stops once enumeration ends.
            await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(paths.BridgeInboxDirectory)!, "talnovel-app.json"),
                JsonSerializer.Serialize(new { version = appVersion, process_id = Environment.ProcessId, updated_at = DateTimeOffset.UtcNow }), cancellationToken).ConfigureAwait(false);
            // OrderBy takes a snapshot of the folder for this pass, so files arriving meanwhile
            // wait for the next poll; equal creation times fall back to name order.
            foreach (var file in new DirectoryInfo(paths.BridgeInboxDirectory).EnumerateFiles("*.json").OrderBy(file => file.CreationTimeUtc).ThenBy(file => file.Name))
            {
                if (Read(file.FullName) is not { } command) continue;
                // The file is deleted only when the consumer asks for the next command, so a
                // consumer that stops enumerating leaves that file to be delivered again by a
                // later watch.
                yield return command;
                await MarkHandledAsync(command.Id, cancellationToken).ConfigureAwait(false);
            }
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task MarkHandledAsync(string commandId, CancellationToken cancellationToken = default)
    {
        // GetFileName drops any directory part of the id, so only a file directly in the inbox can
        // be deleted. A missing file is ignored, so repeated calls do nothing.
        var file = Path.Combine(paths.BridgeInboxDirectory, Path.GetFileName(commandId) + ".json");
        if (File.Exists(file)) File.Delete(file);
        return Task.CompletedTask;
    }

    /// <summary>A transfer file as a command; an unreadable one is set aside as .bad.</summary>
    private BridgeCommand? Read(string path)
    {
        BridgeTransferPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<BridgeTransferPayload>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            payload = null;
        }
        // Without an action or a source candidate the file cannot become a command. Renaming it to
        // .bad takes it out of the *.json listing, so it is not retried on each poll.
        if (payload is null || string.IsNullOrWhiteSpace(payload.Action) || payload.SourceCandidates.FirstOrDefault() is not { } source)
        {
            if (File.Exists(path)) File.Move(path, path + ".bad", overwrite: true);
            return null;
        }
        // The id is the file name without .json, which is what MarkHandledAsync rebuilds the path
        // from.
        var id = Path.GetFileNameWithoutExtension(path);
        // An audio transfer wins, then an explicit media kind, then a guess. Because && binds
        // tighter than ||, a VideoPath alone gives "video", while an action containing "video"
        // gives "video" only without an ImagePath; "import-video" with an ImagePath becomes
        // "image".
        var kind = payload.IsAudioTransfer ? "audio"
            : !string.IsNullOrWhiteSpace(payload.MediaKind) ? payload.MediaKind.Trim().ToLowerInvariant()
            : payload.VideoPath is not null || payload.Action.Contains("video", StringComparison.OrdinalIgnoreCase) && payload.ImagePath is null ? "video" : "image";
        // The origin needs a non-empty sequence id and both start and end; otherwise it is null.
        var origin = payload.SequenceId is { Length: > 0 } sequence && payload.StartSeconds is { } start && payload.EndSeconds is { } end
            ? new PreviewBridgeOrigin(sequence, start, end, payload.ProjectPath) : null;
        // A payload without its own creation date takes the file's creation time as UTC. Staleness
        // is judged against the current time when the file is read, and a blank source gets the
        // default source name.
        return new BridgeCommand(id, payload.Action.Trim(), payload.CreatedDate ?? new DateTimeOffset(File.GetCreationTimeUtc(path), TimeSpan.Zero), source, kind,
            string.IsNullOrWhiteSpace(payload.Source) ? "premiere" : payload.Source.Trim(), payload.IsStale(DateTimeOffset.UtcNow), payload.ExpectedDuration, origin);
    }
}
