/*
 * Puts a face grid over image and video inputs and caches the result. The grid is drawn with
 * SkiaSharp: diamond lines by default, triangles, concentric contour ovals, or a custom PNG
 * stretched over the frame. Images are drawn onto directly, while videos get a transparent grid
 * layer that ffmpeg scales and overlays onto each frame. PreparedReferenceCache stores each result
 * under a recipe string built from the grid's style, its opacity and the custom PNG's hash, so
 * changing any of them makes a new output.
 */
using System.Globalization;
using System.Security.Cryptography;
using SkiaSharp;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Lays the face grid over a reference image or video: one of the drawn patterns (diamond,
/// triangle, contour) or the user's own transparent PNG, at the chosen opacity. The grid covers
/// the whole frame, so FaceCount is the number of areas covered (one frame), or 0 when the grid is
/// off and the input is returned as it is.
/// </summary>
public static class WindowsFaceGridService
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Accepts only a readable PNG of 16 to 4096 pixels a side that has transparent areas.</summary>
    public static void ValidateOverlay(byte[] png)
    {
        // The signature is checked before decoding, so other image formats are rejected even
        // though Skia could decode them.
        if (png.Length < PngSignature.Length || !png.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
            throw new ArgumentException("The face grid must be a PNG image.");
        using var bitmap = SKBitmap.Decode(png) ?? throw new ArgumentException("The face grid PNG could not be read.");
        if (bitmap.Width is < 16 or > 4096 || bitmap.Height is < 16 or > 4096)
            throw new ArgumentException("The face grid PNG must be 16 to 4096 pixels on each side.");
        // At least one pixel must be less than fully opaque.
        if (!bitmap.Pixels.Any(pixel => pixel.Alpha < 255))
            throw new ArgumentException("The face grid PNG needs transparent areas, or it would hide the whole picture.");
    }

    public static async Task<FaceGridPrepared> PrepareImageAsync(string path, FaceGridSnapshot? grid, string directory, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Image input is unavailable.", path);
        // With the grid off or at zero opacity, the original path is returned with a FaceCount of
        // 0.
        if (grid is null || !Applies(grid)) return new FaceGridPrepared(path, 0);
        var png = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
        // PNG inputs stay PNG so their transparency survives; every other format is saved as JPEG.
        var output = await PreparedReferenceCache.GetOrCreateAsync(path, directory, Recipe("image", grid), png ? ".png" : ".jpg", staging => Task.Run(() =>
        {
            using var bitmap = WindowsImageInputPreparer.DecodeOriented(path);
            using (var canvas = new SKCanvas(bitmap)) Draw(canvas, bitmap.Width, bitmap.Height, grid);
            var target = Path.Combine(staging, "face-grid" + (png ? ".png" : ".jpg"));
            WindowsImageInputPreparer.Save(bitmap, target, png);
            return target;
        }, cancellationToken), cancellationToken);
        return new FaceGridPrepared(output, 1);
    }

    public static async Task<FaceGridPrepared> PrepareVideoAsync(string path, FaceGridSnapshot? grid, string directory, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Video input is unavailable.", path);
        if (grid is null || !Applies(grid)) return new FaceGridPrepared(path, 0);
        // The video is probed before the cache lookup because the layer must match its width and
        // height.
        var info = await WindowsInputMetadataReader.VideoAsync(path, cancellationToken)
            ?? throw new InvalidDataException("The video could not be read.");
        var output = await PreparedReferenceCache.GetOrCreateAsync(path, directory, Recipe("video", grid), ".mp4", async staging =>
        {
            var overlay = Path.Combine(staging, "grid.png");
            // The layer starts fully transparent, so only the grid lines cover the video.
            using (var layer = new SKBitmap((int)info.Width, (int)info.Height, SKColorType.Rgba8888, SKAlphaType.Premul))
            {
                using (var canvas = new SKCanvas(layer))
                {
                    canvas.Clear(SKColors.Transparent);
                    Draw(canvas, layer.Width, layer.Height, grid);
                }
                WindowsImageInputPreparer.Save(layer, overlay, png: true);
            }
            var target = Path.Combine(staging, "face-grid.mp4");
            // The grid is scaled to the decoded frame, which already has any rotation applied.
            await MediaTools.RunAsync("ffmpeg",
            [
                "-v", "error", "-y", "-i", path, "-i", overlay,
                "-filter_complex", "[1:v][0:v]scale2ref=w=main_w:h=main_h[grid][base];[base][grid]overlay=0:0,format=yuv420p[out]",
                "-map", "[out]", "-map", "0:a?", "-c:v", "libx264", "-preset", "fast", "-crf", "18", "-c:a", "aac", "-b:a", "192k",
                "-movflags", "+faststart", target,
            ], cancellationToken, info.Metadata.DurationSeconds);
            return target;
        }, cancellationToken);
        return new FaceGridPrepared(output, 1);
    }

    private static bool Applies(FaceGridSnapshot grid) => grid.Enabled && grid.Opacity > 0;

    /// <summary>
    /// Opacity is clamped and written in round-trip form, and a custom PNG adds its SHA-256 hash.
    /// Any change in style, opacity or image therefore gives a new cache key.
    /// </summary>
    private static string Recipe(string kind, FaceGridSnapshot grid) =>
        string.Create(CultureInfo.InvariantCulture, $"face-grid-v1:{kind}:{grid.Style}:{Math.Clamp(grid.Opacity, 0, 1):R}:")
        + (grid.Style == "custom" && grid.CustomPng is { Length: > 0 } custom ? Convert.ToHexStringLower(SHA256.HashData(custom)) : "");

    private static void Draw(SKCanvas canvas, int width, int height, FaceGridSnapshot grid)
    {
        // Example: opacity 0.5 gives 127.5, which rounds to 128.
        var alpha = (byte)Math.Round(Math.Clamp(grid.Opacity, 0, 1) * 255);
        if (grid.Style == "custom" && grid.CustomPng is { Length: > 0 } custom)
        {
            using var overlay = SKBitmap.Decode(custom) ?? throw new ArgumentException("The face grid PNG could not be read.");
            using var image = SKImage.FromBitmap(overlay);
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha(alpha) };
            // The PNG is stretched to fill the whole frame, so its aspect ratio is not kept.
            canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear), paint);
            return;
        }
        var shortSide = Math.Min(width, height);
        var cell = Math.Max(12f, shortSide / 10f);
        using var stroke = new SKPaint
        {
            Color = SKColors.White.WithAlpha(alpha),
            IsStroke = true,
            IsAntialias = true,
            StrokeWidth = Math.Max(1f, shortSide / 320f),
        };
        switch (grid.Style)
        {
            case "contour":
                // Radii grow by one cell up to the longer side. Each ring is stretched by width
                // and height over the short side, so the ovals follow the frame's proportions.
                for (var radius = cell / 2; radius < Math.Max(width, height); radius += cell)
                    canvas.DrawOval(width / 2f, height / 2f, radius * width / shortSide, radius * height / shortSide, stroke);
                break;
            case "triangle":
                // A row of equilateral triangles is cell × √3 / 2 high, and a slope of rise × 2 /
                // cell equals √3, which gives 60° diagonals.
                var rise = cell * MathF.Sqrt(3) / 2;
                for (var y = 0f; y <= height; y += rise) canvas.DrawLine(0, y, width, y, stroke);
                DrawDiagonals(canvas, width, height, cell, rise * 2 / cell, stroke);
                break;
            default:
                DrawDiagonals(canvas, width, height, cell, 1, stroke);
                break;
        }
    }

    /// <summary>Two families of parallel lines, rising and falling with the given slope.</summary>
    private static void DrawDiagonals(SKCanvas canvas, int width, int height, float spacing, float slope, SKPaint stroke)
    {
        // run is how far a line moves sideways while crossing the full height. Starting at -run
        // and ending at width + run makes the lines reach the corners too.
        var run = height / slope;
        for (var x = -run; x <= width + run; x += spacing)
        {
            canvas.DrawLine(x, 0, x + run, height, stroke);
            canvas.DrawLine(x, height, x + run, 0, stroke);
        }
    }
}
