/*
 * Collects the reference images, videos and frames that the current mode and panels expose, and
 * labels each with its role or token, in the order the prompt enhancer receives them. That same
 * list feeds two things: a fingerprint string of the task, and the improve or translate request.
 * The fingerprint is taken before the request and compared afterwards, so a result can be
 * discarded if the task changed meanwhile. The file also holds the expanded prompt editor state,
 * recent prompt history and save helpers tied to the UI thread. Prompt edits trigger a debounced
 * cost re-estimate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns an empty list unless image or video mode is active. Exactly one branch chooses the
    /// inputs, so panels that could both be visible never add items twice.
    /// </summary>
    private List<(string Label, GalleryItemViewModel Item)> PromptVisualSources()
    {
        List<(string Label, GalleryItemViewModel Item)> inputs = [];
        if (IsImageMode)
        {
            // Image mode sends at most ImageReferenceLimit references, labelled from 1 in gallery
            // order.
            inputs.AddRange(ReferenceImages.Take(ImageReferenceLimit).Select((x, i) => ($"Reference image {i + 1} (ordered input)", x)));
            return inputs;
        }
        if (!IsVideoMode) return inputs;
        if (ShowsKling4Inputs && SelectedVideoModelId is { } kling4Model)
        {
            // Flash models get a draft recomputed for the current provider through FlashInputs;
            // other Kling 4 models use the stored draft as it is.
            var draft = Kling4Contract.IsFlash(kling4Model) ? _kling4.FlashInputs(kling4Model, CurrentProvider) : _kling4;
            var standard = Kling4Contract.StandardMode(kling4Model);
            // For a Pro frame model with first, two middle and last assets this yields
            // @first_frame, @keyframe_1, @keyframe_2, @last_frame. Std drops the middle keyframes.
            // The common modes list images, then videos, then element views and each element
            // video. Any other mode yields nothing.
            IEnumerable<(string Label, Kling4Asset Asset)> assets = (standard is VideoModelId.Kling4Pro or VideoModelId.Kling4Std)
                ? (draft.First is null ? System.Array.Empty<(string, Kling4Asset)>() : [("@first_frame", draft.First)])
                    .Concat((standard == VideoModelId.Kling4Pro ? draft.Middle : System.Array.Empty<Kling4Asset>()).Select((a, i) => ($"@keyframe_{i + 1}", a)))
                    .Concat(draft.Last is null ? [] : [("@last_frame", draft.Last)])
                : (standard is VideoModelId.Kling4CommonPro or VideoModelId.Kling4CommonStd
                    ? draft.Images.Select((a, i) => ($"@Image{i + 1}", a))
                        .Concat(draft.Videos.Select((a, i) => ($"@Video{i + 1}", a)))
                        .Concat(draft.Elements.SelectMany((e, i) => e.Images.Select(a => ($"@Element{i + 1} · view", a)).Concat(e.Video is null ? [] : [($"@Element{i + 1} · video", e.Video)])))
                    : []);
            // Each draft asset is wrapped in a new gallery item with a fresh id and a "completed"
            // state. That lets it pass through the same LocalPath and media type reads as real
            // gallery items.
            foreach (var (label, asset) in assets) inputs.Add((label, new GalleryItemViewModel(new GenerationRecord
            {
                Id = Guid.NewGuid().ToString(), MediaType = asset.Kind, LocalPath = asset.Path, State = "completed", SourceSelection = asset.Selection
            }, null)));
            return inputs;
        }
        if (ShowsSeedanceEditPanel)
        {
            // The reference token is added to the label only when the source video is indexed.
            AppendOne(IndexedSourceVideo ? $"Source video, {SourceVideoReferenceToken}" : "Source video", SourceVideoItem);
            inputs.AddRange(ReferenceImageTokenRows.Select(x => (x.Token, x.Asset)));
            inputs.AddRange(ReferenceVideoTokenRows.Select(x => (x.Token, x.Asset)));
        }
        else if (UsesSourceVideo || ShowsKlingLipSyncPanel)
        {
            // With the motion panel, the source video serves as the motion reference and the start
            // frame item as the character appearance.
            AppendOne(ShowsKlingMotionPanel
                ? "Motion reference video"
                : "Source video to edit; preserve unrequested content", SourceVideoItem);
            if (ShowsKlingMotionPanel)
                AppendOne("Character appearance reference", VideoStartFrameItem);
            else if (ShowsVideoEditPanel)
            {
                inputs.AddRange(ReferenceImageTokenRows.Select(x => (x.Token, x.Asset)));
                // Only image elements are included here; video elements are left out in the edit
                // panel.
                inputs.AddRange(ElementTokenRows.Where(x => x.Asset.IsImage).Select(x => (x.Token, x.Asset)));
            }
        }
        else if (ShowsAvatarAudioPanel) AppendOne("Avatar appearance", VideoStartFrameItem);
        else
        {
            if (ShowsVideoFramesPanel || ShowsGeminiSourceImagePanel || ShowsKlingElementsPanel)
            {
                // A frame whose slot is empty is skipped, so either label may be missing.
                AppendOne("Start frame: initial state", VideoStartFrameItem);
                AppendOne("End frame: required final state", VideoEndFrameItem);
            }
            if (ShowsKlingElementsPanel)
            {
                inputs.AddRange(ElementTokenRows.Select(x => (x.Token, x.Asset)));
                inputs.AddRange(ReferenceImageTokenRows.Select(x => (x.Token, x.Asset)));
            }
            else if (ShowsGeminiReferencePanel)
            {
                // Each row's label gets the token plus "Reference audio" or "Reference image",
                // chosen by a case-insensitive check of the record's media type.
                inputs.AddRange(ReferenceImageTokenRows.Select(x => (
                    x.Token + " · " +
                    (x.Asset.Record.MediaType.Equals("audio", StringComparison.OrdinalIgnoreCase)
                        ? "Reference audio"
                        : "Reference image"),
                    x.Asset)));
                // Reference videos are left out in Veo references mode.
                if (!VeoReferencesMode) inputs.AddRange(ReferenceVideoTokenRows.Select(x => (x.Token, x.Asset)));
            }
        }
        return inputs;

        // Adds the item only when one is set, so optional slots never put null entries in the
        // list.
        void AppendOne(string label, GalleryItemViewModel? item)
        {
            if (item is not null)
                inputs.Add((label, item));
        }
    }

    /// <summary>
    /// Builds the fingerprint compared after an enhance request. Each source becomes
    /// label:fullpath:length:ticks, with zeros for a missing file. Overwriting a reference at the
    /// same path with a different size or write time therefore changes the result. The Seedance
    /// edit panel also appends its audio paths.
    /// </summary>
    private string PromptContext() =>
        PromptTaskDescription() + "\nEnhancer guide: " + PromptEnhancerSystemPrompt + "\n" + string.Join("\n", PromptVisualSources().Select(x =>
        {
            var file = x.Item2.Record.LocalPath is { } path ? new FileInfo(path) : null;
            return $"{x.Label}:{file?.FullName}:{((file?.Exists == true) ? file.Length : 0L)}:{((file?.Exists == true) ? file.LastWriteTimeUtc.Ticks : 0L)}";
        })) + (ShowsSeedanceEditPanel ? "\n" + string.Join("\n", VideoReferenceAudios.Append(SourceAudioItem).Where(x => x is not null).Select(x => x!.Record.LocalPath)) : "");

    private async Task EnhancePromptAsync(bool translate)
    {
        // Returns early when a request is already running or the prompt is blank.
        if (IsImprovingPrompt || string.IsNullOrWhiteSpace(Prompt)) return;
        if (!IsProviderExecutionLicensed)
        {
            ActivityText = Localized("Activate your TalnoVel license first.", "Сначала активируйте лицензию TalnoVel.");
            return;
        }
        if (_promptEnhancementService is null || !IsFalConfigured)
        {
            ActivityText = Localized("Add a fal.ai key in Settings to use Improve or Translate.", "Добавьте ключ fal.ai в настройках для Improve и Translate.");
            return;
        }
        // Prompt, mode, fingerprint, guide, session and sources are captured before any await, so
        // later user edits do not change this request, and the result can be checked against the
        // state at start.
        var original = Prompt;
        var mode = Mode;
        var fingerprint = PromptContext();
        var guide = PromptEnhancerSystemPrompt;
        var session = _promptEnhancementService.CaptureSession();
        // Video sources are marked as sampled stills, so the model does not assume motion, timing
        // or audio were analyzed.
        var visualItems = PromptVisualSources().Select(x => (Label: x.Label + (x.Item.IsVideo ? ". Sampled still; motion, timing and audio have NOT been analyzed" : ""), x.Item.Record.LocalPath, x.Item.IsImage)).ToList();
        var requestContext = PromptTaskDescription() + "\nReference roles (ordered):\n" + string.Join("\n", visualItems.Select(x => x.Label));
        IsImprovingPrompt = true;
        try
        {
            var cancellationToken = _productServicesCancellation.Token;
            cancellationToken.ThrowIfCancellationRequested();
            List<PromptVisualInput> images = [];
            var omitted = 0;
            if (!translate)
            {
                foreach (var item in visualItems.Select((x, i) => (x, i)))
                {
                    // At most 12 visuals are sent. With 14 sources and all paths present, indices
                    // 12 and 13 are counted as omitted, as is any source without a path.
                    if (item.i >= 12 || item.x.LocalPath is not { } path) { omitted++; continue; }
                    try
                    {
                        // Images go through the image preparer with a cache folder under managed
                        // media; videos are turned into a data URI by the video preparer.
                        images.Add(new(item.x.Label, item.x.IsImage
                            ? await PromptVisualPreparer.ImageDataUriAsync(path, cancellationToken, Path.Combine(_managedMediaPath, "PreparedPrompts"))
                            : await PromptVisualPreparer.VideoDataUriAsync(path, null, cancellationToken)));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or COMException) { omitted++; }
                }
                // If there were sources but none could be read, this throws; the catch below shows
                // the message in the activity text.
                if (visualItems.Count > 0 && images.Count == 0) throw new InvalidOperationException("Could not read selected references. Re-add them and try again.");
            }
            ActivityText = Localized(translate ? "Translating…" : "Improving with GPT-6 Luna…", translate ? "Переводим…" : "Улучшаем с GPT-6 Luna…");
            // Translation skips visuals entirely, so for it omitted stays 0.
            requestContext += $"\nUnanalyzed visual count: {omitted}. Audio metadata is not audio analysis.";
            var result = await session.ExecuteAsync(original, requestContext, mode, images, translate, cancellationToken, guide);
            if (translate)
            {
                // A translation replaces the prompt only when prompt, mode and fingerprint all
                // still match the captured values; otherwise the user's text is kept.
                if (Prompt == original && Mode == mode && PromptContext() == fingerprint) Prompt = result.Prompt;
                else ActivityText = Localized("The task changed. Original text was kept.", "Задача изменилась. Исходный текст сохранён.");
            }
            else
            {
                // An improvement does not overwrite the prompt. It stores the original, mode and
                // fingerprint and opens a review that the user accepts or rejects.
                _originalImprovementPrompt = original;
                _promptReviewMode = mode;
                _improvementFingerprint = fingerprint;
                ImprovedPrompt = result.Prompt;
                // The reported cost is used when present; otherwise it is estimated from the
                // prompt and fingerprint text, the mode policy and the image count.
                var cost = result.ActualCost ?? PromptEnhancementService.Estimate(original + fingerprint, PromptEnhancementService.Policy(mode), images.Count);
                // Four decimals, for example 0.0123 becomes "US$0.0123", with an "Est. " prefix
                // when estimated.
                PromptReviewCostText = $"{(result.ActualCost is null ? "Est. " : "")}US${cost:F4}";
                PromptReviewContextText = "GPT-6 Luna · " + (images.Count == 0 ? Localized("Text only", "Только текст") : Localized($"{images.Count} images / video stills", $"Изображений / кадров: {images.Count}"));
                PromptReviewWarning = omitted == 0 ? "" : Localized($"{omitted} visual references were not analyzed.", $"Не проанализировано референсов: {omitted}.");
                IsPromptReviewOpen = true;
            }
        }
        catch (Exception ex)
        {
            ActivityText = ex.Message;
        }
        finally
        {
            // Always cleared, so a failed or cancelled request never leaves the guard set.
            IsImprovingPrompt = false;
        }
    }
    public bool IsPromptEditorExpanded
    {
        get => _isPromptEditorExpanded;
        set
        {
            // The height and hint notifications are raised only when the value actually changes.
            if (!SetProperty(ref _isPromptEditorExpanded, value)) return;
            RaisePropertyChanged(nameof(PromptEditorHeight));
            RaisePropertyChanged(nameof(PromptExpandHint));
        }
    }

    public string RecentPromptsLabel => Localized("History", "История");

    /// <summary>
    /// Gallery records are filtered to generated (non-input) ones of the current mode that have a
    /// prompt, and sorted newest first. DistinctBy keeps the first match, so only the newest record
    /// per trimmed, case-sensitive prompt remains, up to 20.
    /// </summary>
    public IReadOnlyList<GenerationRecord> RecentGenerationPrompts() => GalleryItems
        .Select(item => item.Record)
        .Where(record => !record.IsInputAsset && record.MediaType.Equals(Mode, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(record.Prompt))
        .OrderByDescending(record => record.CreatedAt)
        .DistinctBy(record => record.Prompt.Trim(), StringComparer.Ordinal)
        .Take(20)
        .ToArray();

    public string ExpandedPromptTitle => Localized(IsAudioMode ? "Text editor" : "Prompt editor", IsAudioMode ? "Редактор текста" : "Редактор промпта");
    public string PromptExpandHint => IsPromptEditorExpanded
        ? Localized("Return to the main window", "Вернуться в основное окно")
        : Localized("Open the large editor", "Открыть большой редактор");

    /// <summary>
    /// Both commands are created on first access and reused after that.
    /// </summary>
    public System.Windows.Input.ICommand ToggleExpandedPromptCommand => _toggleExpandedPromptCommand ??= new RelayCommand(() => IsPromptEditorExpanded = !IsPromptEditorExpanded);
    public System.Windows.Input.ICommand CloseExpandedPromptCommand => _closeExpandedPromptCommand ??= new RelayCommand(() => IsPromptEditorExpanded = false);

    /// <summary>
    /// Re-raises the localized label properties so bindings re-read them after the text language
    /// changes.
    /// </summary>
    internal void RefreshPromptEditorLabels()
    {
        RaisePropertyChanged(nameof(RecentPromptsLabel));
        RaisePropertyChanged(nameof(ExpandedPromptTitle));
        RaisePropertyChanged(nameof(PromptExpandHint));
    }

    /// <summary>
    /// Only IO and access errors are turned into an activity message; any other exception reaches
    /// the caller.
    /// </summary>
    internal async Task FlushPromptDraftAsync()
    {
        try { await SaveNowAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ActivityText = "Could not save local state: " + ex.Message; }
    }

    private Task SaveCapturedSnapshotAsync(AppStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Throws when called off the UI thread, so snapshots are always enqueued in UI order.
        Dispatcher.UIThread.VerifyAccess();
        return _capturedStateSaves.Enqueue(snapshot, cancellationToken);
    }

    private async Task SaveNowFromWorkerAsync(CancellationToken cancellationToken)
    {
        Task? save = null;
        // The save is started on the UI thread and awaited outside the dispatcher. save is
        // assigned inside the invoked delegate before InvokeAsync completes, and
        // ConfigureAwait(false) lets the worker resume off the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => save = SaveNowAsync(cancellationToken));
        await save!.ConfigureAwait(false);
    }

    /// <summary>
    /// Audio is priced by its text, and GPT Image 2.6 premium through Kie by its prompt; other
    /// models skip the re-estimate after edits (they are priced again only when the prompt turns
    /// blank or stops being blank, since a request may need one).
    /// </summary>
    private bool PriceDependsOnPrompt => IsAudioMode || ShowsKieGptImagePrice
        && ImageModelCatalog.FindByDisplayName(SelectedModel) is { } image && GptImage26.IsGptImage26Premium(image.Id);

    /// <summary>
    /// Each call cancels the previous pending estimate, so only the last edit within the pause
    /// triggers a refresh. The provider and model are captured for the check after the delay.
    /// </summary>
    private void QueuePromptCostEstimate()
    {
        CancelPromptCostEstimate();
        Interlocked.Increment(ref _estimateRevision);
        var debounce = _promptCostDebounce = new();
        var provider = CurrentProvider;
        var model = SelectedModel;
        _ = RefreshPromptCostAfterPauseAsync(provider, model, debounce.Token);
    }

    private async Task RefreshPromptCostAfterPauseAsync(AIProvider provider, string model, CancellationToken token)
    {
        try
        {
            await Task.Delay(250, token);
            // The refresh is skipped if the workspace is closing, the price no longer depends on
            // the prompt, or the provider or model changed during the delay.
            if (_workspaceShutdown || !PriceDependsOnPrompt || CurrentProvider != provider || SelectedModel != model) return;
            await RefreshCostEstimateAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private void CancelPromptCostEstimate()
    {
        // The source is cancelled before it is disposed, so a pending delay stops instead of
        // running on.
        _promptCostDebounce?.Cancel();
        _promptCostDebounce?.Dispose();
        _promptCostDebounce = null;
    }

    /// <summary>
    /// True only for the three Kling edit models; null gives false.
    /// </summary>
    private static bool IsKlingEdit(VideoModelId? model) => model is VideoModelId.KlingO3Edit or VideoModelId.KlingO3ProEdit or VideoModelId.KlingO1Edit;
}
