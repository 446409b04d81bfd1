/*
 * Keeps the Suno music settings, the storyboard reference lists and the saved persona records in
 * step with the settings file. Most setters normalise their value, then save and refresh the cost
 * estimate, but only when the value really changed. Restore and apply copy between fields and
 * AppSettings. Persona creation records a pending request and its submission before and during the
 * provider call, so an interrupted run can be resumed after a restart, or flagged for review.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Builds the wanted row list, then reconciles StoryboardReferences and StoryboardPromptTokens
    /// in place rather than clearing them. Items that are still wanted stay in the collection and
    /// are only moved. Matching relies on the row types' own equality through Contains and IndexOf.
    /// </summary>
    private void RefreshStoryboardReferences()
    {
        var rows = new List<StoryboardReferenceRow>();
        if (VideoStartFrameItem is { } startFrame)
            rows.Add(new StoryboardReferenceRow(startFrame, "the start frame", Localized("Start frame", "Первый кадр")));
        if (VideoEndFrameItem is { } endFrame)
            rows.Add(new StoryboardReferenceRow(endFrame, "the end frame", Localized("End frame", "Финальный кадр")));
        // Element and image-reference rows, numbered from 1, appear only when
        // StoryboardCanAddElements is true. The frame rows do not depend on it.
        if (StoryboardCanAddElements)
        {
            for (var index = 0; index < VideoElements.Count; index++)
                rows.Add(new StoryboardReferenceRow(VideoElements[index], $"@Element{index + 1}", Localized("Image element", "Фотоэлемент")));
            for (var index = 0; index < VideoReferenceImages.Count; index++)
                rows.Add(new StoryboardReferenceRow(VideoReferenceImages[index], $"@Image{index + 1}", Localized("Image reference", "Фото-референс")));
        }
        // Walking backwards keeps RemoveAt from shifting the items still to be checked.
        for (var index = StoryboardReferences.Count - 1; index >= 0; index--)
            if (!rows.Contains(StoryboardReferences[index])) StoryboardReferences.RemoveAt(index);
        // After removal, every remaining item is also in rows, so placing rows[i] at index i
        // yields rows' order. Example: the collection holds [@Element1] and rows is [start frame,
        // @Element1]. At i=0 the start frame is inserted, giving [start frame, @Element1]. At i=1,
        // @Element1 is already at index 1, so nothing moves.
        for (var index = 0; index < rows.Count; index++)
        {
            var existing = StoryboardReferences.IndexOf(rows[index]);
            if (existing < 0) StoryboardReferences.Insert(index, rows[index]);
            else if (existing != index) StoryboardReferences.Move(existing, index);
        }

        // Uses the application's accent brush colour when the resource resolves to a solid brush,
        // otherwise the fixed hex colour.
        var color = Avalonia.Application.Current is { } application
            && application.TryFindResource("Brush.Accent", out var resource)
            && resource is Avalonia.Media.ISolidColorBrush brush
                ? brush.Color.ToString()
                : "#3390EC";
        // Only rows whose token starts with '@' become prompt tokens, which leaves out the start
        // and end frame rows.
        var tokens = rows.Where(x => x.Token.StartsWith('@'))
            .Select(x => new VoiceTagOption(x.Token, x.Token, color))
            .ToArray();
        for (var index = StoryboardPromptTokens.Count - 1; index >= 0; index--)
            if (!tokens.Contains(StoryboardPromptTokens[index])) StoryboardPromptTokens.RemoveAt(index);
        for (var index = 0; index < tokens.Length; index++)
        {
            var existing = StoryboardPromptTokens.IndexOf(tokens[index]);
            if (existing < 0) StoryboardPromptTokens.Insert(index, tokens[index]);
            else if (existing != index) StoryboardPromptTokens.Move(existing, index);
        }
        // HasStoryboardReferences is computed, so it has to be raised explicitly after the
        // collection changes.
        RaisePropertyChanged(nameof(HasStoryboardReferences));
    }

    /// <summary>
    /// A null value is stored as "". Saving and the cost refresh run only when SetProperty reports
    /// a change.
    /// </summary>
    public string SunoSimpleLyrics { get => _sunoSimpleLyrics; set { if (SetProperty(ref _sunoSimpleLyrics, value ?? "" )) { QueueSave(); RefreshCostEstimateAsync(); } } }

    public ObservableCollection<string> SunoOperationOptions { get; } = ["song", "sounds", "persona"];
    /// <summary>
    /// In music mode the selector lists Suno operation labels instead of model names.
    /// </summary>
    public IReadOnlyList<string> AudioModelSelectionOptions => IsMusicMode ? SunoModelSelection.Labels : ModelOptions;
    public string SelectedAudioModelSelection
    {
        get => IsMusicMode ? SunoModelSelection.Label(SunoOperation) : SelectedModel;
        set
        {
            // In music mode the chosen label maps back to an operation. A label that maps to
            // nothing leaves SunoOperation unchanged.
            if (IsMusicMode)
            {
                if (SunoModelSelection.Operation(value) is { } operation) SunoOperation = operation;
            }
            else SelectedModel = value;
        }
    }
    public string SunoOwnLyricsPlaceholder => Localized("Paste or write your own song lyrics…", "Вставьте или напишите свой текст песни…");
    public string MainPromptPlaceholder => IsSunoCustomLyricsMode
        ? SunoOwnLyricsPlaceholder
        : Localized("Describe what you want to generate...", "Опишите, что нужно сгенерировать...");
    public ObservableCollection<SunoPersona> SunoPersonas { get; } = [];
    public ObservableCollection<SunoPersona> SunoPersonaOptions { get; } = [];
    public ObservableCollection<SunoSourceChoice> SunoPersonaSources { get; } = [];
    public ObservableCollection<string> SunoSoundKeyOptions { get; } = [
        "Auto", "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"
    ];
    public ObservableCollection<string> SunoPersonaModelOptions { get; } = ["style_persona", "voice_persona"];
    /// <summary>
    /// A value not in SunoOperationOptions is ignored silently. A real change also re-raises every
    /// dependent display property.
    /// </summary>
    public string SunoOperation { get => _sunoOperation; set { if (SunoOperationOptions.Contains(value) && SetProperty(ref _sunoOperation, value)) { RefreshSuno31Presentation(); QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool ShowsSunoPanel => IsAudioMode && IsMusicMode;
    public bool IsSunoSong => IsAudioMode && IsMusicMode && SunoOperation == "song";
    public bool IsSunoSounds => IsAudioMode && IsMusicMode && SunoOperation == "sounds";
    public bool IsSunoPersona => IsAudioMode && IsMusicMode && SunoOperation == "persona";
    public bool IsSunoSimpleSong => IsSunoSong && !IsSunoCustomMode;
    public bool ShowsSunoAudioWeight => IsSunoSong && IsSunoCustomMode && SelectedSunoCreationMode != "Instrumental";
    /// <summary>
    /// The value is clamped before it is compared, so 400 becomes 360. If the stored value is
    /// already 360, nothing is saved.
    /// </summary>
    public int SunoDuration { get => _sunoDuration; set { if (SetProperty(ref _sunoDuration, Math.Clamp(value, 10, 360))) { QueueSave(); RefreshCostEstimateAsync(); } } }
    /// <summary>
    /// Clamped to 0–4. For example, -2 is stored as 0.
    /// </summary>
    public int SunoVariety { get => _sunoVariety; set { if (SetProperty(ref _sunoVariety, Math.Clamp(value, 0, 4))) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool SunoSoundLoop { get => _sunoSoundLoop; set { if (SetProperty(ref _sunoSoundLoop, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool SunoGrabLyrics { get => _sunoGrabLyrics; set { if (SetProperty(ref _sunoGrabLyrics, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoSoundTempo { get => _sunoSoundTempo; set { if (SetProperty(ref _sunoSoundTempo, value ?? "")) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoSoundKey { get => _sunoSoundKey; set { if (SetProperty(ref _sunoSoundKey, value ?? "")) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public string SunoPersonaName { get => _sunoPersonaName; set { if (SetProperty(ref _sunoPersonaName, value ?? "")) QueueSave(); } }
    public string SunoPersonaDescription { get => _sunoPersonaDescription; set { if (SetProperty(ref _sunoPersonaDescription, value ?? "")) QueueSave(); } }
    /// <summary>
    /// Any value outside the two persona model options is dropped, leaving the current model.
    /// </summary>
    public string SunoPersonaModel { get => _sunoPersonaModel; set { if (SunoPersonaModelOptions.Contains(value) && SetProperty(ref _sunoPersonaModel, value)) { QueueSave(); RefreshCostEstimateAsync(); } } }
    public SunoPersona? SelectedSunoPersona { get => _selectedSunoPersona; set { if (SetProperty(ref _selectedSunoPersona, value)) { RaisePropertyChanged(nameof(HasSelectedSunoPersona)); QueueSave(); RefreshCostEstimateAsync(); } } }
    public bool HasSelectedSunoPersona => !string.IsNullOrWhiteSpace(SelectedSunoPersona?.Id);
    public string SunoPersonaInfluenceLabel => Localized("Persona influence", "Влияние персоны");
    public SunoSourceChoice? SunoPersonaSource { get => _sunoPersonaSource; set { if (SetProperty(ref _sunoPersonaSource, value)) QueueSave(); } }
    public bool IsCreatingSunoPersona { get => _isCreatingSunoPersona; private set => SetProperty(ref _isCreatingSunoPersona, value); }
    /// <summary>
    /// True when a submission was started but no submission with a request id was ever recorded, so
    /// its outcome is unknown.
    /// </summary>
    public bool SunoPersonaRequiresReview => _sunoPersonaSubmissionUncertain && _pendingSunoPersonaSubmission is null;
    /// <summary>
    /// A recorded submission means CreateSunoPersonaAsync can resume it with recover set to true.
    /// </summary>
    public bool HasRecoverableSunoPersona => _pendingSunoPersonaSubmission is not null;
    public string SunoPersonaSourceHint => Localized("Choose a completed KIE Suno song. Older tracks without provider audio IDs cannot create a persona. Each track variation can be used once.", "Выберите готовую песню KIE Suno. Старые треки без ID аудио не подходят. Каждая вариация используется для создания персоны один раз.");
    public string SunoOperationLabel => Localized("Task", "Задача");
    public string SunoPersonaNameLabel => Localized("Name", "Имя");
    public string SunoPersonaLabel => Localized("Persona", "Персона");
    public string SunoPersonaDescriptionLabel => Localized("Description", "Описание");
    public string SunoPersonaSourceLabel => Localized("Source song", "Исходная песня");
    public string SunoDurationLabel => Localized("Length, sec", "Длительность, сек");
    public string SunoVarietyLabel => Localized("Variety", "Разнообразие");
    public string SunoSoundKeyLabel => Localized("Key", "Тональность");

    public ICommand ResumeSunoPersonaCommand { get; private set; } = null!;
    public ICommand AcknowledgeSunoPersonaCommand { get; private set; } = null!;

    /// <summary>
    /// Wires the persona commands and the change handlers. It has to run before the sources and the
    /// presentation can follow gallery, persona and mode changes.
    /// </summary>
    private void InitializeSuno31()
    {
        RemoveSunoReferenceCommand = new RelayCommand<GalleryItemViewModel>(RemoveSunoReference);
        ResumeSunoPersonaCommand = new RelayCommand(() => CreateSunoPersonaAsync(recover: true));
        // Acknowledging clears the uncertain flag and the pending request, which clears the review
        // block that SunoPersonaValidation reports. It then refreshes the display and saves.
        AcknowledgeSunoPersonaCommand = new RelayCommand(() =>
        {
            _sunoPersonaSubmissionUncertain = false;
            _pendingSunoPersonaRequest = null;
            RefreshSuno31Presentation();
            QueueSave();
        });
        // Sources are rebuilt whenever gallery items or saved personas change, because both feed
        // the filter.
        GalleryItems.CollectionChanged += (_, _) => RefreshSunoPersonaSources();
        SunoPersonas.CollectionChanged += (_, _) => RefreshSunoPersonaSources();
        PropertyChanged += (_, args) =>
        {
            // Changes that affect visibility, labels or the placeholder refresh the whole Suno
            // presentation. Style and simple-lyrics changes only re-raise the reference
            // properties.
            if (args.PropertyName is nameof(Mode) or nameof(SelectedModel) or nameof(SelectedProvider)
                or nameof(SelectedAudioGenerationMode) or nameof(SelectedSunoCreationMode) or nameof(AppLanguage))
                RefreshSuno31Presentation();
            else if (args.PropertyName is nameof(SunoStyle) or nameof(SunoSimpleLyrics))
                RaiseSunoReferenceProperties();
        };
    }

    /// <summary>
    /// A gallery track can be a source only if it is a completed audio result from KIE.ai, the
    /// provider that makes Suno songs. It must not be a sound effect, must have both request and audio ids, and must not
    /// be V3_5. Its audio id must also not already belong to a saved persona, so each variation is
    /// used once.
    /// </summary>
    private void RefreshSunoPersonaSources()
    {
        // Keeps the chosen audio id, so the same source can be selected again after the list is
        // rebuilt.
        var selected = SunoPersonaSource?.AudioId;
        var used = SunoPersonas.Select(p => p.AudioId).ToHashSet(StringComparer.Ordinal);
        SunoPersonaSources.Clear();
        foreach (var item in GalleryItems
            .Where(x => x.IsAudio && x.Record.State == "completed" &&
                x.Record.Provider == AIProvider.Kie.ToString() &&
                x.Record.SunoOperation != "sounds" &&
                !string.IsNullOrWhiteSpace(x.Record.RequestId) &&
                !string.IsNullOrWhiteSpace(x.Record.SunoAudioId) &&
                !used.Contains(x.Record.SunoAudioId) &&
                x.Record.SunoModelVersion != "V3_5")
            .OrderByDescending(x => x.Record.CreatedAt))
            SunoPersonaSources.Add(new(item.Record.RequestId, item.Record.SunoAudioId, $"{item.Record.CreatedAt.ToLocalTime():d MMM HH:mm} · {item.Record.Prompt}", item.Record.LocalPath, item.Record.SunoModelVersion));
        // Sets the backing field so the rebuild does not queue a save. It falls back to the newest
        // source, or to null when none qualify, and then raises the change by hand.
        _sunoPersonaSource = SunoPersonaSources.FirstOrDefault(x => x.AudioId == selected) ?? SunoPersonaSources.FirstOrDefault();
        RaisePropertyChanged(nameof(SunoPersonaSource));
    }

    /// <summary>
    /// Raises every display property that depends on mode, operation, language or persona state. A
    /// new dependent property must be added here, or bindings will show stale values.
    /// </summary>
    private void RefreshSuno31Presentation()
    {
        foreach (string name in (string[])[nameof(ShowsSunoPanel), nameof(AudioModelSelectionOptions), nameof(SelectedAudioModelSelection), nameof(MainPromptPlaceholder), nameof(SunoOwnLyricsPlaceholder), nameof(SunoPersonaNameLabel), nameof(SunoPersonaInfluenceLabel), nameof(HasSelectedSunoPersona),
            nameof(IsSunoSong), nameof(IsSunoSounds), nameof(IsSunoPersona), nameof(IsSunoSimpleSong), nameof(ShowsSunoAudioWeight),
            nameof(IsSunoCustomMode), nameof(IsSunoCustomLyricsMode), nameof(ShowsPromptEditorPanel), nameof(SunoPersonaRequiresReview), nameof(HasRecoverableSunoPersona),
            nameof(SunoOperationLabel), nameof(SunoPersonaLabel), nameof(SunoPersonaDescriptionLabel), nameof(SunoPersonaSourceLabel),
            nameof(SunoDurationLabel), nameof(SunoVarietyLabel), nameof(SunoSoundKeyLabel), nameof(SunoPersonaSourceHint),
            nameof(GenerateButtonText), nameof(CanAddSunoImage), nameof(CanAddSunoVideo), nameof(CanAddSunoAudio)])
            RaisePropertyChanged(name);
    }

    /// <summary>
    /// Null when no source is selected, which SunoPersonaValidation turns into the source hint.
    /// </summary>
    private SunoPersonaRequest? CurrentSunoPersonaRequest => SunoPersonaSource is { } source
        ? new(source.TaskId, source.AudioId, SunoPersonaName, SunoPersonaDescription)
        : null;

    /// <summary>
    /// Returns null when a persona can be submitted, otherwise a message to show. The checks run in
    /// order: in progress, needs review, resumable, then payload validity. Any ArgumentException
    /// from building the payload, including a missing source, becomes the message.
    /// </summary>
    private string? SunoPersonaValidation()
    {
        if (IsCreatingSunoPersona) return Localized("Creating persona…", "Создаётся персона…");
        if (SunoPersonaRequiresReview)
            return Localized("Check KIE.ai tasks before retrying this submission.", "Проверьте задачи KIE.ai перед повторной отправкой.");
        if (HasRecoverableSunoPersona) return Localized("Resume the saved persona task.", "Продолжите сохранённую задачу создания персоны.");
        try { SunoRequestFactory.PersonaPayload(CurrentSunoPersonaRequest ?? throw new ArgumentException(SunoPersonaSourceHint)); return null; }
        catch (ArgumentException exception) { return exception.Message; }
    }

    /// <summary>
    /// Returns without a message unless the provider is KIE, configured and able to generate. Only
    /// a fresh run is validated. A recovery reuses the saved pending request and skips validation.
    /// </summary>
    private async Task CreateSunoPersonaAsync(bool recover = false)
    {
        if (IsCreatingSunoPersona || CurrentProvider != AIProvider.Kie || !IsProviderConfigured || !CanGenerate) return;
        if (!recover && SunoPersonaValidation() is { } validation) { ActivityText = validation; return; }
        var request = recover ? _pendingSunoPersonaRequest : CurrentSunoPersonaRequest;
        if (request is null) return;
        IProviderGenerationRouter router;
        // A failure to obtain the KIE router or its session is shown as activity text, and no
        // state is changed.
        try { router = RequireProviderRouter(AIProvider.Kie).CaptureSession(AIProvider.Kie); }
        catch (Exception exception) { ActivityText = exception.Message; return; }
        using var _ = TrackProviderInvocation();
        IsCreatingSunoPersona = true;
        try
        {
            // On a fresh run the request and the uncertain flag are saved before the provider is
            // called. If the app stops mid-call, a restart then reports SunoPersonaRequiresReview
            // instead of letting the user submit again.
            if (!recover)
            {
                _pendingSunoPersonaRequest = request;
                _sunoPersonaSubmissionUncertain = true;
                await SaveNowAsync();
            }
            // On recovery the saved submission is passed along, so the provider can continue it
            // rather than start a new one.
            var persona = await router.CreateSunoPersonaAsync(request,
                recover ? _pendingSunoPersonaSubmission : null, async progress =>
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ActivityText = progress.Message;
                        // Once the progress report carries a request id, the submission is
                        // recorded and the uncertainty is cleared, which makes it resumable
                        // instead of requiring review.
                        if (!string.IsNullOrWhiteSpace(progress.Submission.RequestId))
                        {
                            _pendingSunoPersonaSubmission = progress.Submission;
                            _sunoPersonaSubmissionUncertain = false;
                        }
                    });
                    // Progress arrives off the UI thread, where the state can't be read.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => SaveNowAsync());
                });
            // The new persona goes into both lists and is selected. Its audio id then drops out of
            // the sources through the collection handler.
            SunoPersonas.Add(persona); SunoPersonaOptions.Add(persona); SelectedSunoPersona = persona;
            // Pending state is cleared only on success. After an exception it stays, so the task
            // can still be resumed or reviewed.
            _pendingSunoPersonaRequest = null; _pendingSunoPersonaSubmission = null; _sunoPersonaSubmissionUncertain = false;
            ActivityText = Localized("Persona saved.", "Персона сохранена.");
        }
        catch (Exception exception) { ActivityText = exception.Message; }
        finally { IsCreatingSunoPersona = false; RefreshSuno31Presentation(); await SaveNowAsync(); }
    }

    /// <summary>
    /// Writes backing fields directly, so loading settings triggers no saves or cost refreshes. The
    /// change notifications are raised together at the end.
    /// </summary>
    private void RestoreSuno31(AppSettings settings)
    {
        // An unknown saved operation falls back to "song". Any persona model other than
        // "voice_persona" becomes "style_persona".
        _sunoOperation = SunoOperationOptions.Contains(settings.SunoOperation) ? settings.SunoOperation : "song";
        _sunoDuration = Math.Clamp(settings.SunoDuration, 10, 360);
        _sunoVariety = Math.Clamp(settings.SunoVariety, 0, 4);
        _sunoSoundKey = string.IsNullOrWhiteSpace(settings.SunoSoundKey) ? "Auto" : settings.SunoSoundKey;
        _sunoSimpleLyrics = settings.SunoSimpleLyrics ?? "";
        _sunoSoundTempo = settings.SunoSoundTempo ?? "";
        _sunoSoundLoop = settings.SunoSoundLoop;
        _sunoGrabLyrics = settings.SunoGrabLyrics;
        _sunoPersonaName = settings.SunoPersonaName ?? "";
        _sunoPersonaDescription = settings.SunoPersonaDescription ?? "";
        _sunoPersonaModel = settings.SunoPersonaModel == "voice_persona" ? "voice_persona" : "style_persona";
        SunoPersonas.Clear();
        SunoPersonaOptions.Clear();
        // Index 0 of the options is a "None" entry with an empty id. HasSelectedSunoPersona is
        // false for it, and it is saved back as an empty id.
        SunoPersonaOptions.Add(new SunoPersona("", Localized("None", "Не выбрана"), "", "", "", null));
        // Personas with a blank id are skipped, and for duplicate ids only the first is kept.
        foreach (var persona in (settings.SunoPersonas ?? []).Where(x => !string.IsNullOrWhiteSpace(x.Id)).DistinctBy(x => x.Id)) { SunoPersonas.Add(persona); SunoPersonaOptions.Add(persona); }
        // A saved id that matches no persona selects the "None" entry.
        _selectedSunoPersona = SunoPersonaOptions.FirstOrDefault(x => x.Id == settings.SunoPersonaId) ?? SunoPersonaOptions[0];
        _pendingSunoPersonaRequest = settings.PendingSunoPersonaRequest;
        _pendingSunoPersonaSubmission = settings.PendingSunoPersonaSubmission;
        _sunoPersonaSubmissionUncertain = settings.SunoPersonaSubmissionUncertain;
        RestoreSunoReferenceState(settings);
        // Runs after the personas are loaded, because their audio ids exclude already used
        // sources.
        RefreshSunoPersonaSources();
        RefreshSuno31Presentation();
        foreach (var name in new[] { nameof(SunoOperation), nameof(SunoDuration), nameof(SunoVariety), nameof(SunoSimpleLyrics), nameof(SunoSoundKey), nameof(SunoSoundTempo), nameof(SunoSoundLoop), nameof(SunoGrabLyrics), nameof(SunoPersonaName), nameof(SunoPersonaDescription), nameof(SunoPersonaModel), nameof(SelectedSunoPersona) }) RaisePropertyChanged(name);
    }

    /// <summary>
    /// Mirrors RestoreSuno31, copying the current values into settings. The reference lists are
    /// stored as id lists, and the persona list is copied into a new list.
    /// </summary>
    private void ApplySuno31(AppSettings settings)
    {
        settings.SunoSimpleLyrics = SunoSimpleLyrics;
        settings.SunoImageReferenceIds = SunoImageReferences.Select(x => x.Id).ToList();
        settings.SunoVideoReferenceIds = SunoVideoReferences.Select(x => x.Id).ToList();
        settings.SunoAudioReferenceIds = SunoAudioReferences.Select(x => x.Id).ToList();
        settings.SunoOperation = SunoOperation; settings.SunoDuration = SunoDuration; settings.SunoVariety = SunoVariety;
        settings.SunoSoundKey = SunoSoundKey; settings.SunoSoundTempo = SunoSoundTempo; settings.SunoSoundLoop = SunoSoundLoop;
        settings.SunoGrabLyrics = SunoGrabLyrics;
        settings.SunoPersonaName = SunoPersonaName; settings.SunoPersonaDescription = SunoPersonaDescription;
        // With no selection, the persona id is saved as "".
        settings.SunoPersonaId = SelectedSunoPersona?.Id ?? ""; settings.SunoPersonaModel = SunoPersonaModel;
        settings.SunoPersonas = [.. SunoPersonas];
        settings.PendingSunoPersonaRequest = _pendingSunoPersonaRequest;
        settings.PendingSunoPersonaSubmission = _pendingSunoPersonaSubmission;
        // The pending request, the submission and the uncertain flag are saved together, so a
        // restart can resume or flag the interrupted persona task.
        settings.SunoPersonaSubmissionUncertain = _sunoPersonaSubmissionUncertain;
    }
}
