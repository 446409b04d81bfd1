/*
 * Holds the shared members the other partial files rely on. Localized picks English or Russian
 * text, and ActivityText is the status line. The property wrappers normalise their input before
 * SetProperty and, when it reports a change, start follow-up work such as applying the theme or
 * language, refreshing currency displays or reading expenses. Saving works two ways: QueueSave
 * waits 400 ms so a burst of edits is written once, while SaveNowAsync cancels that wait and
 * writes at once. Both capture CreateSnapshot and do nothing before initialisation.
 * RunOnUiThreadAsync runs work inline on the UI thread or sends it there, and
 * ProviderInputPreparation carries the state of one video request's reference preparation.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Themes;

namespace TalnoVel.Windows.ViewModels;

/// <summary>
/// The view model's members that the other parts use and none declared: the text helpers, saving,
/// the overlay flags, the settings mirrored from AppSettings and the presentation built on them.
/// </summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The language is read on every call, so text built after a language change uses the new
    /// language.
    /// </summary>
    private string Localized(string english, string russian) => IsRussianLanguage ? russian : english;

    public string ActivityText { get => _activityText; set => SetProperty(ref _activityText, value ?? ""); }

    /// <summary>What another part of the program (a drop, the editor bridge) reports to the status line.</summary>
    public void ReportActivity(string text) => ActivityText = text;

    public string AppVersionText =>
        WindowsInstalledVersion.Current(typeof(MainWindowViewModel).Assembly) is var version ? $"{version.Version.ToString(3)} ({version.Build})" : "";

    public string Theme
    {
        get => _theme;
        set
        {
            // A blank theme becomes "Bifrost". The theme is applied and saved only when
            // SetProperty reports a change.
            if (!SetProperty(ref _theme, string.IsNullOrWhiteSpace(value) ? "Bifrost" : value)) return;
            _applyTheme(_theme);
            QueueSave();
        }
    }

    /// <summary>The language's display name; the settings keep its code ("en" or "ru").</summary>
    public string AppLanguage
    {
        get => _language == "ru" ? "Русский" : "English";
        set
        {
            // Any display name other than "Русский" selects English.
            var code = value == "Русский" ? "ru" : "en";
            if (_language == code) return;
            _language = code;
            _applyLanguage(AppLanguage);
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(IsRussianLanguage));
            // Every label and text the view model words in the chosen language is read again.
            RaisePropertyChanged(string.Empty);
            QueueSave();
        }
    }

    /// <summary>
    /// Opening settings while the balance pane is selected reads expenses; closing settings does
    /// nothing.
    /// </summary>
    public bool IsSettingsOpen { get => _isSettingsOpen; set { if (SetProperty(ref _isSettingsOpen, value) && value && IsBalanceSettingsPane) _ = RefreshExpensesAsync(); } }
    public bool IsPromptLibraryOpen { get => _isPromptLibraryOpen; set => SetProperty(ref _isPromptLibraryOpen, value); }
    /// <summary>Opening the expenses view reads the report (ConfigureExpenseService waits for this).</summary>
    public bool IsExpensesOpen { get => _isExpensesOpen; set { if (SetProperty(ref _isExpensesOpen, value) && value) _ = RefreshExpensesAsync(); } }
    public bool IsTrimEditorOpen { get => _isTrimEditorOpen; set => SetProperty(ref _isTrimEditorOpen, value); }
    public bool IsMaskEditorOpen { get => _isMaskEditorOpen; set => SetProperty(ref _isMaskEditorOpen, value); }
    public bool IsAudioStudioOpen { get => _isAudioStudioOpen; set => SetProperty(ref _isAudioStudioOpen, value); }

    public string SelectedSettingsPane
    {
        get => _selectedSettingsPane;
        set
        {
            // The pane name is normalised: blank becomes "account", and " Balance " becomes
            // "balance".
            if (!SetProperty(ref _selectedSettingsPane, string.IsNullOrWhiteSpace(value) ? "account" : value.Trim().ToLowerInvariant())) return;
            foreach (var name in new[] { nameof(IsGenerationSettingsPane), nameof(IsBalanceSettingsPane), nameof(IsUpdatesSettingsPane) }) RaisePropertyChanged(name);
            // Expenses are read on switching to the balance pane only while settings are open; the
            // IsSettingsOpen setter covers the other order.
            if (IsBalanceSettingsPane && IsSettingsOpen) _ = RefreshExpensesAsync();
        }
    }

    public bool IsGenerationSettingsPane => SelectedSettingsPane == "generation";
    public bool IsBalanceSettingsPane => SelectedSettingsPane == "balance";

    private void SelectSettingsPane(string? pane) => SelectedSettingsPane = pane ?? "account";

    private void OpenSettings()
    {
        IsSettingsOpen = true;
        // The secret state is read again each time settings open.
        RefreshSecretState();
    }

    public bool MasterModeEnabled { get => _masterModeEnabled; set { if (SetProperty(ref _masterModeEnabled, value)) QueueSave(); } }
    public bool RawPromptEnabled { get => _rawPromptEnabled; set { if (SetProperty(ref _rawPromptEnabled, value)) QueueSave(); } }
    public bool DiagnosticsEnabled { get => _diagnosticsEnabled; set { if (SetProperty(ref _diagnosticsEnabled, value)) QueueSave(); } }

    public bool CustomCurrencyEnabled { get => _customCurrencyEnabled; set { if (SetProperty(ref _customCurrencyEnabled, value)) CurrencyChanged(); } }
    /// <summary>
    /// The code is trimmed and upper-cased, so " eur " becomes "EUR".
    /// </summary>
    public string CustomCurrencyCode { get => _customCurrencyCode; set { if (SetProperty(ref _customCurrencyCode, (value ?? "").Trim().ToUpperInvariant())) CurrencyChanged(); } }
    public string CustomCurrencySymbol { get => _customCurrencySymbol; set { if (SetProperty(ref _customCurrencySymbol, (value ?? "").Trim())) CurrencyChanged(); } }
    /// <summary>
    /// A rate that is not finite or not above zero keeps the current value, so SetProperty sees no
    /// change and CurrencyChanged is not called.
    /// </summary>
    public double CustomCurrencyRate { get => _customCurrencyRate; set { if (SetProperty(ref _customCurrencyRate, double.IsFinite(value) && value > 0 ? value : _customCurrencyRate)) CurrencyChanged(); } }
    public bool CustomCurrencyBalanceInUsd { get => _customCurrencyBalanceInUsd; set { if (SetProperty(ref _customCurrencyBalanceInUsd, value)) CurrencyChanged(); } }

    private void CurrencyChanged()
    {
        RefreshCurrencyDisplays();
        QueueSave();
    }

    /// <summary>"premiere" or "davinci" in the settings; the view shows "Premiere" or "DaVinci".</summary>
    public string DefaultEditingApplication
    {
        get => _defaultEditingApplication == "davinci" ? "DaVinci" : "Premiere";
        set
        {
            // The match ignores case and surrounding spaces: "DaVinci" gives "davinci", while null
            // or "Resolve" gives "premiere".
            var normalized = string.Equals(value?.Trim(), "davinci", StringComparison.OrdinalIgnoreCase) ? "davinci" : "premiere";
            if (_defaultEditingApplication == normalized) return;
            _defaultEditingApplication = normalized;
            RaisePropertyChanged();
            QueueSave();
        }
    }

    public string LicenseStatusText { get => _licenseStatusText; set => SetProperty(ref _licenseStatusText, value ?? ""); }
    public string LicenseKeyInput { get => _licenseKeyInput; set => SetProperty(ref _licenseKeyInput, value ?? ""); }
    public string HotkeyStatusText { get => _hotkeyStatusText; set => SetProperty(ref _hotkeyStatusText, value ?? ""); }

    public string? BalanceText { get => _balanceText; set => SetProperty(ref _balanceText, value); }
    public string EstimatedCostText { get => _estimatedCostText; set => SetProperty(ref _estimatedCostText, value); }
    public string? UnitPriceText { get => _unitPriceText; set => SetProperty(ref _unitPriceText, value); }
    public string? CurrentEndpointText { get => _currentEndpointText; set => SetProperty(ref _currentEndpointText, value); }

    /// <summary>A balance is shown once one has been read (the placeholders are a dash or the key hint).</summary>
    public bool HasBillingAmount => !string.IsNullOrWhiteSpace(BalanceText) && BalanceText != "—" && BalanceText != "API key" && !HasBillingError;

    public GalleryItemViewModel? TrimItem { get => _trimItem; set => SetProperty(ref _trimItem, value); }
    public bool IsTrimExporting { get => _isTrimExporting; set => SetProperty(ref _isTrimExporting, value); }
    public double TrimProgress { get => _trimProgress; set => SetProperty(ref _trimProgress, value); }
    public string TrimStatusText { get => _trimStatusText; set => SetProperty(ref _trimStatusText, value ?? ""); }
    /// <summary>
    /// A value that is not finite, or is negative, is stored as 0.
    /// </summary>
    public double TrimDurationSeconds { get => _trimDurationSeconds; set => SetProperty(ref _trimDurationSeconds, Math.Max(0, double.IsFinite(value) ? value : 0)); }
    public string? TrimVideoPath => TrimItem?.Record.LocalPath;

    public double TrimStartSeconds
    {
        get => _trimStartSeconds;
        set
        {
            // The start is clamped to between 0 and 0.1 s before the end; for example, with the
            // end at 10, a value of 12 becomes 9.9.
            var start = Math.Clamp(double.IsFinite(value) ? value : 0, 0, Math.Max(0, _trimEndSeconds - .1));
            if (!SetProperty(ref _trimStartSeconds, start)) return;
            RaiseTrimTimeProperties();
        }
    }

    public double TrimEndSeconds
    {
        get => _trimEndSeconds;
        set
        {
            // The end is clamped to between the start plus 0.1 s and the duration, and a value
            // that is not finite becomes the duration. The lower bound is capped at the duration,
            // so Math.Clamp always gets an ordered range; for example, with duration 10 and start
            // 9.95, the end is 10.
            var end = Math.Clamp(double.IsFinite(value) ? value : _trimDurationSeconds, Math.Min(_trimDurationSeconds, _trimStartSeconds + .1), _trimDurationSeconds);
            if (!SetProperty(ref _trimEndSeconds, end)) return;
            RaiseTrimTimeProperties();
        }
    }

    public string TrimStartText => FormatMediaTime(TrimStartSeconds);
    public string TrimEndText => FormatMediaTime(TrimEndSeconds);
    public string TrimSelectionText => Localized($"Selected {FormatMediaTime(TrimEndSeconds - TrimStartSeconds)} of {FormatMediaTime(TrimDurationSeconds)}",
        $"Выбрано {FormatMediaTime(TrimEndSeconds - TrimStartSeconds)} из {FormatMediaTime(TrimDurationSeconds)}");

    /// <summary>Where the player stands within the clip, from 0 to 1.</summary>
    public double TrimPlayheadProgress => TrimDurationSeconds > 0 ? Math.Clamp(Playback.Position, 0, 1) : 0;

    public bool IsFeaturedGalleryLayout => GalleryLayout == "detail";
    public bool IsGridGalleryLayout => GalleryLayout == "grid";

    /// <summary>The folder new results are written to; the default is the managed media folder.</summary>
    public string StoragePathText => _generationStorageProvider.CurrentDirectory;
    /// <summary>
    /// With no path set, frames go to a premiere-bridge frames folder inside the current user's
    /// data directory.
    /// </summary>
    public string PremiereFramesDirectory => string.IsNullOrWhiteSpace(_premiereFramesPath)
        ? Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "premiere-bridge", "frames")
        : _premiereFramesPath;
    public string PremiereFramesPathText => PremiereFramesDirectory;
    public string SendSoundName => SoundName(_sendSoundPath);
    public string CompleteSoundName => SoundName(_completeSoundPath);
    public string ErrorSoundName => SoundName(_errorSoundPath);

    /// <summary>
    /// A blank path or DefaultSoundSetting shows as "Default"; otherwise only the file name is
    /// shown.
    /// </summary>
    private string SoundName(string? path) => string.IsNullOrWhiteSpace(path) || path == DefaultSoundSetting ? Localized("Default", "По умолчанию") : Path.GetFileName(path);

    /// <summary>
    /// The secret store is read on every get; the value is not cached.
    /// </summary>
    public bool IsFalConfigured => !string.IsNullOrWhiteSpace(_secretStore.Read(SecretKeys.FalApiKey));

    private Task OpenUriAsync(string uri) => OpenUriCoreAsync(uri);

    private async Task OpenUriCoreAsync(string uri)
    {
        try
        {
            // A malformed address makes the Uri constructor throw UriFormatException, which is
            // reported on the status line with the other errors listed.
            await _desktopIntegration.OpenUriAsync(new Uri(uri));
        }
        catch (Exception exception) when (exception is UriFormatException or InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            ActivityText = Localized("Could not open the link: ", "Не удалось открыть ссылку: ") + exception.Message;
        }
    }

    /// <summary>
    /// On the UI thread the action runs at once and a completed task is returned; from any other
    /// thread it is queued to the dispatcher and the task completes when it has run.
    /// </summary>
    private static Task RunOnUiThreadAsync(Action action) =>
        Dispatcher.UIThread.CheckAccess() ? RunNow(action) : Dispatcher.UIThread.InvokeAsync(action).GetTask();

    private static Task RunNow(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    /// <summary>Saves after a short pause, so a burst of edits is written once.</summary>
    private void QueueSave()
    {
        // Nothing is saved before initialisation, while workspace state is being applied, or after
        // shutdown.
        if (!_isInitialized || _isApplyingWorkspaceState || _workspaceShutdown) return;
        // Each call cancels the previous wait, so only the last edit of a burst writes; edits at
        // 0, 100 and 300 ms give one save at about 700 ms.
        _saveDebounce?.Cancel();
        var debounce = _saveDebounce = new CancellationTokenSource();
        _ = SaveAfterPauseAsync(debounce.Token);
    }

    private async Task SaveAfterPauseAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(400, cancellationToken);
            // The write itself uses CancellationToken.None, so a new edit cannot cancel a write
            // that is already under way.
            await SaveSnapshotAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ActivityText = Localized("Could not save local state: ", "Не удалось сохранить состояние: ") + exception.Message;
        }
    }

    /// <summary>Writes the workspace now, in order with every earlier save.</summary>
    public Task SaveNowAsync(CancellationToken cancellationToken = default)
    {
        // A pending debounced save is cancelled because this call writes the current state.
        _saveDebounce?.Cancel();
        return SaveSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so nothing is written before initialisation, or after
    /// shutdown once no window session is left. The snapshot is captured when this is called.
    /// </summary>
    private Task SaveSnapshotAsync(CancellationToken cancellationToken) =>
        !_isInitialized || _workspaceShutdown && _windowSession is null
            ? Task.CompletedTask
            : SaveCapturedSnapshotAsync(CreateSnapshot(), cancellationToken);
}

public sealed partial class MainWindowViewModel
{
    /// <summary>What the reference preparation of one video request works with.</summary>
    private sealed partial class ProviderInputPreparation
    {
        public MainWindowViewModel cut = null!;
        public VideoGenerationOptions o = null!;
        public CancellationToken ct;
        public AIProvider provider;
        public IProviderGenerationRouter router = null!;
        public FaceGridSnapshot? faceGrid;
        public string faceGridDirectory = "";
        public string pitchDirectory = "";
        public bool prepareKling;
        public VideoMediaReferenceMetadata? preparedSourceVideoMetadata;

        /// <summary>A prepared video reaches the provider as an upload.</summary>
        internal Task<string> EncodeReferenceAsync(string path) => UploadImportedDerivativeIfNeeded(path);
    }
}
