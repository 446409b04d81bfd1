using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

#if WINDOWS
using Windows.System;
#endif

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private void CommitBridgeFrameDelivery(
        BridgeCommand command,
        (AIProvider Provider, VideoModelId Model) snapshot,
        (VideoModelId Model, string Slot)? kling4Target,
        string contentHash,
        string archived,
        PreparedImageInput preview)
    {
        SelectedProvider = ProviderModelCatalog.Get(snapshot.Provider).DisplayName;
        Mode = command.Action.Equals("generate-image", StringComparison.OrdinalIgnoreCase) ? "Image" : "Video";
        if (IsVideoMode)
            SelectedModel = VideoModelCatalog.Get(kling4Target?.Model ?? snapshot.Model).DisplayName;

        var item = GalleryItems.FirstOrDefault(x => x.Record.IsInputAsset && x.Record.ImportedContentSha256 == contentHash && x.HasLocalFile)
            ?? AddImportedImage(archived, command.SourceApplication + " frame", false, preview.Path);
        item.Record.ImportedSourcePath = command.SourcePath;
        item.Record.ImportedContentSha256 = contentHash;

        if (!_bridgeFrames.Any(frame => frame.Hash == contentHash))
        {
            _bridgeFrames.Add(new BridgeFrame(contentHash, item, new Kling4Asset(archived, "image", 0, preview.Width, preview.Height, new FileInfo(archived).Length, null)));
            if (_bridgeFrames.Count > 16) _bridgeFrames.RemoveAt(0);
        }

        var currentBank = CurrentBridgeFrameBank();
        if (currentBank is { } previousBank)
            _bridgeFrames.First(f => f.Hash == contentHash).Delivered.Remove(previousBank);
        ProjectBridgeFrames();

        ActivityText = currentBank is { } targetBank && _bridgeFrames.Any(f => f.Hash == contentHash && f.Delivered.Contains(targetBank))
            ? Localized("Bifrost frame is ready.", "Кадр из Bifrost добавлен.")
            : Localized("Frame saved in Recent. Choose a compatible input with a free slot.", "Кадр сохранён в Recent. Выберите совместимый режим со свободным местом.");
    }

    private static bool IsBridgeFrameItem(BridgeFrame frame, GalleryItemViewModel? item)
    {
        return item?.Id == frame.Item.Id || item?.Record.ImportedContentSha256 == frame.Hash;
    }

    private static bool IsBridgeFrameAsset(BridgeFrame frame, Kling4Asset asset)
    {
        return asset.Path == frame.Asset.Path;
    }

    private static void AddInput(List<(string Role, GalleryItemViewModel Item)> inputs, string role, GalleryItemViewModel? item)
    {
        if (item != null)
            inputs.Add((role, item));
    }

    private (string Role, GalleryItemViewModel Item) ReferenceInputFor(ReferenceTokenRow row)
    {
        return (VeoReferencesMode ? "Veo reference image " + (ReferenceImageTokenRows.IndexOf(row) + 1) : row.Token, row.Asset);
    }

    private GalleryItemViewModel CreatePendingImageJob(GenerationRecord prototype, bool separateJobs, ImageGenerationOptions options, int jobCount)
    {
        var record = CopyGenerationRecord(prototype);
        record.ImageCount = separateJobs ? 1 : options.ImageCount;
        record.EstimatedCost = prototype.EstimatedCost / (double)jobCount;
        return AddPendingGeneration(record);
    }

    private async Task<Action> SubmitImageJobAsync(
        ImageModelDefinition definition,
        IProviderGenerationRouter router,
        AIProvider provider,
        string[] paths,
        ImageGenerationOptions childOptions,
        GalleryItemViewModel item,
        CancellationToken ct)
    {
        var references = new List<string>();
        foreach (var path in paths)
        {
            if (definition.Id == ImageModelId.Topaz)
            {
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension is not (".png" or ".jpg" or ".jpeg" or ".webp"))
                    throw new ArgumentException("Topaz requires JPEG, PNG or WebP source images.");
                references.Add(await router.UploadFileAsync(provider, path, ct));
                continue;
            }

            var prepared = definition.Id == ImageModelId.Layerize
                ? await WindowsImageInputPreparer.PrepareLayerizeAsync(path, PreparedImagesDirectory, ct)
                : await WindowsImageInputPreparer.PrepareReferenceAsync(path, PreparedImagesDirectory, ct);
            references.Add(provider == AIProvider.Kie
                ? await router.UploadFileAsync(provider, prepared.Path, ct)
                : await ImageReferenceEncoder.EncodeFileAsDataUriAsync(prepared.Path, ct));
        }

        // The mask goes the way the references go: uploaded to KIE.ai, inline for fal.ai.
        var mask = childOptions.MaskDataUri is { } maskPath && File.Exists(maskPath)
            ? provider == AIProvider.Kie ? await router.UploadFileAsync(provider, maskPath, ct) : await ImageReferenceEncoder.EncodeFileAsDataUriAsync(maskPath, ct)
            : childOptions.MaskDataUri;
        childOptions = childOptions with { ReferenceDataUris = references, MaskDataUri = mask };
        var request = ProviderRequestFactory.CreateImage(provider, childOptions);
        StoreRequest(item.Record, request);
        item.Record.GenerationOptionsJson = JsonSerializer.Serialize(childOptions, GenerationJsonOptions);
        item.Record.SubmissionStarted = true;
        await SaveNowAsync(ct);

        var outcome = await router.GenerateImageRequestAsync(provider, request, childOptions.ImageCount, p => PersistGenerationProgressAsync(item, p), ct);
        return () => ApplyCompletedOutcome(item, outcome, DateTimeOffset.UtcNow - item.Record.CreatedAt);
    }

    private static async Task<PreparedAudioInput> ShiftReferenceAudioPitchAsync(PreparedAudioInput input, string pitchDirectory, VideoGenerationOptions options, CancellationToken ct)
    {
        var shiftedPath = await WindowsReferenceAudioPitch.PrepareAsync(input.Path, pitchDirectory, false, options.ReferenceAudioPitchCents, ct);
        var metadata = await WindowsInputMetadataReader.AudioAsync(shiftedPath, ct);
        return new PreparedAudioInput(shiftedPath, metadata ?? throw new InvalidOperationException("Could not read shifted audio."));
    }

    private async Task<string> EnsureProviderSelectionAsync(VideoGenerationOptions options, AIProvider provider, string? path, CancellationToken ct)
    {
        if (path is null) return null!;
        var selection = MediaSelectionPlanner.Normalize(SelectionFor(options, path));
        var duration = selection?.DurationSeconds ?? await WindowsAudioInputPreparer.GetVideoDurationAsync(path, ct);
        if (provider == AIProvider.Fal && options.Model is VideoModelId.KlingO3Element or VideoModelId.Kling26Element or VideoModelId.Kling30Element && duration > 0 && duration < 3.0)
            throw new ArgumentException("Kling Element video must be at least 3 seconds. Use Trim to extend the selection.");
        path = await WindowsMediaSelectionPreparer.PrepareAsync(_mediaTrimService, path, selection, provider, options.Model, true, ct);
        if (provider == AIProvider.Kie && (duration < 3.0 || duration > 8.0 || new FileInfo(path).Length > 209_715_200L))
            throw new ArgumentException("KIE.ai Kling video elements require 3–8 seconds and at most 200 MB. Use Trim.");

        if (provider == AIProvider.Fal)
            path = (await _mediaTrimService.EnsureCompatibleVideoAsync(path, 24.0, 60.0, null, ct)).OutputPath;

        return await PrepareVideoReferenceMediaAsync(path, ct);
    }
}
