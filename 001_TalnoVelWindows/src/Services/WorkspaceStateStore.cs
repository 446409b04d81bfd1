/*
 * Coordinates several windows editing one persisted workspace state. Each window gets a session
 * that loads its own copy of the state and records snapshots as pending captures. Saving merges
 * those captures, oldest first, three ways onto the latest persisted state, writes the result and
 * caches it. Gallery rows, prompt templates and the settings named in SharedSettingNames are
 * shared across windows, while the other settings stay with each window. When a save changes
 * shared content, the other sessions get a WorkspaceChanged notification so they can rebase their
 * unsaved edits onto the new state.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class WorkspaceStateStore(IAppStateStore durableStore) : IDisposable
{
    /// <summary>
    /// Clone, MergeValue and CloneValue all use these options, so every snapshot round-trips
    /// through the same property names.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Settings every window shares. A new editor inherits them in LoadAsync, Rebase keeps them
    /// from the persisted state, and HasSharedEdits compares only these. Every other AppSettings
    /// property stays per window.
    /// </summary>
    public static readonly IReadOnlySet<string> SharedSettingNames = new HashSet<string>(StringComparer.Ordinal)
    {
        nameof(AppSettings.Theme), nameof(AppSettings.InterfaceDesign), nameof(AppSettings.DefaultAppearanceRelease),
        nameof(AppSettings.Language), nameof(AppSettings.UiScale), nameof(AppSettings.GenerationStoragePath),
        nameof(AppSettings.PremiereFramesPath), nameof(AppSettings.DefaultEditingApplication), nameof(AppSettings.MasterModeEnabled),
        nameof(AppSettings.RawPromptEnabled), nameof(AppSettings.DiagnosticsEnabled), nameof(AppSettings.CustomCurrencyEnabled),
        nameof(AppSettings.CustomCurrencyCode), nameof(AppSettings.CustomCurrencySymbol), nameof(AppSettings.CustomCurrencyRate),
        nameof(AppSettings.CustomCurrencyBalanceInUsd), nameof(AppSettings.KieCreditsInCustomCurrency), nameof(AppSettings.SendSoundPath),
        nameof(AppSettings.CompleteSoundPath), nameof(AppSettings.ErrorSoundPath), nameof(AppSettings.BifrostImageToImageHotkey),
        nameof(AppSettings.BifrostImageToVideoHotkey), nameof(AppSettings.BifrostVideoToVideoHotkey), nameof(AppSettings.HasSeenWelcome),
        nameof(AppSettings.PromptEnhancerSystemPrompt), nameof(AppSettings.FavoriteAudioVoices), nameof(AppSettings.AudioVoiceSelections),
        nameof(AppSettings.SeedanceFaceGridEnabled), nameof(AppSettings.SeedanceFaceGridOpacity), nameof(AppSettings.SeedanceFaceGridStyle),
        nameof(AppSettings.SeedanceFaceGridPng)
    };
    /// <summary>
    /// Serializes loading and saving against the durable store, so only one merge-and-write runs at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _writes = new(1, 1);
    /// <summary>
    /// Guards _sessions, _loaded and the capture fields of each session. It is held only briefly
    /// and never across an await.
    /// </summary>
    private readonly object _sync = new();
    private readonly HashSet<WindowStateSession> _sessions = [];
    /// <summary>
    /// The cached persisted state. It is loaded once on first use and replaced with the merged
    /// result after every successful save.
    /// </summary>
    private AppStateLoadResult? _loaded;

    public WindowStateSession CreateSession(bool newEditor = false)
    {
        WindowStateSession session = new(this, newEditor);
        lock (_sync) _sessions.Add(session);
        return session;
    }

    internal string StateFilePath => durableStore.StateFilePath;

    internal async Task<AppStateLoadResult> LoadAsync(WindowStateSession session, CancellationToken token)
    {
        await _writes.WaitAsync(token).ConfigureAwait(false);
        try
        {
            _loaded ??= await durableStore.LoadAsync(token).ConfigureAwait(false);
            lock (_sync)
            {
                // Each caller gets its own copy, so edits in one window never alter the cache or
                // another window's state.
                AppStateSnapshot state = Clone(_loaded.State);
                // A new editor starts from default settings but copies the shared ones plus
                // Provider from the stored state. Any other window-specific settings come from the
                // defaults.
                if (session.NewEditor)
                {
                    AppSettings fresh = new();
                    foreach (PropertyInfo property in typeof(AppSettings).GetProperties().Where(property => SharedSettingNames.Contains(property.Name) || property.Name == nameof(AppSettings.Provider)))
                        property.SetValue(fresh, property.GetValue(state.Settings));
                    state.Settings = fresh;
                }
                // While captures are still unsaved, Baseline and CaptureHead are left alone,
                // because they describe those captures and resetting them would drop the edits.
                if (session.PendingCaptures.Count == 0)
                    session.CaptureHead = session.Baseline = Clone(state);
                // A new editor never reports a fresh workspace, even when the stored state was
                // just created.
                return new(state, _loaded.IsNew && !session.NewEditor, _loaded.RecoveryWarning);
            }
        }
        finally { _writes.Release(); }
    }

    internal Task SaveAsync(WindowStateSession session, AppStateSnapshot snapshot, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The state is cloned before it is recorded, so later changes by the caller cannot alter
        // the capture.
        AppStateSnapshot first = Clone(snapshot);
        return CaptureDetached(session, first)(token);
    }

    /// <summary>
    /// Records the capture at once, in sequence order, but defers the write to the returned
    /// function. A later capture therefore diffs against this snapshot even before it is saved.
    /// </summary>
    internal Func<CancellationToken, Task> CaptureDetached(WindowStateSession session, AppStateSnapshot snapshot)
    {
        WindowStateCapture capture;
        lock (_sync)
        {
            // With nothing captured or loaded yet, an empty snapshot serves as the baseline, so
            // every captured value counts as a local edit.
            AppStateSnapshot previous = session.CaptureHead ?? session.Baseline ?? new AppStateSnapshot();
            capture = new(previous, snapshot, ++session.CaptureSequence);
            session.PendingCaptures.Add(capture);
            session.CaptureHead = snapshot;
        }
        return token => SaveCapturedAsync(session, capture, token);
    }

    private async Task SaveCapturedAsync(WindowStateSession session, WindowStateCapture capture, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        WindowStateSession[] refresh;
        await _writes.WaitAsync(token).ConfigureAwait(false);
        try
        {
            _loaded ??= await durableStore.LoadAsync(token).ConfigureAwait(false);
            AppStateSnapshot merged;
            WindowStateCapture[] captures;
            lock (_sync)
            {
                // A save for a later capture already wrote this one, because it merges all earlier
                // pending captures, so there is nothing left to do.
                if (!session.PendingCaptures.Contains(capture))
                    return;
                merged = _loaded.State;
                // Earlier captures must be merged first. For example, with pending sequences 3, 4
                // and 5, saving 4 merges 3 and then 4, and leaves 5 pending.
                captures = session.PendingCaptures.Where(value => value.Sequence <= capture.Sequence).ToArray();
            }
            foreach (WindowStateCapture pending in captures)
                merged = Merge(pending.Baseline, pending.Snapshot, merged);
            // Compared before the cache is replaced, so this measures what this save changed in
            // the persisted state.
            bool sharedEdits = WorkspaceStateValues.HasSharedEdits(_loaded.State, merged);
            await durableStore.SaveAsync(merged, token).ConfigureAwait(false);
            AppStateSnapshot persisted = Clone(merged);
            lock (_sync)
            {
                _loaded = new(persisted, false, _loaded.RecoveryWarning);
                // The snapshot of the last capture written becomes the new reference point for
                // this window.
                session.Baseline = capture.Snapshot;
                session.PendingCaptures.RemoveAll(value => value.Sequence <= capture.Sequence);
                refresh = sharedEdits ? _sessions.Where(target => target != session).ToArray() : [];
            }
        }
        finally { _writes.Release(); }
        // Runs after the semaphore and lock are released, so handlers that load or save again do
        // not wait on this save.
        foreach (WindowStateSession target in refresh)
            target.NotifyChanged();
    }

    /// <summary>
    /// Moves a window's unsaved edits onto the latest persisted state. Window-specific settings
    /// come from this window's CaptureHead, pending captures are replayed, and then the edits made
    /// since CaptureHead are merged on top.
    /// </summary>
    internal AppStateSnapshot Rebase(WindowStateSession session, AppStateSnapshot local)
    {
        lock (_sync)
        {
            // Nothing has been loaded or captured yet, so there is no base to rebase onto and the
            // local state is returned as a copy.
            if (_loaded is null || session.CaptureHead is null) return Clone(local);
            AppStateSnapshot later = Clone(_loaded.State);
            foreach (PropertyInfo property in typeof(AppSettings).GetProperties().Where(property => !SharedSettingNames.Contains(property.Name)))
                property.SetValue(later.Settings, property.GetValue(session.CaptureHead.Settings));
            foreach (WindowStateCapture pending in session.PendingCaptures)
                later = Merge(pending.Baseline, pending.Snapshot, later);
            AppStateSnapshot rebased = Merge(session.CaptureHead, local, later);
            // After the rebase, later is the point both the next capture and the next save diff
            // against.
            session.CaptureHead = later;
            session.Baseline = later;
            return rebased;
        }
    }

    internal void Remove(WindowStateSession session)
    {
        lock (_sync) _sessions.Remove(session);
    }

    public void Dispose() => _writes.Dispose();

    public static AppStateSnapshot Clone(AppStateSnapshot value) => JsonSerializer.Deserialize<AppStateSnapshot>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;

    /// <summary>
    /// Three-way merge. Whatever local changed relative to baseline is applied onto remote, and all
    /// else keeps the remote value.
    /// </summary>
    public static AppStateSnapshot Merge(AppStateSnapshot baseline, AppStateSnapshot local, AppStateSnapshot remote)
    {
        AppStateSnapshot merged = Clone(remote);
        merged.Settings = MergeValue(baseline.Settings, local.Settings, remote.Settings);
        // Rows are matched by Id, and the merged lists are always sorted newest first, whatever
        // their order in remote.
        merged.Gallery = MergeRows(baseline.Gallery, local.Gallery, merged.Gallery, item => item.Id).OrderByDescending(item => item.CreatedAt).ToList();
        merged.PromptTemplates = MergeRows(baseline.PromptTemplates, local.PromptTemplates, merged.PromptTemplates, item => item.Id).OrderByDescending(item => item.CreatedAt).ToList();
        merged.SchemaVersion = 9;
        return merged;
    }

    private static List<T> MergeRows<T>(IEnumerable<T> baseline, IEnumerable<T> local, IEnumerable<T> remote, Func<T, string> id)
    {
        // ToDictionary throws on duplicate ids in any of the three lists.
        Dictionary<string, T> original = baseline.ToDictionary(id, StringComparer.Ordinal);
        Dictionary<string, T> current = local.ToDictionary(id, StringComparer.Ordinal);
        Dictionary<string, T> later = remote.ToDictionary(id, StringComparer.Ordinal);
        // A row removed locally is removed from the result even if remote edited it meanwhile.
        foreach (string deleted in original.Keys.Where(key => !current.ContainsKey(key)))
            later.Remove(deleted);
        foreach ((string key, T value) in current)
        {
            // A new local row is added, replacing any remote row with the same id. A row present
            // in baseline but deleted remotely stays deleted even if it was edited locally.
            if (!original.TryGetValue(key, out T? before)) later[key] = CloneValue(value);
            else if (later.TryGetValue(key, out T? after)) later[key] = MergeValue(before, value, after);
        }
        return later.Values.ToList();
    }

    private static T CloneValue<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
    private static T MergeValue<T>(T baseline, T local, T remote) => JsonSerializer.Deserialize<T>(MergeNode(JsonSerializer.SerializeToNode(baseline, JsonOptions), JsonSerializer.SerializeToNode(local, JsonOptions), JsonSerializer.SerializeToNode(remote, JsonOptions)), JsonOptions)!;

    private static System.Text.Json.Nodes.JsonNode? MergeNode(System.Text.Json.Nodes.JsonNode? baseline, System.Text.Json.Nodes.JsonNode? local, System.Text.Json.Nodes.JsonNode? remote)
    {
        // Unchanged locally means remote wins, including when remote removed or replaced the
        // value.
        if (System.Text.Json.Nodes.JsonNode.DeepEquals(baseline, local)) return remote?.DeepClone();
        // Only objects on all three sides merge key by key. For example, baseline {a:1,b:1}, local
        // {a:2,b:1} and remote {a:1,b:3} give {a:2,b:3}.
        if (baseline is System.Text.Json.Nodes.JsonObject original && local is System.Text.Json.Nodes.JsonObject current && remote is System.Text.Json.Nodes.JsonObject later)
        {
            System.Text.Json.Nodes.JsonObject merged = (System.Text.Json.Nodes.JsonObject)later.DeepClone();
            foreach ((string key, System.Text.Json.Nodes.JsonNode? value) in current)
                merged[key] = MergeNode(original[key], value, later[key]);
            foreach (string deleted in original.Select(pair => pair.Key).Where(key => !current.ContainsKey(key)))
                merged.Remove(deleted);
            return merged;
        }
        // For changed scalars, arrays or mismatched kinds, the local value replaces the remote one
        // whole.
        return local?.DeepClone();
    }
}

/// <summary>
/// One recorded edit: the state it started from, the state it produced, and its order within its
/// session.
/// </summary>
internal sealed record WindowStateCapture(AppStateSnapshot Baseline, AppStateSnapshot Snapshot, long Sequence);

public sealed class WindowStateSession : ICapturedStateStore, IAppStateStore, IDisposable
{
    private readonly WorkspaceStateStore owner;

    internal WindowStateSession(WorkspaceStateStore owner, bool newEditor)
    {
        this.owner = owner;
        NewEditor = newEditor;
    }

    public string StateFilePath => owner.StateFilePath;
    internal bool NewEditor { get; }
    /// <summary>
    /// The last state this window loaded, saved or rebased onto, used as the baseline for the next
    /// capture when CaptureHead is unset.
    /// </summary>
    internal AppStateSnapshot? Baseline { get; set; }
    internal AppStateSnapshot? CaptureHead { get; set; }
    internal long CaptureSequence { get; set; }
    /// <summary>
    /// Captures not yet written, in ascending Sequence order, because CaptureDetached appends under
    /// the lock.
    /// </summary>
    internal List<WindowStateCapture> PendingCaptures { get; } = [];
    public event Action? WorkspaceChanged;
    public Task<AppStateLoadResult> LoadAsync(CancellationToken cancellationToken = default) => owner.LoadAsync(this, cancellationToken);
    public Task SaveAsync(AppStateSnapshot state, CancellationToken cancellationToken = default) => owner.SaveAsync(this, state, cancellationToken);
    public Func<CancellationToken, Task> CaptureDetached(AppStateSnapshot snapshot) => owner.CaptureDetached(this, snapshot);
    public AppStateSnapshot Rebase(AppStateSnapshot local) => owner.Rebase(this, local);
    internal void NotifyChanged() => WorkspaceChanged?.Invoke();
    /// <summary>
    /// Unregisters the session and drops its subscribers, so later saves no longer notify this
    /// window.
    /// </summary>
    public void Dispose() { owner.Remove(this); WorkspaceChanged = null; }
}

public static class WorkspaceStateValues
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Properties = new();

    /// <summary>
    /// Structural equality for snapshot values. It compares dictionaries by key, sequences in
    /// order, and other objects by their public read-write properties, recursively.
    /// </summary>
    public static bool Same(object? left, object? right)
    {
        // DateTimeOffset must match in offset as well as instant, and DateTime compares Kind,
        // which plain equality ignores.
        if (left is DateTimeOffset leftTime && right is DateTimeOffset rightTime)
            return leftTime.EqualsExact(rightTime);
        if (left is DateTime leftDate && right is DateTime rightDate)
            return leftDate.Ticks == rightDate.Ticks && leftDate.Kind == rightDate.Kind;
        if (ReferenceEquals(left, right) || object.Equals(left, right)) return true;
        if (left is null || right is null || left.GetType() != right.GetType()) return false;
        if (left is byte[] leftBytes && right is byte[] rightBytes) return leftBytes.AsSpan().SequenceEqual(rightBytes);
        if (left is IDictionary leftDictionary && right is IDictionary rightDictionary)
        {
            if (leftDictionary.Count != rightDictionary.Count) return false;
            foreach (DictionaryEntry entry in leftDictionary)
                if (!rightDictionary.Contains(entry.Key) || !Same(entry.Value, rightDictionary[entry.Key]))
                    return false;
            return true;
        }
        // Strings and value types that failed Equals are different, which stops the comparison
        // from reflecting over their properties.
        if (left is string || left.GetType().IsValueType) return false;
        if (left is IEnumerable leftValues && right is IEnumerable rightValues)
        {
            IEnumerator leftEnumerator = leftValues.GetEnumerator();
            IEnumerator rightEnumerator = rightValues.GetEnumerator();
            try
            {
                while (leftEnumerator.MoveNext())
                    if (!rightEnumerator.MoveNext() || !Same(leftEnumerator.Current, rightEnumerator.Current)) return false;
                return !rightEnumerator.MoveNext();
            }
            finally { (leftEnumerator as IDisposable)?.Dispose(); (rightEnumerator as IDisposable)?.Dispose(); }
        }
        // The property list is cached per type. Read-only and indexed properties are not compared.
        return Properties.GetOrAdd(left.GetType(), type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).
            Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0).ToArray()).
            All(property => Same(property.GetValue(left), property.GetValue(right)));
    }

    /// <summary>
    /// True when galleries or templates differ anywhere, or any shared setting differs.
    /// Window-specific settings are ignored.
    /// </summary>
    public static bool HasSharedEdits(AppStateSnapshot baseline, AppStateSnapshot local)
    {
        if (!Same(baseline.Gallery, local.Gallery) || !Same(baseline.PromptTemplates, local.PromptTemplates)) return true;
        return typeof(AppSettings).GetProperties().Where(property => WorkspaceStateStore.SharedSettingNames.Contains(property.Name)).
            Any(property => !Same(property.GetValue(baseline.Settings), property.GetValue(local.Settings)));
    }
}
