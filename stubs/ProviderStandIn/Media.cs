// Stand-in for the providers' generators: no model can be had here, so every result is made from
// the request itself: a PNG of the asked size (its colours drawn from the prompt), a video or an
// audio file of the asked length made with ffmpeg.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ProviderStandIn;

/// <summary>
/// KindOf sorts an endpoint into image, video or audio by words in its name, and that choice picks
/// the branch and price in the KIE routes. Text and Number read the first usable field among
/// several names: Number strips a trailing "s" and skips values that are zero or below. Sizes pass
/// through Shape, which fits the aspect ratio to a given long or short side; VideoSize rounds both
/// sides down to even numbers. WritePng assembles the PNG chunks, zlib data and CRC by hand. Video
/// and audio come from an ffmpeg process, which can be set through the FFMPEG variable. A start
/// failure or a nonzero exit throws InvalidOperationException, which AdvanceAsync records as a
/// failed task.
/// </summary>
public enum MediaKind { Image, Video, Audio }

public static class Media
{
    /// <summary>
    /// What an endpoint makes, read from its name: anything with "video" in it is a video, then
    /// speech and music words make audio, then the other video families; the rest are images.
    /// </summary>
    public static MediaKind KindOf(string endpoint)
    {
        var name = endpoint.ToLowerInvariant();
        if (name.Contains("video")) return MediaKind.Video;
        if (new[] { "speech", "tts", "voice", "audio", "eleven", "music", "suno", "sound", "dialogue", "lyrics" }.Any(name.Contains)) return MediaKind.Audio;
        if (new[] { "kling", "veo", "sora", "seedance", "hailuo", "wan/", "pixverse", "vidu", "omni", "lipsync", "avatar", "animate", "motion", "h3-turbo", "extend", "runway", "pika" }.Any(name.Contains)) return MediaKind.Video;
        return MediaKind.Image;
    }

    public static string Text(JsonObject input, params string[] names) =>
        names.Select(name => input[name]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? input[name]!.GetValue<string>() : null)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    public static double? Number(JsonObject input, params string[] names)
    {
        foreach (var name in names)
        {
            var raw = input[name]?.ToString().Trim().TrimEnd('s', 'S');
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0) return value;
        }
        return null;
    }

    /// <summary>Image size from image_size (pixels or a named shape), resolution and aspect ratio.</summary>
    public static (int Width, int Height) ImageSize(JsonObject input)
    {
        if (input["image_size"] is JsonObject size && size["width"] is not null && size["height"] is not null)
            return (Math.Clamp(size["width"]!.GetValue<int>(), 16, 8192), Math.Clamp(size["height"]!.GetValue<int>(), 16, 8192));
        var resolution = Text(input, "resolution", "image_size", "size", "quality");
        var parts = resolution.ToLowerInvariant().Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0) return (w, h);
        var side = resolution.ToUpperInvariant() switch { "0.5K" => 512, "2K" => 2048, "3K" => 3072, "4K" => 4096, "1.5K" => 1536, _ => 1024 };
        return Shape(side, Text(input, "aspect_ratio"));
    }

    /// <summary>Video frame size from a resolution such as "720p", "2K" or "4k" and the aspect ratio.</summary>
    public static (int Width, int Height) VideoSize(JsonObject input)
    {
        var resolution = Text(input, "resolution", "mode").ToLowerInvariant();
        var height = resolution switch
        {
            "4k" => 2160, "2k" => 1440, "std" => 720, "pro" => 1080,
            _ when resolution.EndsWith('p') && int.TryParse(resolution[..^1], out var lines) => lines,
            _ => 720
        };
        var (width, high) = Shape(height, Text(input, "aspect_ratio"), shortSide: true);
        return (width / 2 * 2, high / 2 * 2);
    }

    private static (int Width, int Height) Shape(int side, string aspect, bool shortSide = false)
    {
        var parts = aspect.Split(':');
        if (parts.Length != 2 || !double.TryParse(parts[0], out var a) || !double.TryParse(parts[1], out var b) || a <= 0 || b <= 0) return (side, side);
        var ratio = a / b;
        if (shortSide) return ratio >= 1 ? ((int)Math.Round(side * ratio), side) : (side, (int)Math.Round(side / ratio));
        return ratio >= 1 ? (side, (int)Math.Round(side / ratio)) : ((int)Math.Round(side * ratio), side);
    }

    /// <summary>Seconds asked for: duration, duration_seconds, or frames over frame rate; else the default.</summary>
    public static double Seconds(JsonObject input, double fallback) =>
        Number(input, "duration", "duration_seconds", "video_duration", "length") ??
        (Number(input, "num_frames") is { } frames ? frames / (Number(input, "frames_per_second", "fps") ?? 24) : fallback);

    /// <summary>A PNG whose diagonal gradient is coloured from the prompt's hash.</summary>
    public static void WritePng(string path, int width, int height, string seedText)
    {
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes(seedText));
        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2; // 8-bit RGB
        Chunk(file, "IHDR", header);
        using var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, true))
        {
            var row = new byte[1 + width * 3];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var t = (x + y) * 255 / Math.Max(1, width + height - 2);
                    row[1 + x * 3] = (byte)(seed[0] + t);
                    row[2 + x * 3] = (byte)(seed[1] + (y * 255 / Math.Max(1, height - 1)));
                    row[3 + x * 3] = (byte)(seed[2] + (x * 255 / Math.Max(1, width - 1)));
                }
                zlib.Write(row);
            }
        }
        Chunk(file, "IDAT", raw.ToArray());
        Chunk(file, "IEND", []);
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        stream.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, Crc32(typed));
        stream.Write(length);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }

    public static Task WriteVideoAsync(string path, int width, int height, double seconds) =>
        FfmpegAsync($"-f lavfi -i testsrc2=s={width}x{height}:r=24:d={Invariant(seconds)} -f lavfi -i sine=frequency=330:duration={Invariant(seconds)} " +
                    $"-shortest -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -movflags +faststart \"{path}\"");

    public static Task WriteAudioAsync(string path, double seconds) =>
        FfmpegAsync($"-f lavfi -i sine=frequency=220:duration={Invariant(seconds)} \"{path}\"");

    /// <summary>A media file's length in seconds, as ffprobe reads it.</summary>
    public static async Task<double?> DurationAsync(string path)
    {
        var start = new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path]) { RedirectStandardOutput = true };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ffprobe could not be started.");
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return double.TryParse(output.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : null;
    }

    private static string Invariant(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private static async Task FfmpegAsync(string arguments)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("FFMPEG") ?? "ffmpeg", "-hide_banner -loglevel error -y " + arguments)
        { RedirectStandardError = true, UseShellExecute = false };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg could not be started.");
        var errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + errors);
    }
}
