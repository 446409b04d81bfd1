/*
 * Turns an image or video file into a JPEG-labelled data URI for a prompt. Images go through
 * WindowsImageInputPreparer, which writes a prepared file that is then read back. Videos take one
 * frame from WindowsVideoThumbnailService, which SkiaSharp resizes and re-encodes.
 */
namespace TalnoVel.Windows.Services;

using SkiaSharp;

public static class PromptVisualPreparer
{
    public static async Task<string> ImageDataUriAsync(
        string path,
        CancellationToken cancellationToken = default,
        string? directory = null)
    {
        // With no directory given, prepared files go to TalnoVel.Windows\PromptVisuals under the
        // user temp path.
        directory ??= Path.Combine(Path.GetTempPath(), "TalnoVel.Windows", "PromptVisuals");
        var original = await WindowsImageInputPreparer.PreparePromptAsync(path, directory, cancellationToken);
        var bytes = await File.ReadAllBytesAsync(original.Path, cancellationToken);
        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
    }

    public static async Task<string> VideoDataUriAsync(
        string path,
        double? sampleTime = null,
        CancellationToken cancellationToken = default)
    {
        var frame = await WindowsVideoThumbnailService.ReadFrameAsync(
            path,
            sampleTime,
            1024,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        using var source = SKBitmap.Decode(frame)
            ?? throw new InvalidOperationException("Could not decode the selected video still.");
        // Fits the longer side to 1024 but never enlarges: 2048x1536 gives scale 0.5 and 1024x768,
        // while 800x600 keeps scale 1.
        var scale = Math.Min(1, 1024.0 / Math.Max(source.Width, source.Height));
        // Clamping to 1 stops a very thin frame from rounding to a zero-pixel side.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        using var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(bitmap);
        using var image = SKImage.FromBitmap(source);
        // The black fill under the opaque target covers any transparent pixels in the frame.
        canvas.Clear(SKColors.Black);
        canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80)
            ?? throw new InvalidOperationException("Could not encode the selected video still.");
        cancellationToken.ThrowIfCancellationRequested();
        return "data:image/jpeg;base64," + Convert.ToBase64String(encoded.ToArray());
    }
}
