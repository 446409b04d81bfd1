/*
 * Captures the current workspace as a portable task draft, saves drafts and image sets into the
 * preview library with their files copied into a content-addressed store, and restores a draft
 * into this view model. Capture reads typed settings through PreviewTaskDraftPolicy, reads extra
 * settings from public properties by name, and keeps only the gallery items whose ids those
 * settings mention. Saving copies each file into LibraryReferences, moves origins onto the new
 * paths and rewrites paths inside the Kling4 JSON before persisting. Applying validates the draft,
 * deep-copies it, prefixes every reference id with "library-", then writes fields and properties
 * while _isApplyingWorkspaceState is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public PreviewTaskDraft CapturePreviewTaskDraft()
    {
        var current = CreateSnapshot();
        // An ordinal set makes id matching case-sensitive; it is used only to filter the reference
        // collections below.
        var ids = PreviewTaskDraftPolicy.ReferencedIds(current.Settings).ToHashSet(StringComparer.Ordinal);
        var settings = PreviewTaskDraftPolicy.Capture(current.Settings);
        // Extra settings are read by name from this view model's public properties, and names with
        // no readable property are skipped; each value is stored as a JsonElement using the
        // property's declared type, which ApplyPreviewTaskDraftAsync deserialises back to.
        foreach (var name in PreviewTaskDraftPolicy.AdditionalSettingNames)
        {
            var property = GetType().GetProperty(name);
            if (property is not null && property.CanRead)
                settings[name] = JsonSerializer.SerializeToElement(property.GetValue(this), property.PropertyType);
        }
        // DistinctBy keeps the first item for each Id in concatenation order, so a gallery item
        // wins over the same id in a later collection; records are then reduced by ReferenceOnly.
        var draft = new PreviewTaskDraft
        {
            ProjectId = _previewLibrary.ActiveProjectId,
            Settings = settings,
            References = GalleryItems.Concat(AllWorkflowInputs())
                .Concat(ReferenceImages)
                .Concat(VideoReferenceImages)
                .Concat(VideoElements)
                .Concat(VideoReferenceVideos)
                .Concat(VideoReferenceAudios)
                .Concat(SunoImageReferences)
                .Concat(SunoVideoReferences)
                .Concat(SunoAudioReferences)
                .Where(item => ids.Contains(item.Id))
                .DistinctBy(item => item.Id)
                .Select(item => PreviewTaskDraftPolicy.ReferenceOnly(item.Record))
                .ToList()
        };
        // Origins are looked up for every reference path plus every path inside the Kling4 draft
        // JSON, each distinct path once.
        foreach (var path in draft.References.Select(item => item.LocalPath)
            .OfType<string>()
            .Concat(PreviewTaskDraftPolicy.Kling4Paths(current.Settings.Kling4DraftJson))
            .Distinct(StringComparer.Ordinal))
        {
            // If a gallery item has exactly this path, its ImportedSourcePath is offered to the
            // resolver as a second candidate; OfType drops null candidates, and a path with no
            // resolved origin gets no entry.
            var importedSource = GalleryItems.FirstOrDefault(item => item.Record.LocalPath == path)?.Record
                .ImportedSourcePath;
            var origin = _previewBridge.Resolve(new[] { path, importedSource }.OfType<string>());
            if (origin is not null) draft.ReferenceOrigins[path] = origin;
        }
        return draft;
    }

    /// <summary>
    /// Prefers LocalPath when that file exists, otherwise ImportedSourcePath, and throws
    /// FileNotFoundException when neither exists; the result is a new record pointing at retained
    /// copies.
    /// </summary>
    private async Task<GenerationRecord> RetainPreviewReferenceAsync(GenerationRecord record)
    {
        var direct = record.LocalPath is not null && File.Exists(record.LocalPath);
        var imported = record.ImportedSourcePath is not null && File.Exists(record.ImportedSourcePath);
        if (!direct && !imported) throw new FileNotFoundException("Generated reference is no longer available.", record.LocalPath);
        var directory = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "LibraryReferences");
        var source = direct ? record.LocalPath! : record.ImportedSourcePath!;
        // When both files exist and the source resolves to LocalPath, the file stays where it is
        // instead of being imported, and the returned record drops ImportedSourcePath.
        var retainedImport = imported && direct &&
            string.Equals(Path.GetFullPath(source), Path.GetFullPath(record.LocalPath!), StringComparison.OrdinalIgnoreCase);
        var local = retainedImport ? source : await ContentAddressedReferenceStore.ImportAsync(
            source, directory);
        // With no preview file on disk, the preview points at the retained main file.
        var preview = string.IsNullOrWhiteSpace(record.PreviewPath) || !File.Exists(record.PreviewPath)
            ? local
            : await ContentAddressedReferenceStore.ImportAsync(
                record.PreviewPath, directory);
        var remote = RemoveTransientRemoteReferences(record.RemoteUrls);
        // Only the fields listed here are copied; every other GenerationRecord member takes its
        // default.
        return new GenerationRecord
        {
            Id = record.Id,
            LocalPath = local,
            PreviewPath = preview,
            ImportedSourcePath = retainedImport ? null : imported ? record.ImportedSourcePath : null,
            SourceSelection = record.SourceSelection,
            RemoteUrls = remote,
            Provider = record.Provider,
            Model = record.Model,
            MediaType = record.MediaType
        };
    }

    private async Task SavePreviewPresetAsync()
    {
        var name = RequirePreviewName();
        var draft = CapturePreviewTaskDraft();
        // Each reference is replaced by its retained copy, and an origin known for the old path is
        // also stored under the new path, so both keys resolve.
        for (var index = 0; index < draft.References.Count; index++)
        {
            var original = draft.References[index];
            draft.References[index] = await RetainPreviewReferenceAsync(original);
            if (original.LocalPath is { } oldPath &&
                draft.ReferenceOrigins.TryGetValue(oldPath, out var origin))
                draft.ReferenceOrigins[draft.References[index].LocalPath!] = origin;
        }

        // Merging onto a default AppSettings gives typed settings built from the draft alone,
        // whose file paths are rewritten below.
        var settings = PreviewTaskDraftPolicy.Merge(new AppSettings(), draft);
        var retainedDirectory = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "LibraryReferences");
        if (!string.IsNullOrWhiteSpace(settings.Kling4DraftJson))
        {
            // Each distinct Kling4 path is copied into the store, then RemapPreviewIds swaps every
            // JSON string exactly equal to an old path for its copy.
            var replacements = new Dictionary<string, string>();
            foreach (var path in PreviewTaskDraftPolicy.Kling4Paths(settings.Kling4DraftJson).Distinct(StringComparer.Ordinal).ToArray())
            {
                replacements[path] = await ContentAddressedReferenceStore.ImportAsync(path, retainedDirectory);
                if (draft.ReferenceOrigins.TryGetValue(path, out var origin))
                    draft.ReferenceOrigins[replacements[path]] = origin;
            }
            var node = System.Text.Json.Nodes.JsonNode.Parse(settings.Kling4DraftJson)!;
            RemapPreviewIds(node, replacements);
            settings.Kling4DraftJson = node.ToJsonString();
        }
        // File.Exists is false for null or missing paths, so those settings are left unchanged.
        if (File.Exists(settings.SpeechCleanedPath))
            settings.SpeechCleanedPath = await ContentAddressedReferenceStore.ImportAsync(
                settings.SpeechCleanedPath, retainedDirectory);
        if (File.Exists(settings.InpaintMaskPath))
            settings.InpaintMaskPath = await ContentAddressedReferenceStore.ImportAsync(
                settings.InpaintMaskPath, Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "LibraryReferences"));
        // Capture below rebuilds draft.Settings from typed settings only, so the extra settings
        // are set aside here and added back afterwards.
        var localtionExecutionSettings = draft.Settings
            .Where(pair => PreviewTaskDraftPolicy.AdditionalSettingNames.Contains(pair.Key))
            .ToArray();
        draft.Settings = PreviewTaskDraftPolicy.Capture(settings);
        foreach (var pair in localtionExecutionSettings)
            draft.Settings[pair.Key] = pair.Value;
        // Nothing is added to the library until every file copy above has succeeded, so a failing
        // copy leaves the presets unchanged.
        var preset = new PreviewTaskPreset { Name = name, Draft = draft };
        _previewLibrary.Presets.Add(preset);
        PersistPreviewLibrary();
        RefreshPreviewLibrary();
        SelectedPreviewPreset = preset;
        PreviewLibraryStatus = Localized("Full task saved. No API key or app preferences are stored.",
            "Задача сохранена целиком. API-ключи и настройки приложения не сохраняются.");
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; throws unless the preview library is shown.
    /// </summary>
    public Task ApplyPreviewTaskDraftAsync(PreviewTaskDraft draft)
    {
        if (!ShowsPreviewLibrary)
            throw new InvalidOperationException("Task presets are available in Preview.");
        // Validation runs against the draft merged over current settings before any state changes,
        // so a rejected draft leaves the workspace untouched.
        var merged = PreviewTaskDraftPolicy.Merge(CreateSnapshot().Settings, draft);
        PreviewTaskDraftPolicy.Validate(draft, merged);
        // A JSON round trip deep-copies the draft, so renaming ids below does not alter the
        // caller's draft or a stored preset.
        var isolated = JsonSerializer.Deserialize<PreviewTaskDraft>(
            JsonSerializer.Serialize(draft))!;
        // For example, reference "abc" becomes "library-abc", and any string value in the settings
        // equal to "abc" is then rewritten to "library-abc"; duplicate ids make ToDictionary
        // throw.
        var idMap = isolated.References.ToDictionary(
            item => item.Id, item => "library-" + item.Id);
        foreach (var reference in isolated.References) reference.Id = idMap[reference.Id];
        var encoded = System.Text.Json.Nodes.JsonNode.Parse(
            JsonSerializer.Serialize(isolated.Settings))!;
        RemapPreviewIds(encoded, idMap);
        isolated.Settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            encoded.ToJsonString())!;
        // Merged again with remapped ids; this result is what the workspace is set from.
        merged = PreviewTaskDraftPolicy.Merge(CreateSnapshot().Settings, isolated);
        // Set for the whole restore and cleared in the finally block even when a step throws.
        _isApplyingWorkspaceState = true;
        try
        {
            // Only valid origins whose file exists on disk are copied into the bridge before it is
            // saved.
            foreach (var pair in isolated.ReferenceOrigins.Where(pair =>
                         pair.Value.IsValid && File.Exists(pair.Key)))
                _previewBridge.InputOrigins[pair.Key] = pair.Value;
            SavePreviewBridge();
            // An existing gallery item with the remapped id gets only its paths and source
            // selection updated; otherwise a new item is added.
            foreach (var reference in isolated.References)
            {
                var current = GalleryItems.FirstOrDefault(item => item.Id == reference.Id);
                if (current is null)
                {
                    GalleryItems.Add(CreateGalleryItemViewModel(reference));
                }
                else
                {
                    current.Record.LocalPath = reference.LocalPath;
                    current.Record.PreviewPath = reference.PreviewPath;
                    current.Record.SourceSelection = reference.SourceSelection;
                    current.RefreshFromRecord(true);
                }
            }
            // Enum.Parse throws if the provider name matches no AIProvider member; provider, mode
            // and models are set through fields before option lists are refreshed.
            _provider = Enum.Parse<AIProvider>(merged.Provider);
            _mode = merged.Mode;
            _audioGenerationMode = merged.AudioGenerationMode;
            _selectedImageModel = merged.SelectedImageModel;
            _selectedVideoModel = merged.SelectedVideoModel;
            _selectedAudioModel = merged.SelectedAudioModel;
            _selectedModel = merged.SelectedModel;
            RestoreModePrompts(merged);
            RefreshProviderGroups();
            RefreshModeModelOptions();
            RefreshWorkflowInputProjection();
            foreach (var property in typeof(AppSettings).GetProperties()
                         .Where(property => PreviewTaskDraftPolicy.SettingNames.Contains(property.Name)))
            {
                // These settings were already applied through fields and RestoreModePrompts above,
                // so the reflective copy skips them.
                if (property.Name is nameof(AppSettings.Mode) or nameof(AppSettings.Provider)
                    or nameof(AppSettings.SelectedModel) or nameof(AppSettings.SelectedImageModel)
                    or nameof(AppSettings.SelectedVideoModel) or nameof(AppSettings.SelectedAudioModel)
                    or nameof(AppSettings.AudioGenerationMode) or nameof(AppSettings.Prompt)
                    or nameof(AppSettings.ImagePrompt) or nameof(AppSettings.VideoPrompt)
                    or nameof(AppSettings.AudioPrompt)) continue;
                // Two settings map to view model properties with different names.
                var propertyName = property.Name switch
                {
                    nameof(AppSettings.SunoCreationMode) => nameof(SelectedSunoCreationMode),
                    nameof(AppSettings.KlingShotMode) => nameof(SelectedKlingShotMode),
                    _ => property.Name
                };
                var target = GetType().GetProperty(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Public);
                // A value is copied only to a public instance property with a public setter and
                // exactly the same type; other settings are skipped.
                if (target?.SetMethod?.IsPublic == true &&
                    target.PropertyType == property.PropertyType)
                    target.SetValue(this, property.GetValue(merged));
            }
            RestoreProviderExecutionSettings(merged);
            RestoreFaceGridSettings(merged);
            ReferenceImages.Clear();
            // Ids with no matching gallery item are dropped.
            foreach (var id in merged.ReferenceImageIds) if (GalleryItems.FirstOrDefault(item => item.Id == id) is { } referenceItem) ReferenceImages.Add(referenceItem);
            RestoreWorkflowInputs(merged);

            // Null when the end-frame id matches no gallery item.
            VideoEndFrameItem = GalleryItems.FirstOrDefault(item => item.Id == merged.VideoEndFrameId);
            RestoreMediaCollection(VideoElements, merged.VideoElementIds, item => item.IsImage || item.IsVideo);
            RestoreMediaCollection(VideoReferenceVideos, merged.VideoReferenceVideoIds, item => item.IsVideo);
            RestoreMediaCollection(VideoReferenceAudios, merged.VideoReferenceAudioIds, item => item.IsAudio);
            RestoreSunoReferenceState(merged);
            RestoreSpeechSettings(merged);
            // Falls back to the first persona option, or null when there are none.
            SelectedSunoPersona = SunoPersonaOptions.FirstOrDefault(persona => persona.Id == merged.SunoPersonaId)
                ?? SunoPersonaOptions.FirstOrDefault();
            StoryboardShots.Clear();
            foreach (var shot in merged.StoryboardShots) AddShot(shot.Prompt, shot.Duration);
            // A null JSON string is read as "{}", and a null result becomes a new Kling4Draft.
            _kling4 = JsonSerializer.Deserialize<Kling4Draft>(merged.Kling4DraftJson ?? "{}") ?? new Kling4Draft();
            _inpaintMaskPath = merged.InpaintMaskPath;
            _aspectRatio = merged.AspectRatio;
            _resolution = merged.Resolution;
            _videoDuration = merged.VideoDuration;
            _nativeAudio = merged.NativeAudio;
            _videoNoSpeak = merged.VideoNoSpeak;
            // Extra settings come from the remapped draft and are deserialised to each property's
            // type; names missing from the draft keep their current values.
            foreach (var name in PreviewTaskDraftPolicy.AdditionalSettingNames)
            {
                if (!isolated.Settings.TryGetValue(name, out var element)) continue;
                var property = GetType().GetProperty(name);
                if (property?.SetMethod?.IsPublic == true)
                    property.SetValue(this, JsonSerializer.Deserialize(element, property.PropertyType));
            }
            // Prompts are restored a second time, after all setters above have run.
            RestoreModePrompts(merged);
            RaiseModeProperties();
            RaiseAudioModelProperties();
            RaiseVideoInputProperties();
            // Raises change notification for every readable public property so every binding reads
            // the restored values.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                         .Where(property => property.CanRead))
                RaisePropertyChanged(property.Name);
            RefreshGalleryFilter();
        }
        finally
        {
            _isApplyingWorkspaceState = false;
        }
        // Saving and the cost estimate start only after the flag is cleared; the estimate is not
        // awaited.
        QueueSave();
        _ = RefreshCostEstimateAsync();
        PreviewLibraryStatus = Localized("Task restored. Review it before generating.",
            "Задача восстановлена. Проверьте её перед запуском.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks objects and arrays recursively and replaces any string value exactly equal to a key in
    /// ids; property names are never changed. The object's pairs are copied with ToArray first
    /// because assigning obj[pair.Key] while enumerating the object itself would modify it
    /// mid-iteration.
    /// </summary>
    private static void RemapPreviewIds(System.Text.Json.Nodes.JsonNode? node, IReadOnlyDictionary<string, string> ids)
    {
        if (node is System.Text.Json.Nodes.JsonObject obj)
        {
            foreach (var pair in obj.ToArray())
            {
                if (pair.Value is System.Text.Json.Nodes.JsonValue value &&
                    value.TryGetValue<string>(out var text) && ids.TryGetValue(text, out var replacement))
                    obj[pair.Key] = replacement;
                else RemapPreviewIds(pair.Value, ids);
            }
        }
        else if (node is System.Text.Json.Nodes.JsonArray arr)
            for (var index = 0; index < arr.Count; index++)
            {
                if (arr[index] is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var text) && ids.TryGetValue(text, out var replacement))
                    arr[index] = replacement;
                else RemapPreviewIds(arr[index], ids);
            }
    }

    /// <summary>
    /// Picks the image sources for the current mode: Kling4 image assets when those inputs are
    /// shown and a video model is selected, else the reference collection of image, video or Suno
    /// mode.
    /// </summary>
    private IEnumerable<GalleryItemViewModel> CurrentPreviewImages()
    {
        var values = ShowsKling4Inputs && SelectedVideoModelId is { } model
            ? _kling4.Assets(model).Where(asset => asset.Kind == "image").Select(asset =>
                CreateGalleryItemViewModel(new GenerationRecord
                {
                    LocalPath = asset.Path,
                    MediaType = "image",
                    IsInputAsset = true
                }))
            : IsImageMode ? ReferenceImages
            : IsVideoMode ? VideoReferenceImages.Concat(VideoElements).Concat(new[] { VideoStartFrameItem, VideoEndFrameItem }.OfType<GalleryItemViewModel>())
            : SunoImageReferences;
        // Only image items with a local file are kept, one per Id.
        return values.Where(item => item.IsImage && item.HasLocalFile).DistinctBy(item => item.Id);
    }

    private async Task SavePreviewEntityAsync()
    {
        var name = RequirePreviewName();
        var images = CurrentPreviewImages().ToArray();
        // With no current image references, the selected gallery image is used if it is an image
        // with a local file.
        if (images.Length == 0 && SelectedGalleryItem is { IsImage: true, HasLocalFile: true } selected)
            images = [selected];
        if (images.Length == 0)
            throw new InvalidOperationException(Localized("Add image references or select a generated image first.",
                "Добавьте референсы или выберите готовую фотографию."));
        var entity = new PreviewEntity
        {
            Name = name,
            Role = PreviewRole,
            Notes = PreviewNotes
        };
        // Images are retained one at a time; a missing file throws before the entity is added, so
        // the library is unchanged.
        foreach (var image in images)
            entity.Images.Add(await RetainPreviewReferenceAsync(image.Record));
        _previewLibrary.Entities.Add(entity);
        PersistPreviewLibrary();
        RefreshPreviewLibrary();
        SelectedPreviewEntity = entity;
        PreviewLibraryStatus = Localized("Reference collection saved with its role and notes.",
            "Набор референсов сохранён с ролью и описанием.");
    }
}
