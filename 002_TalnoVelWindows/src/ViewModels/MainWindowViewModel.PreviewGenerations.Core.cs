/*
 * Handles preview-build Seedance 2.5 drafts: a low-resolution result is remembered, and can later
 * be completed at 1080p and recorded in the gallery. A draft is saved after a Fal generation,
 * using the draft id from the queue result and a hash of the provider key. Completion runs under a
 * per-draft lock. The store records that a completion has started, and records its submission as
 * soon as a request id appears, so an interrupted completion is recovered instead of submitted
 * again. The final outcome is then written to the draft and shown as a gallery item. The same
 * partial maps "provider:requestId" keys to gallery record ids and builds the preview price
 * breakdown and comparison text.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public bool ShowsPreviewSeedanceDraft => PreviewRuntime.IsEnabled && UsesSeedance25Settings
        && CurrentProvider is AIProvider.Kie or AIProvider.Fal;

    public bool PreviewSeedanceDraftEnabled
    {
        get => _previewSeedanceDraftEnabled;
        set
        {
            // Turning drafts on forces Resolution to "480p". The cost estimate is refreshed on
            // every assignment, including when the value did not change.
            if (SetProperty(ref _previewSeedanceDraftEnabled, value) && value)
                Resolution = "480p";
            RefreshCostEstimateAsync();
        }
    }

    public IReadOnlyList<PreviewSeedanceDraft> ReadPreviewSeedanceDrafts()
        => PreviewSeedanceDraftStore.Current.Read();

    /// <summary>Completes the selected 480p draft at 1080p; offered for a draft not yet completed.</summary>
    public System.Windows.Input.ICommand CompletePreviewSeedanceDraftCommand => _completePreviewSeedanceDraftCommand ??=
        new RelayCommand<GalleryItemViewModel>(item => _ = CompletePreviewSeedanceDraftAsync(item!), item => PreviewSeedanceDraftOf(item) is not null);
    private System.Windows.Input.ICommand? _completePreviewSeedanceDraftCommand;

    /// <summary>
    /// Matches on provider name and request id, and only accepts drafts with no FinalPath. This
    /// makes the completion command unavailable once a draft is finished.
    /// </summary>
    private PreviewSeedanceDraft? PreviewSeedanceDraftOf(GalleryItemViewModel? item) =>
        item is null || !PreviewRuntime.IsEnabled ? null
            : ReadPreviewSeedanceDrafts().FirstOrDefault(draft => draft.Provider.ToString() == item.Record.Provider && draft.Id == item.Record.RequestId && draft.FinalPath is null);

    /// <summary>
    /// A finished draft is kept with the draft id its result carries, so it can be completed
    /// later by the same account.
    /// </summary>
    private async Task RememberPreviewSeedanceDraftAsync(AIProvider provider, MediaGenerationOutcome outcome, CancellationToken cancellationToken)
    {
        // The draft id is taken from the provider's queue result instead of the local outcome. It
        // is stored with the account hash so completion can be tied to the same key.
        var result = await _falClient.GetQueueResultAsync(outcome.Submission.ResponseUrl, cancellationToken);
        PreviewSeedanceDraftStore.Current.Save(new PreviewSeedanceDraft(outcome.Submission.RequestId, provider,
            PreviewSeedanceDraftStore.AccountHash(_secretStore.Read(SecretKeys.ForProvider(provider)) ?? ""), DateTimeOffset.UtcNow,
            PreviewSeedanceDraftStore.ExtractDraftId(result), outcome.LocalPath));
    }

    /// <summary>
    /// Submits the draft's completion once (a started completion is recovered rather than paid
    /// for again), then records the final video against the draft's request.
    /// </summary>
    private async Task CompletePreviewSeedanceDraftAsync(GalleryItemViewModel item)
    {
        if (PreviewSeedanceDraftOf(item) is not { } draft) return;
        if (!CanGenerate)
        {
            ActivityText = Localized("Activate your TalnoVel license first.", "Сначала активируйте лицензию TalnoVel.");
            return;
        }
        var completion = PreviewSeedanceDraftStore.CompletionLock(draft);
        // A zero timeout makes a second click on a draft already completing return at once instead
        // of waiting.
        if (!await completion.WaitAsync(0)) return;
        try
        {
            var store = PreviewSeedanceDraftStore.Current;
            var request = PreviewSeedanceDraftStore.FinalRequest(draft);
            var router = RequireProviderRouter(draft.Provider).CaptureSession(draft.Provider);
            ActivityText = Localized("Completing the draft at 1080p…", "Завершаем черновик в 1080p…");
            MediaGenerationOutcome outcome;
            // The start was recorded but no task id ever arrived. Submitting again could charge
            // twice, so the user is sent to check the provider's history instead.
            if (draft.CompletionStarted && draft.Completion is null)
                throw new InvalidOperationException(Localized("The last completion has no confirmed task ID. Check the provider's history before paying for another.",
                    "У прошлого завершения нет подтверждённого ID задачи. Проверьте историю провайдера, прежде чем платить снова."));
            if (draft.Completion is { } started)
                outcome = await router.RecoverAsync(draft.Provider, request, started, null, _productServicesCancellation.Token);
            else
            {
                // CompletionStarted is saved before submitting so that a crash between submission
                // and the first progress callback is still noticed on the next attempt.
                store.Save(draft = draft with { CompletionStarted = true });
                outcome = await router.GenerateRequestAsync(draft.Provider, request, progress =>
                {
                    // The submission is saved once, on the first progress report that carries a
                    // request id. That is what RecoverAsync needs on a later attempt.
                    if (draft.Completion is null && !string.IsNullOrEmpty(progress.Submission.RequestId))
                        store.Save(draft = draft with { Completion = progress.Submission });
                    return Task.CompletedTask;
                }, _productServicesCancellation.Token);
            }
            // Cost, remote URL and endpoint are kept on the draft, and the non-null FinalPath
            // removes it from PreviewSeedanceDraftOf.
            store.Save(draft = draft with
            {
                Completion = outcome.Submission, FinalPath = outcome.LocalPath, FinalCostUSD = outcome.ActualCostUSD,
                FinalRemoteURL = outcome.RemoteUrl, FinalEndpoint = outcome.Endpoint
            });
            await RecordPreviewSeedanceFinalAsync(draft, outcome);
            ActivityText = Localized("Final version added to the gallery", "Финальная версия добавлена в галерею");
        }
        catch (Exception exception) when (exception is ProviderApiException or HttpRequestException or InvalidOperationException or IOException)
        {
            ActivityText = exception.Message;
        }
        finally { completion.Release(); }
    }

    private async Task RecordPreviewSeedanceFinalAsync(PreviewSeedanceDraft draft, MediaGenerationOutcome outcome)
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var provider = draft.Provider.ToString();
            // The original draft's gallery item supplies the generation id and the metadata copied
            // into the final record.
            var original = GalleryItems.FirstOrDefault(item => item.Record.Provider == provider && item.Record.RequestId == draft.Id);
            var generationId = original?.Id ?? _previewBridge.RequestRecordIds.GetValueOrDefault(provider + ":" + draft.Id);
            // If a gallery item already exists for the final request id, for example after a
            // recovery, it is reused instead of inserting a duplicate.
            var item = GalleryItems.FirstOrDefault(item => item.Record.Provider == provider && item.Record.RequestId == outcome.Submission.RequestId);
            if (item is null)
            {
                // Fields not found on the original fall back to fixed values, such as "Seedance
                // 2.5" for the model and an empty prompt.
                var record = new GenerationRecord
                {
                    Provider = provider,
                    MediaType = "video",
                    Model = original?.Record.Model ?? "Seedance 2.5",
                    Prompt = original?.Record.Prompt ?? "",
                    CompiledPrompt = original?.Record.CompiledPrompt,
                    CreatedAt = DateTimeOffset.UtcNow,
                    Resolution = "1080p",
                    OutputFormat = "MP4",
                    AspectRatio = original?.Record.AspectRatio ?? "",
                    VideoDurationSeconds = original?.Record.VideoDurationSeconds,
                    NativeAudio = original?.Record.NativeAudio ?? false,
                    SubmissionStarted = true,
                    EstimatedCost = outcome.ActualCostUSD,
                    TaskTotalCost = outcome.ActualCostUSD,
                    Currency = "USD"
                };
                item = CreateGalleryItemViewModel(record);
                GalleryItems.Insert(0, item);
                // Tagging links the 1080p item to the draft's generation only when an id was
                // found, either on the item or in the bridge map.
                if (generationId is not null) TagPreviewGeneration(record, generationId);
            }
            ApplyCompletedMediaOutcome(item, outcome, TimeSpan.FromSeconds(item.Record.ElapsedSeconds ?? 0));
            PreviewCostPolicy.ApplyFinalCost(item.Record, outcome.ActualCostUSD);
            item.RefreshFromRecord(reloadPreview: true);
            // The final request id is mapped to the item so later lookups by request resolve to
            // it.
            _previewBridge.RequestRecordIds[provider + ":" + outcome.Submission.RequestId] = item.Id;
            SavePreviewBridge();
            RefreshGalleryFilter();
            RaiseExpenseProperties();
            RaiseActiveJobsProperties();
            if (PreviewProjectMatches(item.Id))
                SelectGalleryItem(item, updateInputs: false);
        });
        await SaveNowAsync();
        // The balance is refreshed only when the draft's provider is the one currently selected.
        if (CurrentProvider == draft.Provider) await RefreshBalanceAsync(true);
    }

    private void RememberPreviewAcceptedRequest(GenerationRecord record)
    {
        if (!PreviewRuntime.IsEnabled || string.IsNullOrWhiteSpace(record.RequestId)) return;
        var key = record.Provider + ":" + record.RequestId;
        // Saving is skipped when the key already maps to this record, which avoids rewriting the
        // bridge on repeated calls.
        if (_previewBridge.RequestRecordIds.GetValueOrDefault(key) == record.Id) return;
        _previewBridge.RequestRecordIds[key] = record.Id;
        SavePreviewBridge();
    }

    public string PreviewPriceBreakdown => _previewPriceBreakdown;
    public string PreviewPriceComparison => _previewPriceComparison;

    private void UpdatePreviewPricingDetails(VideoGenerationOptions? options, double inputDuration, GenerationCostEstimate? estimate)
    {
        _previewPriceBreakdown = PreviewRuntime.IsEnabled && options is not null
            ? PreviewPriceDetails.Breakdown(options, inputDuration, estimate, IsRussianLanguage) : "";
        // The comparison is left empty for draft requests, and also when Compare returns null.
        _previewPriceComparison = PreviewRuntime.IsEnabled && options is not null && options.RequestOptions?.SeedanceDraft != true
            ? PreviewPriceDetails.Compare(options, inputDuration, IsRussianLanguage) ?? "" : "";
        RaisePropertyChanged(nameof(PreviewPriceBreakdown));
        RaisePropertyChanged(nameof(PreviewPriceComparison));
    }
}
