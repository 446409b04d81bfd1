/*
 * Checks the local media references of a non-custom Suno song and replaces them with uploaded
 * URLs. Images, videos and audio are checked in turn, and any size, format or duration failure
 * throws ArgumentException before anything is uploaded. Images in formats outside the accepted
 * list are first converted into PreparedImagesDirectory.
 */
using TalnoVel.Windows.Models; using TalnoVel.Windows.Services;
namespace TalnoVel.Windows.ViewModels;
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task<SunoGenerationOptions> ResolveSunoMediaAsync(SunoGenerationOptions options, IProviderGenerationRouter router, CancellationToken ct)
    {
        // Media is kept only for non-custom songs; for any other operation or mode, the else
        // branch clears all three lists.
        if (options.Operation == "song" && !options.CustomMode)
        {
            var images = new List<string>();
            foreach (var source in options.ImageUrls ?? [])
            {
                if (!File.Exists(source)) throw new ArgumentException("Suno image reference is missing.");
                var file = new FileInfo(source);
                if (file.Length > 10_485_760) throw new ArgumentException("Suno image references accept up to 10 MB.");
                // The extension check ignores case, so photo.PNG passes through unchanged; any
                // other format is converted, and the converted file's path is kept instead.
                if (new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" }.Contains(Path.GetExtension(source).ToLowerInvariant())) { images.Add(source); continue; }
                var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(source, PreparedImagesDirectory, ct).ConfigureAwait(false);
                images.Add(prepared.Path);
            }
            foreach (var source in options.VideoUrls ?? [])
            {
                ValidateSunoVideoFormat(source);
                var metadata = await WindowsInputMetadataReader.VideoAsync(source, ct).ConfigureAwait(false);
                // The limit is 104,857,600 bytes (100 MB). A null metadata result, or a duration
                // at or below zero or above 241 seconds, also throws.
                if (!File.Exists(source) || new FileInfo(source).Length > 104_857_600 ||
                    metadata?.Metadata.DurationSeconds is not > 0 or > 241)
                    throw new ArgumentException("Suno video references accept up to 100 MB and 241 seconds.");
            }
            foreach (var source in options.AudioUrls ?? [])
            {
                var metadata = await WindowsInputMetadataReader.AudioAsync(source, ct).ConfigureAwait(false);
                // A missing duration throws; 6 and 1800 seconds are both accepted.
                if (!File.Exists(source) || new FileInfo(source).Length > 524_288_000 ||
                    metadata?.DurationSeconds is not { } seconds || seconds < 6 || seconds > 1800)
                    throw new ArgumentException("Suno audio references require 6 seconds–30 minutes and up to 500 MB.");
            }
            // Uploads go one after another to the active provider. Images use the prepared paths;
            // video and audio use the original paths.
            options = options with { ImageUrls = await router.UploadSunoMediaAsync(router.ActiveProvider, images, ct).ConfigureAwait(false), VideoUrls = await router.UploadSunoMediaAsync(router.ActiveProvider, options.VideoUrls ?? [], ct).ConfigureAwait(false), AudioUrls = await router.UploadSunoMediaAsync(router.ActiveProvider, options.AudioUrls ?? [], ct).ConfigureAwait(false) };
        }
        else options = options with { ImageUrls = [], VideoUrls = [], AudioUrls = [] };
        return options;
    }
}
