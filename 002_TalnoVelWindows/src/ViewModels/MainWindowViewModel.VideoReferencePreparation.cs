/*
 * Prepares a video generation request's media before it is submitted. Kling 4 models take their
 * own path, and Vidu 4.0 edit requests are switched to an editing task. Planning context is read
 * and the inputs are validated, then audio files are converted, optionally pitch-shifted, and
 * their metadata is folded back in for a second validation and a final duration. Images, elements
 * and videos are made provider-ready through one shared ProviderInputPreparation, audio is
 * uploaded through the router, and a new options record with the resulting URLs is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Every change goes through `with`, so the caller's options record is left untouched and a new
    /// record is returned.
    /// </summary>
    private async Task<VideoGenerationOptions> PrepareVideoReferencesAsync(
        VideoGenerationOptions options,
        Services.FaceGridSnapshot? faceGrid,
        AIProvider provider,
        Services.IProviderGenerationRouter router,
        CancellationToken cancellationToken)
    {
        // Kling 4 returns here and skips every step below, including the validation and audio
        // preparation.
        if (Kling4Contract.IsKling4(options.Model))
        {
            return await PrepareKling4Async(provider, router, options, cancellationToken);
        }
        if (options.Model == VideoModelId.Vidu40)
        {
            // When there are no request options, or the task is unset, the task counts as
            // "reference".
            var task = options.RequestOptions?.SeedanceTask ?? "reference";
            if (SeedanceTiming.UsesEdit(task, options.SourceVideoUrl is not null, options.Prompt))
            {
                // Missing request options are replaced by a default set before the override.
                // Editing forces automatic duration, and ManualEditDuration carries over, or stays
                // null when there were no options.
                options = options with
                {
                    RequestOptions = (options.RequestOptions ?? new VideoRequestOptions(
                        "reference",
                        false,
                        null,
                        "balanced",
                        "standard",
                        "",
                        true,
                        "cut_off",
                        null,
                        "",
                        "",
                        false,
                        true,
                        false,
                        "high",
                        "extended",
                        null,
                        false,
                        "auto")) with
                    {
                        SeedanceTask = "editing",
                        AutomaticDuration = true,
                        ManualEditDuration = options.RequestOptions?.ManualEditDuration
                    }
                };
            }
        }
        options = await ReadVideoPlanningContextAsync(options, cancellationToken, provider);
        // Kling edits follow the source clip length, rounded up with a floor of 1. A 7.2 s source
        // gives 8, and a 0.4 s source gives 1. A missing or non-positive length leaves Duration as
        // it was.
        if (IsKlingEdit(options.Model) && options.SourceVideoMetadata?.DurationSeconds is double kEditCap && kEditCap > 0)
        {
            options = options with { Duration = Math.Max(1, (int)Math.Ceiling(kEditCap)) };
        }
        // This first validation runs before any audio is converted or uploaded, so bad input fails
        // early.
        VideoInputValidator.Validate(provider, options);
        if (VideoGenerationRequestFactory.IsSeedance(options.Model))
        {
            SeedanceReferenceValidator.Validate(provider, options);
        }
        var derivedAudioDirectory = Path.Combine(ReferencesDirectory, "Derived", "Audio");
        PreparedAudioInput? preparedSourceAudio = options.SourceAudioUrl is null
            ? null
            : await WindowsAudioInputPreparer.PrepareAsync(
                options.SourceAudioUrl,
                derivedAudioDirectory,
                cancellationToken,
                SelectionFor(options, options.SourceAudioUrl),
                preserveUnselectedFormat: false);
        var preparedReferenceAudios = new List<PreparedAudioInput>();
        foreach (var reference in options.ReferenceAudioUrls ?? [])
        {
            // The unselected format is kept unless the model is Wan 3, or the provider is Kie with
            // Omni4 or a Seedance model. For example, Kie with Seedance gives false, and another
            // provider with Seedance gives true.
            preparedReferenceAudios.Add(await WindowsAudioInputPreparer.PrepareAsync(
                reference,
                derivedAudioDirectory,
                cancellationToken,
                SelectionFor(options, reference),
                preserveUnselectedFormat: !Wan3Contract.IsWan3(options.Model)
                    && (provider != AIProvider.Kie
                        || options.Model != VideoModelId.Omni4
                        && !VideoGenerationRequestFactory.IsSeedance(options.Model))));
        }
        var derivedAudioPitchDirectory = Path.Combine(ReferencesDirectory, "Derived", "AudioPitch");
        Task<PreparedAudioInput> RePitch(PreparedAudioInput input) => ShiftReferenceAudioPitchAsync(input, derivedAudioPitchDirectory, options, cancellationToken);
        // A shift of zero cents skips re-pitching. Otherwise each file is replaced at its own
        // index, so the reference order matches the input order.
        if (options.ReferenceAudioPitchCents != 0)
        {
            if (preparedSourceAudio != null)
            {
                preparedSourceAudio = await RePitch(preparedSourceAudio);
            }
            for (var index = 0; index < preparedReferenceAudios.Count; index++)
            {
                preparedReferenceAudios[index] = await RePitch(preparedReferenceAudios[index]);
            }
        }
        // The metadata comes from the prepared, and possibly re-pitched, files. The validators run
        // again because they can now see it.
        options = options with
        {
            SourceAudioMetadata = preparedSourceAudio?.Metadata,
            ReferenceAudioMetadata = preparedReferenceAudios.Select(x => x.Metadata).ToArray()
        };
        VideoInputValidator.Validate(provider, options);
        if (VideoGenerationRequestFactory.IsSeedance(options.Model))
        {
            SeedanceReferenceValidator.Validate(provider, options);
        }
        // The output duration is recomputed only after the audio metadata is known.
        options = options with { Duration = VideoEstimateInputContext.OutputDuration(provider, options) };

        var faceGridDirectory = Path.Combine(ReferencesDirectory, "Derived", "FaceGrid");
        VideoMediaReferenceMetadata? preparedSourceVideoMetadata = options.SourceVideoMetadata;
        // The Kling upload preparation applies only to Kie with a model that KieKlingUpload
        // accepts.
        var prepareKling = provider == AIProvider.Kie && KieKlingUpload.Applies(options.Model);
        var inputs = new ProviderInputPreparation
        {
            cut = this, o = options, ct = cancellationToken, provider = provider, router = router, faceGrid = faceGrid,
            faceGridDirectory = faceGridDirectory, pitchDirectory = derivedAudioPitchDirectory, prepareKling = prepareKling,
            preparedSourceVideoMetadata = preparedSourceVideoMetadata,
        };
        Task<string?> ToLocalUriAsync(string? path) => inputs.PreparePrimaryImageForProviderAsync(path);
        Task<string?> ToLocalElementImageUriAsync(string? path) => inputs.PrepareReferenceImageForProviderAsync(path);
        Task<string?> ToLocalElementVideoUriAsync(string? path) => ToLocalVideoUriAsync(path);
        // After each video is prepared, the source metadata held by inputs is copied back. This
        // way the returned record reflects the latest video preparation.
        async Task<string?> ToLocalVideoUriAsync(string? path)
        {
            var url = await inputs.PreparePrimaryVideoForProviderAsync(path);
            preparedSourceVideoMetadata = inputs.preparedSourceVideoMetadata;
            return url;
        }

        var localImages = new List<string>();
        foreach (var image in options.ReferenceImageDataUris ?? [])
        {
            localImages.Add(await ToLocalUriAsync(image));
        }
        var localElements = new List<VideoElementInput>();
        foreach (var element in options.Elements ?? [])
        {
            // The element image is prepared before the element video, and either one may be null.
            localElements.Add(new VideoElementInput(
                await ToLocalElementImageUriAsync(element.ImageDataUri),
                await ToLocalElementVideoUriAsync(element.VideoUrl)));
        }
        var localVideos = new List<string>();
        foreach (var video in options.ReferenceVideoUrls ?? [])
        {
            localVideos.Add(await ToLocalVideoUriAsync(video));
        }

        // Audio is uploaded directly through the router, unlike images and videos, which go
        // through inputs. The reference order is kept.
        var sourceAudioUrl = preparedSourceAudio is null
            ? null
            : await router.UploadFileAsync(provider, preparedSourceAudio.Path, cancellationToken);
        var referenceAudioUrls = new List<string>();
        foreach (var prepared in preparedReferenceAudios)
        {
            referenceAudioUrls.Add(await router.UploadFileAsync(provider, prepared.Path, cancellationToken));
        }
        // Initializer members are evaluated in order. SourceVideoMetadata is therefore read after
        // the source video call has updated it.
        return options with
        {
            StartImageDataUri = await ToLocalUriAsync(options.StartImageDataUri),
            EndImageDataUri = await ToLocalUriAsync(options.EndImageDataUri),
            SourceVideoUrl = await ToLocalVideoUriAsync(options.SourceVideoUrl),
            SourceVideoMetadata = preparedSourceVideoMetadata,
            ReferenceImageDataUris = localImages,
            Elements = localElements,
            SourceAudioUrl = sourceAudioUrl,
            ReferenceVideoUrls = localVideos,
            ReferenceAudioUrls = referenceAudioUrls
        };
    }
}
