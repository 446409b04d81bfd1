/*
 * Runs provider generation jobs for gallery cards and keeps each card's record, the task journal
 * and the saved workspace in step with them. ExecuteProviderJobAsync and
 * RecoverProviderGenerationAsync both claim an optional workspace lease, then register a
 * cancellation source in _generationCancellation and a router session in _generationSessions under
 * the card's Id. CancelGenerationAsync and ShutdownProviderExecution cancel through those entries,
 * and both jobs remove the entries in their finally blocks. Results are applied on the UI thread,
 * then journaled and saved. The file also redacts API keys from errors, shows cost estimates only
 * for the latest request and restores a card's options into the editor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using SkiaSharp;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Applies a multi-track audio result: the primary outcome fills the given card, and every
    /// other outcome updates a card with the same Id or becomes a new card. An empty list throws,
    /// so the caller's failure path marks the card failed.
    /// </summary>
    private void ApplyCompletedAudioOutcomes(
        GalleryItemViewModel item,
        IReadOnlyList<MediaGenerationOutcome> outcomes,
        TimeSpan elapsed)
    {
        if (outcomes.Count == 0)
        {
            throw new InvalidOperationException("Provider returned no audio tracks.");
        }
        // The first outcome flagged IsPrimary wins; when none is flagged, the first outcome stands
        // in as primary.
        var primary = outcomes.FirstOrDefault(static candidate => candidate.IsPrimary) ?? outcomes[0];
        // Cost falls back in order: provider-reported actual cost, this item's stored task total,
        // the highest task total among gallery items sharing its provider TaskId, then the
        // estimate. A job without a TaskId shares it with no card. Max over nullable values
        // ignores nulls and yields null only when every sibling total is null.
        var actualCost = primary.ActualCostUSD
            ?? item.Record.TaskTotalCost
            ?? GalleryItems
                .Where(existing => item.Record.TaskId is not null && string.Equals(existing.Record.TaskId, item.Record.TaskId, StringComparison.Ordinal))
                .Select(static existing => existing.Record.TaskTotalCost)
                .Max()
            ?? item.Record.EstimatedCost;
        // The primary outcome is applied first. Both cost fields then take the resolved cost, so
        // the card ends with the whole task's price.
        ApplyCompletedMediaOutcome(item, primary, elapsed);
        item.Record.EstimatedCost = actualCost;
        item.Record.TaskTotalCost = actualCost;
        // The ReferenceEquals check drops the fallback primary, which is not flagged. The list is
        // reversed because each new card is inserted at index 1: for outcomes P, B, C, C goes in
        // first and then B, which leaves B before C.
        foreach (var outcome in outcomes
                     .Where(candidate => !candidate.IsPrimary && !ReferenceEquals(candidate, primary))
                     .Reverse())
        {
            // Matching on Id lets a repeated recovery reuse variant cards it made before instead
            // of adding duplicates.
            var existing = GalleryItems.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, outcome.Id, StringComparison.Ordinal));
            if (existing is not null)
            {
                // A variant that already has its file on disk keeps it; only the shared task total
                // is updated.
                if (!existing.HasLocalFile)
                {
                    ApplyCompletedMediaOutcome(existing, outcome, elapsed);
                }
                existing.Record.TaskTotalCost = actualCost;
                continue;
            }
            // A new variant copies the parent record and is tagged with the parent's Id. Its
            // estimate is zeroed, so the task's price is counted once, on the primary card.
            var record = CopyGenerationRecord(item.Record);
            TagPreviewGeneration(record, item.Id);
            record.EstimatedCost = 0;
            var itemViewModel = CreateGalleryItemViewModel(record);
            ApplyCompletedMediaOutcome(itemViewModel, outcome, elapsed);
            GalleryItems.Insert(1, itemViewModel);
            // Zeroed again after the apply step, so the variant ends with no estimate of its own.
            // Only TaskTotalCost ties it to the shared price.
            record.EstimatedCost = 0;
            record.TaskTotalCost = actualCost;
            itemViewModel.RefreshFromRecord(false);
        }
        item.RefreshFromRecord(false);
        // Added or changed cards can change persona sources, the filtered view and the expense
        // totals, so all three are refreshed.
        RefreshSunoPersonaSources();
        RefreshGalleryFilter();
        RaiseExpenseProperties();
    }

    /// <summary>
    /// Runs one generation. The work delegate does the provider calls with the job's token and
    /// returns an action that is run on the UI thread to apply the result. Success, cancellation
    /// and failure each leave the record in a final or recoverable state, and every path saves.
    /// </summary>
    private async Task ExecuteProviderJobAsync(
        GalleryItemViewModel item,
        Func<CancellationToken, Task<Action>> work,
        IProviderGenerationRouter? session = null)
    {
        // When a workspace task registry exists and the lease is refused, another owner holds this
        // card and the job does not start. With no registry, the job runs with no lease.
        using var workspaceLease = _workspaceTasks?.TryAcquire(
            item.Id,
            this,
            () => CancelGenerationAsync(item));
        if (_workspaceTasks is not null && workspaceLease is null)
        {
            return;
        }
        using var cancellation = new CancellationTokenSource();
        // Registered by card Id so that CancelGenerationAsync, ShutdownProviderExecution and the
        // recovery guard can find the running job. The finally block removes it.
        _generationCancellation[item.Id] = cancellation;
        NotifyWorkspaceOwnedWork();
        if (session is not null)
        {
            // The live session is kept so that a cancel request goes through the same router
            // session that submitted the job.
            _generationSessions[item.Id] = session;
        }
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Saving before the provider call lets the pending card survive if the app stops
            // mid-job.
            await SaveNowAsync();
            _ = PlayNotificationSoundAsync("send");
            var completeUiUpdate = await work(cancellation.Token);
            // A cancel that arrives just as the work completes still discards the result and takes
            // the cancellation path.
            cancellation.Token.ThrowIfCancellationRequested();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                completeUiUpdate();
                ActivityText = Localized($"Generated {item.Record.MediaType}", "Генерация завершена");
                RaiseActiveJobsProperties();
                RaiseExpenseProperties();
            });
            // The preview refresh is not awaited; the journal and the save go ahead without it.
            _ = RefreshMediaPreviewAsync(item);
            await SaveCompletedTaskJournalAsync(item.Record);
            await SaveNowAsync();
            _ = PlayNotificationSoundAsync("complete");
            SendGenerationDiagnostics(item.Record);
        }
        catch (OperationCanceledException)
        {
            // When the submission may have reached the provider without its task Id being saved,
            // the card is failed with a warning and journaled, so it is not recovered blindly.
            if (item.Record.RequiresSubmissionReview)
            {
                item.Record.State = "failed";
                item.Record.Error = UnconfirmedSubmissionMessage;
                item.Record.DurationText = Localized("Submission status unknown", "Статус отправки неизвестен");
                item.RefreshFromRecord(false);
                RaiseActiveJobsProperties();
                await SaveCompletedTaskJournalAsync(item.Record);
            }
            else if (item.Record.State is not "cancelled" and not "failed")
            {
                item.Record.State = "recovering";
                item.Record.DurationText = Localized("Interrupted. Saved task can be recovered.", "Прервано. Сохранённую задачу можно восстановить.");
                item.RefreshFromRecord(false);
                RaiseActiveJobsProperties();
            }
            await SaveNowAsync();
        }
        catch (Exception exception)
        {
            // Runs on the UI thread because it updates bound card and status properties.
            await Dispatcher.UIThread.InvokeAsync(() => ApplyGenerationFailure(item, exception, stopwatch.Elapsed));
            // The journal keeps the final state too, so a restart does not poll the job again.
            await SaveCompletedTaskJournalAsync(item.Record);
            await SaveNowAsync();
            _ = PlayNotificationSoundAsync("error");
            SendGenerationDiagnostics(item.Record);
        }
        finally
        {
            // Runs on every path, so a card never keeps a stale token or session that would block
            // recovery or a later cancel.
            _generationCancellation.Remove(item.Id);
            _generationSessions.Remove(item.Id);
            NotifyWorkspaceOwnedWork();
            SchedulePostGenerationBalanceRefresh();
        }
    }

    /// <summary>
    /// Sets the shutdown flag, stops the pending balance refresh and cancels every running job.
    /// Jobs stopped this way end as recovering unless the submission needs review.
    /// </summary>
    private void ShutdownProviderExecution()
    {
        _providerExecutionShuttingDown = true;
        _postGenerationBalanceRefresh?.Cancel();
        // Cancels a snapshot of the sources, so entries removed by unwinding jobs cannot disturb
        // the loop.
        foreach (var cancellation in _generationCancellation.Values.ToArray())
        {
            cancellation.Cancel();
        }
    }

    /// <summary>
    /// Marks the card failed with the elapsed time and a redacted message; for example, 12.345 s is
    /// shown as "12.3s". An unconfirmed submission adds the warning after a blank line.
    /// </summary>
    private void ApplyGenerationFailure(GalleryItemViewModel item, Exception exception, TimeSpan elapsed)
    {
        var record = item.Record;
        record.State = "failed";
        record.DurationText = $"{elapsed.TotalSeconds:0.0}s";
        record.ElapsedSeconds = elapsed.TotalSeconds;
        record.Error = record.RequiresSubmissionReview
            ? RedactGenerationError(record, exception.Message) + "\n\n" + UnconfirmedSubmissionMessage
            : RedactGenerationError(record, exception.Message);
        // Provider API errors add a status code, a redacted response body and a request Id,
        // keeping the old Id when none came back. Fal errors add only the status and body.
        if (exception is ProviderApiException api)
        {
            record.ErrorStatusCode = api.StatusCode;
            record.ErrorResponseBody = RedactGenerationError(record, api.ResponseBody);
            record.RequestId = api.RequestId ?? record.RequestId;
        }
        else if (exception is FalApiException fal)
        {
            record.ErrorStatusCode = fal.StatusCode;
            record.ErrorResponseBody = RedactGenerationError(record, fal.ResponseBody);
        }
        item.RefreshFromRecord(false);
        ActivityText = record.Error ?? "Generation failed";
        RaiseActiveJobsProperties();
    }

    /// <summary>
    /// Replaces every exact occurrence of the card provider's stored API key with [REDACTED]. The
    /// value is returned unchanged when it is null, when the provider name does not parse, or when
    /// no key is stored.
    /// </summary>
    private string? RedactGenerationError(GenerationRecord record, string? value)
    {
        // The non-empty key check also matters because string.Replace throws on an empty search
        // string.
        if (value is null ||
            !Enum.TryParse<AIProvider>(record.Provider, out var provider) ||
            _secretStore.Read(SecretKeys.ForProvider(provider)) is not { Length: > 0 } apiKey)
        {
            return value;
        }
        return value.Replace(apiKey, "[REDACTED]", StringComparison.Ordinal);
    }

    private string UnconfirmedSubmissionMessage => Localized(
        "The request was interrupted before its task ID was saved. It may have been accepted. Check the provider request history before starting another generation.",
        "Запрос прерван до сохранения ID задачи. Провайдер мог принять его. Проверьте историю запросов провайдера перед новой генерацией.");

    /// <summary>
    /// Cancels a pending card. Does nothing for null or non-pending items, and hands off to the
    /// workspace registry when another owner runs the job.
    /// </summary>
    public async Task CancelGenerationAsync(GalleryItemViewModel item)
    {
        if (item is null || !item.IsPending)
        {
            return;
        }
        if (_workspaceTasks?.IsOwnedElsewhere(item.Id, this) == true)
        {
            await _workspaceTasks.CancelAsync(item.Id);
            return;
        }
        // Without a saved request Id, or when the submission needs review, there is no provider
        // task to cancel, so the card is settled locally.
        if (string.IsNullOrWhiteSpace(item.Record.RequestId) ||
            item.Record.RequiresSubmissionReview)
        {
            // Once submission began, the provider may already have accepted the job, so the card
            // is failed with the warning instead of being shown as cancelled.
            if (item.Record.SubmissionStarted)
            {
                item.Record.State = "failed";
                item.Record.Error = UnconfirmedSubmissionMessage;
                item.Record.DurationText = Localized("Submission status unknown", "Статус отправки неизвестен");
            }
            else
            {
                item.Record.State = "cancelled";
                item.Record.DurationText = Localized("Cancelled", "Отменено");
            }
            // The state is set before the token is cancelled, so the running job's cancellation
            // handler sees cancelled or failed and does not switch the card to recovering.
            if (_generationCancellation.TryGetValue(item.Id, out var localCancellation))
            {
                localCancellation.Cancel();
            }
            item.RefreshFromRecord(false);
            RaiseActiveJobsProperties();
            await SaveCompletedTaskJournalAsync(item.Record);
            await SaveNowAsync();
            return;
        }
        try
        {
            // A provider name that does not parse is treated as Fal.
            var provider = Enum.TryParse<AIProvider>(item.Record.Provider, out var parsedProvider)
                ? parsedProvider
                : AIProvider.Fal;
            // The running job's session is preferred. Without one, a fresh session is captured
            // from the router, for example for a card restored after a restart.
            var tracker = _generationSessions.GetValueOrDefault(item.Id) ?? RequireProviderRouter(provider).CaptureSession(provider);
            // RequestId is known to be non-empty here. The saved queue URLs identify the remote
            // task to cancel.
            await tracker.CancelAsync(provider, new FalQueueSubmission(
                item.Record.RequestId!,
                item.Record.ResponseUrl!,
                item.Record.StatusUrl!,
                item.Record.CancelUrl));
            // The card is marked cancelled only after the provider call returns. If the call
            // throws, the catch below shows the message and the card and local job are left as
            // they were.
            item.Record.State = "cancelled";
            item.Record.DurationText = Localized("Cancelled", "Отменено");
            if (_generationCancellation.TryGetValue(item.Id, out var cancellation)) cancellation.Cancel();
            item.RefreshFromRecord(false);
            RaiseActiveJobsProperties();
            // The journal keeps the final state too, so a restart does not poll the job again.
            await SaveCompletedTaskJournalAsync(item.Record);
            await SaveNowAsync();
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
        }
    }

    /// <summary>
    /// Resumes polling a saved provider task for a card, after checking that generation is allowed,
    /// that the submission is confirmed and that the card has no running job.
    /// </summary>
    private async Task RecoverProviderGenerationAsync(GalleryItemViewModel item, CancellationToken cancellationToken)
    {
        if (!CanGenerate)
        {
            return;
        }
        if (item.Record.RequiresSubmissionReview)
        {
            ActivityText = UnconfirmedSubmissionMessage;
            return;
        }
        // A registered cancellation source means a job or recovery for this card is already
        // running.
        if (_generationCancellation.ContainsKey(item.Id))
        {
            return;
        }
        using var workspaceLease = _workspaceTasks?.TryAcquire(item.Id, this, () => CancelGenerationAsync(item));
        if (_workspaceTasks is not null && workspaceLease is null)
        {
            return;
        }
        var record = item.Record;
        var provider = Enum.TryParse<AIProvider>(record.Provider, out var parsedProvider)
            ? parsedProvider
            : AIProvider.Fal;
        // The earlier elapsed time is kept so a failure adds the recovery time to it. For example,
        // 40 s earlier plus a 5.5 s recovery gives ElapsedSeconds 45.5, while the label shows
        // "5.5s".
        var priorElapsedSeconds = record.ElapsedSeconds;
        var recoveryTimer = Stopwatch.StartNew();
        // Linked to the caller's token, so either the caller or a cancel on this card stops the
        // recovery.
        using var localCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _generationCancellation[item.Id] = localCancellation;
        NotifyWorkspaceOwnedWork();
        try
        {
            // The request is rebuilt from the persisted payload; an empty payload gives an empty
            // dictionary. The extension falls back by media type, for example ".mp3" for audio, or
            // ".png" from an OutputFormat of "PNG".
            var request = new MediaGenerationRequest(
                record.Endpoint,
                string.IsNullOrWhiteSpace(record.RequestPayloadJson)
                    ? new Dictionary<string, object?>()
                    : JsonSerializer.Deserialize<Dictionary<string, object?>>(record.RequestPayloadJson, GenerationJsonOptions)!,
                record.RecoveryMediaType ?? record.MediaType,
                record.RecoveryExtension ?? (record.MediaType == "audio" ? ".mp3" : record.MediaType == "video" ? ".mp4" : $".{record.OutputFormat.ToLowerInvariant()}"));
            var queueSubmission = new FalQueueSubmission(
                record.RequestId!, record.ResponseUrl!, record.StatusUrl!, record.CancelUrl);
            var tracker = RequireProviderRouter(provider).CaptureSession(provider);
            // Gives the tracker the remote URLs that other cards already hold as local files,
            // mapped to their paths. Grouping by URL keeps the first card's path, because
            // ToDictionary would throw on a repeated key.
            tracker.SetKnownRecoveryResults(GalleryItems
                .Where(existing => existing.Record.RemoteUrl != item.Record.RemoteUrl &&
                    !string.IsNullOrWhiteSpace(existing.Record.LocalPath) && existing.HasLocalFile)
                .GroupBy(existing => existing.Record.RemoteUrl, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Record.LocalPath!, StringComparer.Ordinal));
            // Registered so that a cancel during recovery reaches this tracker.
            _generationSessions[item.Id] = tracker;
            record.State = "recovering";
            record.DurationText = Localized("Checking saved provider task…", "Проверка сохранённой задачи провайдера…");
            item.RefreshFromRecord(false);
            RaiseActiveJobsProperties();
            // Progress arrives off the UI thread; the card is updated on it.
            Task ShowProgressAsync(FalQueueProgress progress) => RunOnUiThreadAsync(() =>
            {
                item.Record.DurationText = item.Record.ProviderProgress = progress.Status;
                item.Record.RequestId = progress.RequestId ?? item.Record.RequestId;
                item.RefreshFromRecord(false);
                RaiseActiveJobsProperties();
            });
            // Images use the image path. Audio uses the variation path only when a recovery
            // context was saved; audio without one, and every other type, uses the generic path.
            if (record.MediaType == "image")
            {
                var outcome = await tracker.RecoverImageAsync(provider, request, queueSubmission, ShowProgressAsync, localCancellation.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ApplyCompletedOutcome(item, outcome, recoveryTimer.Elapsed);
                });
            }
            else if (record.MediaType == "audio" && !string.IsNullOrWhiteSpace(record.RecoveryContextJson))
            {
                var options = JsonSerializer.Deserialize<AudioGenerationOptions>(
                    record.RecoveryContextJson,
                    GenerationJsonOptions)!;
                var outcomes = await tracker.RecoverAudioVariationsAsync(provider, options, request, queueSubmission, ShowProgressAsync, localCancellation.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ApplyCompletedAudioOutcomes(item, outcomes, recoveryTimer.Elapsed);
                });
            }
            else
            {
                var outcome = await tracker.RecoverAsync(provider, request, queueSubmission, ShowProgressAsync, localCancellation.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ApplyCompletedMediaOutcome(item, outcome, recoveryTimer.Elapsed);
                });
            }
            _ = RefreshMediaPreviewAsync(item);
            await SaveCompletedTaskJournalAsync(record);
            ActivityText = Localized("Recovered saved generation", "Сохранённая генерация восстановлена");
            RaiseActiveJobsProperties();
            RaiseExpenseProperties();
            // The caller's token is passed only to this final save.
            await SaveNowAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Re-open keeps the saved task; a real Cancel action uses CancelGenerationAsync above.
        }
        catch (Exception exception)
        {
            // Failure updates run on the UI thread. The card is then journaled as finished, so it
            // is not polled again on restart.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                record.State = "failed";
                record.DurationText = $"{recoveryTimer.Elapsed.TotalSeconds:0.0}s";
                record.ElapsedSeconds = priorElapsedSeconds + recoveryTimer.Elapsed.TotalSeconds;
                record.Error = RedactGenerationError(record, exception.Message);
                item.RefreshFromRecord(false);
                ActivityText = record.Error ?? "Generation failed";
                RaiseActiveJobsProperties();
            });
            await SaveCompletedTaskJournalAsync(record);
            await SaveNowAsync();
        }
        finally
        {
            _generationCancellation.Remove(item.Id);
            _generationSessions.Remove(item.Id);
            NotifyWorkspaceOwnedWork();
            SchedulePostGenerationBalanceRefresh();
        }
    }

    /// <summary>
    /// The price the line quotes for this endpoint and configuration, live or from the catalogue
    /// (worked out with the inputs' lengths), so a card records what was quoted for it.
    /// </summary>
    private GenerationCostEstimate? CaptureLiveEstimate(string endpoint, string configuration)
    {
        // A price is returned only when it was computed for exactly this endpoint and
        // configuration. Otherwise null is returned, so an old quote for other settings is never
        // recorded.
        if (CurrentEndpointText != endpoint ||
            _currentEstimateConfiguration != configuration ||
            _currentEstimate is null)
        {
            return null;
        }
        return _currentEstimate;
    }

    /// <summary>
    /// Shows an estimate that was computed in the background. A result whose revision is no longer
    /// current is dropped, so only the latest request can update the display.
    /// </summary>
    private async Task PresentProviderEstimateAsync(
        long revision,
        string configuration,
        string endpoint,
        GenerationCostEstimate? estimate,
        KieTariff? tariff = null)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (revision != _estimateRevision)
            {
                return;
            }
            var sameContext = _currentEstimateConfiguration == configuration &&
                CurrentEndpointText == endpoint &&
                _currentEstimate is not null;
            _currentEstimateConfiguration = configuration;
            _currentTariff = tariff;
            // A live price already shown for the same endpoint and configuration is not replaced
            // by a catalogue price or by null. For example, a displayed live price stays when a
            // catalogue estimate for the same settings arrives later.
            var preserveDisplayedLiveEstimate = sameContext &&
                _currentEstimate?.UsesLivePricing == true &&
                estimate?.UsesLivePricing != true;
            if (estimate is not null && !preserveDisplayedLiveEstimate)
            {
                ApplyCostEstimate(endpoint, estimate);
            }
            else if (!sameContext)
            {
                _currentEstimate = null;
                CurrentEndpointText = endpoint;
                EstimatedCostText = "—";
                UnitPriceText = "—";
            }
            RefreshGenerationPricePresentation();
        });
    }

    /// <summary>
    /// Copies a record's saved settings back into the editor. Camera movement and speed change only
    /// when saved; the rest are set from the record even when empty.
    /// </summary>
    private void RestoreProviderGenerationOptions(GenerationRecord record)
    {
        CameraPreset = record.CameraPreset;
        LensPreset = record.LensPreset;
        FocalLengthPreset = record.FocalLengthPreset;
        DepthOfFieldPreset = record.DepthOfFieldPreset;
        ImageQuality = record.ImageQuality;
        VideoNoSpeak = record.VideoNoSpeak;
        IdentityRealismLockEnabled = record.IdentityRealismLockEnabled;
        if (record.VideoCameraMovement is not null)
        {
            VideoCamera = record.VideoCameraMovement;
        }
        if (record.VideoCameraSpeed is not null)
        {
            VideoSpeed = record.VideoCameraSpeed;
        }
        VeoReferencesMode = record.VideoReferencesMode;
        if (string.IsNullOrWhiteSpace(record.GenerationOptionsJson))
        {
            return;
        }
        // Malformed options JSON is ignored. Settings applied before the parse error stay in
        // place.
        try
        {
            if (record.MediaType == "video" &&
                JsonSerializer.Deserialize<VideoGenerationOptions>(record.GenerationOptionsJson, GenerationJsonOptions) is { } video)
            {
                if (video.Kling4 is { } kling4Options)
                {
                    SetKling4(kling4Options);
                }
                // VideoNoSpeak is recomputed here and can only stay on when native audio is on,
                // which overrides the earlier plain copy.
                VideoDuration = video.Duration; NativeAudio = video.NativeAudio; VideoNoSpeak = NativeAudio && record.VideoNoSpeak;
                MotionCharacterOrientation = video.MotionCharacterOrientation; MotionKeepOriginalSound = video.MotionKeepOriginalSound;
                KeepSourceAudio = video.KeepSourceAudio;
                // Pitch counts as enabled when the saved cents are non-zero.
                ReferenceAudioPitchEnabled = video.ReferenceAudioPitchCents != 0;
                ReferenceAudioPitchCents = video.ReferenceAudioPitchCents;
                LipSyncVoiceId = video.LipSyncVoiceId; LipSyncVoiceLanguage = video.LipSyncVoiceLanguage; LipSyncVoiceSpeed = video.LipSyncVoiceSpeed;
                // When the saved options have no request options, the mode falls back to
                // "cut_off".
                Sync3DurationMode = video.RequestOptions?.Sync3DurationMode ?? "cut_off";
                if (video.Model == VideoModelId.KlingLipSyncText) LipSyncText = video.Prompt;
                if (video.RequestOptions is VideoRequestOptions advanced)
                {
                    SeedanceTask = advanced.SeedanceTask;
                    AutomaticVideoDuration = advanced.AutomaticDuration;
                    VideoSeed = advanced.Seed?.ToString() ?? string.Empty;
                    CatalogReasoning = advanced.ReasoningLevel;
                    CatalogExtension = advanced.ExtensionOutput;
                    // Frame positions are shown as a comma-separated list; for example, [0, 48]
                    // becomes "0, 48".
                    CatalogFrameIndices = string.Join(", ", advanced.FramePositions ?? []);
                    PixverseMultiClip = advanced.GenerateMultiClip;
                    PixverseThinking = advanced.ThinkingType;
                    VideoPromptExpansion = advanced.PromptExpansion;
                    VideoBitrateMode = advanced.BitrateMode;
                    VideoNegativePrompt = advanced.NegativePrompt;
                    VideoAutoFix = advanced.AutoFix;
                }
                StoryboardShots.Clear();
                // Shots saved on the record win over the options' MultiPrompt list.
                foreach (var shot in record.StoryboardShots.Count > 0 ? record.StoryboardShots : video.MultiPrompt ?? [])
                {
                    AddShot(shot.Prompt, shot.Duration);
                }
                // A non-empty MultiPrompt means Manual; otherwise MultiShotEnabled chooses Auto or
                // Single shot.
                SelectedKlingShotMode = video.MultiPrompt is { Count: > 0 }
                    ? "Manual"
                    : video.MultiShotEnabled ? "Auto" : "Single shot";
                // The inputs JSON restores media selections by finding gallery cards through their
                // saved paths or URIs. Its Kling4 settings are applied after those from the
                // options, so the inputs' values win.
                if (!string.IsNullOrWhiteSpace(record.GenerationInputsJson) &&
                    JsonSerializer.Deserialize<VideoGenerationOptions>(record.GenerationInputsJson, GenerationJsonOptions) is { } inputs)
                {
                    if (inputs.Kling4 is { } advancedInputs)
                    {
                        SetKling4(advancedInputs);
                    }
                    VideoStartFrameItem = FindGalleryItemByPath(inputs.StartImageDataUri);
                    VideoEndFrameItem = FindGalleryItemByPath(inputs.EndImageDataUri);
                    SourceVideoItem = FindGalleryItemByPath(inputs.SourceVideoUrl);
                    SourceAudioItem = FindGalleryItemByPath(inputs.SourceAudioUrl);
                    FillWithGalleryItems(VideoReferenceImages, inputs.ReferenceImageDataUris ?? []);
                    FillWithGalleryItems(VideoReferenceVideos, inputs.ReferenceVideoUrls ?? []);
                    FillWithGalleryItems(VideoReferenceAudios, inputs.ReferenceAudioUrls ?? []);
                    // Each element is matched by its image URI, or by its video URL when it has no
                    // image.
                    FillWithGalleryItems(VideoElements, (inputs.Elements ?? []).Select(x => x.ImageDataUri ?? x.VideoUrl));
                    RaiseVideoInputProperties();
                }
            }
            else if (record.MediaType == "audio" &&
                JsonSerializer.Deserialize<AudioGenerationOptions>(record.GenerationOptionsJson, GenerationJsonOptions) is { } audio)
            {
                RestoreAudioGenerationOptions(audio);
            }
        }
        catch (JsonException)
        {
        }
    }


    /// <summary>
    /// The journal file sits in the directory that contains the managed media path. A new journal
    /// object is created on each access.
    /// </summary>
    private GenerationTaskJournal RecoveryJournal =>
        new(Path.Combine(Path.GetDirectoryName(_managedMediaPath)!, "generation-task-journal.json"));
}
