using System.Security.Cryptography;
using SkiaSharp;

namespace TalnoVel.Windows.Services;

/// <summary>A prepared image: the file to send, its pixel size and the content hash of its source.</summary>
public sealed record PreparedImageInput(string Path, int Width, int Height, string SourceSha256);

/// <summary>
/// Prepares images for the providers and the editor bridge: the camera orientation is applied,
/// oversized images are scaled down, and the result is a JPEG (or a PNG when the image has
/// transparency), kept in the prepared-reference cache so the same source is prepared once.
/// </summary>
public static class WindowsImageInputPreparer
{
    /// <summary>The longest side a reference image keeps.</summary>
    public const int ReferenceMaxSide = 4096;
    /// <summary>The longest side of an image shown to the prompt assistant.</summary>
    public const int PromptMaxSide = 1536;

    public static Task<PreparedImageInput> PrepareReferenceAsync(string path, string directory, CancellationToken cancellationToken = default) =>
        PrepareAsync(path, directory, "image-reference-v1", ReferenceMaxSide, ImageOutput.Auto, cancellationToken);

    /// <summary>A JPEG for the prompt assistant, transparency flattened on white.</summary>
    public static Task<PreparedImageInput> PreparePromptAsync(string path, string directory, CancellationToken cancellationToken = default) =>
        PrepareAsync(path, directory, "image-prompt-v1", PromptMaxSide, ImageOutput.Jpeg, cancellationToken);

    /// <summary>A full-size PNG, for handing the image to a video editor.</summary>
    public static Task<PreparedImageInput> PrepareFullResolutionAsync(string? path, string directory, CancellationToken cancellationToken = default) =>
        PrepareAsync(path, directory, "image-full-v1", null, ImageOutput.Png, cancellationToken);

    /// <summary>Layer separation keeps transparency, so its input is always a PNG.</summary>
    public static Task<PreparedImageInput> PrepareLayerizeAsync(string path, string directory, CancellationToken cancellationToken = default) =>
        PrepareAsync(path, directory, "image-layerize-v1", ReferenceMaxSide, ImageOutput.Png, cancellationToken);

    private enum ImageOutput { Auto, Jpeg, Png }

    private static async Task<PreparedImageInput> PrepareAsync(string? path, string directory, string recipe, int? maxSide, ImageOutput output, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Image input is unavailable.", path);
        string sourceSha256;
        await using (var source = File.OpenRead(path))
            sourceSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(source, cancellationToken));
        var hasAlpha = false;
        if (output == ImageOutput.Auto)
        {
            using var probe = DecodeOriented(path);
            hasAlpha = HasTransparency(probe);
        }
        var png = output == ImageOutput.Png || output == ImageOutput.Auto && hasAlpha;
        var prepared = await PreparedReferenceCache.GetOrCreateAsync(path, directory, recipe, png ? ".png" : ".jpg", staging => Task.Run(() =>
        {
            using var bitmap = DecodeOriented(path);
            using var scaled = Scale(bitmap, maxSide);
            var target = System.IO.Path.Combine(staging, "image" + (png ? ".png" : ".jpg"));
            Save(scaled, target, png);
            return target;
        }, cancellationToken), cancellationToken);
        var (width, height) = await WindowsInputMetadataReader.ImageSizeAsync(prepared, cancellationToken);
        return new PreparedImageInput(prepared, (int)width, (int)height, sourceSha256);
    }

    /// <summary>Decodes an image with its stored orientation applied.</summary>
    internal static SKBitmap DecodeOriented(string path)
    {
        using var codec = SKCodec.Create(path) ?? throw new InvalidDataException("The image could not be read.");
        var decoded = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Premul))
            ?? throw new InvalidDataException("The image could not be read.");
        var origin = codec.EncodedOrigin;
        if (origin is SKEncodedOrigin.TopLeft or SKEncodedOrigin.Default) return decoded;
        using (decoded)
        {
            var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            var oriented = new SKBitmap(swap ? decoded.Height : decoded.Width, swap ? decoded.Width : decoded.Height, decoded.ColorType, decoded.AlphaType);
            using var canvas = new SKCanvas(oriented);
            canvas.SetMatrix(OrientationMatrix(origin, decoded.Width, decoded.Height));
            canvas.DrawBitmap(decoded, 0, 0);
            return oriented;
        }
    }

    /// <summary>Maps the stored pixels to the upright image, for each EXIF orientation.</summary>
    private static SKMatrix OrientationMatrix(SKEncodedOrigin origin, float w, float h) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    internal static void Save(SKBitmap bitmap, string target, bool png)
    {
        if (png)
        {
            using var pngData = bitmap.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException("The image could not be encoded.");
            File.WriteAllBytes(target, pngData.ToArray());
            return;
        }
        // JPEG has no transparency: transparent pixels are laid on white.
        using var opaque = new SKBitmap(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(opaque))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        using var jpeg = opaque.Encode(SKEncodedImageFormat.Jpeg, 92) ?? throw new InvalidOperationException("The image could not be encoded.");
        File.WriteAllBytes(target, jpeg.ToArray());
    }

    private static SKBitmap Scale(SKBitmap bitmap, int? maxSide)
    {
        var scale = maxSide is { } limit ? Math.Min(1, limit / (double)Math.Max(bitmap.Width, bitmap.Height)) : 1;
        var width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
        var height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
        return bitmap.Resize(new SKImageInfo(width, height, bitmap.ColorType, bitmap.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell))
            ?? throw new InvalidOperationException("The image could not be resized.");
    }

    private static bool HasTransparency(SKBitmap bitmap)
    {
        if (bitmap.AlphaType == SKAlphaType.Opaque) return false;
        foreach (var pixel in bitmap.Pixels)
            if (pixel.Alpha < 255) return true;
        return false;
    }
}
