/*
 * Extends the main window view model with audio-generation state. It packs the current audio,
 * music and speech settings into an AudioGenerationOptions record, and it unpacks such a record
 * back into the bound properties. It also loads and saves those settings through AppSettings and
 * drives the lyrics generator panel. InitializeAudioFeatures wires the commands and a
 * PropertyChanged handler that re-raises many derived properties when the mode, model, provider or
 * language changes. One pending lyrics job lives in _pendingLyricsJob: it is restored from
 * settings, resumed when the generator opens, saved as a snapshot, and cleared by the acknowledge
 * command.
 */
using System.ComponentModel;
using System.Windows.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Incoming values are clamped into 0..1 by UnitInterval before storing. Only a real change
    /// queues a settings save and refreshes the cost estimate, whose task is not awaited.
    /// </summary>
    public double SunoAudioWeight
    {
        get => _sunoAudioWeight;
        set { if (SetProperty(ref _sunoAudioWeight, UnitInterval(value))) { QueueSave(); RefreshCostEstimateAsync(); } }
    }

    /// <summary>
    /// Set only inside the view model, by the open, close and apply-candidate commands.
    /// </summary>
    public bool IsLyricsGeneratorOpen
    {
        get => _isLyricsGeneratorOpen;
        private set => SetProperty(ref _isLyricsGeneratorOpen, value);
    }

    /// <summary>
    /// Each change re-evaluates whether GenerateLyricsCommand can run and refreshes
    /// HasNoLyricsCandidates, which reads this flag.
    /// </summary>
    public bool IsGeneratingLyrics
    {
        get => _isGeneratingLyrics;
        private set
        {
            if (!SetProperty(ref _isGeneratingLyrics, value)) return;
            RaiseLyricsCommandState();
        }
    }

    public string LyricsGenerationPrompt
    {
        get => _lyricsGenerationPrompt;
        set
        {
            // Null is stored as an empty string, so the command predicate's whitespace check never
            // sees null. A changed prompt re-evaluates GenerateLyricsCommand.
            if (SetProperty(ref _lyricsGenerationPrompt, value ?? "")) RaiseLyricsCommandState();
        }
    }

    public string LyricsGenerationStatus
    {
        get => _lyricsGenerationStatus;
        private set => SetProperty(ref _lyricsGenerationStatus, value);
    }

    public string LyricsGenerationError
    {
        get => _lyricsGenerationError;
        private set
        {
            if (!SetProperty(ref _lyricsGenerationError, value)) return;
            // HasLyricsGenerationError is computed from this text, so it must be re-raised
            // whenever the text changes.
            RaisePropertyChanged(nameof(HasLyricsGenerationError));
        }
    }

    public bool HasLyricsGenerationError => !string.IsNullOrWhiteSpace(LyricsGenerationError);
    /// <summary>
    /// False when there is no pending job. True blocks GenerateLyricsCommand until the acknowledge
    /// command clears the job.
    /// </summary>
    public bool RequiresLyricsSubmissionReview => _pendingLyricsJob?.RequiresSubmissionReview == true;
    /// <summary>
    /// Chooses the English or Russian wording through Localized; RaiseLyricsCommandState re-raises
    /// it together with the review flag.
    /// </summary>
    public string LyricsSubmissionReviewText => Localized(
        "The request may have been accepted before the connection was lost. Check KIE.ai tasks before starting another request.",
        "Запрос мог быть принят до потери соединения. Проверьте задачи в KIE.ai перед новым запросом.");
    public bool HasLyricsCandidates => LyricsCandidates.Count > 0;
    /// <summary>
    /// Empty-state flag that stays false while a generation runs, even if the list is empty.
    /// </summary>
    public bool HasNoLyricsCandidates => !HasLyricsCandidates && !IsGeneratingLyrics;

    /// <summary>
    /// All commands are assigned in InitializeAudioFeatures; the null! initializers leave them null
    /// until that method runs.
    /// </summary>
    public ICommand InsertLyricsTokenCommand { get; private set; } = null!;
    public ICommand OpenLyricsGeneratorCommand { get; private set; } = null!;
    public ICommand CloseLyricsGeneratorCommand { get; private set; } = null!;
    public ICommand GenerateLyricsCommand { get; private set; } = null!;
    public ICommand ApplyLyricsCandidateCommand { get; private set; } = null!;
    public ICommand OpenLyricsProviderHistoryCommand { get; private set; } = null!;
    public ICommand AcknowledgeLyricsSubmissionReviewCommand { get; private set; } = null!;
    public ICommand GenerateVideoFromGalleryCommand { get; private set; } = null!;
    public ICommand EnhanceGalleryVideoCommand { get; private set; } = null!;
    public ICommand SendGalleryItemToElementsCommand { get; private set; } = null!;
    public ICommand SendAudioToLipSyncCommand { get; private set; } = null!;
    public ICommand SendAudioToAvatarCommand { get; private set; } = null!;

    /// <summary>
    /// Snapshots the bindable state into an options record for the given model, with text as the
    /// prompt. Values specific to a mode are filled only when that mode is active, so inputs left
    /// over from another mode are not carried along.
    /// </summary>
    public AudioGenerationOptions BuildAudioGenerationOptions(AudioModelDefinition definition, string text)
    {
        var modelId = definition.Id;
        // Speech-to-speech sends no text, only the source audio set further down.
        var request = IsSpeechToSpeechMode ? "" : text;
        var voice = AudioVoice;
        var language = AudioLanguage;
        // For the Kie provider with the ElevenLabsVoiceDesign model the style instructions are
        // blanked; every other combination passes them through.
        var instructions = CurrentProvider == AIProvider.Kie && definition.Id == AudioModelId.ElevenLabsVoiceDesign ? "" : AudioStyleInstructions;
        var emotion = AudioEmotion;
        var speed = AudioSpeed;
        var pitch = AudioPitch;
        var stability = AudioStability;
        var temperature = AudioTemperature;
        var mode = CurrentAudioMode;
        // Voice-clone mode uses the selected gallery audio's local path. Otherwise a Heygen speech
        // model with a reference uses HeygenReferencePath, and every other case sends null.
        // RestoreAudioGenerationOptions reads this slot back as VoiceSampleUrl.
        var sourcePath = IsVoiceCloneMode ? SourceAudioItem?.Record.LocalPath : IsHeygenSpeech && HasHeygenReference ? HeygenReferencePath : null;
        var referenceText = VoiceCloneReferenceText;
        // Suno options exist only in music mode. The labels "auto" and "Auto" become empty
        // strings. Tempo text becomes null when blank, the number when it parses ("120" gives
        // 120), and -1 otherwise. Reference file lists are filled only for a simple song.
        var suno = IsMusicMode
            ? new SunoGenerationOptions(
                IsSunoCustomMode,
                SelectedSunoCreationMode == "Instrumental",
                SunoModelVersion,
                SunoStyle,
                SunoTitle,
                SunoNegativeTags,
                SunoVocalGender == "auto" ? "" : SunoVocalGender,
                SunoStyleWeight,
                SunoWeirdnessConstraint,
                SunoAudioWeight,
                SunoOperation,
                SunoDuration,
                SunoVariety,
                SelectedSunoPersona?.Id ?? "",
                SunoPersonaModel,
                SunoSoundLoop,
                string.IsNullOrWhiteSpace(SunoSoundTempo) ? null : int.TryParse(SunoSoundTempo, out var tempo) ? tempo : -1,
                SunoSoundKey == "Auto" ? "" : SunoSoundKey,
                SunoGrabLyrics,
                SunoSimpleLyrics,
                IsSunoSimpleSong ? SunoImageReferences.Select(x => x.Record.LocalPath).ToArray() : [],
                IsSunoSimpleSong ? SunoVideoReferences.Select(x => x.Record.LocalPath).ToArray() : [],
                IsSunoSimpleSong ? SunoAudioReferences.Select(x => x.Record.LocalPath).ToArray() : []) : null;
        var removeNoise = VoiceCloneNoiseReduction;
        // The sample's selection goes through MediaSelectionPlanner.Normalize before it is sent.
        // Outside voice-clone mode no selection is sent.
        var voiceSampleSelection = IsVoiceCloneMode ? MediaSelectionPlanner.Normalize(SourceAudioItem?.Record.SourceSelection) : null;
        var effects = EffectSeconds;
        var loop = EffectLoop;
        var sourceAudioPath = IsSpeechToSpeechMode ? SpeechSourceItem?.Record.LocalPath : null;
        var sourceAudioSelection = IsSpeechToSpeechMode ? MediaSelectionPlanner.Normalize(SpeechSourceItem?.Record.SourceSelection) : null;
        // Source path, selection and cached duration are all null outside speech-to-speech mode,
        // so the three stay consistent.
        var sourceAudioDuration = IsSpeechToSpeechMode ? _speechSourceDuration : null;
        var cleanupEnabled = SpeechCleanupEnabled;
        var cleanupStrength = SpeechCleanupStrength;
        // Stored inverted: the record carries whether the cleanup settings are invalid.
        var invalidCleanup = !HasValidSpeechCleanup;
        var speech = _speech262;
        // Arguments are positional, so their order must match the AudioGenerationOptions
        // constructor; the literal nulls fill slots this builder never sets.
        return new(modelId, request, voice, language, instructions, emotion, speed, pitch, stability, temperature, mode, sourcePath, null, null, referenceText, suno, removeNoise, voiceSampleSelection, null, sourceAudioPath, sourceAudioSelection, sourceAudioDuration, cleanupEnabled, cleanupStrength, invalidCleanup, effects, loop, speech);
    }

    /// <summary>
    /// Reverses BuildAudioGenerationOptions by pushing a record back through the public setters, so
    /// each change raises its own notifications and may queue saves.
    /// </summary>
    public void RestoreAudioGenerationOptions(AudioGenerationOptions options)
    {
        // A record without speech settings falls back to the same defaults RestoreAudioFeatures
        // uses.
        _speech262 = options.Speech ?? new(true, 1, "auto", false, 1);
        // For Heygen models the sample slot holds the reference path; null becomes an empty
        // string.
        if (Release262Audio.IsHeygen(options.Model)) HeygenReferencePath = options.VoiceSampleUrl ?? "";
        // Maps the enum back to display labels; any mode not listed falls back to "Text to
        // Speech".
        SelectedAudioGenerationMode = options.Mode switch
        {
            AudioGenerationMode.VoiceClone => "Voice Clone",
            AudioGenerationMode.Music => "Music",
            AudioGenerationMode.Effects => "Sound Effects",
            _ => "Text to Speech"
        };
        // Effect duration and loop are restored only from effects records, so other records keep
        // the current effect settings.
        if (options.Mode == AudioGenerationMode.Effects)
        {
            EffectSeconds = options.SoundDuration;
            EffectLoop = options.SoundLoop;
        }
        AudioVoice = options.Voice;
        AudioLanguage = options.Language;
        AudioStyleInstructions = options.StyleInstructions;
        AudioEmotion = options.Emotion;
        AudioSpeed = options.Speed;
        AudioPitch = options.Pitch;
        AudioStability = options.Stability;
        AudioTemperature = options.Temperature;
        VoiceCloneNoiseReduction = options.RemoveBackgroundNoise;
        VoiceCloneReferenceText = options.ReferenceText;
        if (options.Suno is { } suno)
        {
            // Instrumental takes priority over custom mode: a record with both flags set restores
            // as "Instrumental".
            SelectedSunoCreationMode = suno.Instrumental ? "Instrumental" : suno.CustomMode ? "Own lyrics" : "Description";
            SunoModelVersion = suno.ModelVersion;
            SunoStyle = suno.Style;
            SunoTitle = suno.Title;
            SunoNegativeTags = suno.NegativeTags;
            // Empty strings written by the builder turn back into the "auto" and "Auto" labels,
            // and a null tempo turns into empty text.
            SunoVocalGender = string.IsNullOrWhiteSpace(suno.VocalGender) ? "auto" : suno.VocalGender;
            SunoOperation = suno.Operation;
            SunoDuration = suno.Duration;
            SunoVariety = suno.Variety;
            SunoSoundLoop = suno.SoundLoop;
            SunoGrabLyrics = suno.GrabLyrics;
            SunoSoundTempo = suno.SoundTempo?.ToString() ?? "";
            SunoSoundKey = string.IsNullOrWhiteSpace(suno.SoundKey) ? "Auto" : suno.SoundKey;
            SunoSimpleLyrics = suno.SimpleLyrics;
            SunoPersonaModel = suno.PersonaModel;
            // A persona id not found in SunoPersonaOptions leaves no persona selected.
            SelectedSunoPersona = SunoPersonaOptions.FirstOrDefault(x => x.Id == suno.PersonaId);
            SunoStyleWeight = suno.StyleWeight;
            SunoWeirdnessConstraint = suno.WeirdnessConstraint;
            SunoAudioWeight = suno.AudioWeight;
        }
        // The sample is matched to a local audio gallery item by path, ignoring case. When nothing
        // matches, SourceAudioItem becomes null.
        if (options.Mode == AudioGenerationMode.VoiceClone && options.VoiceSampleUrl is { } path)
            SourceAudioItem = GalleryItems.FirstOrDefault(item => item.IsAudio && item.HasLocalFile &&
                string.Equals(item.Record.LocalPath, path, StringComparison.OrdinalIgnoreCase));
        // Only the ChatterboxHdSpeechToSpeech model restores the speech-to-speech source state.
        if (options.Model == AudioModelId.ChatterboxHdSpeechToSpeech) RestoreSpeechToSpeechOptions(options);
        // Raised last so the derived flags read the fully restored state.
        RaiseAudioFeatureDerivedProperties();
    }

    /// <summary>
    /// Must run before the commands are used. It also subscribes this object to its own
    /// PropertyChanged, so calling it again would attach the handler twice.
    /// </summary>
    private void InitializeAudioFeatures()
    {
        InitializeSuno31();
        InitializeSpeechToSpeech();
        InitializeVoiceFavorites();
        InitializeAudioOptionPresentation();
        InitializeParityPresentation();
        InitializeVoiceTagGroups();
        InitializeStoryboardPresentation();
        PropertyChanged += OnAudioFeatureSourceChanged;
        // Blank tokens are ignored; other tokens go to any ReferenceTokenInsertionRequested
        // subscribers.
        InsertLyricsTokenCommand = new RelayCommand<string?>(token => { if (!string.IsNullOrWhiteSpace(token)) ReferenceTokenInsertionRequested?.Invoke(token); });
        OpenLyricsGeneratorCommand = new RelayCommand(() =>
        {
            IsLyricsGeneratorOpen = true;
            // Opening the panel resumes a pending job that already has a request id and is not
            // "completed"; the resume task is not awaited.
            if (_pendingLyricsJob?.RequestId is not null && _pendingLyricsJob.State != "completed")
                _ = ResumePendingLyricsAsync();
        });
        CloseLyricsGeneratorCommand = new RelayCommand(() => IsLyricsGeneratorOpen = false);
        // Runs only when no generation is in progress, no submission review is pending and the
        // prompt is not blank. RaiseLyricsCommandState keeps this predicate current.
        GenerateLyricsCommand = new RelayCommand(() => _ = RunLyricsAsync(resume: false), () => !IsGeneratingLyrics && !RequiresLyricsSubmissionReview && !string.IsNullOrWhiteSpace(LyricsGenerationPrompt));
        OpenLyricsProviderHistoryCommand = new RelayCommand(() => _ = OpenUriAsync(ProviderModelCatalog.Get(AIProvider.Kie).ApiKeysUrl));
        AcknowledgeLyricsSubmissionReviewCommand = new RelayCommand(() =>
        {
            // Does nothing unless a review is required and no run is active, so a job being worked
            // on is never dropped.
            if (!RequiresLyricsSubmissionReview || IsGeneratingLyrics) return;
            // Dropping the job and queuing a save removes it from persisted settings as well,
            // which re-enables GenerateLyricsCommand.
            _pendingLyricsJob = null;
            LyricsGenerationError = "";
            LyricsGenerationStatus = "";
            RaiseLyricsCommandState();
            QueueSave();
        });
        ApplyLyricsCandidateCommand = new RelayCommand<SunoLyricsCandidate>(candidate =>
        {
            // Switches the window to audio music mode with own lyrics, then puts the candidate
            // text into Prompt. A blank candidate title keeps the current SunoTitle.
            Mode = "Audio";
            SelectedAudioGenerationMode = "Music";
            SelectedSunoCreationMode = "Own lyrics";
            Prompt = candidate.Text;
            if (!string.IsNullOrWhiteSpace(candidate.Title)) SunoTitle = candidate.Title;
            IsLyricsGeneratorOpen = false;
            QueueSave();
        });
        // Each gallery command runs its action through RunGalleryInputActionAsync without
        // awaiting. The second lambda decides which items the command accepts.
        GenerateVideoFromGalleryCommand = new RelayCommand<GalleryItemViewModel>(item =>
            _ = RunGalleryInputActionAsync(() => GenerateVideoFromGalleryAsync(item)),
            item => item.CanAddToReferences);
        EnhanceGalleryVideoCommand = new RelayCommand<GalleryItemViewModel>(item =>
            _ = RunGalleryInputActionAsync(() => EnhanceGalleryVideoAsync(item)),
            item => item.CanUseAsSourceVideo);
        SendGalleryItemToElementsCommand = new RelayCommand<GalleryItemViewModel>(item =>
            _ = RunGalleryInputActionAsync(() => SendGalleryElementsAsync(item)),
            item => item.HasLocalFile && (item.IsImage || item.IsVideo));
        SendAudioToLipSyncCommand = new RelayCommand<GalleryItemViewModel>(item =>
            _ = RunGalleryInputActionAsync(() => SetGalleryAudioTargetAsync(item, VideoModelId.KlingLipSyncAudio)),
            item => item.IsAudio && item.HasLocalFile);
        SendAudioToAvatarCommand = new RelayCommand<GalleryItemViewModel>(item =>
            _ = RunGalleryInputActionAsync(() => SetGalleryAudioTargetAsync(item, VideoModelId.KlingAvatarStandard)),
            item => item.IsAudio && item.HasLocalFile);
        // Both candidate flags depend on the collection count, which raises no property change of
        // its own.
        LyricsCandidates.CollectionChanged += (_, _) =>
        {
            RaisePropertyChanged(nameof(HasLyricsCandidates));
            RaisePropertyChanged(nameof(HasNoLyricsCandidates));
        };
    }

    /// <summary>
    /// A Prompt change only refreshes the character count and returns early, so it skips the full
    /// derived-property refresh.
    /// </summary>
    private void OnAudioFeatureSourceChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(Prompt)) { RaisePropertyChanged(nameof(PromptCharacterCountText)); return; }
        // While the audio studio is open, its style draft follows AudioStyleInstructions.
        if (args.PropertyName == nameof(AudioStyleInstructions) && IsAudioStudioOpen) AudioStudioStyleDraft = AudioStyleInstructions;
        // Any of these inputs can change which panels and labels apply, so all derived properties
        // are re-raised.
        if (args.PropertyName is nameof(Mode) or nameof(SelectedAudioGenerationMode)
            or nameof(IsModernInterface) or nameof(ImageCount) or nameof(AppLanguage)
            or nameof(SelectedModel) or nameof(SelectedAudioStudioModel) or nameof(SelectedProvider))
            RaiseAudioFeatureDerivedProperties();
    }

    /// <summary>
    /// Names are raised one at a time. A new derived property that depends on mode, model or
    /// provider must be added to this list, or the view will not refresh it.
    /// </summary>
    private void RaiseAudioFeatureDerivedProperties()
    {
        RaiseSpeech262Properties();
        RefreshGenerationPricePresentation();
        foreach (var name in new[] { nameof(IsTextToSpeechMode), nameof(ShowsKlingAvatarPanel), nameof(ShowsSeedanceAdvancedPanel), nameof(ShowsLipSyncTextSlot), nameof(LipSyncSpeechLabel), nameof(ShowsH3PromptExpansion), nameof(ShowsVeoPromptRepair), nameof(ShowsVideoSeed), nameof(IsSunoCustomMode), nameof(IsSunoCustomLyricsMode), nameof(ShowsPromptEditorPanel), nameof(ModernReferencesTitle), nameof(ShowsMasterImagePrompt), nameof(IsTopazImageEnhance), nameof(ShowsImageOutputSettings), nameof(ImageResolutionLabel), nameof(AudioSpeedMinimum), nameof(AudioSpeedMaximum), nameof(PromptEditorHeight), nameof(PromptCharacterCountText), nameof(GenerationCostScopeText), nameof(SunoCreationDescription) })
            RaisePropertyChanged(name);
    }

    /// <summary>
    /// The cast is needed because the command is stored as ICommand; a command of another type is
    /// skipped.
    /// </summary>
    private void RaiseLyricsCommandState()
    {
        (GenerateLyricsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(HasNoLyricsCandidates));
        RaisePropertyChanged(nameof(RequiresLyricsSubmissionReview));
        RaisePropertyChanged(nameof(LyricsSubmissionReviewText));
    }
    /// <summary>
    /// A finite value is clamped to 0..1, so 1.4 gives 1 and -0.2 gives 0. NaN or an infinity gives
    /// .65.
    /// </summary>
    private static double UnitInterval(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : .65;
    /// <summary>
    /// Writes most loaded values straight to backing fields, so setter side effects such as
    /// QueueSave do not run during loading. Notifications are raised together at the end.
    /// </summary>
    private void RestoreAudioFeatures(AppSettings settings)
    {
        _speech262 = settings.Speech262 ?? new(true, 1, "auto", false, 1);
        _heygenReferencePath = settings.HeygenReferencePath ?? "";
        RestoreSpeechSettings(settings);
        RestoreSuno31(settings);
        RestoreAudioVoiceSelections(settings);
        _favoriteAudioVoices = (settings.FavoriteAudioVoices ?? []).ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
        RefreshFavoriteVoiceOptions();
        _voiceCloneNoiseReduction = settings.VoiceCloneNoiseReduction;
        _voiceCloneReferenceText = settings.VoiceCloneReferenceText;
        // Saved choices missing from the option lists fall back to "Description", "V6" and "auto".
        _sunoCreationMode = SunoCreationModeOptions.Contains(settings.SunoCreationMode) ? settings.SunoCreationMode : "Description";
        _sunoModelVersion = SunoModelVersionOptions.Contains(settings.SunoModelVersion) ? settings.SunoModelVersion : "V6";
        _sunoVocalGender = SunoVocalGenderOptions.Contains(settings.SunoVocalGender) ? settings.SunoVocalGender : "auto";
        _sunoTitle = settings.SunoTitle;
        _sunoStyle = settings.SunoStyle;
        _sunoNegativeTags = settings.SunoNegativeTags;
        // Weights are clamped the same way the setter clamps them.
        _sunoStyleWeight = UnitInterval(settings.SunoStyleWeight);
        _sunoWeirdnessConstraint = UnitInterval(settings.SunoWeirdnessConstraint);
        _sunoAudioWeight = UnitInterval(settings.SunoAudioWeight);
        _pendingLyricsJob = settings.PendingLyricsJob?.Snapshot();
        if (_pendingLyricsJob is { } pending)
        {
            // RestoreSubmissionSafety runs on the restored job before its prompt, status, error
            // and candidates are shown.
            pending.RestoreSubmissionSafety();
            LyricsGenerationPrompt = pending.Prompt;
            LyricsGenerationStatus = pending.StatusMessage;
            LyricsGenerationError = pending.Error ?? "";
            // Candidates are appended one by one; the CollectionChanged handler raises the
            // candidate flags for each addition.
            foreach (var candidate in pending.Candidates) LyricsCandidates.Add(candidate);
            // A job saved while "submitting" but with no request id has nothing to resume from, so
            // the status asks the user to check the provider before resubmitting.
            if (pending.RequestId is null && pending.State == "submitting")
                LyricsGenerationStatus = Localized(
                    "Submission interrupted before a task ID was recorded. Check KIE.ai before submitting again.",
                    "Отправка прервана до сохранения ID задачи. Проверьте KIE.ai перед повторной отправкой.");
        }
        // The fields above skipped their setters, so their notifications are raised here.
        foreach (var name in new[] { nameof(VoiceCloneNoiseReduction), nameof(VoiceCloneReferenceText), nameof(SelectedSunoCreationMode), nameof(SunoModelVersion), nameof(SunoVocalGender), nameof(SunoTitle), nameof(SunoStyle), nameof(SunoNegativeTags), nameof(SunoStyleWeight), nameof(SunoWeirdnessConstraint), nameof(SunoAudioWeight) })
            RaisePropertyChanged(name);
        RaiseAudioFeatureDerivedProperties();
        RaiseLyricsCommandState();
    }

    /// <summary>
    /// Mirrors RestoreAudioFeatures by copying the current state into settings. The favorites
    /// dictionary and its arrays are rebuilt, and the pending job is saved as a snapshot.
    /// </summary>
    private void ApplyAudioFeatureSettings(AppSettings settings)
    {
        settings.Speech262 = _speech262;
        settings.HeygenReferencePath = HeygenReferencePath;
        CaptureSpeechSettings(settings);
        ApplySuno31(settings);
        ApplyAudioVoiceSelections(settings);
        settings.FavoriteAudioVoices = _favoriteAudioVoices.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
        settings.VoiceCloneNoiseReduction = VoiceCloneNoiseReduction;
        settings.VoiceCloneReferenceText = VoiceCloneReferenceText;
        settings.SunoCreationMode = SelectedSunoCreationMode;
        settings.SunoModelVersion = SunoModelVersion;
        settings.SunoVocalGender = SunoVocalGender;
        settings.SunoTitle = SunoTitle;
        settings.SunoStyle = SunoStyle;
        settings.SunoNegativeTags = SunoNegativeTags;
        settings.SunoStyleWeight = SunoStyleWeight;
        settings.SunoWeirdnessConstraint = SunoWeirdnessConstraint;
        settings.SunoAudioWeight = SunoAudioWeight;
        settings.PendingLyricsJob = _pendingLyricsJob?.Snapshot();
        // HasSeenWelcome is also written here, alongside the audio settings.
        settings.HasSeenWelcome = HasSeenWelcome;
    }

    /// <summary>
    /// Resumes only when the pending job reports CanRecover. Otherwise it returns a completed task,
    /// so callers can await it either way.
    /// </summary>
    public Task ResumePendingLyricsAsync(CancellationToken cancellationToken = default) =>
        _pendingLyricsJob?.CanRecover == true ? RunLyricsAsync(resume: true, cancellationToken) : Task.CompletedTask;
}
