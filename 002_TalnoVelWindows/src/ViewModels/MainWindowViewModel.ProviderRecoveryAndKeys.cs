/*
 * Lets the user pick an AI provider and an audio generation mode, and manages a saved API key for
 * each provider. It resumes pending provider work at startup or when a key is saved, and keeps the
 * limits on Suno reference attachments. It also keeps a set of favorite reference files. Provider
 * changes go through the SelectedProvider setter and the key commands, which reset the balance,
 * notify bound properties and start background balance and cost refreshes. Startup runs
 * InitializeProviderRecoveryAsync, but only after ConfigureProviders has set the router; without a
 * router, ResumePendingProviderTasksAsync does nothing.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Gathers every gallery record that shares this record's provider and request id, so all
    /// outputs of one request are written to the journal together. GalleryItems is read through the
    /// UI dispatcher, and the journal save runs after that read.
    /// </summary>
    private async Task SaveCompletedTaskJournalAsync(GenerationRecord record)
    {
        GenerationRecord[] records = await Dispatcher.UIThread.InvokeAsync(() => GalleryItems
            .Where(item => item.Record.Provider == record.Provider && item.Record.RequestId == record.RequestId)
            .Select(item => item.Record.Snapshot()).ToArray());
        await SaveTaskJournalSafelyAsync(records);
    }

    /// <summary>
    /// Runs in a fixed order: license status, then the balance (only when a key is configured),
    /// then recovery of pending tasks. Cancellation ends the sequence silently. Any other exception
    /// stops the remaining steps and shows its message in ActivityText.
    /// </summary>
    private async Task InitializeProviderRecoveryAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshLicenseStatusAsync(cancellationToken);
            if (IsProviderConfigured)
                await RefreshBalanceAsync(false, cancellationToken);
            await ResumePendingProviderTasksAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
        }
    }

    /// <summary>
    /// Returns without doing anything when generation is not allowed, no router is set, or a run is
    /// already starting. The flag stops the call made on key save from overlapping startup
    /// recovery. Generations are recovered before lyrics.
    /// </summary>
    public async Task ResumePendingProviderTasksAsync(CancellationToken cancellationToken = default)
    {
        if (!CanGenerate || _providerRouter is null || _isProviderRecoveryStarting)
            return;
        // The flag is set before the first await and cleared in finally, so a failed or cancelled
        // run does not block later attempts. NotifyWorkspaceOwnedWork runs on both edges so
        // observers see the change.
        _isProviderRecoveryStarting = true;
        NotifyWorkspaceOwnedWork();
        try
        {
            await RecoverPendingGenerationsAsync(cancellationToken);
            await ResumePendingLyricsAsync(cancellationToken);
        }
        finally
        {
            _isProviderRecoveryStarting = false;
            NotifyWorkspaceOwnedWork();
        }
    }

    /// <summary>
    /// A provider name that does not parse falls back to the enum's default value. With no router
    /// set, the result is false.
    /// </summary>
    private bool IsSavedProviderConfigured(GenerationRecord record)
        => _providerRouter?.IsConfigured(Enum.TryParse<AIProvider>(record.Provider, out AIProvider provider) ? provider : default) == true;
    public ObservableCollection<string> ProviderOptions { get; }
    public ObservableCollection<string> AudioGenerationModeOptions { get; }

    public AIProvider CurrentProvider => _provider;

    /// <summary>
    /// The display name is mapped back to a provider id, and a name not in the catalog maps to the
    /// default provider. Unavailable providers and the current value stop the setter before any
    /// side effects.
    /// </summary>
    public string SelectedProvider
    {
        get
        {
            return ProviderModelCatalog.Get(_provider).DisplayName;
        }
        set
        {
            AIProvider provider = ProviderModelCatalog.Providers
                .FirstOrDefault(item => item.DisplayName == value)?.Id ?? default;
            if (!ProviderModelCatalog.IsAvailable(provider)) return;
            if (!SetProperty(ref _provider, provider)) return;
            // The typed key is cleared so it cannot be saved under the newly chosen provider.
            ProviderApiKeyInput = "";
            RaisePropertyChanged(nameof(CurrentProvider));
            RaisePropertyChanged(nameof(IsKieProvider));
            RaisePropertyChanged(nameof(IsProviderConfigured));
            RaisePropertyChanged(nameof(ProviderConnectionText));
            RefreshModeModelOptions();
            RefreshProviderGroups();
            ProjectBridgeFrames();
            // As choosing a model does: the chosen model's panels and labels.
            RaiseModeProperties();
            RefreshCurrencyDisplays();
            ResetBalancePresentation();
            QueueSave();
            ProviderExpensesChanged();
            // The balance and cost refreshes are started without awaiting, so the setter returns
            // at once.
            _ = RefreshBalanceAsync();
            _ = RefreshCostEstimateAsync();
        }
    }

    /// <summary>
    /// Before ConfigureProviders sets a router, this falls back to checking whether the secret
    /// store holds a non-blank key for the provider.
    /// </summary>
    public bool IsProviderConfigured => _providerRouter?.IsConfigured(_provider)
        ?? !string.IsNullOrWhiteSpace(_secretStore.Read(SecretKeys.ForProvider(_provider)));

    public string ProviderConnectionText => IsProviderConfigured ? Localized("API key saved", "API-ключ сохранён") : Localized("API key required", "Требуется API-ключ");

    public string ProviderApiKeyInput
    {
        get => _providerApiKeyInput;
        set => SetProperty(ref _providerApiKeyInput, value);
    }

    public ICommand SaveProviderApiKeyCommand { get; private set; }

    public ICommand RemoveProviderApiKeyCommand { get; private set; }

    public ICommand OpenProviderKeysCommand { get; private set; }

    public ICommand OpenProviderBillingCommand { get; private set; }

    /// <summary>
    /// Only values present in AudioGenerationModeOptions are accepted. The chosen model is reset to
    /// the first model of the new mode by writing the field directly. If the provider has no model
    /// for that mode, the previous model name stays.
    /// </summary>
    public string SelectedAudioGenerationMode
    {
        get => _audioGenerationMode;
        set
        {
            if (!AudioGenerationModeOptions.Contains(value)) return;
            if (!SetProperty(ref _audioGenerationMode, value)) return;
            AudioModelDefinition? defaultModel = ProviderModelCatalog.GetAudio(_provider, CurrentAudioMode).FirstOrDefault();
            if (defaultModel is not null) _selectedAudioModel = defaultModel.DisplayName;
            RaiseAudioGenerationModeProperties();
            RefreshModeModelOptions();
            QueueSave();
        }
    }

    public bool IsVoiceCloneMode => SelectedAudioGenerationMode == "Voice Clone";

    /// <summary>
    /// Unlike the other mode flags, this one also requires the workspace to be in audio mode.
    /// </summary>
    public bool IsSoundEffectsMode => IsAudioMode && SelectedAudioGenerationMode == "Sound Effects";

    public double EffectSeconds
    {
        get => _effectSeconds;
        set
        {
            // The value is clamped to 0.5–30 seconds, so 45 is stored as 30. The cost is refreshed
            // only when the stored value actually changes.
            if (SetProperty(ref _effectSeconds, Math.Clamp(value, 0.5, 30)))
                _ = RefreshCostEstimateAsync();
        }
    }

    public bool EffectLoop
    {
        get => _effectLoop;
        set { if (SetProperty(ref _effectLoop, value)) _ = RefreshCostEstimateAsync(); }
    }

    public bool IsMusicMode => SelectedAudioGenerationMode == "Music";

    /// <summary>
    /// Tests the "Sound Effects" string directly rather than IsSoundEffectsMode, so the result does
    /// not depend on IsAudioMode. Any unrecognised mode string maps to TextToSpeech.
    /// </summary>
    private AudioGenerationMode CurrentAudioMode => SelectedAudioGenerationMode == "Sound Effects" ? AudioGenerationMode.SoundEffects
        : IsMusicMode ? AudioGenerationMode.Music : IsVoiceCloneMode ? AudioGenerationMode.VoiceClone : AudioGenerationMode.TextToSpeech;

    public void ConfigureProviders(IProviderGenerationRouter router)
    {
        _providerRouter = router;
        // Voice previews go to a "VoicePreviews" folder beside the managed media folder. If that
        // folder has no parent, the media path itself is used as the base.
        _voicePreviewService = new TtsVoicePreviewService(router, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_managedMediaPath) ?? _managedMediaPath, "VoicePreviews"));
        CancelGenerationCommand = new RelayCommand<GalleryItemViewModel?>(item => CancelGenerationAsync(item));
        RaiseProviderSecretProperties();
    }

    private void InitializeProviderCommands()
    {
        InitializeTtsVoicePreview();
        // Blank input is ignored and the key is trimmed before it is stored. After the write,
        // pending tasks are resumed because the new key may make the provider usable. Store
        // failures appear in ActivityText.
        SaveProviderApiKeyCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrWhiteSpace(ProviderApiKeyInput)) return;
            try
            {
                _secretStore.Write(SecretKeys.ForProvider(_provider), ProviderApiKeyInput.Trim());
                ProviderApiKeyInput = "";
                ResetBalancePresentation();
                RefreshSecretState();
                RaiseProviderSecretProperties();
                ProviderExpensesChanged();
                _ = RefreshBalanceAsync();
                _ = RefreshCostEstimateAsync();
                _ = ResumePendingProviderTasksAsync();
            }
            catch (Exception exception) { ActivityText = exception.Message; }
        });
        // Unlike saving, removal does not refresh the balance from the provider. The balance label
        // is set to the "API key" prompt instead.
        RemoveProviderApiKeyCommand = new RelayCommand(() =>
        {
            try
            {
                _secretStore.Remove(SecretKeys.ForProvider(_provider));
                ProviderApiKeyInput = "";
                ResetBalancePresentation();
                RefreshSecretState();
                RaiseProviderSecretProperties();
                BalanceText = "API key";
                _ = RefreshCostEstimateAsync();
            }
            catch (Exception exception) { ActivityText = exception.Message; }
        });
        OpenProviderKeysCommand = new RelayCommand(() => _ = OpenUriAsync(ProviderModelCatalog.Get(_provider).ApiKeysUrl));
        OpenProviderBillingCommand = new RelayCommand(() => _ = OpenUriAsync(ProviderModelCatalog.Get(_provider).BillingUrl));
    }
    private void RaiseProviderSecretProperties()
    {
        RaisePropertyChanged(nameof(IsProviderConfigured));
        RaisePropertyChanged(nameof(ProviderConnectionText));
        RaisePropertyChanged(nameof(CanOpenSettingsExpenses));
        RaisePropertyChanged(nameof(SettingsExpenseLauncherStatus));
        RaisePropertyChanged(nameof(SettingsExpensesRequiresKey));
    }

    /// <summary>
    /// "Video" and "Audio" pick their own catalogs, and any other mode lists image models.
    /// </summary>
    private IEnumerable<string> AvailableModeModels() => Mode switch
    {
        "Video" => ProviderModelCatalog.GetActiveVideos(_provider).Select(item => item.DisplayName),
        "Audio" => ProviderModelCatalog.GetAudio(_provider, CurrentAudioMode).Select(item => item.DisplayName),
        _ => ProviderModelCatalog.GetImages(_provider).Select(item => item.DisplayName)
    };

    /// <summary>
    /// Audio modes are normalised first so that CurrentAudioMode is valid for this provider before
    /// its audio models are listed. A video group is listed only if the provider supports at least
    /// one model in it.
    /// </summary>
    private void RefreshProviderGroups()
    {
        NormalizeProviderAudioModes();
        ReplaceChoices(VideoModelGroupOptions, VideoModelCatalog.Groups
            .Where(group => VideoModelCatalog.ForGroup(group.Id).Any(model => ProviderModelCatalog.Supports(_provider, model.Id)))
            .Select(group => group.DisplayName));
        string[] audioModels = ProviderModelCatalog.GetAudio(_provider, CurrentAudioMode).Select(item => item.DisplayName).ToArray();
        ReplaceChoices(AudioModelOptions, audioModels);
        RaisePropertyChanged(nameof(SelectedAudioStudioModel));
    }

    private static string AudioModeName(AudioGenerationMode mode) => mode switch
    {
        AudioGenerationMode.VoiceClone => "Voice Clone",
        AudioGenerationMode.Music => "Music",
        AudioGenerationMode.SoundEffects => "Sound Effects",
        _ => "Text to Speech"
    };

    /// <summary>
    /// Offers, in enum order, only the audio modes for which the provider has at least one model.
    /// When the current mode is not offered, it switches to the first one; First() cannot fail
    /// because that mode was kept for having a model. With no modes offered, the previous mode is
    /// left unchanged. The fields are written directly, so no save is queued here.
    /// </summary>
    private void NormalizeProviderAudioModes()
    {
        string[] modes = Enum.GetValues<AudioGenerationMode>()
            .Where(mode => ProviderModelCatalog.GetAudio(_provider, mode).Count > 0)
            .Select(AudioModeName).ToArray();
        ReplaceChoices(AudioGenerationModeOptions, modes);
        if (modes.Length > 0 && !modes.Contains(_audioGenerationMode))
        {
            _audioGenerationMode = modes[0];
            _selectedAudioModel = ProviderModelCatalog.GetAudio(_provider, CurrentAudioMode).First().DisplayName;
        }
        RaiseAudioGenerationModeProperties();
    }

    private void RaiseAudioGenerationModeProperties()
    {
        RaisePropertyChanged(nameof(SelectedAudioGenerationMode));
        RaisePropertyChanged(nameof(IsVoiceCloneMode));
        RaisePropertyChanged(nameof(IsSoundEffectsMode));
        RaisePropertyChanged(nameof(IsMusicMode));
        RaisePropertyChanged(nameof(IsTextToSpeechMode));
    }

    public ObservableCollection<ProviderKeyRowViewModel> ProviderKeyRows { get; } = [];

    /// <summary>
    /// Creates one row per catalog provider and wires each row's expand, save and open-keys
    /// callbacks to this view model.
    /// </summary>
    private void InitializeProviderSettingsRows()
    {
        foreach (ProviderDefinition provider in ProviderModelCatalog.Providers)
            ProviderKeyRows.Add(new ProviderKeyRowViewModel(provider.Id, provider.DisplayName, ToggleProviderKeyRow, SaveProviderKeyRow, row => OpenUriAsync(ProviderModelCatalog.Get(row.Id).ApiKeysUrl)));
        foreach (ProviderKeyRowViewModel row in ProviderKeyRows)
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(ProviderKeyRowViewModel.KeyInput) or nameof(ProviderKeyRowViewModel.IsExpanded))
                    WriteOfflineSyntheticKeyDiagnostics();
            };
        // The rows are refreshed once at setup; the handler below refreshes them again after
        // provider, language or key status changes.
        RefreshProviderSettingsRows();

        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SelectedProvider) or nameof(AppLanguage) or nameof(IsProviderConfigured))
                RefreshProviderSettingsRows();
            // When settings open with every row collapsed, the current provider's row is expanded.
            // The null-forgiving access relies on the loop above having created a row for each
            // catalog provider.
            if (args.PropertyName == nameof(IsSettingsOpen) && IsSettingsOpen &&
                ProviderKeyRows.All(row => !row.IsExpanded))
                ProviderKeyRows.FirstOrDefault(row => row.Id == CurrentProvider)!.IsExpanded = true;
        };
    }

    /// <summary>
    /// Works as an accordion, so at most one row is ever open. Opening a row closes every other
    /// row, and toggling the open row closes all rows.
    /// </summary>
    private void ToggleProviderKeyRow(ProviderKeyRowViewModel selected)
    {
        if (!selected.IsAvailable) return;
        bool open = !selected.IsExpanded;
        foreach (ProviderKeyRowViewModel row in ProviderKeyRows) row.IsExpanded = open && ReferenceEquals(row, selected);
        WriteOfflineSyntheticKeyDiagnostics();
    }

    private void SaveProviderKeyRow(ProviderKeyRowViewModel row)
    {
        if (!row.IsAvailable) return;
        try
        {
            string key = row.KeyInput.Trim();
            // A blank or whitespace-only input removes the provider's saved key instead of storing
            // an empty one.
            if (key.Length == 0) _secretStore.Remove(SecretKeys.ForProvider(row.Id));
            else _secretStore.Write(SecretKeys.ForProvider(row.Id), key);
            row.AcceptSavedKey(key);
            WorkspaceSecretsChanged?.Invoke();
            // Only the active provider's balance display depends on this key, so it is reset only
            // in that case.
            if (row.Id == CurrentProvider)
                ResetBalancePresentation();
            RefreshSecretState();
            RaiseProviderSecretProperties();
            RefreshProviderSettingsRows();
            ProviderExpensesChanged();
            _ = RefreshBalanceAsync();
            _ = RefreshCostEstimateAsync();
            WriteOfflineSyntheticKeyDiagnostics();
        }
        catch (Exception exception) { ActivityText = exception.Message; }
    }

    /// <summary>
    /// Each row receives its saved key, whether it is the active provider, and the current
    /// language.
    /// </summary>
    private void RefreshProviderSettingsRows()
    {
        foreach (ProviderKeyRowViewModel row in ProviderKeyRows)
            row.Refresh(_secretStore.Read(SecretKeys.ForProvider(row.Id)), row.Id == CurrentProvider, IsRussianLanguage);
        WriteOfflineSyntheticKeyDiagnostics();
    }

    private void WriteOfflineSyntheticKeyDiagnostics()
    {
        // Runs only in the offline UI fixture with the in-memory secret store, the command-line
        // flag and a data directory set; otherwise nothing is written.
        if (!_isOfflineFixture || _secretStore is not InMemorySecretStore ||
            !Environment.GetCommandLineArgs().Contains("--offline-ui-fixture", StringComparer.Ordinal))
            return;
        string? dataDirectory = Environment.GetEnvironmentVariable("TALNOVEL_DATA_DIRECTORY");
        if (string.IsNullOrWhiteSpace(dataDirectory)) return;
        // For each provider, only booleans comparing the pending and saved values with the
        // expected synthetic value are recorded, along with the row's state. The key text is not
        // written.
        var rows = ProviderKeyRows.Select(row =>
        {
            string expected = "TALNOVEL_SYNTHETIC_QA_NOT_A_REAL_KEY_" + row.Id;
            string saved = _secretStore.Read(SecretKeys.ForProvider(row.Id)) ?? "";
            return new
            {
                provider = row.Id.ToString(),
                expanded = row.IsExpanded,
                available = row.IsAvailable,
                comingSoon = row.IsComingSoon,
                pendingEmpty = string.IsNullOrEmpty(row.KeyInput),
                pendingSynthetic = string.Equals(row.KeyInput, expected, StringComparison.Ordinal),
                savedPresent = !string.IsNullOrEmpty(saved),
                savedSynthetic = string.Equals(saved, expected, StringComparison.Ordinal)
            };
        }).ToArray();
        File.WriteAllText(Path.Combine(dataDirectory, "qa-synthetic-provider-keys.json"),
            System.Text.Json.JsonSerializer.Serialize(new { rows }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public ICommand RemoveSunoReferenceCommand { get; private set; }
    public ObservableCollection<GalleryItemViewModel> SunoImageReferences { get; } = [];
    public ObservableCollection<GalleryItemViewModel> SunoVideoReferences { get; } = [];
    public ObservableCollection<GalleryItemViewModel> SunoAudioReferences { get; } = [];
    /// <summary>
    /// A song allows up to 5 images and 1 video, and fewer than 10 attachments in total, where a
    /// non-blank style and non-blank lyrics each count as one. For example, 8 references plus style
    /// plus lyrics make 10 and block every further addition.
    /// </summary>
    public bool CanAddSunoImage => IsSunoSimpleSong && SunoImageReferences.Count < 5 && SunoAttachmentCount < 10;
    public bool CanAddSunoVideo => IsSunoSimpleSong && SunoVideoReferences.Count < 1 && SunoAttachmentCount < 10;
    public bool CanAddSunoAudio => IsSunoSimpleSong && SunoAttachmentCount < 10;

    private int SunoAttachmentCount => SunoReferenceCount + (string.IsNullOrWhiteSpace(SunoStyle) ? 0 : 1) + (string.IsNullOrWhiteSpace(SunoSimpleLyrics) ? 0 : 1);
    private int SunoReferenceCount => SunoImageReferences.Count + SunoVideoReferences.Count + SunoAudioReferences.Count;

    public void ReportReferenceImportError(string message) => ActivityText = message;

    /// <summary>
    /// Each access creates a new store that points at reference-favorites.json beside the media
    /// folder.
    /// </summary>
    private ReferenceFavoriteStore ReferenceFavorites => new(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_managedMediaPath) ?? _managedMediaPath, "reference-favorites.json"));

    /// <summary>
    /// An item counts as a favorite when its full path is a key or when a stored favorite has the
    /// same Id. The second test covers an item whose path is the imported copy rather than the
    /// original.
    /// </summary>
    public bool IsReferenceFavorite(GalleryItemViewModel item)
    {
        string? path = item.Record.LocalPath;
        return path is not null && (_favoriteReferenceItems.ContainsKey(System.IO.Path.GetFullPath(path)) ||
               _favoriteReferenceItems.Values.Any(favorite => favorite.Id == item.Id));
    }

    /// <summary>
    /// Returns false when the item has no local file or an IO or access error occurs, and true
    /// after a successful toggle. Other exceptions are not caught.
    /// </summary>
    public async Task<bool> ToggleReferenceFavoriteAsync(GalleryItemViewModel item)
    {
        string? path = item.Record.LocalPath;
        if (path is null) return false;
        path = System.IO.Path.GetFullPath(path);
        bool desired = !IsReferenceFavorite(item);
        if (!desired)
            path = _favoriteReferenceItems.First(pair => pair.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || pair.Value.Id == item.Id).Key;
        try
        {
            if (desired)
            {
                // The file is imported into the reference store. ImportedSourcePath keeps the
                // original path unless one is already set, and a preview that pointed at the
                // original file is pointed at the imported copy.
                GenerationRecord source = item.Record.Snapshot();
                source.ImportedSourcePath ??= path;
                source.LocalPath = await ContentAddressedReferenceStore.ImportAsync(path, ReferencesDirectory);
                source.IsInputAsset = true;
                if (source.PreviewPath == path) source.PreviewPath = source.LocalPath;
                ReferenceFavorites.SetFavorite(source, true);
                // The entry stays keyed by the original full path, which the removal lookup above
                // depends on.
                _favoriteReferenceItems[path] = CreateGalleryItemViewModel(source);
            }
            else
            {
                ReferenceFavorites.SetFavorite(_favoriteReferenceItems[path].Record, false);
                _favoriteReferenceItems.Remove(path);
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportReferenceImportError(Localized("Could not save Favorites: ", "Не удалось сохранить избранное: ") + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Skips favorites whose file is missing or that the target cannot accept, and lists the rest
    /// newest first.
    /// </summary>
    public IReadOnlyList<GalleryItemViewModel> FavoriteReferenceItems(MediaInputTarget target) =>
        _favoriteReferenceItems.Values.Where(item =>
        {
            string? path = item.Record.LocalPath;
            return path is not null && File.Exists(path) && CanAcceptMediaInput(target, path);
        }).OrderByDescending(item => item.Record.CreatedAt).ToArray();
}
