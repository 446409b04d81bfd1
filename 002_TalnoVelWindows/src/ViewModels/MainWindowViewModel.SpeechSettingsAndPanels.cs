/*
 * Exposes speech-generation settings, licence and welcome state, the saved-prompt library, gallery
 * emptiness flags and voice-capture state to the bound window. Most speech settings live in the
 * record _speech262, which each setter replaces through a `with` copy before calling
 * RefreshSpeech262 to notify, save and re-estimate cost. InitializeShellParity has to run before
 * any command here is used, because it builds every command and subscribes the handlers that keep
 * derived flags, command availability and the filtered prompt lists in step with their sources.
 * Licence and offline-fixture changes re-raise IsLicenseGateVisible, CanGenerate and the generate
 * command's CanExecute together.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public bool IsSunoSpeech => IsTextToSpeechMode && SelectedAudioModelId == AudioModelId.SunoSpeech;
    public bool IsHeygenSpeech => IsTextToSpeechMode && SelectedAudioModelId is AudioModelId.HeygenVoice or AudioModelId.HeygenVoiceTurbo;
    /// <summary>
    /// For either Heygen model both this and ShowsSpeech262Settings are true, so both groups show;
    /// only the Suno model hides the regular text-to-speech settings.
    /// </summary>
    public bool ShowsRegularTtsSettings => IsTextToSpeechMode && !IsSunoSpeech;
    public bool ShowsSpeech262Settings => IsSunoSpeech || IsHeygenSpeech;

    /// <summary>
    /// The getter returns one of these two strings, and the setter treats any value other than
    /// "Description", including null, as own script.
    /// </summary>
    public string[] SpeechCreationModes => ["Own script", "Description"];
    public string SpeechCreationMode
    {
        get => _speech262.OwnScript ? "Own script" : "Description";
        set { _speech262 = _speech262 with { OwnScript = value != "Description" }; RefreshSpeech262(); }
    }
    public bool SpeechOwnScript => _speech262.OwnScript;

    public int[] SpeechVarietyOptions => [0, 1, 2, 3, 4];
    public int SpeechVariety
    {
        get => _speech262.Variety;
        // Clamped to the range of SpeechVarietyOptions: 7 is stored as 4 and -1 as 0.
        set { _speech262 = _speech262 with { Variety = Math.Clamp(value, 0, 4) }; RefreshSpeech262(); }
    }

    public string[] SpeechGenders => ["Auto", "Male", "Female"];
    public string SpeechGender
    {
        // Stored as the codes "m", "f" or "auto"; an unknown stored code reads as "Auto", and an
        // unknown display value is saved as "auto".
        get => _speech262.Gender switch { "m" => "Male", "f" => "Female", _ => "Auto" };
        set { _speech262 = _speech262 with { Gender = value switch { "Male" => "m", "Female" => "f", _ => "auto" } }; RefreshSpeech262(); }
    }

    public bool SpeechBackgroundMusic
    {
        get => _speech262.BackgroundMusic;
        set { _speech262 = _speech262 with { BackgroundMusic = value }; RefreshSpeech262(); }
    }

    public double SpeechExpressiveness
    {
        get => _speech262.Expressiveness;
        // NaN or infinity is stored as 1, and finite values are clamped, so 1.5 becomes 1 and -0.2
        // becomes 0.
        set { _speech262 = _speech262 with { Expressiveness = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1 }; RefreshSpeech262(); }
    }

    public string HeygenReferencePath
    {
        get => _heygenReferencePath;
        // Null is stored as an empty string, and the refresh runs only when SetProperty reports an
        // actual change.
        set { if (SetProperty(ref _heygenReferencePath, value ?? "")) RefreshSpeech262(); }
    }
    /// <summary>
    /// A whitespace-only path counts as having no reference.
    /// </summary>
    public bool HasHeygenReference => !string.IsNullOrWhiteSpace(HeygenReferencePath);
    public string HeygenReferenceButton => HasHeygenReference
        ? Localized("Replace voice reference", "Заменить референс голоса")
        : Localized("Voice reference", "Референс голоса");

    public string SpeechDescription => SpeechOwnScript
        ? Localized("Speak the text above exactly as written.", "Озвучить текст выше без изменений.")
        : Localized("Describe the speech above; Suno writes and voices it.", "Опишите речь выше — Suno создаст и озвучит текст.");
    public string SpeechToneLabel => Localized("Tone", "Манера речи");
    public string SpeechVarietyLabel => Localized("Variety", "Вариативность");
    public string SpeechBackgroundMusicLabel => Localized("Background music", "Фоновая музыка");
    public string SpeechExpressivenessLabel => Localized("Expressiveness", "Выразительность");
    public string HeygenReferenceHint => Localized(
        "Optional: one speaker, first 3 minutes. Overrides the selected voice.",
        "Необязательно: один голос, первые 3 минуты. Заменяет выбранный голос.");

    /// <summary>
    /// Every getter in this group is computed from _speech262, the mode, the reference path or the
    /// language, so all are re-raised at once; a new derived property missing from this list will
    /// not update in the UI.
    /// </summary>
    private void RaiseSpeech262Properties()
    {
        foreach (var property in new[] { nameof(IsSunoSpeech), nameof(IsHeygenSpeech), nameof(ShowsRegularTtsSettings), nameof(ShowsSpeech262Settings),
            nameof(SpeechCreationMode), nameof(SpeechOwnScript), nameof(SpeechVariety), nameof(SpeechGender), nameof(SpeechBackgroundMusic), nameof(SpeechExpressiveness),
            nameof(HasHeygenReference), nameof(HeygenReferenceButton), nameof(SpeechDescription), nameof(SpeechToneLabel), nameof(SpeechVarietyLabel),
            nameof(SpeechBackgroundMusicLabel), nameof(SpeechExpressivenessLabel), nameof(HeygenReferenceHint) })
            RaisePropertyChanged(property);
    }

    /// <summary>
    /// Notifies first, then queues persistence, then starts the cost estimate, whose task is not
    /// awaited here.
    /// </summary>
    private void RefreshSpeech262() { RaiseSpeech262Properties(); QueueSave(); RefreshCostEstimateAsync(); }
    public bool ShowFinalCompiledPrompt { get => _showFinalCompiledPrompt; set => SetProperty(ref _showFinalCompiledPrompt, value); }
    /// <summary>
    /// Requires master mode and image mode together, and stays hidden whenever IsTopazImageEnhance
    /// is true.
    /// </summary>
    public bool ShowsMasterImagePrompt => MasterModeEnabled && IsImageMode && !IsTopazImageEnhance;
    public bool ShowsMasterPromptGuide => MasterModeEnabled && IsGenerationSettingsPane;
    public ICommand SavePromptEnhancerGuideCommand { get; private set; } = null!;
    public bool HasSeenWelcome => _hasSeenWelcome;
    public bool IsWelcomeOpen { get => _isWelcomeOpen; private set => SetProperty(ref _isWelcomeOpen, value); }
    public bool IsLicenseActive => _isLicenseActive;
    public bool IsProviderExecutionLicensed => _isLicenseActive;
    /// <summary>
    /// The gate hides only for an active licence; the offline fixture can also force it visible.
    /// </summary>
    public bool IsLicenseGateVisible => _forceLicenseFixtureVisibility || !_isLicenseActive;
    /// <summary>
    /// True when the licence status text contains "device_limit" or "device limit" in any case; the
    /// PropertyChanged handler re-raises it whenever LicenseStatusText changes.
    /// </summary>
    public bool ShowsLicenseDeviceReset => LicenseStatusText.Contains("device_limit", StringComparison.OrdinalIgnoreCase) || LicenseStatusText.Contains("device limit", StringComparison.OrdinalIgnoreCase);
    public bool IsSavePromptOpen { get => _isSavePromptOpen; private set => SetProperty(ref _isSavePromptOpen, value); }
    public string SavedPromptDraftName { get => _savedPromptDraftName; set => SetProperty(ref _savedPromptDraftName, value ?? ""); }
    public string SavedPromptDraftText
    {
        get => _savedPromptDraftText;
        // The commit command's CanExecute reads the draft text, so it is refreshed only when the
        // text actually changes.
        set { if (SetProperty(ref _savedPromptDraftText, value ?? "")) (CommitSavedPromptCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
    }
    /// <summary>
    /// Each real change to the search text rebuilds both filtered lists; null is stored as empty,
    /// which matches everything.
    /// </summary>
    public string PromptLibrarySearch { get => _promptLibrarySearch; set { if (SetProperty(ref _promptLibrarySearch, value ?? "")) UpdateFilteredPromptTemplates(); } }
    public ObservableCollection<PromptTemplate> FilteredPromptTemplates { get; } = [];
    public ObservableCollection<PromptTemplateRowViewModel> PromptTemplateRows { get; } = [];
    public bool IsAddingPrompt { get => _isAddingPrompt; private set => SetProperty(ref _isAddingPrompt, value); }
    /// <summary>
    /// Counts all templates, not the filtered ones, so a search with no matches still reports saved
    /// prompts.
    /// </summary>
    public bool HasNoSavedPrompts => PromptTemplates.Count == 0;
    public string SavedPromptCountText => Localized($"Saved · {PromptTemplates.Count}", $"Сохранено · {PromptTemplates.Count}");
    /// <summary>
    /// Running jobs keep the gallery out of its empty state even when no items pass the filter.
    /// </summary>
    public bool IsGalleryEmpty => FilteredGalleryItems.Count == 0 && !HasActiveJobs;
    public bool ShowsFeaturedGallery => IsFeaturedGalleryLayout && !IsGalleryEmpty;
    public bool ShowsGridGallery => IsGridGalleryLayout && !IsGalleryEmpty;

    public ICommand DismissWelcomeCommand { get; private set; } = null!;
    public ICommand OpenWelcomeCommand { get; private set; } = null!;
    public ICommand RetryLicenseCommand { get; private set; } = null!;
    public ICommand ResetLicenseDevicesCommand { get; private set; } = null!;
    public ICommand OpenLicensePurchaseCommand { get; private set; } = null!;
    public ICommand OpenSavePromptCommand { get; private set; } = null!;
    public ICommand OpenNewPromptCommand { get; private set; } = null!;
    public ICommand CancelSavedPromptCommand { get; private set; } = null!;
    public ICommand CommitSavedPromptCommand { get; private set; } = null!;
    public ICommand EditPromptTemplateCommand { get; private set; } = null!;
    public ICommand CancelAddingPromptCommand { get; private set; } = null!;
    public ICommand SaveCurrentPromptFromLibraryCommand { get; private set; } = null!;
    public ICommand DuplicateSavedPromptCommand { get; private set; } = null!;

    /// <summary>
    /// Builds the commands and wires handlers; must run once, since a second run would subscribe
    /// every handler again.
    /// </summary>
    private void InitializeShellParity()
    {
        InitializeNullableBindingProjections();
        InitializeProviderSettingsRows();
        SavePromptEnhancerGuideCommand = new RelayCommand(QueueSave);
        // Records that the welcome was seen, closes it and persists the flag so InitializeWelcome
        // keeps it closed later.
        DismissWelcomeCommand = new RelayCommand(() => { _hasSeenWelcome = true; RaisePropertyChanged(nameof(HasSeenWelcome)); IsWelcomeOpen = false; QueueSave(); });
        OpenWelcomeCommand = new RelayCommand(() => { IsWelcomeOpen = true; });
        RetryLicenseCommand = new RelayCommand(() => RefreshLicenseStatusAsync(CancellationToken.None));
        ResetLicenseDevicesCommand = new RelayCommand(() => _desktopIntegration.OpenUriAsync(new Uri("https://licensing.example/reset-devices"), CancellationToken.None));
        OpenLicensePurchaseCommand = new RelayCommand(() => _desktopIntegration.OpenUriAsync(new Uri("https://licensing.example"), CancellationToken.None));
        // Opens the save dialog with an empty name and the trimmed current prompt; disabled while
        // the prompt is blank, and re-evaluated by the Prompt handler below.
        OpenSavePromptCommand = new RelayCommand(() => { SavedPromptDraftName = ""; SavedPromptDraftText = Prompt.Trim(); IsSavePromptOpen = true; }, () => !string.IsNullOrWhiteSpace(Prompt));
        OpenNewPromptCommand = new RelayCommand(() => IsAddingPrompt = !IsAddingPrompt);
        CancelSavedPromptCommand = new RelayCommand(() => IsSavePromptOpen = false);
        CancelAddingPromptCommand = new RelayCommand(() => IsAddingPrompt = false);
        EditPromptTemplateCommand = new RelayCommand<PromptTemplateRowViewModel>(row => row.IsEditing = !row.IsEditing);
        // Closes the library first and then reuses the open-save command, so both entry points
        // fill the draft the same way.
        SaveCurrentPromptFromLibraryCommand = new RelayCommand(() => { IsPromptLibraryOpen = false; OpenSavePromptCommand.Execute(null); }, () => !string.IsNullOrWhiteSpace(Prompt));
        DuplicateSavedPromptCommand = new RelayCommand<PromptTemplate>(template =>
        {
            // The copy is put first, named after the source's display name plus a localized copy
            // suffix, and carries the same text.
            PromptTemplates.Insert(0, new PromptTemplate { Name = PromptTemplateRowViewModel.DisplayNameFor(template) + Localized(" copy", " копия"), Text = template.Text });
            QueueSave();
        });
        CommitSavedPromptCommand = new RelayCommand(() =>
        {
            var text = SavedPromptDraftText.Trim();
            // Guards against a whitespace-only draft, which trims to empty; the dialog then stays
            // open.
            if (text.Length == 0) return;
            var name = SavedPromptDraftName.Trim();
            // The name may be empty; inserting at index 0 keeps the newest first and fires
            // CollectionChanged, which rebuilds the filtered lists.
            PromptTemplates.Insert(0, new PromptTemplate { Name = name, Text = text });
            IsSavePromptOpen = false;
            IsAddingPrompt = false;
            SavedPromptDraftName = "";
            // Clearing the draft text also disables this command through the SavedPromptDraftText
            // setter.
            SavedPromptDraftText = "";
            ActivityText = Localized("Prompt saved", "Промпт сохранён");
            QueueSave();
        }, () => !string.IsNullOrWhiteSpace(SavedPromptDraftText));
        // Any insert or removal in PromptTemplates rebuilds the filtered templates and rows.
        PromptTemplates.CollectionChanged += (_, _) => UpdateFilteredPromptTemplates();
        FilteredGalleryItems.CollectionChanged += (_, _) => RaiseEmptyGalleryProperties();
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(IsFeaturedGalleryLayout) or nameof(IsGridGalleryLayout) or nameof(HasActiveJobs)) RaiseEmptyGalleryProperties();
            if (args.PropertyName == nameof(Prompt)) (OpenSavePromptCommand as RelayCommand)?.RaiseCanExecuteChanged();
            if (args.PropertyName == nameof(Prompt)) (SaveCurrentPromptFromLibraryCommand as RelayCommand)?.RaiseCanExecuteChanged();
            // Opening the library clears the draft, leaves add mode and takes every row out of
            // editing, so no stale edit survives a reopen.
            if (args.PropertyName == nameof(IsPromptLibraryOpen) && IsPromptLibraryOpen) { SavedPromptDraftName = ""; SavedPromptDraftText = ""; IsAddingPrompt = false; foreach (var row in PromptTemplateRows) row.IsEditing = false; }
            // These flags depend on master mode, mode and the active pane but raise no
            // notification of their own, so they are re-raised here.
            if (args.PropertyName is nameof(MasterModeEnabled) or nameof(Mode) or nameof(IsGenerationSettingsPane)) { RaisePropertyChanged(nameof(ShowsMasterImagePrompt)); RaisePropertyChanged(nameof(ShowsMasterPromptGuide)); }
            if (args.PropertyName == nameof(LicenseStatusText)) RaisePropertyChanged(nameof(ShowsLicenseDeviceReset));
        };
    }

    /// <summary>
    /// Enabling the fixture closes the welcome; either way the gate, licensing flag and generate
    /// availability are re-raised.
    /// </summary>
    public void ConfigureOfflineFixture(bool enabled)
    {
        _isOfflineFixture = enabled;
        if (enabled) IsWelcomeOpen = false;
        RaisePropertyChanged(nameof(IsLicenseGateVisible));
        RaisePropertyChanged(nameof(IsProviderExecutionLicensed));
        RaisePropertyChanged(nameof(CanGenerate));
        _generateCommand.RaiseCanExecuteChanged();
    }

    public void ConfigureLicenseFixtureVisibility(bool visible)
    {
        // Forced visibility is only kept while the offline fixture is enabled, so
        // ConfigureOfflineFixture(true) must come first, or a true argument is stored as false.
        _forceLicenseFixtureVisibility = visible && _isOfflineFixture;
        RaisePropertyChanged(nameof(IsLicenseGateVisible));
    }

    /// <summary>
    /// Stores the licence state and re-raises every property and command availability that reads
    /// it.
    /// </summary>
    public void OnLicenseStatusChanged(bool isActive)
    {
        _isLicenseActive = isActive;
        RaisePropertyChanged(nameof(IsLicenseActive));
        RaisePropertyChanged(nameof(IsLicenseGateVisible));
        RaisePropertyChanged(nameof(IsProviderExecutionLicensed));
        RaisePropertyChanged(nameof(CanGenerate));
        _generateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The welcome counts as seen if settings say so or the settings are not new; for example isNew
    /// false gives seen true and a closed welcome, and the fixture also keeps it closed.
    /// </summary>
    public void InitializeWelcome(bool isNew, AppSettings settings) { _hasSeenWelcome = settings.HasSeenWelcome || !isNew; IsWelcomeOpen = !_hasSeenWelcome && !_isOfflineFixture; RaisePropertyChanged(nameof(HasSeenWelcome)); }

    private void RaiseEmptyGalleryProperties() { RaisePropertyChanged(nameof(IsGalleryEmpty)); RaisePropertyChanged(nameof(ShowsFeaturedGallery)); RaisePropertyChanged(nameof(ShowsGridGallery)); }

    private void UpdateFilteredPromptTemplates()
    {
        // Rows are keyed by template Id so surviving templates keep their row view model and
        // editing state; duplicate Ids make ToDictionary throw.
        var oldRows = PromptTemplateRows.ToDictionary(row => row.Template.Id);
        var query = PromptLibrarySearch.Trim();
        // An empty trimmed query keeps every template; otherwise name or text must contain it,
        // ignoring case under the current culture.
        var matches = PromptTemplates.Where(item => query.Length == 0 || item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || item.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        ReplaceChoices(FilteredPromptTemplates, matches);
        // Only templates without an existing row get a new row, which receives QueueSave so its
        // edits persist.
        ReplaceChoices(PromptTemplateRows, matches.Select(item => oldRows.TryGetValue(item.Id, out var row) ? row : new PromptTemplateRowViewModel(item, QueueSave)));
        RaisePropertyChanged(nameof(HasNoSavedPrompts)); RaisePropertyChanged(nameof(SavedPromptCountText));
    }

    // -- User voice capture ------------------------------------------------
    public ObservableCollection<RecordingInputDevice> SpeechRecordingDevices { get; } = [];
    /// <summary>
    /// False when the selected display name maps to no catalog entry, since the null id never
    /// equals the required one.
    /// </summary>
    public bool IsSpeechToSpeechMode => IsAudioMode && IsVoiceCloneMode
        && AudioModelCatalog.FindByDisplayName(SelectedModel)?.Id == AudioModelId.ChatterboxHdSpeechToSpeech;

    public GalleryItemViewModel? SpeechSourceItem
    {
        get => _speechSourceItem;
        private set
        {
            // Detaches from the previous item before replacing it, so the old item no longer
            // raises OnSpeechSourceChanged here.
            if (_speechSourceItem is not null) _speechSourceItem.PropertyChanged -= OnSpeechSourceChanged;
            SetProperty(ref _speechSourceItem, value);
            if (value is not null) value.PropertyChanged += OnSpeechSourceChanged;
            // Caches the selection duration, which SpeechSourceDescription prefers over reading
            // the record again.
            _speechSourceDuration = value?.Record.SourceSelection?.DurationSeconds;
            // Runs after the duration and item are set, because the cleanup check compares against
            // the identity derived from the new source.
            RestoreCurrentSpeechCleanup();
            RaiseSpeechProperties();
            QueueSave();
            RefreshSpeechSourceMetadataAsync();
        }
    }
    /// <summary>
    /// A cleanup made for a different source or strength is kept but hidden, so only a result
    /// matching the current identity is exposed.
    /// </summary>
    public GalleryItemViewModel? SpeechCleanedItem => HasValidSpeechCleanup ? _speechCleanedItem : null;
    public bool HasSpeechSource => SpeechSourceItem?.HasLocalFile == true;
    public bool IsSpeechSourceEmpty => !HasSpeechSource;
    /// <summary>
    /// Valid only if the cleaned file exists locally and its recorded identity equals the current
    /// one.
    /// </summary>
    public bool HasValidSpeechCleanup => _speechCleanedItem?.HasLocalFile == true && _speechCleanedIdentity == CurrentSpeechIdentity();
    public bool IsSpeechCleaning
    {
        get => _isSpeechCleaning;
        private set
        {
            SetProperty(ref _isSpeechCleaning, value);
            RaiseSpeechProperties();
        }
    }
    public bool SpeechCleanupEnabled
    {
        get => _speechCleanupEnabled;
        set
        {
            if (!SetProperty(ref _speechCleanupEnabled, value)) return;
            RaiseSpeechProperties(); QueueSave();
            RefreshCostEstimateAsync();
        }
    }
    public double SpeechCleanupStrength
    {
        get => _speechCleanupStrength;
        set
        {
            // NaN or infinity falls back to 0.874, and finite values are clamped, so 1.3 becomes
            // 1; an unchanged normalized value returns early.
            var normalized = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.874d;
            if (!SetProperty(ref _speechCleanupStrength, normalized)) return;
            // Restoring runs first so the properties raised next already reflect whether a cleanup
            // matches the new strength.
            RestoreCurrentSpeechCleanup(); RaiseSpeechProperties(); QueueSave();
            RefreshCostEstimateAsync();
        }
    }
    public RecordingInputDevice? SelectedSpeechRecordingDevice
    {
        get => _selectedSpeechDevice;
        // Clearing the selection stores the "default" device id.
        set { if (SetProperty(ref _selectedSpeechDevice, value)) { _speechDeviceId = value?.Id ?? "default"; QueueSave(); } }
    }
    public bool IsSpeechRecording => _speechRecorder.IsRecording;
    /// <summary>
    /// Counts a start or stop in progress and pending imports, not only an active recording.
    /// </summary>
    public bool HasVoiceRecordingWork => IsSpeechRecording || _isRecordingTransition || _recordingImports > 0;
    public bool CanEditSpeechInputs => !HasVoiceRecordingWork && !IsSpeechCleaning;
    /// <summary>
    /// Recording can still be stopped while active, but toggling waits for any transition, import
    /// or cleaning to finish.
    /// </summary>
    private bool CanToggleVoiceRecording => !_isRecordingTransition && _recordingImports == 0 && !IsSpeechCleaning;
    public double SpeechRecordingLevel => _speechMeter;
    public string SpeechRecordingTime => _speechRecordingTime;
    public string SpeechStatus { get => _speechStatus; private set => SetProperty(ref _speechStatus, value); }
    /// <summary>
    /// Falls back from the cached duration to the record's selection duration and finally to zero.
    /// </summary>
    public string SpeechSourceDescription => SpeechSourceItem is null
        ? Localized("Record or import your performance", "Запишите или загрузите свою речь")
        : FormatMediaTime(_speechSourceDuration ?? SpeechSourceItem.Record.SourceSelection?.DurationSeconds ?? 0);
    /// <summary>
    /// Path.GetFileName returns null for a null path, which becomes an empty string here.
    /// </summary>
    public string SpeechSourceFileName => Path.GetFileName(SpeechSourceItem?.Record.LocalPath) ?? "";
    public string SpeechRecordButtonText => IsSpeechRecording ? Localized("Stop", "Стоп") : Localized("Record", "Запись");
    public string SpeechSourceLabel => Localized("Recording", "Запись");
    public string SpeechTargetLabel => Localized("Voice reference", "Образец голоса");
    public string SpeechImportLabel => Localized("Import", "Загрузить");
    public string SpeechMicrophoneLabel => Localized("Microphone", "Микрофон");
    public string SpeechCleanupLabel => Localized("Clean source audio", "Очистить исходную запись");
    public string SpeechCleanupStrengthLabel => Localized($"Strength · {SpeechCleanupStrength:0.00}", $"Сила · {SpeechCleanupStrength:0.00}");
    public string SpeechCleanButtonLabel => HasValidSpeechCleanup ? Localized("Cleaned · ready", "Очищено · готово") : Localized("Clean audio", "Очистить");
    public string SpeechOriginalLabel => Localized("A · Original", "A · Оригинал");
    public string SpeechCleanedLabel => Localized("B · Cleaned", "B · Очищено");
    public string SpeechCloneHint => Localized(
        "The recording provides words, timing and delivery; the sample sets the target voice. Original takes are preserved.",
        "Исходная запись задаёт слова, ритм и подачу; образец — целевой голос. Оригиналы сохраняются.");
    public ICommand ToggleSpeechRecordingCommand { get; private set; } = null!;
    public ICommand ToggleReferenceRecordingCommand { get; private set; } = null!;
    public ICommand ClearSpeechSourceCommand { get; private set; } = null!;
    public ICommand CleanSpeechSourceCommand { get; private set; } = null!;
    public ICommand RefreshSpeechDevicesCommand { get; private set; } = null!;
}
