using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>Short references padded to a model's minimum, and Kling 4 inputs made ready to send.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>A short Kling 4 clip is replaced by a padded copy of the minimum length; the original stays.</summary>
    private static async Task<Kling4Asset> PadKling4AssetAsync(Kling4Asset asset, double? minimum, string directory)
    {
        if (!IsShorterThanMinimum(asset, minimum)) return asset;
        var path = await WindowsPreviewReferencePadding.PrepareAsync(asset.Path, asset.Kind == "video", asset.Selection?.DurationSeconds ?? asset.Seconds, minimum!.Value, asset.Selection, directory);
        return ReferenceEquals(path, asset.Path) || path == asset.Path ? asset : asset with { Path = path, Seconds = minimum.Value, Bytes = new FileInfo(path).Length, Selection = null };
    }

    /// <summary>Every local Kling 4 asset is uploaded to the provider and the draft points at the uploads.</summary>
    private static async Task<VideoGenerationOptions> PrepareKling4Async(AIProvider provider, IProviderGenerationRouter router, VideoGenerationOptions options, CancellationToken cancellationToken)
    {
        if (options.Kling4 is not { } draft) return options;
        var session = router.ActiveProvider == provider ? router : router.CaptureSession(provider);
        var elements = new List<Kling4Element>();
        foreach (var element in draft.Elements)
            elements.Add(element with
            {
                Images = await session.ResolveImagesAsync(element.Images, cancellationToken),
                Video = await session.ResolveFrameAsync(element.Video, cancellationToken),
                Voice = await session.ResolveFrameAsync(element.Voice, cancellationToken),
            });
        var resolved = draft with
        {
            Images = await session.ResolveImagesAsync(draft.Images, cancellationToken),
            Videos = await session.ResolveImagesAsync(draft.Videos, cancellationToken),
            Voices = await session.ResolveImagesAsync(draft.Voices, cancellationToken),
            Elements = elements,
            First = await session.ResolveFrameAsync(draft.First, cancellationToken),
            Middle = await session.ResolveImagesAsync(draft.Middle, cancellationToken),
            Last = await session.ResolveFrameAsync(draft.Last, cancellationToken),
            FlashEditSource = await session.ResolveFrameAsync(draft.FlashEditSource, cancellationToken),
        };
        return options with { Kling4 = resolved };
    }

    /// <summary>A Kling element clip goes to the provider as an MP4.</summary>
    private Task<string> PrepareVideoReferenceMediaAsync(string path, CancellationToken cancellationToken) =>
        WindowsVideoInputPreparer.EnsureMp4Async(path, Path.Combine(ReferencesDirectory, "Derived", "Video"), cancellationToken);

    /// <summary>No transitions or storyboard plan exist in this program, so the options go as they are.</summary>
    private Task<VideoGenerationOptions?> ReadVideoPlanningContextAsync(VideoGenerationOptions options, CancellationToken cancellationToken, AIProvider? capturedProvider = null) =>
        Task.FromResult<VideoGenerationOptions?>(options);
}
