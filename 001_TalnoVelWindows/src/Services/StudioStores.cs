/*
 * Keeps generation task settings and a JSON project library on disk. PreviewTaskDraftPolicy turns
 * AppSettings into a filtered map of task settings and merges such a map back. It also lists the
 * reference ids and file paths the settings point at, and checks them before a preset is applied.
 * PreviewLibraryStore loads the library with version checks and backup recovery, and remembers a
 * baseline copy of what it last read or wrote. On save it takes the baseline, the caller's edits
 * and the current file and merges all three per entry. It then writes through a temp file and
 * keeps a backup.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Stateless helpers that capture, merge, slim down and check task presets, shared with
/// PreviewLibraryStore's save pruning.
/// </summary>
public static class PreviewTaskDraftPolicy
{
    /// <summary>
    /// These names pass IsTaskSetting, so SaveLocked keeps them in presets, but Capture and Merge
    /// test only SettingNames and so neither capture nor apply them.
    /// </summary>
    public static readonly string[] AdditionalSettingNames =
    {
        "WanDocumentURL", "WanWebURL", "WanThinking", "WanPromptExpansion", "PreviewSeedanceDraftEnabled"
    };

    /// <summary>
    /// Compared ordinally and case-sensitively, so entries must match the serialized AppSettings
    /// property names exactly.
    /// </summary>
    public static readonly HashSet<string> SettingNames = new(StringComparer.Ordinal)
    {
        "IdentityRealismLockEnabled", "SeedanceFaceGridEnabled", "SeedanceFaceGridOpacity",
        "SeedanceFaceGridStyle", "SeedanceFaceGridPng", "Mode", "Prompt", "ImagePrompt",
        "VideoPrompt", "AudioPrompt", "WorkflowInputs", "SelectedModel", "SelectedImageModel",
        "SelectedVideoModel", "SelectedAudioModel", "ReferenceImageIds", "AspectRatio",
        "Resolution", "OutputFormat", "ImageCount", "VideoDuration", "NativeAudio", "VideoNoSpeak",
        "ImageQuality", "VideoCamera", "VideoSpeed", "MotionCharacterOrientation", "MotionKeepOriginalSound",
        "SeedanceTask", "VeoReferencesMode", "AutomaticVideoDuration", "VideoSeed", "VideoPromptExpansion",
        "VideoBitrateMode", "VideoNegativePrompt", "VideoAutoFix", "KeepSourceAudio",
        "ReferenceAudioPitchEnabled", "ReferenceAudioPitchCents", "LipSyncVoiceId", "LipSyncVoiceLanguage",
        "LipSyncVoiceSpeed", "Sync3DurationMode", "LipSyncText", "AudioVoice", "AudioLanguage",
        "AudioStyleInstructions", "AudioEmotion", "AudioSpeed", "AudioPitch", "AudioStability",
        "AudioTemperature", "VoiceCloneNoiseReduction", "SpeechSourceId", "SpeechCleanupEnabled", "SpeechCleanupStrength",
        "SpeechCleanedPath", "SpeechCleanedIdentity", "VoiceCloneReferenceText", "SunoCreationMode", "SunoModelVersion",
        "SunoTitle", "SunoStyle", "SunoNegativeTags", "SunoVocalGender", "SunoStyleWeight",
        "SunoWeirdnessConstraint", "SunoAudioWeight", "SunoImageReferenceIds", "SunoVideoReferenceIds", "SunoAudioReferenceIds",
        "SunoSimpleLyrics", "SunoOperation", "SunoDuration", "SunoVariety", "SunoSoundLoop",
        "SunoGrabLyrics", "SunoSoundKey", "SunoSoundTempo", "SunoPersonaName", "SunoPersonaDescription",
        "SunoPersonaId", "SunoPersonaModel", "CameraPreset", "LensPreset", "FocalLengthPreset",
        "DepthOfFieldPreset", "Provider", "AudioGenerationMode", "RawPromptEnabled", "Kling4DraftJson", "SourceVideoId",
        "SourceAudioId", "VideoStartFrameId", "VideoEndFrameId", "VideoReferenceImageIds", "VideoElementIds",
        "VideoReferenceVideoIds", "VideoReferenceAudioIds", "VideoMultiShotEnabled", "KlingShotMode", "StoryboardShots", "InpaintMaskPath"
    };

    public static bool IsTaskSetting(string name) => SettingNames.Contains(name) || AdditionalSettingNames.Contains(name);

    /// <summary>
    /// Serializes the whole settings object and keeps only fields listed in SettingNames; Clone
    /// detaches each value from the temporary JSON document.
    /// </summary>
    public static Dictionary<string, JsonElement> Capture(AppSettings settings)
    {
        return JsonSerializer.SerializeToElement(settings)
            .EnumerateObject()
            .Where(field => SettingNames.Contains(field.Name))
            .ToDictionary(field => field.Name, field => field.Value.Clone());
    }

    public static AppSettings Merge(AppSettings current, PreviewTaskDraft draft)
    {
        // Only schema version 1 is accepted; any other value, lower or higher, throws.
        if (draft.SchemaVersion != 1) throw new InvalidDataException("This task preset needs a newer Preview build.");
        // Starts from every serialized field of the current settings, so fields absent from the
        // draft keep their current values; e.g. current Prompt "a" with draft Prompt "b" yields
        // "b", while a draft key "WanThinking" is ignored here.
        var merged = JsonSerializer.SerializeToElement(current)
            .EnumerateObject()
            .ToDictionary(field => field.Name, field => field.Value.Clone());
        foreach (var field in draft.Settings.Where(field => SettingNames.Contains(field.Key)))
            merged[field.Key] = field.Value.Clone();
        // The merged map is round-tripped through JSON text back into AppSettings; a null result
        // throws.
        return JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(merged))
            ?? throw new InvalidDataException("Invalid task preset.");
    }

    /// <summary>
    /// Builds a new record with only identity, file, size, duration and format fields copied,
    /// marked as a completed input asset with model "Reference"; every other field stays at its
    /// default.
    /// </summary>
    public static GenerationRecord ReferenceOnly(GenerationRecord source)
    {
        return new GenerationRecord
        {
            Id = source.Id,
            MediaType = source.MediaType,
            IsInputAsset = true,
            Model = "Reference",
            Provider = source.Provider,
            LocalPath = source.LocalPath,
            PreviewPath = source.PreviewPath,
            SourceSelection = source.SourceSelection,
            ImportedSourcePath = source.ImportedSourcePath,
            ImportedContentSha256 = source.ImportedContentSha256,
            Width = source.Width,
            Height = source.Height,
            DurationText = source.DurationText,
            VideoDurationSeconds = source.VideoDurationSeconds,
            OutputFormat = source.OutputFormat,
            State = "completed"
        };
    }

    /// <summary>
    /// Uses reflection over the public AppSettings properties named in SettingNames and yields ids
    /// lazily, with duplicates possible, which is why Validate calls Distinct.
    /// </summary>
    public static IEnumerable<string> ReferencedIds(AppSettings settings)
    {
        foreach (var property in typeof(AppSettings).GetProperties().Where(property => SettingNames.Contains(property.Name)))
        {
            // List properties ending in "Ids" yield every item as is, blank items included; only
            // the five single-id properties below skip blank values.
            if (property.Name.EndsWith("Ids")
                && property.GetValue(settings) is IEnumerable<string> values)
            {
                foreach (var value in values) yield return value;
            }
            else if (new[] { "SourceVideoId", "SourceAudioId", "VideoStartFrameId", "VideoEndFrameId", "SpeechSourceId" }
                         .Contains(property.Name)
                && property.GetValue(settings) is string value
                && !string.IsNullOrWhiteSpace(value))
            {
                yield return value;
            }
        }

        var inputs = settings.WorkflowInputs;
        // Every non-blank string property and every string sequence on WorkflowInputState is
        // treated as a referenced id.
        if (inputs is not null)
            foreach (var property in typeof(WorkflowInputState).GetProperties())
            {
                var value = property.GetValue(inputs);
                if (value is string id && !string.IsNullOrWhiteSpace(id)) yield return id;
                else if (value is IEnumerable<string> ids) foreach (var item in ids) yield return item;
            }
    }

    /// <summary>
    /// Parsing happens on the first MoveNext, not at the call, so malformed JSON throws
    /// JsonException during enumeration; the document is disposed when enumeration ends or the
    /// enumerator is disposed.
    /// </summary>
    public static IEnumerable<string> Kling4Paths(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) yield break;
        using var document = JsonDocument.Parse(json);
        foreach (var value in Traverse(document.RootElement)) yield return value;
    }

    /// <summary>
    /// Depth-first walk that yields non-empty strings under properties named exactly "Path" or
    /// "SourcePath" at any depth; e.g. {"Shots":[{"Path":"a.png","Ref":{"SourcePath":"b.mp4"}}]}
    /// yields a.png then b.mp4.
    /// </summary>
    internal static IEnumerable<string> Traverse(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (property.Name is "Path" or "SourcePath"
                    && property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString() is { Length: > 0 } path) yield return path;
                foreach (var nested in Traverse(property.Value)) yield return nested;
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
                foreach (var nested in Traverse(item)) yield return nested;
    }

    /// <summary>
    /// Checks run in a fixed order: provider, model, references, Kling 4 paths, trim originals,
    /// then mask. The first failure throws InvalidDataException and no settings are changed.
    /// </summary>
    public static void Validate(PreviewTaskDraft draft, AppSettings settings)
    {
        // Enum.TryParse is case-sensitive here, so Provider must match an AIProvider member name
        // or a numeric value.
        if (!Enum.TryParse<AIProvider>(settings.Provider, out var provider)
            || !ProviderModelCatalog.IsAvailable(provider))
        {
            throw new InvalidDataException("The preset provider is unavailable.");
        }

        // Only the modes "Image", "Video" and "Audio" can pass, and the catalog DisplayName is
        // compared against SelectedModel alone.
        bool modelMatches = settings.Mode switch
        {
            "Image" => ProviderModelCatalog.GetImages(provider).Any(item
                => item.DisplayName == settings.SelectedModel),
            "Video" => ProviderModelCatalog.GetVideos(provider).Any(item
                => item.DisplayName == settings.SelectedModel),
            "Audio" => ProviderModelCatalog.GetAudio(provider).Any(item
                => item.DisplayName == settings.SelectedModel),
            _ => false
        };
        if (!modelMatches)
        {
            throw new InvalidDataException("The preset model is not supported by this provider. The current task was kept.");
        }

        // Duplicate reference Ids make ToDictionary throw ArgumentException instead of the
        // InvalidDataException used by the other checks.
        var references = draft.References.ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var id in ReferencedIds(settings).Distinct())
        {
            // An id passes only if the draft carries a reference with that id and the reference's
            // LocalPath exists on disk.
            if (!references.TryGetValue(id, out var record) || !File.Exists(record.LocalPath))
                throw new InvalidDataException("A saved reference is missing. Relink it before applying this preset.");
        }
        foreach (var path in Kling4Paths(settings.Kling4DraftJson))
            if (!File.Exists(path)) throw new InvalidDataException("A saved Kling 4 reference is missing.");
        foreach (var reference in draft.References)
            if (reference.SourceSelection is { } selection && !File.Exists(selection.SourcePath))
                throw new InvalidDataException("The original for a saved trim is missing.");
        if (!string.IsNullOrEmpty(settings.InpaintMaskPath) && !File.Exists(settings.InpaintMaskPath))
            throw new InvalidDataException("The saved mask is missing.");
    }
}

/// <summary>
/// One store per library file path; _baseline is what lets Save tell local edits apart from changes
/// another writer made to the file.
/// </summary>
public sealed class PreviewLibraryStore
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };
    /// <summary>
    /// Shared by every store in the process and keyed case-insensitively by full path, so saves to
    /// the same file run one at a time; other processes are not covered.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by Load when the file is from a newer schema, or when neither it nor its backup can be
    /// read; reset at the start of each Load.
    /// </summary>
    private bool _writeBlocked;
    /// <summary>
    /// Deep copy of the last document read or written, starting empty. If a save runs before any
    /// load, every local entry counts as new and nothing on disk is deleted.
    /// </summary>
    private PreviewLibraryDocument _baseline;

    /// <summary>
    /// The full path keeps Gates keys and the .backup and .tmp siblings the same however the path
    /// was given.
    /// </summary>
    public PreviewLibraryStore(string filePath) { FilePath = Path.GetFullPath(filePath); _baseline = new PreviewLibraryDocument(); }
    public string FilePath { get; }
    public string? RecoveryWarning { get; private set; }
    /// <summary>
    /// Deep clone via JSON round trip, so later edits to a returned document never alter _baseline.
    /// </summary>
    private static PreviewLibraryDocument Copy(PreviewLibraryDocument value)
        => JsonSerializer.Deserialize<PreviewLibraryDocument>(JsonSerializer.Serialize(value))!;

    public PreviewLibraryDocument Load()
    {
        RecoveryWarning = null; _writeBlocked = false;
        // A missing file yields an empty document and leaves _baseline unchanged.
        if (!File.Exists(FilePath)) return new PreviewLibraryDocument();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            // Checked before Read, because Read would reject a higher version as invalid and send
            // it down the backup path as if it were damaged.
            if (document.RootElement.TryGetProperty("SchemaVersion", out var version)
                && version.TryGetInt32(out var value) && value > 1)
            {
                _writeBlocked = true;
                RecoveryWarning = "This library was created by a newer Preview build. Its data is preserved; saving is disabled.";
                return new PreviewLibraryDocument();
            }
            var loaded = Read(FilePath);
            _baseline = Copy(loaded);
            return loaded;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException)
        {
            // Any parse, IO or validation failure of the main file falls back to the ".backup"
            // file written by SaveLocked.
            try
            {
                var backup = Read(FilePath + ".backup");
                RecoveryWarning = "Recovered the library backup; the damaged file is preserved.";
                // The damaged file is copied to a millisecond-stamped name and left in place until
                // the next save replaces it. An IOException from this copy reaches the inner
                // catch, which blocks writes even though the backup was read.
                File.Copy(FilePath, FilePath + ".damaged-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _baseline = Copy(backup);
                return backup;
            }
            catch (Exception backupException) when (backupException is IOException or JsonException or InvalidDataException)
            {
                _writeBlocked = true;
                RecoveryWarning = "The library could not be read. Its files are preserved; saving is disabled.";
                return new PreviewLibraryDocument();
            }
        }
    }

    private static PreviewLibraryDocument Read(string path)
    {
        // Rejects a null document, any version other than 1, a null Projects, Presets, Entities or
        // GenerationProjects, and repeated project Ids.
        var document = JsonSerializer.Deserialize<PreviewLibraryDocument>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("Empty library.");
        if (document.SchemaVersion != 1)
            throw new InvalidDataException("Unsupported library version.");
        if (document.Projects == null || document.Presets == null
            || document.Entities == null || document.GenerationProjects == null
            || document.Projects.Select(item => item.Id).Distinct().Count() != document.Projects.Count)
            throw new InvalidDataException("Invalid library.");
        return document;
    }

    /// <summary>
    /// Used inside SaveLocked's exception filter. Only JsonException is caught here, and an
    /// exception thrown from a filter makes that filter count as false.
    /// </summary>
    private static bool IsNewerSchema(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("SchemaVersion", out var version)
                && version.TryGetInt32(out var value) && value > 1;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Three-way merge keyed by id, starting from the latest on-disk entries. Entries are compared
    /// by their serialized JSON, and entries added only on disk are kept.
    /// </summary>
    private static List<T> MergeEntries<T>(IEnumerable<T> baseline, IEnumerable<T> local,
        IEnumerable<T> latest, Func<T, string> id)
    {
        var baselineById = baseline.ToDictionary(id);
        var localById = local.ToDictionary(id);
        var latestById = latest.ToDictionary(id);
        // Entries the baseline had but local removed are deleted from the result, even if they
        // changed on disk meanwhile.
        foreach (var key in baselineById.Keys.Where(key => !localById.ContainsKey(key))) latestById.Remove(key);
        foreach (var pair in localById)
        {
            // Local wins when the entry is new, was edited locally, or is unchanged on disk. E.g.
            // baseline A1, local A1, disk A2 keeps A2; baseline A1, local A3, disk A2 takes A3;
            // local A1 unchanged but deleted on disk stays deleted.
            if (!baselineById.TryGetValue(pair.Key, out var original)
                || JsonSerializer.Serialize(original) != JsonSerializer.Serialize(pair.Value)
                || (latestById.TryGetValue(pair.Key, out var changed)
                    && JsonSerializer.Serialize(changed) == JsonSerializer.Serialize(original)))
                latestById[pair.Key] = pair.Value;
        }
        return latestById.Values.ToList();
    }

    public void Save(PreviewLibraryDocument document)
    {
        lock (Gates.GetOrAdd(FilePath, _ => new object()))
            SaveLocked(document);
    }

    private void SaveLocked(PreviewLibraryDocument document)
    {
        // The recovery warning set by Load becomes the exception message.
        if (_writeBlocked) throw new InvalidDataException(RecoveryWarning);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        if (File.Exists(FilePath))
        {
            try
            {
                var latest = Read(FilePath);
                document.Projects = MergeEntries(_baseline.Projects, document.Projects, latest.Projects, item => item.Id);
                document.Presets = MergeEntries(_baseline.Presets, document.Presets, latest.Presets, item => item.Id);
                document.Entities = MergeEntries(_baseline.Entities, document.Entities, latest.Entities, item => item.Id);
                // Generation project assignments use a simpler two-way rule. Keys the baseline had
                // and the document lacks are removed from the on-disk map, and document values
                // override only when new or different from the baseline.
                var assignments = latest.GenerationProjects;
                foreach (var id in _baseline.GenerationProjects.Keys.Where(id => !document.GenerationProjects.ContainsKey(id)))
                    assignments.Remove(id);
                foreach (var pair in document.GenerationProjects)
                {
                    if (!_baseline.GenerationProjects.TryGetValue(pair.Key, out var original)
                        || original != pair.Value)
                        assignments[pair.Key] = pair.Value;
                }
                document.GenerationProjects = assignments;
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException && !IsNewerSchema(FilePath)) { }
        }
        // Prunes the caller's document objects in place: presets keep only task settings, and
        // references and entity images become ReferenceOnly copies.
        foreach (var preset in document.Presets)
        {
            preset.Draft.Settings = preset.Draft.Settings.Where(pair => PreviewTaskDraftPolicy.IsTaskSetting(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            preset.Draft.References = preset.Draft.References.Select(PreviewTaskDraftPolicy.ReferenceOnly).ToList();
        }
        foreach (var entity in document.Entities)
            entity.Images = entity.Images.Select(PreviewTaskDraftPolicy.ReferenceOnly).ToList();

        // A unique temp name in the same folder keeps the final move on the same volume.
        var path = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(document, Options));
            // Flush(true) forces the written bytes to disk before the file replaces the library.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write)) stream.Flush(true);
            // The backup is refreshed only from a file that still reads as valid, so a damaged
            // library never replaces a good backup.
            if (File.Exists(FilePath))
            {
                try
                {
                    Read(FilePath);
                    File.Copy(FilePath, FilePath + ".backup", true);
                }
                catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException) { }
            }
            // The overwrite replaces the library in one step. Only after it succeeds does
            // _baseline advance; if an earlier step fails, the finally block deletes the temp
            // file.
            File.Move(path, FilePath, true);
            _baseline = Copy(document);
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }
}
