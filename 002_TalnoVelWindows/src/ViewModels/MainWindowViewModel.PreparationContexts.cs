/*
 * Turns user-selected image and video paths into provider-ready inputs, and holds the state for an
 * audio generation. Each image or video step writes a derived file and hands its path to the next
 * step. Kie inputs are validated against the prepared files. The prepared file is returned as an
 * encoded reference, or uploaded through the router. The audio context keeps its options, router,
 * provider and gallery item together and sends progress updates to the view model.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private sealed partial class ProviderInputPreparation
    {
        /// <summary>
        /// A null path returns null without touching disk. The Kie check uses the prepared file's
        /// dimensions and byte length, so it checks the file that is actually encoded.
        /// </summary>
        internal async Task<string?> PrepareReferenceImageForProviderAsync(string? path)
        {
            if (path is null)
                return null;
            var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(
                path, cut.PreparedImagesDirectory, ct);
            if (provider == AIProvider.Kie)
                KieVideoInputValidator.ValidateImage(
                    o.Model,
                    prepared.Width,
                    prepared.Height,
                    new FileInfo(prepared.Path).Length);
            return await ImageReferenceEncoder.EncodeFileAsDataUriAsync(prepared.Path, ct);
        }

        /// <summary>
        /// Adds a face-grid pass after the reference preparation. Width and height for the Kie
        /// check come from the pre-grid image, while the byte length and encoded file are the
        /// face-grid output.
        /// </summary>
        internal async Task<string?> PreparePrimaryImageForProviderAsync(string? path)
        {
            if (path is null)
                return null;
            var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(
                path, cut.PreparedImagesDirectory, ct);
            var preparedFace = await WindowsFaceGridService.PrepareImageAsync(
                prepared.Path,
                faceGrid,
                faceGridDirectory,
                ct);
            if (provider == AIProvider.Kie)
                KieVideoInputValidator.ValidateImage(
                    o.Model,
                    prepared.Width,
                    prepared.Height,
                    new FileInfo(preparedFace.Path).Length);
            return await ImageReferenceEncoder.EncodeFileAsDataUriAsync(preparedFace.Path, ct);
        }

        /// <summary>
        /// When prepareKling is set, a Kling-specific derivative is written under
        /// References/Derived/Kling and uploaded through the dedicated Kling route. Otherwise the
        /// given path is uploaded as-is for the current provider.
        /// </summary>
        internal async Task<string> UploadImportedDerivativeIfNeeded(string path)
        {
            if (prepareKling)
            {
                var klingPath = await WindowsVideoInputPreparer.PrepareKlingAsync(
                    path,
                    Path.Combine(cut.ReferencesDirectory, "Derived", "Kling"),
                    ct);
                return await router.UploadKlingVideoAsync(klingPath, ct);
            }
            return await router.UploadFileAsync(provider, path, ct);
        }

        internal async Task<string?> PreparePrimaryVideoForProviderAsync(string? path)
        {
            if (path is null)
                return null;
            // This is decided before any step reassigns path, because every later step replaces it
            // with a derived file and the original could no longer be matched.
            var isSourceVideo = string.Equals(path, o.SourceVideoUrl, StringComparison.OrdinalIgnoreCase);
            path = await WindowsMediaSelectionPreparer.PrepareAsync(
                cut._mediaTrimService,
                path,
                SelectionFor(o, path),
                provider,
                o.Model,
                false,
                ct);
            // The edit-duration pass runs only when all three conditions hold: this model, the
            // "editing" task, and the source video rather than a reference video.
            if (o.Model == VideoModelId.SeedanceV2FastMotionControl
                && o.RequestOptions?.SeedanceTask == "editing"
                && isSourceVideo)
            {
                path = await WindowsSeedanceEditDurationPreparer.PrepareAsync(
                    path,
                    Path.Combine(cut.ReferencesDirectory, "Derived", "SeedanceTiming"),
                    o.RequestOptions.ManualEditDuration,
                    ct);
            }
            // Seedance geometry preparation takes precedence, so the Eachlabs compatibility pass
            // below runs only for models outside that geometry.
            if (SeedanceVideoGeometry.Supported(provider, o.Model))
            {
                path = await WindowsSeedanceVideoPreparer.PrepareAsync(
                    path,
                    Path.Combine(cut.ReferencesDirectory, "Derived", "SeedanceVideo"),
                    provider,
                    o.Model,
                    ct);
            }
            else if (provider == AIProvider.Eachlabs)
            {
                var compatible = await cut._mediaTrimService.EnsureCompatibleVideoAsync(
                    path,
                    24,
                    60,
                    null,
                    ct);
                path = compatible.OutputPath;
            }
            if (o.Model == VideoModelId.Flux3OmniEdit)
            {
                path = await WindowsVideoInputPreparer.EnsureMp4Async(
                    path,
                    Path.Combine(cut.ReferencesDirectory, "Derived", "Video"),
                    ct);
            }
            // Pitch adjustment and the face-grid pass run for every video, whichever branches
            // above were taken.
            path = await WindowsReferenceAudioPitch.PrepareAsync(
                path,
                pitchDirectory,
                true,
                o.ReferenceAudioPitchCents,
                ct);
            var preparedInput = await WindowsFaceGridService.PrepareVideoAsync(
                path,
                faceGrid,
                faceGridDirectory,
                ct);
            var metadata = await WindowsInputMetadataReader.VideoAsync(preparedInput.Path, ct);
            // If metadata cannot be read, source metadata is not recorded and both geometry and
            // Kie validation are skipped.
            if (metadata is not null)
            {
                if (isSourceVideo)
                    preparedSourceVideoMetadata = metadata.Metadata;
                SeedanceVideoGeometry.ValidatePrepared(provider, o.Model, metadata.Metadata);
                if (provider == AIProvider.Kie)
                {
                    // Validates a copy of the options whose source metadata is this file's and
                    // whose reference list is empty, so only this video is checked and the
                    // original options stay unchanged.
                    KieVideoInputValidator.Validate(
                        o with
                        {
                            SourceVideoMetadata = metadata.Metadata,
                            ReferenceVideoMetadata = []
                        });
                }
            }
            // 50 MB here is 52,428,800 bytes; a file of exactly that size is already rejected.
            if ((o.Model == VideoModelId.Flux3Omni
                || o.Model == VideoModelId.Flux3OmniEdit)
                && new FileInfo(preparedInput.Path).Length >= 50L * 1024L * 1024L)
                throw new ArgumentException("Prepared FLUX 3 video must be smaller than 50 MB. Use Trim.");
            return await EncodeReferenceAsync(preparedInput.Path);
        }
    }

    private sealed partial class AudioGenerationContext
    {
        /// <summary>
        /// These fields start as null-forgiven placeholders and must be assigned before
        /// PersistItemProgressAsync runs.
        /// </summary>
        public AudioGenerationOptions options = null!;
        public MainWindowViewModel viewModel = null!;
        public IProviderGenerationRouter router = null!;
        public AIProvider provider;
        public GenerationRecord? record;
        public GalleryItemViewModel item = null!;
        public Func<FalQueueProgress, Task>? reportProgress;

        /// <summary>
        /// Forwards progress for this context's gallery item to the view model, which does the
        /// persisting.
        /// </summary>
        internal Task PersistItemProgressAsync(FalQueueProgress progress)
        {
            return viewModel.PersistGenerationProgressAsync(item, progress);
        }
    }
}
