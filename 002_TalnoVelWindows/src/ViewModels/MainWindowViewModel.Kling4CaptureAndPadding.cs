/*
 * Prepares reference inputs for video generation in two ways. One method copies the Kling4 draft
 * from the generation options and resolves its frames, images, videos, voices and elements through
 * the provider router, choosing fields by the model's standard mode and the provider. The other
 * pads reference media shorter than a model minimum into a prepared-references folder under the
 * user's data directory. Padding snapshots the provider and task, rechecks them (plus the draft or
 * the input list) after every await, and throws rather than apply stale results. Only then are
 * replacements written back, properties refreshed and a save queued.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Themes;
using LibVLCSharp.Shared;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Validates first, then builds a fresh draft holding only what the chosen mode uses; fields a
    /// branch does not assign keep whatever a new Kling4Draft starts with. Each asset is awaited in
    /// turn, so resolution runs in draft order.
    /// </summary>
    private async Task<VideoGenerationOptions> CaptureKling4OptionsAsync(
        AIProvider provider, VideoGenerationOptions o, CancellationToken ct,
        IProviderGenerationRouter router)
    {
        Kling4Contract.Validate(o, provider);
        // A missing draft is treated as an empty one, so the branches below still run against a
        // new Kling4Draft's values.
        var draft = o.Kling4 ?? new Kling4Draft();
        var kling4 = new Kling4Draft
        {
            NoSpeech = draft.NoSpeech,
            KeepOriginalSound = draft.KeepOriginalSound,
            Shots = draft.Shots
        };
        // Branches key on the collapsed standard mode, while some fields still test the exact
        // model, e.g. Middle frames only for Kling30Hd, not Kling30SHd.
        var mode = Kling4Contract.StandardMode(o.Model);
        if (Kling4Contract.IsFlash(o.Model))
        {
            // Flash models take no shots, voices or last frame, so they are cleared from the draft
            // before resolving; the shots already copied into the output draft are cleared too.
            draft = draft with
            {
                Shots = null,
                Voices = Array.Empty<Kling4Asset>(),
                Last = null
            };
            kling4 = kling4 with { Shots = null };
        }
        if (mode is VideoModelId.Kling30Hd or VideoModelId.Kling30SHd)
        {
            kling4 = kling4 with
            {
                First = await ResolveAsync(draft.First),
                Last = await ResolveAsync(draft.Last),
                Middle = o.Model == VideoModelId.Kling30Hd
                    ? await ResolveAllAsync(draft.Middle)
                    : Array.Empty<Kling4Asset>()
            };
        }
        else if (mode is VideoModelId.Kling30Pro or VideoModelId.Kling40Pro)
        {
            // Each element keeps its other fields through the with copy; its voice is resolved
            // only for the JaaSKling provider and is null otherwise.
            var elements = new List<Kling4Element>();
            foreach (var element in draft.Elements)
            {
                elements.Add(element with
                {
                    Images = await ResolveAllAsync(element.Images),
                    Video = await ResolveAsync(element.Video),
                    Voice = provider == AIProvider.JaaSKling
                        ? await ResolveAsync(element.Voice)
                        : null
                });
            }
            // The first frame survives only for Kling30Pro mode on the Kling provider, and
            // top-level voices only on JaaSKling; other providers get an empty list.
            kling4 = kling4 with
            {
                Images = await ResolveAllAsync(draft.Images),
                Videos = await ResolveAllAsync(draft.Videos),
                Voices = provider == AIProvider.JaaSKling
                    ? await ResolveAllAsync(draft.Voices)
                    : Array.Empty<Kling4Asset>(),
                Elements = elements,
                First = mode == VideoModelId.Kling30Pro && provider == AIProvider.Kling
                    ? await ResolveAsync(draft.First)
                    : null,
                FlashEditSource = o.Model == VideoModelId.Kling40Fast
                    ? await ResolveAsync(draft.FlashEditSource)
                    : null
            };
        }
        // Only Kling4 is replaced; the record copy carries every other option through unchanged.
        return o with { Kling4 = kling4 };

        // These helpers capture router and ct so every resolve shares the caller's cancellation
        // token.
        Task<Kling4Asset> ResolveAsync(Kling4Asset asset) =>
            router.ResolveFrameAsync(asset, ct);

        Task<Kling4Asset[]> ResolveAllAsync(IReadOnlyList<Kling4Asset> assets) =>
            router.ResolveImagesAsync(assets, ct);
    }

    /// <summary>
    /// The provider and task are captured up front because the awaits below let the user change
    /// them before results are applied.
    /// </summary>
    private async Task PrepareKnownPaddingReferencesAsync(VideoModelId model)
    {
        var provider = CurrentProvider;
        var task = SeedanceTask;
        var directory = System.IO.Path.Combine(AppPaths.ForCurrentUser().DataDirectory,
            "PreparedReferences");
        // In the Kling4 branch PadAsync increments this for each asset it replaced; the other
        // branch sets it from the prepared list.
        var count = 0;
        if (ShowsKling4Inputs && (IsKling4References || IsKling4Edit))
        {
            // Kept by reference so that ReferenceEquals later detects any replacement of _kling4
            // during the awaits.
            var draft = _kling4;
            var videos = new List<Kling4Asset>();
            foreach (var video in draft.Videos)
                videos.Add(await PadAsync(video, null));
            var elements = draft.Elements.ToArray();
            // Element videos get a 3-second minimum only for these models; top-level videos and
            // the edit source pass null, leaving the minimum to PadKling4AssetAsync.
            if (model is VideoModelId.Kling30Pro or VideoModelId.Kling30Fast or
                         VideoModelId.Kling40Fast)
            {
                for (var index = 0; index < elements.Length; index++)
                {
                    elements[index] = elements[index] with
                    {
                        Video = await PadAsync(elements[index].Video, 3)
                    };
                }
            }
            var flashEditSource = model == VideoModelId.Kling40Fast
                ? await PadAsync(draft.FlashEditSource, null)
                : draft.FlashEditSource;
            // Checked after all padding and before any write, so edits made mid-operation are
            // never overwritten.
            if (!InputsUnchanged() || !ReferenceEquals(draft, _kling4))
                throw ChangedInputs();
            // With nothing padded the draft is left as it is and SetKling4 is not called.
            if (count > 0)
            {
                SetKling4(draft with
                {
                    Videos = videos,
                    Elements = elements,
                    FlashEditSource = flashEditSource
                });
            }
        }
        else
        {
            var inputs = PaddingInputs(model);
            var prepared = new List<(PaddingInput Input, string Path, double Minimum)>();
            foreach (var input in inputs)
            {
                // A selected range's duration wins; otherwise it is read from the file, and a
                // failed read yields null through the ?. chain.
                double? duration = input.Range?.DurationSeconds;
                if (duration is null)
                {
                    if (input.Item.IsVideo)
                        duration = (await WindowsInputMetadataReader.VideoAsync(input.Path))?
                            .Metadata.DurationSeconds;
                    else
                        duration = (await WindowsInputMetadataReader.AudioAsync(input.Path))?
                            .DurationSeconds;
                }
                // `is not > 0` also matches null, so unknown or non-positive durations are
                // skipped, as are ones already long enough; 2.4 s against a 3 s minimum is padded,
                // 3.0 s is not.
                if (duration is not > 0 || duration >= input.Minimum)
                    continue;
                var path = await WindowsPreviewReferencePadding.PrepareAsync(input.Path,
                    input.Item.IsVideo, duration.Value, input.Minimum, input.Range,
                    directory);
                prepared.Add((input, path, input.Minimum));
            }
            // The inputs are listed again and compared element by element with the first listing,
            // so any change to the references aborts before replacement.
            if (!InputsUnchanged() || !inputs.SequenceEqual(PaddingInputs(model)))
                throw ChangedInputs();
            foreach (var (input, path, minimum) in prepared)
            {
                // The recorded imported source takes precedence over the current path as the
                // replacement's original.
                var original = input.Item.Record.ImportedSourcePath ?? input.Path;
                var replacement = input.Item.IsVideo
                    ? AddImportedVideo(path, "Prepared reference", original)
                    : AddImportedAudio(path, "Prepared reference", original);
                // The shown duration is the minimum with up to three decimals, e.g. 2.5 gives "2.5
                // s".
                replacement.Record.DurationText = $"{minimum:0.###} s";
                replacement.Record.EstimatedDurationSeconds = minimum;
                RememberPreviewDerivedReference(input.Path, path);

                // Index is used only for the two list slots; source slots replace the single item.
                switch (input.Slot)
                {
                case PaddingSlot.SourceVideo:
                    SourceVideoItem = replacement;
                    break;
                case PaddingSlot.SourceAudio:
                    SourceAudioItem = replacement;
                    break;
                case PaddingSlot.Video:
                    VideoReferenceVideos[input.Index] = replacement;
                    break;
                case PaddingSlot.Audio:
                    VideoReferenceAudios[input.Index] = replacement;
                    break;
                }
            }
            count = prepared.Count;
            if (count > 0)
            {
                RaiseVideoInputProperties();
                QueueSave();
            }
        }
        PreviewLibraryStatus = count > 0
            ? Localized($"Prepared {count} references. Originals preserved.",
                $"Готово референсов: {count}. Исходные файлы сохранены.")
            : Localized("No short references in this mode.",
                "В этом режиме нет коротких референсов.");

        bool InputsUnchanged() =>
            CurrentProvider == provider && Equals(SeedanceTask, task);

        // Counts an asset only when padding returned a different object, meaning a new padded copy
        // was made.
        async Task<Kling4Asset> PadAsync(Kling4Asset asset, double? minimum)
        {
            var padded = await PadKling4AssetAsync(asset, minimum, directory);
            if (!ReferenceEquals(padded, asset))
                count++;
            return padded;
        }
    }
}
