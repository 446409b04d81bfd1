/*
 * Fills a video generation options record with measured facts about its media inputs before a
 * request is built. The source video, each reference video, each reference audio and the source
 * audio are read in turn through WindowsInputMetadataReader. Where a selection from SelectionFor
 * normalizes to a span, durations are cut to that span. Depending on model and provider, the
 * aspect ratio may be replaced with one derived from an input image or the source video, and a
 * reference token count may be set. The result is a copy made with `with`, and every read honors
 * the cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// When capturedProvider is passed, the provider checks below use it instead of reading
    /// CurrentProvider.
    /// </summary>
    private async Task<VideoGenerationOptions> PrepareVideoResolvedInputsAsync(
        VideoGenerationOptions options,
        CancellationToken cancellationToken,
        AIProvider? capturedProvider = null)
    {
        // A null result leaves sourceVideoInfo null, so SourceVideoMetadata ends up null and the
        // Seedance aspect step is skipped.
        var sourceVideoInfo = await WindowsInputMetadataReader.VideoAsync(options.SourceVideoUrl, cancellationToken);
        if (sourceVideoInfo is not null)
        {
            var selection = MediaSelectionPlanner.Normalize(SelectionFor(options, options.SourceVideoUrl));
            if (selection is not null)
            {
                // Duration becomes the selected span. ByteCount is kept only when the selection
                // covers the whole source within 1e-6 s; otherwise it is zeroed. Example: 0–10 s
                // of a 10 s file keeps the size, while 2–10 s sets 0.
                sourceVideoInfo = sourceVideoInfo with
                {
                    Metadata = sourceVideoInfo.Metadata with
                    {
                        DurationSeconds = selection.DurationSeconds,
                        ByteCount = selection.StartSeconds <= 1e-6 &&
                                    selection.EndSeconds >= selection.SourceDurationSeconds - 1e-6
                            ? sourceVideoInfo.Metadata.ByteCount
                            : 0
                    }
                };
            }
        }

        var referenceVideoMetadata = new List<VideoMediaReferenceMetadata>();
        // A null list counts as empty. Unreadable entries are skipped, so the output list can be
        // shorter than the input and no longer line up with it by index.
        foreach (var referenceVideoUrl in options.ReferenceVideoUrls ?? Array.Empty<string>())
        {
            var referenceVideoInfo = await WindowsInputMetadataReader.VideoAsync(
                referenceVideoUrl,
                cancellationToken);
            if (referenceVideoInfo is null)
            {
                continue;
            }

            var selection = MediaSelectionPlanner.Normalize(SelectionFor(options, referenceVideoUrl));
            // This uses the same trimming and ByteCount rule as the source video.
            referenceVideoMetadata.Add(selection is null
                ? referenceVideoInfo.Metadata
                : referenceVideoInfo.Metadata with
                {
                    DurationSeconds = selection.DurationSeconds,
                    ByteCount = selection.StartSeconds <= 1e-6 &&
                                selection.EndSeconds >= selection.SourceDurationSeconds - 1e-6
                        ? referenceVideoInfo.Metadata.ByteCount
                        : 0
                });
        }

        var referenceAudioMetadata = new List<SeedanceAudioReferenceMetadata>();
        foreach (var referenceAudioUrl in options.ReferenceAudioUrls ?? Array.Empty<string>())
        {
            var referenceAudioInfo = await WindowsInputMetadataReader.AudioAsync(
                referenceAudioUrl,
                cancellationToken);
            if (referenceAudioInfo is null)
            {
                continue;
            }

            // The preflight step receives the raw selection, not the normalized one.
            var preflightedAudio = MediaSelectionPlanner.AudioPreflightMetadata(
                referenceAudioInfo,
                SelectionFor(options, referenceAudioUrl));
            // For Vidu models, the preflight result is replaced by the original audio info with
            // only its duration set to the normalized selection.
            if (ViduQ4Contract.IsVidu(options.Model))
            {
                var audioSelection = MediaSelectionPlanner.Normalize(SelectionFor(options, referenceAudioUrl));
                if (audioSelection is not null)
                {
                    preflightedAudio = referenceAudioInfo with
                    {
                        DurationSeconds = audioSelection.DurationSeconds
                    };
                }
            }

            // This runs after the Vidu step, so the fixed file name, MIME type and byte count win
            // whenever both conditions apply.
            if ((capturedProvider ?? CurrentProvider) == AIProvider.Fal &&
                (VideoGenerationRequestFactory.IsSeedance(options.Model) ||
                 options.Model == VideoModelId.HappyHorse))
            {
                preflightedAudio = preflightedAudio with
                {
                    FileName = "reference.wav",
                    MimeType = "audio/wav",
                    ByteCount = 44
                };
            }
            referenceAudioMetadata.Add(preflightedAudio);
        }

        // Source audio gets only its duration trimmed; its ByteCount is never zeroed, unlike
        // video.
        var sourceAudioInfo = await WindowsInputMetadataReader.AudioAsync(
            options.SourceAudioUrl,
            cancellationToken);
        if (sourceAudioInfo is not null)
        {
            var selection = MediaSelectionPlanner.Normalize(SelectionFor(options, options.SourceAudioUrl));
            if (selection is not null)
            {
                sourceAudioInfo = sourceAudioInfo with
                {
                    DurationSeconds = selection.DurationSeconds
                };
            }
        }

        // The requested ratio is kept unless one of the two model branches below finds usable
        // dimensions.
        var aspectRatio = options.AspectRatio;
        if (options.Model == VideoModelId.GrokImagineImageToVideo)
        {
            // The start image is preferred; the end image is used only when there is no start
            // image.
            var sourceImageUri = options.StartImageDataUri ?? options.EndImageDataUri;
            if (sourceImageUri is not null)
            {
                (uint Width, uint Height) size;
                // If reading the size fails for any reason other than cancellation, the image is
                // prepared into PreparedImagesDirectory and the prepared dimensions are used
                // instead. Failures during preparation propagate.
                try
                {
                    size = await WindowsInputMetadataReader.ImageSizeAsync(sourceImageUri, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(
                        sourceImageUri,
                        PreparedImagesDirectory,
                        cancellationToken);
                    size = ((uint)prepared.Width, (uint)prepared.Height);
                }

                // A zero width or height leaves the requested aspect ratio in place.
                if (size.Width > 0 && size.Height > 0)
                {
                    aspectRatio = VideoEstimateInputContext.ClosestSeedanceAspect(size.Width, size.Height);
                }
            }
        }
        else if (options.Model == VideoModelId.Seedance20Omni)
        {
            // A null RequestOptions counts as not "reference", so the source video's dimensions
            // still set the ratio.
            if (options.RequestOptions?.SeedanceTask != "reference" &&
                sourceVideoInfo is { Width: > 0, Height: > 0 })
            {
                aspectRatio = VideoEstimateInputContext.ClosestSeedanceAspect(
                    sourceVideoInfo.Width,
                    sourceVideoInfo.Height);
            }
        }

        // This stays null unless every Kie/Kling condition below holds and all reference images
        // are square.
        double? referenceTokens = null;
        var captured = capturedProvider ?? CurrentProvider;
        if (captured == AIProvider.Kie &&
            options.Model is VideoModelId.KlingOmniV3 or VideoModelId.KlingImageToVideoV3 &&
            sourceVideoInfo is null &&
            referenceVideoMetadata.Count == 0 &&
            referenceAudioMetadata.Count == 0 &&
            options.Elements is not { Count: > 0 })
        {
            var allSquareReferenceImages = true;
            foreach (var referenceImageUri in options.ReferenceImageDataUris ?? Array.Empty<string>())
            {
                var size = await WindowsInputMetadataReader.ImageSizeAsync(referenceImageUri, cancellationToken);
                // The first zero-width or non-square image stops the scan. This size read has no
                // fallback, so a read failure propagates.
                if (size.Item1 == 0 || size.Item1 != size.Item2)
                {
                    allSquareReferenceImages = false;
                    break;
                }
            }

            if (allSquareReferenceImages)
            {
                // Three square images give 3072. A null image list skips the loop and yields 0
                // rather than null.
                referenceTokens = (options.ReferenceImageDataUris?.Count ?? 0) * 1024.0;
            }
        }

        // Both reference lists are always non-null here, even when empty.
        return options with
        {
            ReferenceTokens = referenceTokens,
            SourceVideoMetadata = sourceVideoInfo?.Metadata,
            ReferenceVideoMetadata = referenceVideoMetadata,
            SourceAudioMetadata = sourceAudioInfo,
            ReferenceAudioMetadata = referenceAudioMetadata,
            AspectRatio = aspectRatio
        };
    }

}
