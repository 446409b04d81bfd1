/*
 * Keeps gallery cards in step with generation jobs. Selecting a card loads it into the player.
 * Provider progress is written onto the card's record on the UI thread, and once the provider has
 * issued a request id it also goes into the recovery journal. GenerateVideoJobAsync stores the
 * request and saves the workspace before it submits. It passes PersistGenerationProgressAsync as
 * the progress callback and returns an action that applies the finished outcome through
 * ApplyCompletedMediaOutcome. HasActiveJobs decides whether the progress timer runs, and each tick
 * refreshes the clock of every pending card.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>The gallery, the running jobs and their results.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// FormatMoney goes to the card as a delegate, while IsRussianLanguage goes as the value it has
    /// at the moment the card is created.
    /// </summary>
    private GalleryItemViewModel CreateGalleryItemViewModel(GenerationRecord record) =>
        new(record, FormatMoney, IsRussianLanguage);

    /// <summary>Selects a gallery item and loads it into the player; a selection the user makes is remembered.</summary>
    private void SelectGalleryItem(GalleryItemViewModel? item, bool updateInputs = true)
    {
        if (item is null) return;
        // Only one card carries IsSelected. The previous card is cleared unless it is the same
        // object being selected again, in which case its flag simply stays set.
        if (SelectedGalleryItem is { } previous && !ReferenceEquals(previous, item)) previous.IsSelected = false;
        item.IsSelected = true;
        SelectedGalleryItem = item;
        // The player is prepared even when the same card is selected again.
        PreparePlayback(item);
        // Startup restore passes updateInputs false, so reselecting the remembered item does not
        // queue a save; a selection the user makes does.
        if (updateInputs) QueueSave();
    }

    /// <summary>
    /// This overload has no optional parameter, so it can be passed where a one-argument method
    /// group is needed.
    /// </summary>
    private void SelectGalleryItem(GalleryItemViewModel item) => SelectGalleryItem(item, true);

    /// <summary>
    /// This scans the whole gallery on every read and is never cached, so its change must be raised
    /// through RaiseActiveJobsProperties.
    /// </summary>
    public bool HasActiveJobs => GalleryItems.Any(item => item.IsPending);

    private void RaiseActiveJobsProperties()
    {
        RaisePropertyChanged(nameof(HasActiveJobs));
        // The clock timer runs only while at least one card is pending. A change in pending state
        // that skips this method leaves the timer in its old state.
        if (HasActiveJobs) _generationProgressTimer.Start(); else _generationProgressTimer.Stop();
    }

    /// <summary>Ticks the elapsed time of every pending card.</summary>
    private void RefreshGenerationProgressClock()
    {
        foreach (var item in GalleryItems.Where(item => item.IsPending)) item.RefreshProgressClock();
    }

    private void RaiseGalleryFilterProperties()
    {
        foreach (var name in new[] { nameof(IsAllGalleryFilter), nameof(IsImageGalleryFilter), nameof(IsVideoGalleryFilter), nameof(IsAudioGalleryFilter), nameof(IsFavoriteGalleryFilter) })
            RaisePropertyChanged(name);
    }

    private void RaiseExpenseProperties()
    {
        foreach (var name in new[] { nameof(ExpenseError), nameof(ExpenseProviderText), nameof(ExpensePeriodText), nameof(ExpenseTodayText), nameof(ExpenseCurrencyText),
            nameof(ExpenseFetchedText), nameof(ExpenseReportRowsText), nameof(ExpenseReportNote) })
            RaisePropertyChanged(name);
    }

    /// <summary>Keeps a running job's progress on its card and in the task journal, so a restart can resume it.</summary>
    private async Task PersistGenerationProgressAsync(GalleryItemViewModel item, FalQueueProgress progress)
    {
        // Record and card fields are changed only inside the UI-thread delegate. The journal write
        // below runs after it has finished.
        await RunOnUiThreadAsync(() =>
        {
            var record = item.Record;
            // Only the three in-flight stages overwrite State. Any other stage, such as a finished
            // one, leaves the previous State in place.
            record.State = progress.Stage is "queued" or "running" or "submitting" ? progress.Stage : record.State;
            // The provider's status text fills both the card's duration label and
            // ProviderProgress; ApplyCompletedMediaOutcome later replaces the label with the
            // elapsed seconds.
            record.DurationText = record.ProviderProgress = progress.Status;
            record.QueuePosition = progress.QueuePosition;
            // Submission addresses are copied only once a request id exists; before that, the
            // record keeps what it had.
            if (!string.IsNullOrEmpty(progress.Submission.RequestId))
            {
                record.RequestId = progress.Submission.RequestId;
                record.StatusUrl = progress.Submission.StatusUrl;
                record.ResponseUrl = progress.Submission.ResponseUrl;
                // A report without a cancel address keeps the one already stored rather than
                // clearing it.
                record.CancelUrl = progress.Submission.CancelUrl ?? record.CancelUrl;
            }
            // An empty endpoint or recovery context leaves the stored value unchanged.
            if (progress.Endpoint is { Length: > 0 } endpoint) record.Endpoint = endpoint;
            if (progress.RecoveryContextJson is { Length: > 0 } context) record.RecoveryContextJson = context;
            item.RefreshFromRecord();
            RaiseActiveJobsProperties();
        });
        // The journal is written only once the provider has issued a request id, and it receives a
        // snapshot of the record.
        if (!string.IsNullOrEmpty(progress.Submission.RequestId)) await SaveTaskJournalSafelyAsync([item.Record.Snapshot()]);
    }

    /// <summary>The journal is a safety net: a failed write is reported and the job goes on.</summary>
    private async Task SaveTaskJournalSafelyAsync(IEnumerable<GenerationRecord> records)
    {
        try
        {
            await RecoveryJournal.UpsertAsync(records);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            await RunOnUiThreadAsync(() => ActivityText = Localized("Could not save the task journal: ", "Не удалось сохранить журнал задач: ") + exception.Message);
        }
    }

    /// <summary>A finished video or audio job: the file, its address and the time it took.</summary>
    private void ApplyCompletedMediaOutcome(GalleryItemViewModel item, MediaGenerationOutcome outcome, TimeSpan elapsed)
    {
        var record = item.Record;
        // Every error, queue and progress field left from earlier reports is cleared, so the card
        // shows only the result.
        record.State = "completed";
        record.Error = null;
        record.ErrorStatusCode = null;
        record.ErrorResponseBody = null;
        record.QueuePosition = null;
        record.ProviderProgress = null;
        // For example, an elapsed time of 83.46 seconds gives "83.5s".
        record.DurationText = $"{elapsed.TotalSeconds:0.0}s";
        record.ElapsedSeconds = elapsed.TotalSeconds;
        record.Endpoint = outcome.Endpoint;
        record.RemoteUrl = outcome.RemoteUrl;
        record.LocalPath = outcome.LocalPath;
        record.CompletedAt = DateTimeOffset.UtcNow;
        // A missing Suno id or request id in the outcome keeps the value the record already had.
        if (outcome.SunoAudioId is { } sunoId) record.SunoAudioId = sunoId;
        if (!string.IsNullOrEmpty(outcome.Submission.RequestId)) record.RequestId = outcome.Submission.RequestId;
        // When the provider reports an actual cost, it replaces the estimate in USD; otherwise the
        // estimate and its currency stay.
        if (outcome.ActualCostUSD is { } cost)
        {
            record.EstimatedCost = cost;
            record.Currency = "USD";
        }
        item.RefreshFromRecord(reloadPreview: true);
        // The preview refresh is started but not awaited.
        _ = RefreshMediaPreviewAsync(item);
    }

    /// <summary>
    /// One video job: the references are prepared and uploaded, the request is kept for recovery,
    /// and the provider's result fills the card when the job returns.
    /// </summary>
    private async Task<Action> GenerateVideoJobAsync(GenerationRecord record, GalleryItemViewModel item, IProviderGenerationRouter router, AIProvider provider,
        VideoGenerationOptions options, FaceGridSnapshot? faceGrid, CancellationToken ct)
    {
        // The references are prepared first because the request is built from the prepared
        // options, not from the raw ones.
        var prepared = await PrepareVideoReferencesAsync(options, faceGrid, provider, router, ct);
        var request = ProviderRequestFactory.CreateVideo(provider, prepared);
        // The request, its recovery context and the started flag are all stored and saved before
        // the router is called, so the submission is on disk while the provider call is still
        // running.
        StoreRequest(record, request);
        record.RecoveryContextJson = System.Text.Json.JsonSerializer.Serialize(prepared, GenerationJsonOptions);
        record.SubmissionStarted = true;
        await SaveNowAsync(ct);
        // Progress reports from the router go through PersistGenerationProgressAsync for this
        // card.
        var outcome = await router.GenerateVideoAsync(provider, prepared, progress => PersistGenerationProgressAsync(item, progress), ct);
        // A draft is remembered only in the preview runtime and only for a draft request.
        if (PreviewRuntime.IsEnabled && PreviewSeedanceDraftStore.IsDraftRequest(request))
            await RememberPreviewSeedanceDraftAsync(provider, outcome, ct);
        // The result is returned as an action for the caller to run. Elapsed time is measured when
        // the action runs and counted from record.CreatedAt, so it includes preparation and
        // queueing.
        return () =>
        {
            ApplyCompletedMediaOutcome(item, outcome, DateTimeOffset.UtcNow - record.CreatedAt);
            // These two fields are set after ApplyCompletedMediaOutcome, from the same outcome's
            // LocalPath.
            record.OutputOrigin = GenerationOutputOrigin.Generated;
            record.OutputFilePath = outcome.LocalPath;
        };
    }
}
