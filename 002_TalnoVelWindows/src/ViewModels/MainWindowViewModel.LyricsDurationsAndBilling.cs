/*
 * Runs lyrics generation as a saved, recoverable job, and keeps the video duration selector, audio
 * setting labels, billing balance display and bridge frame bank choice in step with the view
 * model's state. A lyrics run saves the job before the provider request, persists every progress
 * report, and on cancellation or failure records enough state to resume later. One PropertyChanged
 * handler, wired in InitializeAudioOptionPresentation, fans property changes out to dependent
 * properties and to RaiseDurationSelectorProperties. That method rebuilds
 * _videoDurationSelectorOptions in place and re-raises SelectedVideoDurationValue. Billing code
 * applies or resets balance fields and schedules a delayed, cancellable refresh after a
 * generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using SkiaSharp;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Starts a new lyrics job or recovers _pendingLyricsJob; it returns early when a run is
    /// active, a review is required, the licence or the Kie key is missing, or there is nothing to
    /// submit or resume.
    /// </summary>
    private async Task RunLyricsAsync(bool resume, CancellationToken cancellationToken = default)
    {
        if (IsGeneratingLyrics) return;
        if (RequiresLyricsSubmissionReview)
        {
            LyricsGenerationError = LyricsSubmissionReviewText;
            return;
        }
        if (!IsProviderExecutionLicensed)
        {
            LyricsGenerationError = Localized("Activate TalnoVel before generating lyrics.", "Активируйте TalnoVel перед созданием текста песни.");
            return;
        }
        var router = _providerRouter;
        if (router?.IsConfigured(AIProvider.Kie) != true)
        {
            LyricsGenerationError = Localized("KIE.ai API key is required.", "Требуется API-ключ KIE.ai.");
            return;
        }
        // Every provider call below goes through the value returned by CaptureSession rather than
        // the shared _providerRouter field.
        router = router.CaptureSession(AIProvider.Kie);
        var prompt = LyricsGenerationPrompt.Trim();
        if (!resume && prompt.Length == 0) return;
        var pending = _pendingLyricsJob;
        // Recovery applies when the pending job can recover and either resume is set or the
        // trimmed prompt equals the pending prompt; for example, a different prompt starts a new
        // job that replaces the pending one.
        var recover = pending?.CanRecover == true && (resume || pending.Prompt == prompt);
        if (resume && !recover) return;
        var job = recover ? pending! : new LyricsJobState { Prompt = prompt, StatusMessage = Localized("Submitting lyrics request…", "Отправка запроса на текст песни…") };
        // The lease is keyed by job id, and its callback cancels this run's token. When a task
        // registry exists but refuses the lease, nothing is changed; with no registry the run
        // proceeds without a lease.
        using var lease = _workspaceTasks?.TryAcquire("lyrics:" + job.Id, this,
            () => { _lyricsCancellation?.Cancel(); return Task.CompletedTask; });
        if (_workspaceTasks != null && lease == null) return;
        _pendingLyricsJob = job;
        LyricsGenerationError = "";
        LyricsGenerationStatus = job.StatusMessage;
        LyricsCandidates.Clear();
        IsGeneratingLyrics = true;
        // A fresh linked source lets both the caller's token and _lyricsCancellation (from the
        // lease callback or ShutdownAudioFeatures) stop this run; the previous source is disposed
        // first.
        _lyricsCancellation?.Dispose(); _lyricsCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); var token = _lyricsCancellation.Token;
        // Stays false until the pre-request save has finished for a new job; the catch blocks use
        // it to tell "never sent" from "request may have reached the provider".
        var postMayHaveStarted = false;
        try
        {
            // BeginSubmission runs before the first save, so the saved snapshot already reflects
            // it if the request is interrupted.
            if (!recover) job.BeginSubmission();
            await SaveNowAsync(token);
            postMayHaveStarted = !recover;
            // Recovery polls with the stored RequestId, using ResponseUrl or falling back to
            // StatusUrl. Each progress report is saved through PersistLyricsProgressAsync with the
            // run's token.
            var candidates = recover
                ? await router.RecoverSunoLyricsAsync(new(job.RequestId!, job.ResponseUrl ?? job.StatusUrl!, job.StatusUrl), p => PersistLyricsProgressAsync(job, p, token), token)
                : await router.GenerateSunoLyricsAsync(job.Prompt, p => PersistLyricsProgressAsync(job, p, token), token);
            // Success clears any earlier error and the review flag, so a recovered job leaves no
            // stale failure behind.
            job.Candidates = candidates.ToList(); job.State = "completed"; job.Error = null; job.RequiresSubmissionReview = false; job.StatusMessage = Localized("Choose a lyrics draft.", "Выберите вариант текста.");
            foreach (var candidate in candidates) LyricsCandidates.Add(candidate);
            LyricsGenerationStatus = job.StatusMessage;
            await SaveNowAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of this run's token lands here. A job with a RequestId becomes
            // "recovering", one without becomes "submitting", and a new job cancelled before the
            // request could start is reset to "not-submitted".
            job.State = job.RequestId == null ? "submitting" : "recovering";
            if (!recover && !postMayHaveStarted) { job.State = "not-submitted"; job.SubmissionStarted = false; job.RequiresSubmissionReview = false; }
            LyricsGenerationStatus = Localized("Lyrics task saved for recovery.", "Задача текста сохранена для восстановления.");
            // The run's token is already cancelled, so the save uses CancellationToken.None or it
            // would not run.
            await SaveNowAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Failures before the request could start are reset to "not-submitted" with the
            // submission flags cleared, so the job is not treated as possibly sent.
            job.State = "failed"; job.Error = exception.Message; LyricsGenerationError = exception.Message;
            if (!recover && !postMayHaveStarted)
            {
                job.SubmissionStarted = false;
                job.RequiresSubmissionReview = false;
                job.State = "not-submitted";
            }
            // An exception carrying a RequestId means the provider accepted the task, so a
            // record-info status URL is built from the escaped id and stored as both status and
            // response URL for later recovery.
            if (exception is ProviderApiException { RequestId: { } acceptedRequestId })
            {
                var readStatus = "https://api.kie.ai/api/v1/lyrics/record-info?taskId=" + Uri.EscapeDataString(acceptedRequestId);
                job.RecordAcceptedSubmission(acceptedRequestId, readStatus, readStatus);
            }
            await SaveNowAsync(CancellationToken.None);
        }
        finally { IsGeneratingLyrics = false; RaiseLyricsCommandState(); }
    }

    /// <summary>
    /// Job fields and the snapshot are changed and created on the UI thread; the save task started
    /// there is awaited afterwards, off that callback. save is set before InvokeAsync completes, so
    /// the null-forgiving await holds.
    /// </summary>
    private async Task PersistLyricsProgressAsync(LyricsJobState job, FalQueueProgress progress, CancellationToken cancellationToken)
    {
        Task? save = null;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            job.State = progress.Stage; job.StatusMessage = progress.Message;
            if (!string.IsNullOrWhiteSpace(progress.Submission.RequestId))
                job.RecordAcceptedSubmission(progress.Submission.RequestId, progress.Submission.StatusUrl, progress.Submission.ResponseUrl);
            LyricsGenerationStatus = progress.Message; QueueSave(); save = SaveCapturedSnapshotAsync(CreateSnapshot(), cancellationToken);
        });
        await save!;
    }

    /// <summary>
    /// Cancelling the lyrics token sends a running lyrics job through its cancellation path, which
    /// saves it for recovery.
    /// </summary>
    public void ShutdownAudioFeatures()
    {
        _lyricsCancellation?.Cancel();
        ShutdownSpeechToSpeech();
    }

    /// <summary>
    /// True for Seedance 2.5 edit or plain models in video mode when CurrentProvider's enum value
    /// is at or below AIProvider.Kie.
    /// </summary>
    public bool UsesSeedance25Settings
        => IsVideoMode && CurrentProvider <= AIProvider.Kie && SelectedVideoModelId is VideoModelId.Seedance25Edit or VideoModelId.Seedance25;

    private bool UsesSourceDurationForDurationSelector
        => false;

    /// <summary>
    /// True only when the Seedance 2.5 edit model is selected and SeedanceTiming decides the task,
    /// source presence and prompt make it an edit.
    /// </summary>
    private bool Seedance25EditingSelection
        => SelectedVideoModelId == VideoModelId.Seedance25Edit
           && SeedanceTiming.UsesEdit(SeedanceTask, SourceVideoItem is not null, Prompt);

    /// <summary>
    /// Returns the source clip length only when the cached metadata belongs to the current source
    /// item (URL equals its local path); otherwise it returns "—".
    /// </summary>
    private string TopazSourceDurationValue
    {
        get
        {
            var duration = _videoAvailabilityOptions?.SourceVideoMetadata?.DurationSeconds;
            if (duration is > 0 and var seconds
                && SourceVideoItem is { } source
                && _videoAvailabilityOptions!.SourceVideoUrl == source.Record.LocalPath)
            {
                // Outside Seedance 2.5, a source-length duration is rounded up with a 4 s floor:
                // 7.3 gives 8 and 2.4 gives 4. Without this step, 7.5 is shown as "7.5".
                if (SeedanceUsesSourceDuration && SelectedVideoModelId is not (VideoModelId.Seedance25Edit or VideoModelId.Seedance25))
                    seconds = Math.Max(4, Math.Ceiling(seconds));
                return seconds.ToString("0.##", CultureInfo.InvariantCulture);
            }
            return "—";
        }
    }

    public ObservableCollection<string> VideoDurationSelectorOptions => _videoDurationSelectorOptions;

    /// <summary>
    /// Cases are checked in order, so KieOmni auto wins over Seedance 2.5 auto, which wins over
    /// source length. For example, a Kling edit with an 8 s source shows "Auto · 8 s".
    /// </summary>
    public string SelectedVideoDurationValue
    {
        get
        {
            if (KieOmniAutoDuration)
                return Localized("Auto", "Авто");
            if (UsesSeedance25Settings && AutomaticVideoDuration)
                return "auto";
            if (IsKlingEditWithSourceVideo || SeedanceUsesSourceDuration)
                return "Auto · " + TopazSourceDurationValue + " s";
            if (SelectedVideoModelId == VideoModelId.TopazUpscale)
                return TopazSourceDurationValue;
            return UsesSeedance25Settings && AutomaticVideoDuration
                || (UsesSeedance25Settings && UsesSourceDurationForDurationSelector)
                    ? "auto"
                    : VideoDuration.ToString(CultureInfo.InvariantCulture);
        }
        set
        {
            // Blank values are ignored, as are any values while the source length governs
            // duration, except under Seedance 2.5 settings.
            if (string.IsNullOrWhiteSpace(value) || VideoUsesSourceDuration && !UsesSeedance25Settings) return;
            if (value == "auto" && UsesSeedance25Settings) { AutomaticVideoDuration = true; return; }
            // Only integers present in DurationOptions are applied, so display strings such as
            // "Auto · 8 s" fail to parse and leave the duration unchanged.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && DurationOptions.Contains(seconds))
            {
                AutomaticVideoDuration = false;
                VideoDuration = seconds;
            }
        }
    }

    /// <summary>
    /// Sums the storyboard shot durations; shots of 3 and 5 give "8s".
    /// </summary>
    public string ManualVideoDurationText
        => StoryboardShots.Sum(shot => shot.Duration).ToString(CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the app language: 1.25 gives
    /// "1.3x".
    /// </summary>
    public string AudioSpeedText => AudioSpeed.ToString("0.0", CultureInfo.InvariantCulture) + "x";
    public string AudioPitchText => AudioPitch.ToString(CultureInfo.InvariantCulture);
    public string AudioStabilityText => AudioStability.ToString("0.0", CultureInfo.InvariantCulture);
    public string AudioTemperatureText => AudioTemperature.ToString("0.0", CultureInfo.InvariantCulture);
    public string AudioLanguageLabel => AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel)?.Id == AudioModelId.McpAudioElevenLabs3 ? Localized("Language Boost", "Усиление языка") : Localized("Language", "Язык");
    public string AudioSpeedHelpText => Localized("Changes speech tempo: lower is slower, higher is faster.", "Меняет темп речи: ниже — медленнее, выше — быстрее.");
    public string AudioPitchHelpText => Localized("Changes voice pitch: lower is deeper, higher is thinner.", "Меняет высоту голоса: ниже — глубже, выше — тоньше.");
    public string AudioStabilityHelpText => Localized("Higher is steadier and more even. Lower adds more emotion and variation.", "Выше — голос ровнее и стабильнее. Ниже — больше эмоций и вариативности.");
    public string AudioTemperatureHelpText => Localized("Lower is more predictable. Higher is livelier and more emotional, but less stable.", "Ниже — ровнее и предсказуемее. Выше — живее и эмоциональнее, но менее стабильно.");

    /// <summary>
    /// Falls back in order: the voice saved for this model if it is still offered, then the current
    /// AudioVoice, then the first offered voice (Kie only) or the model's default voice.
    /// </summary>
    public string SavedVoiceForAudioModel(AudioModelDefinition definition)
    {
        var options = VoiceOptionsFor(definition.Id);
        if (_audioVoiceSelections.TryGetValue(definition.Id.ToString(), out var saved) && options.Contains(saved))
            return saved;
        if (options.Contains(AudioVoice))
            return AudioVoice;
        return CurrentProvider == AIProvider.Kie && options.Count > 0 ? options[0] : definition.DefaultVoice;
    }

    private void InitializeAudioOptionPresentation()
    {
        DurationOptions.CollectionChanged += (_, _) => RaiseDurationSelectorProperties();
        AspectRatioOptions.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(VideoAspectOptions));
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SelectedModel) or nameof(Mode) or nameof(SourceVideoItem) or nameof(HasSourceVideo)
                or nameof(SelectedProvider) or nameof(HasVideoReferenceVideos) or nameof(IsClassicInterface))
            {
                var nowKlingEdit = IsKlingEditWithSourceVideo;
                // Source audio and native audio are switched on only on the transition into Kling
                // edit, so the user can turn them off again afterwards.
                if (nowKlingEdit && !_wasKlingEditWithSource)
                {
                    _wasKlingEditWithSource = true;
                    KeepSourceAudio = true;
                    NativeAudio = true;
                }
                _wasKlingEditWithSource = nowKlingEdit;
                foreach (var name in new[]
                {
                    nameof(IsKlingEditWithSourceVideo), nameof(IsVideoAudioEditable), nameof(ShowsClassicKlingEditAudio), nameof(ShowsNoSpeech),
                    nameof(VideoAudioEnabled), nameof(ShowsNativeAudioSettings), nameof(ShowsKeepSourceAudio),
                    nameof(VideoUsesSourceDuration), nameof(ShowsVideoDuration)
                }) RaisePropertyChanged(name);
            }
            if (args.PropertyName is nameof(AspectRatio) or nameof(SeedanceTask) or nameof(SourceVideoItem) or nameof(VideoStartFrameItem) or nameof(VideoEndFrameItem) or nameof(SelectedModel) or nameof(SelectedProvider) or nameof(Mode))
            {
                RaisePropertyChanged(nameof(VideoAspectOptions));
                RaisePropertyChanged(nameof(VideoAspectSelection));
                RaisePropertyChanged(nameof(IsVideoAspectEditable));
                RaisePropertyChanged(nameof(ShowsVideoAspect));
                RaisePropertyChanged(nameof(VideoUsesSourceDuration));
            }
            if (args.PropertyName is nameof(NativeAudio) or nameof(KeepSourceAudio))
                RaisePropertyChanged(nameof(VideoAudioEnabled));
            if (args.PropertyName == nameof(AudioVoice))
            {
                var model = AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel);
                // A voice is remembered per model id only when that model offers it, so switching
                // models does not store a foreign voice.
                if (model is not null && VoiceOptionsFor(model.Id).Contains(AudioVoice)) _audioVoiceSelections[model.Id.ToString()] = AudioVoice;
            }
            if (args.PropertyName is nameof(SelectedModel) or nameof(SelectedAudioStudioModel) or nameof(Mode) or nameof(SelectedProvider) or nameof(AudioTemperature) or nameof(AppLanguage) or nameof(AudioSpeed) or nameof(AudioPitch) or nameof(AudioStability))
            {
                RaiseDurationSelectorProperties();
                foreach (var name in new[] { nameof(UsesSeedance25Settings), nameof(AudioSpeedText), nameof(AudioPitchText), nameof(AudioStabilityText), nameof(AudioTemperatureText), nameof(AudioLanguageLabel), nameof(AudioSpeedHelpText), nameof(AudioPitchHelpText), nameof(AudioStabilityHelpText), nameof(AudioTemperatureHelpText) }) RaisePropertyChanged(name);
            }
            if (args.PropertyName is nameof(VideoDuration) or nameof(AutomaticVideoDuration) or nameof(VideoUsesSourceDuration) or nameof(SeedanceTask) or nameof(ShotTotalDurationText) or nameof(SelectedProvider) or nameof(Prompt))
                RaiseDurationSelectorProperties();
        };
        // The model's durations are replaced after Mode and SelectedModel are raised, so the
        // selector follows the list itself as well.
        DurationOptions.CollectionChanged += (_, _) => RaiseDurationSelectorProperties();
        RaiseDurationSelectorProperties();
    }

    /// <summary>
    /// Setting VideoDuration below raises PropertyChanged, which calls back here; the flag turns
    /// that nested call into a no-op.
    /// </summary>
    private void RaiseDurationSelectorProperties()
    {
        if (_refreshingVideoDurationSelector) return;
        _refreshingVideoDurationSelector = true;
        try
        {
            // A Seedance 2.5 edit limits choices to 4 s through the floor of source length plus
            // 0.02, never below 4, using 30 when there is no metadata. For example, 9.99 s allows
            // up to 10, and 7.5 s allows up to 7.
            int[] visibleOptions = Seedance25EditingSelection
                ? DurationOptions.Where(x => x >= 4 && x <= Math.Max(4, Math.Floor((_videoAvailabilityOptions?.SourceVideoMetadata?.DurationSeconds ?? 30) + 0.02))).ToArray()
                : DurationOptions.ToArray();
            // A duration longer than the source is moved to the smallest allowed value.
            if (Seedance25EditingSelection && visibleOptions.Length > 0 && !visibleOptions.Contains(VideoDuration))
                VideoDuration = visibleOptions.Min();
            // The first matching case sets the list; only Seedance 2.5 gets "auto" plus the
            // filtered numbers, and source-driven cases get a single read-only entry.
            string[] values = KieOmniAutoDuration
                ? new[] { Localized("Auto", "Авто") }
                : IsKlingEditWithSourceVideo
                  ? new[] { SelectedVideoDurationValue }
                  : SeedanceUsesSourceDuration && !UsesSeedance25Settings
                  ? new[] { SelectedVideoDurationValue }
                  : SelectedVideoModelId == VideoModelId.TopazUpscale
                    ? new[] { TopazSourceDurationValue }
                  : UsesSeedance25Settings
                    ? new[] { "auto" }.Concat(visibleOptions.Select(x => x.ToString(CultureInfo.InvariantCulture))).ToArray()
                    : DurationOptions.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray();
            // The bound collection is edited in place, not replaced: stale entries are removed,
            // then the rest are inserted or moved into order. For example, ["5","10"] becoming
            // ["auto","5","10"] only inserts "auto" at index 0.
            for (var index = _videoDurationSelectorOptions.Count - 1; index >= 0; index--)
                if (!values.Contains(_videoDurationSelectorOptions[index])) _videoDurationSelectorOptions.RemoveAt(index);
            for (var index = 0; index < values.Length; index++)
            {
                var current = _videoDurationSelectorOptions.IndexOf(values[index]);
                if (current < 0) _videoDurationSelectorOptions.Insert(index, values[index]);
                else if (current != index) _videoDurationSelectorOptions.Move(current, index);
            }
            RaisePropertyChanged(nameof(SelectedVideoDurationValue));
            RaisePropertyChanged(nameof(ManualVideoDurationText));
            // Also posts one more SelectedVideoDurationValue notification at Loaded priority; the
            // pending flag merges repeated calls into a single posted notification.
            if (!_durationSelectionNotificationPending)
            {
                _durationSelectionNotificationPending = true;
                Dispatcher.UIThread.Post(() =>
                {
                    _durationSelectionNotificationPending = false;
                    RaisePropertyChanged(nameof(SelectedVideoDurationValue));
                }, DispatcherPriority.Loaded);
            }
        }
        finally { _refreshingVideoDurationSelector = false; }
    }

    /// <summary>
    /// Copies the stored map, so later edits in the view model do not change the settings object,
    /// and a null map becomes empty.
    /// </summary>
    private void RestoreAudioVoiceSelections(AppSettings settings)
        => _audioVoiceSelections = (settings.AudioVoiceSelections ?? new Dictionary<string, string>()).ToDictionary(pair => pair.Key, pair => pair.Value);

    private void ApplyAudioVoiceSelections(AppSettings settings)
        => settings.AudioVoiceSelections = new Dictionary<string, string>(_audioVoiceSelections);

    public string BillingUsername
    {
        get => _billingUsername;
        private set => SetProperty(ref _billingUsername, value);
    }

    public string BillingError
    {
        get => _billingError;
        private set
        {
            if (SetProperty(ref _billingError, value))
                RaisePropertyChanged(nameof(HasBillingError));
        }
    }

    public bool HasBillingError => !string.IsNullOrWhiteSpace(BillingError);

    public bool IsRefreshingBilling
    {
        get => _isRefreshingBilling;
        private set
        {
            if (SetProperty(ref _isRefreshingBilling, value))
            {
                RaisePropertyChanged(nameof(CanRefreshBilling));
            }
        }
    }

    /// <summary>
    /// Refresh is offered only when none is running and a provider key is configured.
    /// </summary>
    public bool CanRefreshBilling => !IsRefreshingBilling && IsProviderConfigured;

    /// <summary>
    /// Cancels any refresh still waiting, so several quick completions lead to one refresh about a
    /// second after the last.
    /// </summary>
    private void SchedulePostGenerationBalanceRefresh()
    {
        if (_providerExecutionShuttingDown) return;
        _postGenerationBalanceRefresh?.Cancel();
        var refresh = new CancellationTokenSource();
        _postGenerationBalanceRefresh = refresh;
        _ = RefreshAfterGenerationAsync(refresh);
    }

    /// <summary>
    /// Waits a second, then starts RefreshBalanceAsync on the UI thread unless cancelled meanwhile.
    /// Exceptions, including cancellation, end the attempt silently.
    /// </summary>
    private async Task RefreshAfterGenerationAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token);
            var refresh = Task.CompletedTask;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!cancellation.IsCancellationRequested)
                    refresh = RefreshBalanceAsync(true, cancellation.Token);
            });
            await refresh;
        }
        catch (Exception)
        {
        }
        finally
        {
            // The field is cleared only if it still holds this source, so a newer scheduled
            // refresh stays reachable for cancellation.
            if (ReferenceEquals(_postGenerationBalanceRefresh, cancellation))
                _postGenerationBalanceRefresh = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// True only when the provider is current and the key matches the stored secret, trimmed and
    /// compared ordinally.
    /// </summary>
    private bool IsCurrentBillingAccount(AIProvider provider, string? apiKey)
        => CurrentProvider == provider
           && string.Equals(apiKey, _secretStore.Read(SecretKeys.ForProvider(provider))?.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Stores the raw balance and currency alongside the formatted text, and clears any error and
    /// the refreshing flag.
    /// </summary>
    private void ApplyBilling(ProviderBillingInfo billing)
    {
        _lastBalanceValue = billing.Balance;
        _lastBalanceCurrency = billing.Currency;
        BillingUsername = billing.Username;
        BillingError = string.Empty;
        IsRefreshingBilling = false;
        BalanceText = FormatBalance(billing.Balance, billing.Currency);
    }

    private void ResetBalancePresentation()
    {
        // The revision is bumped before the fields are cleared, so anything compared against the
        // earlier revision sees a change.
        Interlocked.Increment(ref _balanceRefreshRevision);
        _lastBalanceValue = null;
        _lastBalanceCurrency = "USD";
        BillingUsername = string.Empty;
        BillingError = string.Empty;
        IsRefreshingBilling = false;
        RaisePropertyChanged(nameof(CanRefreshBilling));
        // Shows "—" when a key exists but no balance is known, and "API key" when no provider is
        // configured.
        BalanceText = IsProviderConfigured ? "—" : "API key";
    }

    /// <summary>
    /// Returns the reference bank for the current mode and panel, or null when no bank applies;
    /// checks run in order, and the first match wins.
    /// </summary>
    private BridgeFrameBank? CurrentBridgeFrameBank()
    {
        if (IsImageMode)
            return ImageReferenceLimit > 0 ? BridgeFrameBank.Images : null;
        if (!IsVideoMode) return null;
        if (CatalogVideo is { } offer)
        {
            if (offer.Frames) return BridgeFrameBank.Frames;
            return offer.MaxImages > 0 ? BridgeFrameBank.MultiPhotos : null;
        }
        if (ShowsKling4Inputs)
        {
            if (IsKling4Keyframes) return BridgeFrameBank.KlingFrames;
            return IsKling4Edit || IsKling4References ? BridgeFrameBank.KlingPhotos : null;
        }
        if (ShowsAvatarAudioPanel) return BridgeFrameBank.Avatar;
        if (ShowsKlingMotionPanel) return BridgeFrameBank.Motion;
        // The Seedance edit panel takes multi-photos unless the frames panel also shows with
        // nothing attached and a model other than SeedanceImagePro; that case falls through to
        // Frames at the end.
        if (ShowsSeedanceEditPanel && (!ShowsVideoFramesPanel || SelectedVideoModelId == VideoModelId.SeedanceImagePro || VideoReferenceImages.Count > 0 || VideoReferenceVideos.Count > 0 || VideoReferenceAudios.Count > 0 || SourceVideoItem != null))
            return BridgeFrameBank.MultiPhotos;
        if (ShowsGeminiReferencePanel || ShowsKlingEditReferences || ShowsKlingElementsPanel)
            return BridgeFrameBank.EditPhotos;
        return ShowsVideoFramesPanel ? BridgeFrameBank.Frames : null;
    }
}
