/*
 * Keeps two sets of state on disk. The first is a bridge state: it records where inputs sent from
 * Premiere came from, and generated results and prepared files inherit that origin. The second is
 * a library of projects, task presets and entities, which exists only when
 * PreviewRuntime.IsEnabled is true. Bridge origins are stored by path and by record id, resolved
 * from reference paths, and passed to PreviewBridgeSender when a result is sent back. Library
 * commands run through PreviewAction or RunPreviewActionAsync, which turn expected exceptions into
 * PreviewLibraryStatus. After a change they refresh the observable collections, save the library
 * and re-filter the gallery. InitializePreviewLibrary builds every command and also initializes
 * the bridge, so it must run before any command or bridge save is used.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null until InitializePreviewBridge runs, and SavePreviewBridge does nothing while it
    /// is null.
    /// </summary>
    private PreviewBridgeStore? _previewBridgeStore;
    /// <summary>
    /// Starts as an empty state so the bound getters work before the stored state is loaded, which
    /// replaces this object.
    /// </summary>
    private PreviewBridgeState _previewBridge = new();
    /// <summary>
    /// Created only when the library is shown; otherwise _previewLibrary stays an empty document
    /// and PersistPreviewLibrary returns early.
    /// </summary>
    private PreviewLibraryStore? _previewLibraryStore;
    private PreviewLibraryDocument _previewLibrary = new();
    /// <summary>
    /// The project that scopes the gallery filter; _previewManagedProject below is the one being
    /// edited in the library view.
    /// </summary>
    private PreviewProject? _previewProject;
    private PreviewProject? _previewManagedProject;
    private PreviewTaskPreset? _previewPreset;
    private PreviewEntity? _previewEntity;
    private string _previewName = "";
    private string _previewNotes = "";
    private string _previewStatus = "";
    private PreviewEntityRole _previewRole = PreviewEntityRole.General;
    private bool _previewBusy;

/// <summary>
/// The entry order matches the indices used by PremiereReturnIndex: 0 is project, 1 is source, 2 is
/// playhead.
/// </summary>
public string[] PremiereReturnOptions => !PreviewRuntime.IsEnabled
    ? [
        Localized("Project only", "Только в проект"),
        Localized("Timeline · source position", "Таймлайн · исходная позиция"),
        Localized("Timeline · playhead", "Таймлайн · текущий курсор")
    ]
    : [
        Localized("Project only", "Только в проект"),
        Localized("Timeline · source position", "Таймлайн · исходная позиция")
        ];
public int PremiereReturnIndex
{
    // Maps the stored mode string to the picker index: "source" is 1, "playhead" is 2, and
    // anything else, including an unknown string, shows as 0 ("project"). A picker whose list is
    // given anew (a language change) passes -1 while it has no selection, which is no choice.
    get => PremiereReturnMode switch { "source" => 1, "playhead" => 2, _ => 0 };
    // Any non-negative index other than 1 or 2 becomes "project"; for example, 3 stores "project"
    // and reads back as 0.
    set { if (value >= 0) SetPremiereReturnMode(value switch { 2 => "playhead", 1 => "source", _ => "project" }); }
}
/// <summary>
/// These setters act only on true, so a radio button that writes false when another one is checked
/// leaves the mode unchanged.
/// </summary>
public bool PremiereProjectOnly { get => PremiereReturnMode == "project"; set { if (value) { SetPremiereReturnMode("project"); } } }
public bool PremiereAtSource { get => PremiereReturnMode == "source"; set { if (value) { SetPremiereReturnMode("source"); } } }
public bool PremiereAtPlayhead { get => PremiereReturnMode == "playhead"; set { if (value) { SetPremiereReturnMode("playhead"); } } }
    /// <summary>
    /// Every property that reads PremiereReturnMode is raised, so the picker and all three radio
    /// buttons stay consistent after any one of them changes the mode.
    /// </summary>
    private void SetPremiereReturnMode(string mode)
    {
        PremiereReturnMode = mode;
        RaisePropertyChanged(nameof(PremiereReturnIndex));
        foreach (var property in new[] { nameof(PremiereProjectOnly), nameof(PremiereAtSource), nameof(PremiereAtPlayhead) })
        {
            RaisePropertyChanged(property);
        }
    }
    /// <summary>
    /// Each set writes the whole bridge state through SavePreviewBridge at once.
    /// </summary>
    public bool PreviewReturnToSourcePosition
    {
        get => _previewBridge.ReturnToSourcePosition;
        set { _previewBridge.ReturnToSourcePosition = value; RaisePropertyChanged(); SavePreviewBridge(); }
    }
    public string PreviewTargetBin
    {
        get => _previewBridge.TargetBin;
        // A null bin name falls back to "TalnoVel" instead of being stored as null.
        set { _previewBridge.TargetBin = value ?? "TalnoVel"; RaisePropertyChanged(); SavePreviewBridge(); }
    }

    private void InitializePreviewBridge()
    {
        // The file name depends on the runtime flag, so the two modes keep separate bridge state
        // files.
        _previewBridgeStore = new PreviewBridgeStore(Path.Combine(AppPaths.ForCurrentUser().DataDirectory, PreviewRuntime.IsEnabled ? "preview-bridge.json" : "premiere-return.json"));
        _previewBridge = _previewBridgeStore.Load();
        // The load replaced _previewBridge, so the bound properties are raised to re-read the
        // loaded values.
        RaisePropertyChanged(nameof(PremiereReturnMode));
        RaisePropertyChanged(nameof(PremiereReturnIndex));
        RaisePropertyChanged(nameof(PreviewTargetBin));
        // A warning from loading the store is shown in the library status line.
        if (_previewBridgeStore.Warning is { } warning)
        {
            PreviewLibraryStatus = warning;
        }
    }

    private void SavePreviewBridge()
    {
        if (_previewBridgeStore is null)
        {
            return;
        }
        // Only IO and access errors are caught, and they become the status text; any other
        // exception propagates to the caller.
        try { _previewBridgeStore.Save(_previewBridge); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { PreviewLibraryStatus = exception.Message; }
    }

    private void RememberPreviewBridgeInput(BridgeCommand command, string storedPath)
    {
        // Only Premiere commands that carry a valid origin are remembered; every other command
        // leaves the state untouched and nothing is saved.
        if (command.SourceApplication != "premiere" ||
            command.PreviewOrigin is not { } origin || !origin.IsValid)
        {
            return;
        }
        var source = command.SourcePath;
        if (source is not null)
        {
            // The origin is stored under both the original source path and the stored local copy,
            // so a later Resolve finds it by either path.
            _previewBridge.InputOrigins[source] = origin;
        }
        _previewBridge.InputOrigins[storedPath] = origin;
        SavePreviewBridge();
    }

    /// <summary>
    /// Copies an origin to a prepared file derived from source. It looks up the gallery item whose
    /// local path equals source, ignoring case, and resolves using both source and that item's
    /// imported source path. OfType drops the null path when no item matches. Nothing is saved when
    /// neither path resolves.
    /// </summary>
    private void RememberPreviewDerivedReference(string source, string prepared)
    {
        var sample = GalleryItems.FirstOrDefault(item => string.Equals(item.Record.LocalPath, source, StringComparison.OrdinalIgnoreCase));
        var resolved = _previewBridge.Resolve(new[] { source, sample?.Record.ImportedSourcePath }.OfType<string>());
        if (resolved is null)
        {
            return;
        }
        _previewBridge.InputOrigins[prepared] = resolved;
        SavePreviewBridge();
    }

    /// <summary>
    /// A child generation copies its parent's origin by record id. Otherwise the origin is resolved
    /// from the record's reference paths, plus the imported source paths of gallery items whose
    /// local path is one of those references. The state is saved even when nothing was inherited.
    /// </summary>
    private void TagPreviewBridgeGeneration(GenerationRecord record, string? parentRecordId)
    {
        PreviewBridgeOrigin? inherited;
        if (parentRecordId is not null)
        {
            _previewBridge.GenerationOrigins.TryGetValue(parentRecordId, out inherited);
        }
        else
        {
            // Materialised once so that the Contains check inside Where does not enumerate
            // ReferencePaths again for every gallery item.
            var referencePaths = record.ReferencePaths.ToArray();
            var importedSources = GalleryItems
                .Where(item => item.Record.LocalPath is { } path && referencePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                .Select(item => item.Record.ImportedSourcePath);
            inherited = _previewBridge.Resolve([.. referencePaths, .. importedSources.OfType<string>()]);
        }
        if (inherited is not null)
        {
            _previewBridge.GenerationOrigins[record.Id] = inherited;
        }
        SavePreviewBridge();
    }

    private async Task<bool> SendPreviewToEditorAsync(GalleryItemViewModel item)
    {
        // Returns false without sending anything when the default editor is "davinci"; true means
        // the result was handed to PreviewBridgeSender.
        if (_defaultEditingApplication == "davinci")
        {
            return false;
        }
        // origin stays null when the item has no generation origin recorded in the bridge state.
        _previewBridge.GenerationOrigins.TryGetValue(item.Id, out var origin);
        var mediaPath = item.Record.LocalPath;
        // An image is first prepared at full resolution into a "Premiere" folder under the
        // reference directory, and the prepared path is what gets sent.
        if (item.Record.MediaType == "image")
        {
            mediaPath = (await WindowsImageInputPreparer.PrepareFullResolutionAsync(
                item.Record.LocalPath, Path.Combine(AppPaths.ForCurrentUser().ReferenceDirectory, "Premiere"))).Path;
        }
        await PreviewBridgeSender.SendAsync(AppPaths.ForCurrentUser(), mediaPath, item.Record.MediaType,
            PreviewTargetBin, origin, PreviewReturnToSourcePosition, default, PremiereReturnMode);
        // In source mode with no saved origin, the message says placement falls back to the
        // current playhead.
        ActivityText = PremiereReturnMode == "source" && origin is null
            ? Localized("Sent to Bifrost Bridge for placement at the current playhead (no saved source position).", "Отправлено в Bifrost Bridge для вставки у текущего курсора: исходная позиция не сохранена.")
            : Localized("Sent to Bifrost Bridge. Results are collected in the Premiere project bin.", "Отправлено в Bifrost Bridge. Результаты собираются в папке проекта Premiere.");
        return true;
    }
    public event Action? PreviewLibraryRequested;
    public bool ShowsPreviewLibrary => PreviewRuntime.IsEnabled;
    public ObservableCollection<PreviewProject> PreviewProjectOptions { get; } = [];
    public ObservableCollection<PreviewProject> PreviewProjects { get; } = [];
    public ObservableCollection<PreviewTaskPreset> PreviewPresets { get; } = [];
    public ObservableCollection<PreviewEntity> PreviewEntities { get; } = [];
    public ObservableCollection<GalleryItemViewModel> PreviewEntityImages { get; } = [];
    public IEnumerable<PreviewEntityRole> PreviewEntityRoles => Enum.GetValues<PreviewEntityRole>();
    public string PreviewLibraryLabel => Localized("Library", "Библиотека");
    public string PreviewProjectLabel => Localized("Project", "Проект");
    /// <summary>
    /// A null value becomes an empty string, so RequirePreviewName always has a string to check.
    /// </summary>
    public string PreviewName { get => _previewName; set => SetProperty(ref _previewName, value ?? ""); }
    public string PreviewNotes { get => _previewNotes; set => SetProperty(ref _previewNotes, value ?? ""); }
    /// <summary>
    /// Written only by this class: action errors, store warnings and confirmations all go here.
    /// </summary>
    public string PreviewLibraryStatus { get => _previewStatus; private set => SetProperty(ref _previewStatus, value); }
    public bool IsPreviewLibraryBusy { get => _previewBusy; private set => SetProperty(ref _previewBusy, value); }
    public PreviewEntityRole PreviewRole { get => _previewRole; set => SetProperty(ref _previewRole, value); }

    public PreviewProject? SelectedPreviewProject
    {
        get => _previewProject;
        set
        {
            // The rest runs only when the selection really changed and the library is shown; the
            // "All projects" entry has an empty Id and is stored as no active project. The null
            // the project box writes while its list is refilled is not a choice and is ignored.
            if (value is null || !SetProperty(ref _previewProject, value) || !ShowsPreviewLibrary) return;
            _previewLibrary.ActiveProjectId = string.IsNullOrEmpty(value?.Id) ? null : value.Id;
            // ActiveProjectId must be set before RefreshPreviewGalleryScope, because the gallery
            // filter reads it through PreviewProjectMatches.
            PersistPreviewLibrary();
            RefreshPreviewGalleryScope();
        }
    }

    public PreviewProject? SelectedPreviewManagedProject
    {
        get => _previewManagedProject;
        // Selecting a managed project copies its name into the shared PreviewName edit field,
        // which the rename command then reads.
        set { if (SetProperty(ref _previewManagedProject, value) && value is not null) PreviewName = value.Name; }
    }

    public PreviewTaskPreset? SelectedPreviewPreset
    {
        get => _previewPreset;
        // PreviewPresetSummary is computed from the selection, so it is raised along with the name
        // copy.
        set { if (SetProperty(ref _previewPreset, value) && value is not null) { PreviewName = value.Name; RaisePropertyChanged(nameof(PreviewPresetSummary)); } }
    }

    /// <summary>
    /// Shows a hint text when no preset is selected.
    /// </summary>
    public string PreviewPresetSummary => SelectedPreviewPreset?.Draft.Summary
        ?? Localized("Save the entire current task: model, settings and ordered references.", "Сохраняется вся задача: модель, настройки и порядок референсов.");

    public PreviewEntity? SelectedPreviewEntity
    {
        get => _previewEntity;
        set
        {
            // The image list is rebuilt on every real change. Selecting null clears the images but
            // leaves the name, notes and role fields as they were.
            if (!SetProperty(ref _previewEntity, value)) return;
            PreviewEntityImages.Clear();
            if (value is null) return;
            PreviewName = value.Name;
            PreviewNotes = value.Notes;
            PreviewRole = value.Role;
            // Images whose local file no longer exists are skipped.
            foreach (var image in value.Images.Where(image => File.Exists(image.LocalPath)))
            {
                PreviewEntityImages.Add(CreateGalleryItemViewModel(image));
            }
        }
    }

    /// <summary>
    /// All of these are assigned in InitializePreviewLibrary and hold null until then.
    /// </summary>
    public System.Windows.Input.ICommand OpenPreviewLibraryCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand CreatePreviewProjectCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand RenamePreviewProjectCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand ArchivePreviewProjectCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand SelectPreviewManagedProjectCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand AssignPreviewGenerationCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand SavePreviewPresetCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand ApplyPreviewPresetCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand DeletePreviewPresetCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand SavePreviewEntityCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand UpdatePreviewEntityCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand UsePreviewEntityCommand { get; private set; } = default!;
    public System.Windows.Input.ICommand DeletePreviewEntityCommand { get; private set; } = default!;

    private void InitializePreviewLibrary()
    {
        OpenPreviewLibraryCommand = new RelayCommand(() =>
        {
            if (ShowsPreviewLibrary) PreviewLibraryRequested?.Invoke();
        });
        CreatePreviewProjectCommand = new RelayCommand(() => PreviewAction(() =>
        {
            // RequirePreviewName throws on a blank name; PreviewAction catches that and shows it
            // as status, so no project is added.
            var project = new PreviewProject { Name = RequirePreviewName() };
            _previewLibrary.Projects.Add(project);
            // The new project becomes active. RefreshPreviewLibrary then selects it in the project
            // box before the save and gallery refresh.
            _previewLibrary.ActiveProjectId = project.Id;
            RefreshPreviewLibrary();
            PersistPreviewLibrary();
            RefreshPreviewGalleryScope();
        }));
        RenamePreviewProjectCommand = new RelayCommand(() => PreviewAction(() =>
        {
            var selected = SelectedPreviewManagedProject;
            // Looked up by Id in the document, so the rename applies to the instance that gets
            // saved.
            var project = selected is null ? null : _previewLibrary.Projects.FirstOrDefault(item => item.Id == selected.Id);
            if (project is null) return;
            project.Name = RequirePreviewName();
            RefreshPreviewLibrary(); PersistPreviewLibrary();
        }));
        ArchivePreviewProjectCommand = new RelayCommand(() => PreviewAction(() =>
        {
            var selected = SelectedPreviewManagedProject;
            if (selected is null) return;
            // Toggles the flag: an archived project is restored, and an active one is archived.
            _previewLibrary.ArchiveProject(selected.Id, !selected.Archived);
            RefreshPreviewLibrary(); PersistPreviewLibrary(); RefreshPreviewGalleryScope();
        }));
        // Archived projects are not in PreviewProjectOptions and are ignored. The assignment goes
        // through the SelectedPreviewProject setter, which saves and refreshes the gallery scope.
        SelectPreviewManagedProjectCommand = new RelayCommand(() =>
        {
            var project = SelectedPreviewManagedProject;
            if (project is not null && !project.Archived)
                SelectedPreviewProject = PreviewProjectOptions.FirstOrDefault(item => item.Id == project.Id);
        });
        AssignPreviewGenerationCommand = new RelayCommand(() => PreviewAction(() =>
        {
            // The exception is caught by PreviewAction and shown as the status text.
            var selected = SelectedGalleryItem ?? throw new InvalidOperationException(Localized("Select a result in the gallery first.", "Сначала выберите результат в галерее."));
            _previewLibrary.AssignGeneration(selected.Id, _previewLibrary.ActiveProjectId);
            PersistPreviewLibrary(); RefreshPreviewGalleryScope();
            PreviewLibraryStatus = Localized("Result assigned. Original files stay in place.", "Результат привязан. Исходные файлы остаются на месте.");
        }));
        // The returned task is discarded. RunPreviewActionAsync catches the expected exceptions
        // itself, and its busy flag blocks a second run until this one finishes.
        SavePreviewPresetCommand = new RelayCommand(() => _ = RunPreviewActionAsync(SavePreviewPresetAsync));
        ApplyPreviewPresetCommand = new RelayCommand(() => _ = RunPreviewActionAsync(async () =>
        {
            var preset = SelectedPreviewPreset;
            if (preset is not null) await ApplyPreviewTaskDraftAsync(preset.Draft);
        }));
        DeletePreviewPresetCommand = new RelayCommand(() => PreviewAction(() =>
        {
            var preset = SelectedPreviewPreset;
            if (preset is not null)
            {
                // Removes every preset with the selected Id, then refreshes and saves.
                _previewLibrary.Presets.RemoveAll(item => item.Id == preset.Id);
                RefreshPreviewLibrary(); PersistPreviewLibrary();
            }
        }));
        SavePreviewEntityCommand = new RelayCommand(() => _ = RunPreviewActionAsync(SavePreviewEntityAsync));
        UpdatePreviewEntityCommand = new RelayCommand(() => PreviewAction(() =>
        {
            var selected = SelectedPreviewEntity;
            // Looked up by Id so the edits change the entity held in the saved document.
            var entity = selected is null ? null : _previewLibrary.Entities.FirstOrDefault(item => item.Id == selected.Id);
            if (entity is null) return;
            entity.Name = RequirePreviewName();
            entity.Notes = PreviewNotes;
            entity.Role = PreviewRole;
            RefreshPreviewLibrary(); PersistPreviewLibrary();
        }));
        UsePreviewEntityCommand = new RelayCommand(() => _ = RunPreviewActionAsync(UsePreviewEntityAsync));
        DeletePreviewEntityCommand = new RelayCommand(() => PreviewAction(() =>
        {
            var entity = SelectedPreviewEntity;
            if (entity is not null)
            {
                _previewLibrary.Entities.RemoveAll(item => item.Id == entity.Id);
                RefreshPreviewLibrary(); PersistPreviewLibrary();
            }
        }));
        InitializePreviewBridge();
        InitializePreviewPadding();
        // The bridge and padding are always initialized; the library store is only created when
        // the library is shown.
        if (!ShowsPreviewLibrary) return;
        _previewLibraryStore = new PreviewLibraryStore(Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "preview-library.json"));
        _previewLibrary = _previewLibraryStore.Load();
        RefreshPreviewLibrary();
        // With no recovery warning the status is cleared to an empty string.
        PreviewLibraryStatus = _previewLibraryStore.RecoveryWarning ?? "";
    }

    private void RefreshPreviewLibrary()
    {
        var active = _previewLibrary.ActiveProjectId;
        PreviewProjectOptions.Clear();
        // The "All projects" entry with an empty Id is always first, so PreviewProjectOptions[0]
        // below always exists.
        PreviewProjectOptions.Add(new PreviewProject { Id = "", Name = Localized("All projects", "Все проекты") });
        // Archived projects are left out of the filter options but stay in PreviewProjects for
        // management.
        foreach (var project in _previewLibrary.Projects.Where(item => !item.Archived)) PreviewProjectOptions.Add(project);
        // The field is assigned directly to skip the setter's save and refresh. If the active id
        // is null, archived or missing, "All projects" is selected; for example, an archived
        // active project falls back to index 0.
        _previewProject = PreviewProjectOptions.FirstOrDefault(item => item.Id == active) ?? PreviewProjectOptions[0];
        RaisePropertyChanged(nameof(SelectedPreviewProject));
        ReplacePreviewCollection(PreviewProjects, _previewLibrary.Projects);
        ReplacePreviewCollection(PreviewPresets, _previewLibrary.Presets);
        ReplacePreviewCollection(PreviewEntities, _previewLibrary.Entities);
    }

    private static void ReplacePreviewCollection<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        // items is copied with ToArray before the collection is filled.
        foreach (var item in items.ToArray()) collection.Add(item);
    }

    /// <summary>
    /// A blank or whitespace name throws InvalidOperationException, which the action wrappers
    /// report. Otherwise the name comes back trimmed, so "  Hero " becomes "Hero".
    /// </summary>
    private string RequirePreviewName()
    {
        if (string.IsNullOrWhiteSpace(PreviewName))
            throw new InvalidOperationException(Localized("Enter a name first.", "Сначала укажите название."));
        return PreviewName.Trim();
    }

    /// <summary>
    /// Runs synchronously without setting the busy flag. It is skipped while an async action holds
    /// the flag or while the library is hidden.
    /// </summary>
    private void PreviewAction(Action action)
    {
        if (!ShowsPreviewLibrary || IsPreviewLibraryBusy) return;
        try { action(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { PreviewLibraryStatus = exception.Message; }
    }

    private async Task RunPreviewActionAsync(Func<Task> action)
    {
        if (!ShowsPreviewLibrary || IsPreviewLibraryBusy) return;
        // The flag is set before awaiting and cleared in finally, so a failed action cannot leave
        // the library blocked.
        IsPreviewLibraryBusy = true;
        try { await action(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.Text.Json.JsonException)
        { PreviewLibraryStatus = exception.Message; }
        finally { IsPreviewLibraryBusy = false; }
    }

    private void PersistPreviewLibrary()
    {
        if (!ShowsPreviewLibrary || _previewLibraryStore is null) return;
        // InvalidDataException from the store is also reported as status instead of propagating.
        try { _previewLibraryStore.Save(_previewLibrary); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { PreviewLibraryStatus = exception.Message; }
    }

    /// <summary>
    /// Re-applies the gallery filter. If the selected item falls out of the active project, the
    /// first filtered item takes its place. If none remain, the selection is cleared and playback
    /// is unloaded.
    /// </summary>
    private void RefreshPreviewGalleryScope()
    {
        RefreshGalleryFilter();
        if (SelectedGalleryItem is { } selected && !PreviewProjectMatches(selected.Id))
        {
            var replacement = FilteredGalleryItems.FirstOrDefault();
            if (replacement is not null) SelectGalleryItem(replacement, false);
            else { selected.IsSelected = false; SelectedGalleryItem = null; Playback.Unload(); }
        }
    }

    /// <summary>
    /// When the library is hidden, every record matches, so the gallery is unscoped.
    /// </summary>
    private bool PreviewProjectMatches(string recordId)
        => !ShowsPreviewLibrary || _previewLibrary.MatchesProject(recordId, _previewLibrary.ActiveProjectId);

    private void TagPreviewGeneration(GenerationRecord record, string? parentRecordId = null)
    {
        // Input assets get no bridge origin and no project.
        if (record.IsInputAsset) return;
        // Bridge tagging happens before the library check, so origins are kept even when the
        // library is hidden.
        TagPreviewBridgeGeneration(record, parentRecordId);
        if (!ShowsPreviewLibrary) return;
        // A child generation takes its parent's project; a new one takes the active project. A
        // null id, such as "All projects" or an unassigned parent, writes no entry.
        var projectId = parentRecordId is null
            ? _previewLibrary.ActiveProjectId
            : _previewLibrary.GenerationProjects.GetValueOrDefault(parentRecordId);
        if (projectId is not null) _previewLibrary.GenerationProjects[record.Id] = projectId;
        PersistPreviewLibrary();
    }
}
