/*
 * Restores the window's workspace from the state store once. It rebuilds the gallery and saved
 * prompts, writes every saved setting into fields and properties through RestoreWorkspaceSettings,
 * and reselects the remembered card. Background work is then started without waiting: the licence
 * timer, the bridge configuration, the cost estimate, provider recovery and product services. The
 * _isWorkspaceInitializing and _isInitialized flags stop a second run, and because _isInitialized
 * is set only after the settings are restored, QueueSave stays silent while they are applied. The
 * file also takes the month's spending from the usage service, forwards pricing refreshes and
 * stops the window's work in Shutdown.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>Restoring the workspace at start, and the services App hands over after construction.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Loads the saved workspace once: gallery, saved prompts, settings and inputs, then the start-up
    /// switches when asked, and starts the licence, balance and recovery work.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default, bool applyStartupState = false)
    {
        // A call during a load or after a successful one returns at once. After a failed load
        // _isInitialized stays false, so a later call tries again.
        if (_isInitialized || _isWorkspaceInitializing) return;
        _isWorkspaceInitializing = true;
        NotifyWorkspaceOwnedWork();
        try
        {
            var load = await _stateStore.LoadAsync(cancellationToken);
            var state = load.State;
            // The migration result is kept so the workspace is saved at most once, further down.
            var migrated = await MigrateReferenceStorageAsync(state, cancellationToken);
            // Both collections are cleared first, so a repeated attempt does not add items twice.
            GalleryItems.Clear();
            foreach (var record in state.Gallery) GalleryItems.Add(CreateGalleryItemViewModel(record));
            PromptTemplates.Clear();
            foreach (var template in state.PromptTemplates) PromptTemplates.Add(template);
            // Settings are restored while _isInitialized is still false, so every QueueSave the
            // setters call returns without saving.
            RestoreWorkspaceSettings(state.Settings);
            InitializeWelcome(load.IsNew, state.Settings);
            _isInitialized = true;
            RefreshGalleryFilter();
            // Input assets are never reselected; an id with no match leaves nothing selected.
            if (GalleryItems.FirstOrDefault(item => item.Id == state.Settings.SelectedGalleryItemId && !item.Record.IsInputAsset) is { } selected)
                SelectGalleryItem(selected, updateInputs: false);
            RaiseActiveJobsProperties();
            RaiseExpenseProperties();
            // A recovery warning from the load takes the place of "Ready".
            ActivityText = load.RecoveryWarning is { Length: > 0 } warning ? warning : Localized("Ready", "Готово");
            if (applyStartupState) ApplyStartupPresentation(Environment.GetCommandLineArgs());
            WriteFixturePresentationReport();
            if (migrated) await SaveNowAsync(cancellationToken);
            _licenseRefreshTimer.Start();
            _ = WriteBifrostConfigurationAsync();
            _ = RefreshCostEstimateAsync();
            // Recovery runs on the session token _workspaceInitialization, not on the caller's
            // token, so cancelling this call does not stop it.
            _ = InitializeProviderRecoveryAsync(_workspaceInitialization.Token);
            _ = InitializeProductServicesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            ActivityText = Localized("Could not load local state: ", "Не удалось загрузить состояние: ") + exception.Message;
        }
        finally
        {
            // This always runs. TrySetResult does not throw if the source is already complete, and
            // the readiness and owned-work notifications follow every attempt.
            _isWorkspaceInitializing = false;
            _recentInitialization.TrySetResult();
            RaisePropertyChanged(nameof(IsWorkspaceReady));
            NotifyWorkspaceOwnedWork();
        }
    }

    /// <summary>The inverse of CreateSnapshot: every saved setting back into the view model.</summary>
    private void RestoreWorkspaceSettings(AppSettings settings)
    {
        // Any mode other than Image, Video or Audio falls back to Image.
        _mode = settings.Mode is "Image" or "Video" or "Audio" ? settings.Mode : "Image";
        // A missing model keeps the view model's current default.
        _selectedImageModel = settings.SelectedImageModel ?? _selectedImageModel;
        _selectedVideoModel = settings.SelectedVideoModel ?? _selectedVideoModel;
        _selectedAudioModel = settings.SelectedAudioModel ?? _selectedAudioModel;
        // A blank theme becomes "Bifrost", and the theme is applied at once.
        _theme = string.IsNullOrWhiteSpace(settings.Theme) ? "Bifrost" : settings.Theme;
        _applyTheme(_theme);
        // Any language code other than "ru" becomes "en".
        _language = settings.Language == "ru" ? "ru" : "en";
        _applyLanguage(AppLanguage);
        _galleryFilter = settings.GalleryFilter ?? _galleryFilter;
        _galleryLayout = settings.GalleryLayout ?? _galleryLayout;
        _generationStorageProvider.UseDirectory(settings.GenerationStoragePath);
        _defaultEditingApplication = settings.DefaultEditingApplication == "davinci" ? "davinci" : "premiere";
        _masterModeEnabled = settings.MasterModeEnabled;
        _rawPromptEnabled = settings.RawPromptEnabled;
        _diagnosticsEnabled = settings.DiagnosticsEnabled;
        _customCurrencyEnabled = settings.CustomCurrencyEnabled;
        _customCurrencyCode = settings.CustomCurrencyCode;
        _customCurrencySymbol = settings.CustomCurrencySymbol;
        // A rate of zero or below keeps the current rate; for example, a saved 0 leaves the rate
        // as it was.
        _customCurrencyRate = settings.CustomCurrencyRate > 0 ? settings.CustomCurrencyRate : _customCurrencyRate;
        _customCurrencyBalanceInUsd = settings.CustomCurrencyBalanceInUsd;
        _kieCreditsInCustomCurrency = settings.KieCreditsInCustomCurrency;
        _hasSeenWelcome = settings.HasSeenWelcome;
        ApplyWorkspacePreferences(settings);
        RestoreParitySettings(settings);
        RestoreModePrompts(settings);
        RefreshModeModelOptions();
        // These settings are assigned through their properties, so each setter's own handling
        // applies to them.
        AspectRatio = settings.AspectRatio;
        Resolution = settings.Resolution;
        OutputFormat = settings.OutputFormat;
        ImageCount = settings.ImageCount;
        VideoDuration = settings.VideoDuration;
        NativeAudio = settings.NativeAudio;
        VideoCamera = settings.VideoCamera;
        VideoSpeed = settings.VideoSpeed;
        MotionCharacterOrientation = settings.MotionCharacterOrientation;
        MotionKeepOriginalSound = settings.MotionKeepOriginalSound;
        VideoMultiShotEnabled = settings.VideoMultiShotEnabled;
        AudioVoice = settings.AudioVoice;
        AudioLanguage = settings.AudioLanguage;
        AudioStyleInstructions = settings.AudioStyleInstructions;
        AudioEmotion = settings.AudioEmotion;
        AudioSpeed = settings.AudioSpeed;
        AudioPitch = settings.AudioPitch;
        AudioStability = settings.AudioStability;
        AudioTemperature = settings.AudioTemperature;
        if (!string.IsNullOrWhiteSpace(settings.Kling4DraftJson))
        {
            try
            {
                if (JsonSerializer.Deserialize<Kling4Draft>(settings.Kling4DraftJson) is { } draft) SetKling4(draft);
            }
            catch (JsonException)
            {
                // A draft that no longer reads starts empty.
            }
        }
        // A reference is restored only if its gallery item still exists and is an image. Missing
        // ones are dropped, and scheduleSave is false.
        foreach (var id in settings.ReferenceImageIds ?? [])
            if (GalleryItems.FirstOrDefault(item => item.Id == id && item.IsImage) is { } reference) AddReference(reference, scheduleSave: false);
        RestoreWorkflowInputs(settings);
        // A source that cannot be found keeps the current item.
        _sourceVideoItem = FindLocalGalleryItem(settings.SourceVideoId ?? "", "video") ?? _sourceVideoItem;
        _sourceAudioItem = FindLocalGalleryItem(settings.SourceAudioId ?? "", "audio") ?? _sourceAudioItem;
        // Unlike the sources, the end frame becomes null when it cannot be found.
        VideoEndFrameItem = FindLocalGalleryItem(settings.VideoEndFrameId ?? "", "image");
        // Elements need only a local file, of any kind; ids that no longer match are skipped.
        foreach (var id in settings.VideoElementIds ?? []) if (GalleryItems.FirstOrDefault(item => item.Id == id && item.HasLocalFile) is { } element) VideoElements.Add(element);
        foreach (var id in settings.VideoReferenceVideoIds ?? []) if (FindLocalGalleryItem(id, "video") is { } video) VideoReferenceVideos.Add(video);
        foreach (var id in settings.VideoReferenceAudioIds ?? []) if (FindLocalGalleryItem(id, "audio") is { } audio) VideoReferenceAudios.Add(audio);
        RestoreInpaintMask(settings.InpaintMaskPath);
        RestoreSunoReferenceState(settings);
        RestoreSuno31(settings);
        RestoreSpeechSettings(settings);
        RestoreAudioVoiceSelections(settings);
        // The fields set directly above raise no change themselves, so each of their properties is
        // raised here.
        foreach (var name in new[] { nameof(Mode), nameof(Theme), nameof(AppLanguage), nameof(IsRussianLanguage), nameof(GalleryFilter), nameof(GalleryLayout),
            nameof(IsFeaturedGalleryLayout), nameof(IsGridGalleryLayout), nameof(StoragePathText), nameof(DefaultEditingApplication), nameof(MasterModeEnabled),
            nameof(RawPromptEnabled), nameof(DiagnosticsEnabled), nameof(CustomCurrencyEnabled), nameof(CustomCurrencyCode), nameof(CustomCurrencySymbol),
            nameof(CustomCurrencyRate), nameof(CustomCurrencyBalanceInUsd), nameof(KieCreditsInCustomCurrency), nameof(Prompt), nameof(SourceVideoItem), nameof(SourceAudioItem) })
            RaisePropertyChanged(name);
        RaiseGalleryFilterProperties();
        // As the Mode setter does on every change: the restored mode's panels and labels.
        RaiseModeProperties();
        // As the AppLanguage setter does: every text worded in the restored language is read again.
        RaisePropertyChanged(string.Empty);
    }
}

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Null means the spending is unknown, and MonthExpensesText is then empty.
    /// </summary>
    private double? _monthExpensesUsd;

    /// <summary>This month's fal.ai spending as the usage service reports it; empty until read.</summary>
    public string MonthExpensesText => _monthExpensesUsd is { } usd ? Localized("This month: ", "В этом месяце: ") + FormatMoney(usd, "USD") : "";

    /// <summary>Takes the month's spending from the provider's usage report; without a key or a connection it stays unknown.</summary>
    public async Task SetAuthoritativeExpensesAsync(Task<double> monthUsd)
    {
        try
        {
            // For example, a result of 12.5 shows as "This month: " followed by FormatMoney(12.5,
            // "USD").
            _monthExpensesUsd = await monthUsd;
            RaisePropertyChanged(nameof(MonthExpensesText));
        }
        catch (Exception exception) when (exception is UsageServiceException or HttpRequestException or IOException or System.Text.Json.JsonException or OperationCanceledException)
        {
        }
    }

    /// <summary>Reads the live price of the current settings again.</summary>
    public Task RefreshPricingCatalogAsync(CancellationToken cancellationToken = default) => RefreshCostEstimateAsync(cancellationToken);

    /// <summary>Stops the window's timers, jobs and background work before the window is released.</summary>
    public void Shutdown()
    {
        // The timers stop first, so no tick runs during the teardown that follows; product
        // services are cancelled last.
        _licenseRefreshTimer.Stop();
        _generationProgressTimer.Stop();
        ShutdownWorkspaceSession();
        ShutdownProviderExecution();
        ShutdownAudioFeatures();
        _productServicesCancellation.Cancel();
    }
}
