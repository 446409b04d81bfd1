/*
 * Drives the app's update cycle (check, download, install) and builds the prompt-review and
 * diagnostics data for generations. Four private fields drive ReleaseStatusText and the command
 * availability: the checking, downloading and installing flags and _releaseError.
 * NotifyUpdateProperties refreshes every bound update property after each transition. A check
 * discards the prepared installer whenever the release identity no longer matches the one
 * downloaded, so install only runs on a file that matches the current release. Prompt commands
 * record a snapshot when an enhancement starts, and applying the result is refused if the mode,
 * prompt or context has changed since.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The order of the checks sets the priority: installing, then downloading, then checking, then
    /// an error, then a prepared installer, then an available release. For example, a failed
    /// download while a newer release is known shows the error text, not the "available" text.
    /// </summary>
    public string ReleaseStatusText => _isInstallingUpdate
        ? Localized("Waiting for active work to finish. TalnoVel will then close and Windows will request permission to install.", "Ждём завершения активной работы. Затем TalnoVel закроется, и Windows запросит разрешение на установку.")
        : _isDownloadingUpdate
            ? Localized("Downloading and verifying the installer…", "Скачиваем и проверяем установщик…")
            : _isCheckingRelease
                ? Localized("Checking for updates…", "Проверяем обновления…")
                : _releaseError is { }
                    ? Localized("Could not check or install the update. ", "Не удалось проверить или установить обновление. ") + _releaseError
                    : IsUpdateReady
                        ? Localized("Update is verified and ready to install.", "Обновление проверено и готово к установке.")
                        : HasAvailableRelease
                            ? Localized($"Update {AvailableReleaseVersion} available", $"Доступно обновление {AvailableReleaseVersion}")
                            : !_hasCheckedRelease
                                ? Localized("Updates have not been checked yet.", "Обновления ещё не проверены.")
                                : Localized("Up to date", "Актуальная версия");

    /// <summary>
    /// The command is created lazily on first binding. The returned task is discarded, because
    /// CheckForUpdatesAsync handles its own exceptions and state.
    /// </summary>
    public ICommand CheckUpdatesCommand => _checkUpdatesCommand ??= new RelayCommand(
        () => _ = CheckForUpdatesAsync(),
        () => CanCheckUpdates);

    public ICommand DownloadUpdateCommand => _downloadUpdateCommand ??= new RelayCommand(
        () => _ = DownloadUpdateAsync(),
        () => CanDownloadUpdate);

    public ICommand InstallUpdateCommand => _installUpdateCommand ??= new RelayCommand(
        () => _ = InstallPreparedUpdateAsync(),
        () => CanInstallUpdate);

    /// <summary>
    /// This is the same instance as DownloadUpdateCommand, so both bindings share one CanExecute
    /// state.
    /// </summary>
    public ICommand OpenAvailableReleaseCommand => DownloadUpdateCommand;

    public bool IsUpdatesSettingsPane => SelectedSettingsPane == "updates";

    /// <summary>
    /// InstallPreparedUpdateAsync does nothing until this callback is set. The callback receives
    /// the release and the value that DownloadAsync returned for it.
    /// </summary>
    public void ConfigureUpdateInstaller(Func<WindowsRelease, string, Task> installer) => _installUpdate = installer;

    public void SetUpdateShutdownPending(bool pending)
    {
        _updateShutdownPending = pending;
        // Re-raised so that controls bound to generation availability re-evaluate with the new
        // shutdown flag.
        RaiseGenerationAvailability();
    }

    private async Task InitializeProductServicesAsync()
    {
        // Localized update strings are computed on read, so a language change must re-raise them.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(AppLanguage) or nameof(IsRussianLanguage))
                NotifyUpdateProperties();
        };
        ReadLastUpdateResult();
        NotifyUpdateProperties();
        // Offline fixtures and preview runs still show the last install result, but they never
        // contact the update feed.
        if (_isOfflineFixture || PreviewRuntime.IsEnabled) return;
        await CheckForUpdatesAsync();
        try
        {
            // After the first check, the loop checks again once a day until the product-services
            // token is cancelled.
            while (!_productServicesCancellation.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromDays(1), _productServicesCancellation.Token);
                await CheckForUpdatesAsync();
            }
        }
        catch (OperationCanceledException) when (_productServicesCancellation.IsCancellationRequested)
        {
        }
    }

    private void ReadLastUpdateResult()
    {
        if (_isOfflineFixture || PreviewRuntime.IsEnabled) return;
        // This is the same Updates folder that DownloadUpdateAsync writes installers into.
        string path = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "Updates", "last-install-result.json");
        try
        {
            if (!File.Exists(path)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Only a "failed" state produces a message. Any other state, or a missing state, is
            // dropped silently when the file is deleted.
            if (document.RootElement.TryGetProperty("state", out var state) && state.GetString() == "failed")
            {
                _lastInstallError = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
                // The generic message covers a missing "error" property and a JSON null value.
                _lastInstallError ??= Localized("Installation did not finish. You can try again.", "Установка не завершилась. Можно повторить попытку.");
            }
            // Deleting the file makes the result show once per install attempt. If parsing throws,
            // this line is skipped and the file stays for the next start.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
    }
    public bool HasLastInstallError => !string.IsNullOrEmpty(_lastInstallError);
    public string LastInstallErrorText => _lastInstallError ?? "";

    public async Task CheckForUpdatesAsync()
    {
        // The method does nothing while update work is busy, so only one check, download or
        // install runs at a time.
        if (IsUpdateBusy || _isOfflineFixture || PreviewRuntime.IsEnabled) return;
        _isCheckingRelease = true;
        _releaseError = null;
        NotifyUpdateProperties();
        try
        {
            try
            {
                // Code after this await may not be on the UI thread, so all state changes below go
                // through the dispatcher.
                var release = await _releaseClient.LatestAsync(UpdateFeedConfiguration.WindowsFeed, _productServicesCancellation.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _latestRelease = release;
                    // A release is offered only if it is newer than the version of the running
                    // assembly. An equal or older feed entry leaves _availableRelease null.
                    _availableRelease = release.IsNewerThan(WindowsInstalledVersion.Current(typeof(MainWindowViewModel).Assembly))
                        ? release
                        : null;
                    _hasCheckedRelease = true;
                    // The identity string is version, build and SHA-256. For example, a new build
                    // of the same version gives a new string, so the old prepared installer is
                    // dropped and must be downloaded again.
                    if (_availableRelease is null || _preparedUpdateVersion != $"{release.AppVersion}:{release.Build}:{release.Sha256}")
                        _preparedUpdateInstaller = null;
                });
            }
            catch (OperationCanceledException) when (_productServicesCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // A cancellation that is not from shutdown, such as a timeout, ends up here.
                // UpdateErrorText turns it into the timed-out message.
                await Dispatcher.UIThread.InvokeAsync(() => _releaseError = UpdateErrorText(exception));
            }
        }
        finally
        {
            // The checking flag is cleared on every path, including shutdown cancellation, so the
            // check button becomes available again.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _isCheckingRelease = false;
                NotifyUpdateProperties();
            });
        }
    }

    private async Task DownloadUpdateAsync()
    {
        // The pattern captures the release once, so a check that finishes during the download
        // cannot change which release is recorded.
        if (!CanDownloadUpdate || _availableRelease is not { } release) return;
        _isDownloadingUpdate = true;
        _updateDownloadProgress = 0;
        _releaseError = null;
        NotifyUpdateProperties();
        try
        {
            var downloadsDirectory = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "Updates");
            // Posting to the UI thread keeps the progress bindings on that thread, wherever the
            // client reports from.
            var progress = new Progress<double>(value => Dispatcher.UIThread.Post(() =>
            {
                _updateDownloadProgress = value;
                RaisePropertyChanged(nameof(UpdateDownloadProgress));
                RaisePropertyChanged(nameof(UpdateDownloadProgressText));
            }));
            var installer = await _releaseClient.DownloadAsync(release, downloadsDirectory, progress, _productServicesCancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _preparedUpdateInstaller = installer;
                // The identity recorded here is the same string that CheckForUpdatesAsync compares
                // against.
                _preparedUpdateVersion = $"{release.AppVersion}:{release.Build}:{release.Sha256}";
            });
        }
        catch (OperationCanceledException) when (_productServicesCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => _releaseError = UpdateErrorText(exception));
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _isDownloadingUpdate = false;
                NotifyUpdateProperties();
            });
        }
    }

    private async Task InstallPreparedUpdateAsync()
    {
        // All four are required: the command is allowed, a newer release is known, an installer is
        // prepared, and an install callback is configured.
        if (!CanInstallUpdate || _availableRelease is not { } release || _preparedUpdateInstaller is not { } installer || _installUpdate is null)
            return;
        _isInstallingUpdate = true;
        _releaseError = null;
        NotifyUpdateProperties();
        try
        {
            // The callback runs on the caller's context without the dispatcher. The installing
            // flag stays set for as long as the callback is awaited.
            await _installUpdate(release, installer);
        }
        catch (Exception exception)
        {
            _releaseError = UpdateErrorText(exception);
        }
        finally
        {
            // If the callback returns without closing the app, the flag is cleared and the
            // controls become usable again.
            _isInstallingUpdate = false;
            NotifyUpdateProperties();
        }
    }

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so it also matches the first
    /// arm. Unrecognised exceptions show their raw message.
    /// </summary>
    private string UpdateErrorText(Exception exception) => exception switch
    {
        OperationCanceledException => Localized("The request timed out. Try again.", "Время ожидания истекло. Повторите попытку."),
        HttpRequestException => Localized("The update server could not be reached. Check your connection and try again.", "Не удалось связаться с сервером обновлений. Проверьте соединение и повторите попытку."),
        JsonException => Localized("The update manifest is invalid.", "Данные обновления повреждены."),
        _ => exception.Message
    };

    private void NotifyUpdateProperties()
    {
        foreach (var name in new[]
                 {
                     nameof(HasAvailableRelease),
                     nameof(AvailableReleaseVersion),
                     nameof(AvailableReleaseNotes),
                     nameof(CanOpenAvailableRelease),
                     nameof(ReleaseStatusText),
                     nameof(IsCheckingRelease),
                     nameof(IsDownloadingUpdate),
                     nameof(IsInstallingUpdate),
                     nameof(IsUpdateBusy),
                     nameof(IsUpdateReady),
                     nameof(CanCheckUpdates),
                     nameof(ShowsDownloadUpdate),
                     nameof(CanDownloadUpdate),
                     nameof(CanInstallUpdate),
                     nameof(UpdatesTitle),
                     nameof(CurrentReleaseText),
                     nameof(LatestReleaseText),
                     nameof(HasLatestRelease),
                     nameof(CheckUpdatesText),
                     nameof(DownloadUpdateText),
                     nameof(InstallUpdateText),
                     nameof(UpdateAutomaticDescription),
                     nameof(HasLastInstallError),
                     nameof(LastInstallErrorText)
                 })
            RaisePropertyChanged(name);
        // OfType drops commands that were never created, so this works before any command has been
        // bound.
        foreach (var command in new[] { _checkUpdatesCommand, _downloadUpdateCommand, _installUpdateCommand }.OfType<RelayCommand>())
            command.RaiseCanExecuteChanged();
    }

    private void SendGenerationDiagnostics(GenerationRecord record)
    {
        // Diagnostics are sent only when they are enabled, the app is not running as a fixture,
        // and the license activation has a non-empty token.
        if (_isOfflineFixture || !DiagnosticsEnabled || _licenseActivation is not { Token.Length: > 0 } activation) return;
        try
        {
            // Every stored provider secret, the license key and the activation token are passed to
            // Sanitize as values to redact from each text field.
            var secrets = Enum.GetValues<AIProvider>()
                .Select(provider => _secretStore.Read(SecretKeys.ForProvider(provider)))
                .Concat([activation.LicenseKey, activation.Token])
                .ToArray();
            // Local file paths from the record and the managed media path are passed as values to
            // strip.
            var paths = record.ReferencePaths
                .Concat([record.LocalPath, _managedMediaPath, record.ImportedSourcePath, record.SourceSelection?.SourcePath])
                .ToArray();
            bool failed = record.State == "failed";
            var device = _licenseManager.DeviceIdentity;
            var diagnostic = new DiagnosticsEvent(
                AppVersionText,
                device.DeviceId,
                activation.MaskedKey == activation.LicenseKey ? "[license key omitted]" : activation.MaskedKey,
                "generation",
                failed ? "error" : "info",
                record.MediaType,
                DiagnosticsPrivacy.Sanitize(record.Model, 300, secrets, paths) ?? "",
                DiagnosticsPrivacy.Sanitize(record.Endpoint, 500, secrets, paths) ?? "",
                failed ? "failed" : "success",
                DiagnosticsPrivacy.Sanitize(record.Prompt, 4_000, secrets, paths),
                DiagnosticsPrivacy.Sanitize(record.CompiledPrompt, 6_000, secrets, paths),
                DiagnosticsPrivacy.Sanitize(record.Error, 3_000, secrets, paths),
                record.ElapsedSeconds is { } elapsed && double.IsFinite(elapsed) && elapsed >= 0 ? elapsed : null,
                DiagnosticsPrivacy.Sanitize($"{record.Model} · {record.VideoDurationSeconds}s · {record.Resolution} · {record.AspectRatio}", 1_000, secrets, paths),
                Environment.OSVersion.VersionString);
            // The send task is not awaited. Exceptions thrown while building the event or starting
            // the send are swallowed below.
            _ = _diagnosticsClient.SendAsync(diagnostic, activation.Token, _productServicesCancellation.Token);
        }
        catch (Exception) { }
    }

    public bool IsPromptReviewOpen { get => _isPromptReviewOpen; private set => SetProperty(ref _isPromptReviewOpen, value); }
    public bool IsImprovingPrompt { get => _isImprovingPrompt; private set => SetProperty(ref _isImprovingPrompt, value); }
    public string ImprovedPrompt { get => _improvedPrompt; private set => SetProperty(ref _improvedPrompt, value); }
    public string PromptReviewCostText { get => _promptReviewCostText; private set => SetProperty(ref _promptReviewCostText, value); }
    public string PromptReviewContextText { get => _promptReviewContextText; private set => SetProperty(ref _promptReviewContextText, value); }
    public string PromptReviewWarning
    {
        get => _promptReviewWarning;
        // HasPromptReviewWarning is raised only when the warning actually changes.
        private set { if (SetProperty(ref _promptReviewWarning, value)) RaisePropertyChanged(nameof(HasPromptReviewWarning)); }
    }
    public bool HasPromptReviewWarning => !string.IsNullOrWhiteSpace(PromptReviewWarning);
    /// <summary>
    /// These commands stay null until InitializePromptActions assigns them, so it must run before
    /// the view binds them.
    /// </summary>
    public ICommand ImprovePromptCommand { get; private set; } = null!;
    public ICommand TranslatePromptCommand { get; private set; } = null!;
    public ICommand ApplyPromptEnhancementCommand { get; private set; } = null!;
    public ICommand CancelPromptEnhancementCommand { get; private set; } = null!;
    public ICommand RetryPromptEnhancementCommand { get; private set; } = null!;

    public void ConfigurePromptEnhancement(PromptEnhancementService service) => _promptEnhancementService = service;

    private void InitializePromptActions()
    {
        InitializeSunoLyricsTools();
        // False requests an improvement and true requests a translation from the shared
        // enhancement path.
        ImprovePromptCommand = new RelayCommand(() => _ = EnhancePromptAsync(false));
        TranslatePromptCommand = new RelayCommand(() => _ = EnhancePromptAsync(true));
        CancelPromptEnhancementCommand = new RelayCommand(() => IsPromptReviewOpen = false);
        ApplyPromptEnhancementCommand = new RelayCommand(() =>
        {
            // The snapshot recorded for the review is compared with the current mode, prompt and
            // context. If any differ, the improved text is not applied and the review stays open.
            if (Mode != _promptReviewMode || Prompt != _originalImprovementPrompt || PromptContext() != _improvementFingerprint)
            {
                ActivityText = Localized("The task changed. Improve again before applying.", "Задача изменилась. Повторите улучшение перед применением.");
                return;
            }
            Prompt = ImprovedPrompt;
            IsPromptReviewOpen = false;
        });
        // Retry always requests an improvement, even if the review came from a translation.
        RetryPromptEnhancementCommand = new RelayCommand(() => { IsPromptReviewOpen = false; _ = EnhancePromptAsync(false); });
    }

    /// <summary>
    /// Builds a newline-separated description of the current generation settings, which gives the
    /// enhancer context about the task.
    /// </summary>
    private string PromptTaskDescription()
    {
        var lines = new List<string>
        {
            $"Mode: {Mode}",
            $"Generation provider: {SelectedProvider}",
            $"Selected model: {SelectedModel}",
            $"Aspect: {AspectRatio}",
            $"Resolution: {Resolution}"
        };
        if (IsImageMode)
        {
            lines.Add(ReferenceImages.Count == 0
                ? "Task: generate an image from text."
                : $"Task: image generation/editing with {ReferenceImages.Count} ordered reference images. Follow the user's stated role for each.");
            // The camera summary is skipped when raw prompts are on, or when it equals the
            // localized "not in use" text.
            if (!RawPromptEnabled && CameraBuilderSummary != Localized("Not in use · Default", "Не используется · По умолчанию"))
                lines.Add("Camera Builder settings already appended by TalnoVel: " + CameraBuilderSummary);
            if (!RawPromptEnabled && IdentityRealismLockApplies)
                lines.Add("Identity lock is active: keep the referenced person's identity.");
        }
        else if (IsAudioMode)
        {
            lines.Add($"Audio mode: {SelectedAudioGenerationMode}. Style instructions are separate from spoken text. Voice: {AudioVoice}. Audio language: {AudioLanguage}.");
        }
        else
        {
            lines.Add($"Selected variant: {SelectedVideoVariant}\nOutput duration: {VideoDuration}s\nAudio mode: {VideoAudioModeLabel}");
            // Only the first matching branch applies, in this order: Kling 4, Seedance edit, Kling
            // motion, avatar audio, source video, plain video.
            if (ShowsKling4Inputs)
                lines.Add($"Kling 4 workflow: {SelectedModel}. Explicit output {VideoDuration}s. Native audio enabled; No Speech: {_kling4.NoSpeech}. References guide a new generation; keyframes define ordered progression, not precise timestamps. Voice references are unheard. Preserve all tags exactly.");
            else if (ShowsSeedanceEditPanel)
            {
                lines.Add(SeedanceTask switch
                {
                    "editing" => "Task: edit the source video. Preserve everything except requested changes. Duration follows the source video. Aspect follows the source; the ratio above is an estimate.",
                    "extension" => "Task: continue the source video after its end. Maintain visual and temporal continuity; describe what happens next. Aspect follows the source; the ratio above is an estimate.",
                    _ => "Task: generate a new video guided by references. References are not automatically source footage to edit."
                });
                // Audio references are listed by token and marked as unheard, so the enhancer does
                // not describe audio content.
                foreach (var row in ReferenceAudioTokenRows)
                    lines.Add(row.Token + ": audio reference (unheard).");
                if (SourceAudioItem is not null)
                    lines.Add(SourceAudioReferenceToken + ": audio reference (unheard).");
                lines.Add("Audio content is NOT analyzed.");
            }
            else if (ShowsKlingMotionPanel)
                lines.Add($"Task: motion transfer. Character appearance comes from the image; motion comes from the video. Orientation: {MotionCharacterOrientation}. Preserve source sound: {MotionKeepOriginalSound}.");
            else if (ShowsAvatarAudioPanel)
                lines.Add("Task: animate the avatar image to supplied audio. Audio has NOT been listened to by this enhancer.");
            else if (UsesSourceVideo)
                lines.Add(SelectedVideoModelId == VideoModelId.klingExtend
                    ? "Task: extend the source video. Describe its continuation, preserving visual and temporal continuity."
                    : $"Task: edit the source video. Preserve everything except requested changes. Keep source audio: {KeepSourceAudio}.");
            else
                lines.Add("Task: create video from the supplied text, frames or references.");
            if (AutomaticVideoDuration) lines.Add("Duration is automatic; the number above is an estimate, not a hard timing instruction.");
            // The camera constraint is described only for plain text, frame or reference video,
            // the case where TalnoVel appends it to the prompt.
            if (!ShowsKling4Inputs && !ShowsKlingMotionPanel && !ShowsSeedanceEditPanel && !UsesSourceVideo && !ShowsVideoEnhancePanel && !ShowsAvatarAudioPanel)
            {
                var camera = GenerationPromptCompiler.CameraMovement(VideoCamera, VideoSpeed, false);
                if (camera.Length > 0) lines.Add("Camera constraint already appended by TalnoVel: " + camera);
            }
            if (ShowsKlingMultiShotPanel && SelectedKlingShotMode == "Manual")
            {
                // In manual multi-shot mode the shot plans are listed for context, with a note
                // telling the enhancer to rewrite only the shared prompt.
                lines.Add("Manual Multi Shot: improve only the shared prompt; do not rewrite separate shot plans below.");
                lines.AddRange(StoryboardShots.Select(x => $"Shot {x.Index}, {x.Duration}s: {x.Prompt}"));
            }
        }
        return string.Join("\n", lines);
    }
}
