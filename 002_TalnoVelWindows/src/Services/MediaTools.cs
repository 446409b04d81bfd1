/*
 * Runs the bundled ffmpeg and ffprobe and reads media facts from their output. MediaTools starts a
 * tool, follows ffmpeg's progress lines, and turns a non-zero exit into an exception. ProbeAsync
 * parses ffprobe's JSON and treats any failure as null. WindowsInputMetadataReader uses the probe
 * to describe video, audio and image inputs. WindowsMediaTranscodeFallback builds the ffmpeg
 * arguments for exports that fall back to ffmpeg, and WindowsAudioStreamProbe decides when that
 * fallback applies.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Runs the media tools bundled beside the program (tools/ffmpeg and tools/ffprobe, with ".exe" on
/// Windows), as the other media services do.
/// </summary>
internal static class MediaTools
{
    public static string Path(string tool) =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "tools", tool + (OperatingSystem.IsWindows() ? ".exe" : ""));

    public static async Task<string> RunAsync(string tool, IEnumerable<string> arguments, CancellationToken cancellationToken, double? totalSeconds = null, IProgress<double>? progress = null)
    {
        var executable = Path(tool);
        if (!File.Exists(executable)) throw new InvalidOperationException("This step needs TalnoVel's bundled media tools.");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // These options come before the caller's arguments and make ffmpeg write key=value
        // progress lines to standard output, which the loop below parses.
        if (progress is not null) foreach (var argument in new[] { "-progress", "pipe:1", "-nostats" }) start.ArgumentList.Add(argument);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"Could not start {tool}.");
        // Cancelling kills the whole process tree; a process that exits at the same moment throws,
        // and that is ignored.
        using var registration = cancellationToken.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        // Standard error is read at the same time as standard output, so neither pipe fills and
        // stalls the tool. The reads themselves are not cancellable and end when the killed
        // process closes its pipes.
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var output = new System.Text.StringBuilder();
        while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
        {
            output.AppendLine(line);
            // ffmpeg reports its position in microseconds; progress runs from 0 to 1.
            if (progress is not null && totalSeconds is > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line[12..], out var micros))
                progress.Report(Math.Clamp(micros / 1_000_000d / totalSeconds.Value, 0, 1));
        }
        await process.WaitForExitAsync(CancellationToken.None);
        // Checked after exit, so a killed process surfaces as cancellation and not as a tool
        // failure.
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            var message = (await error).Trim();
            // Only the first 1200 characters of the tool's error output are kept in the message.
            throw new InvalidOperationException($"{tool} failed: {message[..Math.Min(message.Length, 1200)]}");
        }
        return output.ToString();
    }

    public static async Task<JsonElement?> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file, a missing tool, a non-zero exit or unreadable JSON all give null.
        // Cancellation still throws.
        if (!File.Exists(path)) return null;
        try
        {
            var json = await RunAsync("ffprobe", ["-v", "error", "-print_format", "json", "-show_streams", "-show_format", path], cancellationToken);
            using var document = JsonDocument.Parse(json);
            // The element is cloned because the JsonDocument that owns it is disposed when the
            // method returns.
            return document.RootElement.Clone();
        }
        catch (Exception exception) when (exception is InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first stream whose codec_type matches, or null if there is none or no "streams"
    /// array.
    /// </summary>
    public static JsonElement? Stream(JsonElement probe, string type) =>
        probe.TryGetProperty("streams", out var streams)
            ? streams.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(stream => stream!.Value.TryGetProperty("codec_type", out var kind) && kind.GetString() == type)
            : null;

    /// <summary>
    /// ffprobe writes many numbers as JSON strings, so the value's text is parsed with the
    /// invariant culture. Non-numeric or non-finite values give null.
    /// </summary>
    public static double? Number(JsonElement? element, string name) =>
        element is { } value && value.TryGetProperty(name, out var text)
        && double.TryParse(text.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    /// <summary>
    /// At most six decimals and no trailing zeros, with a dot separator: 1.5 gives "1.5" and 2.0
    /// gives "2".
    /// </summary>
    public static string Seconds(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>What a video file holds: its reference metadata and its frame size.</summary>
public sealed record VideoInputInfo(VideoMediaReferenceMetadata Metadata, uint Width, uint Height);

/// <summary>
/// Reads the size, length and frame rate of inputs with ffprobe. A file that can't be read gives
/// null (video, audio) or an exception (image size).
/// </summary>
public static class WindowsInputMetadataReader
{
    public static async Task<VideoInputInfo?> VideoAsync(string? path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path) || await MediaTools.ProbeAsync(path, cancellationToken) is not { } probe
            || MediaTools.Stream(probe, "video") is not { } video) return null;
        // A missing width or height becomes 0 instead of failing.
        var width = (uint)(MediaTools.Number(video, "width") ?? 0);
        var height = (uint)(MediaTools.Number(video, "height") ?? 0);
        // The container duration is preferred, with the stream's own duration as a fallback.
        var duration = MediaTools.Number(probe.GetProperty("format"), "duration") ?? MediaTools.Number(video, "duration");
        var rate = video.TryGetProperty("avg_frame_rate", out var average) ? Ratio(average.GetString()) : null;
        // The nominal rate is used only when the average rate is missing or unusable.
        rate ??= video.TryGetProperty("r_frame_rate", out var nominal) ? Ratio(nominal.GetString()) : null;
        return new VideoInputInfo(new VideoMediaReferenceMetadata(System.IO.Path.GetFileName(path), new FileInfo(path).Length, duration, width, height, rate), width, height);
    }

    public static async Task<SeedanceAudioReferenceMetadata?> AudioAsync(string? path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path) || await MediaTools.ProbeAsync(path, cancellationToken) is not { } probe
            || MediaTools.Stream(probe, "audio") is not { } audio) return null;
        var duration = MediaTools.Number(probe.GetProperty("format"), "duration") ?? MediaTools.Number(audio, "duration");
        // The MIME type comes from the extension alone; .mp4 and .mov map to video/mp4, and
        // unknown extensions to a generic binary type.
        var mime = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg", ".wav" => "audio/wav", ".m4a" or ".aac" => "audio/mp4", ".flac" => "audio/flac", ".ogg" => "audio/ogg",
            ".mp4" or ".mov" => "video/mp4", _ => "application/octet-stream"
        };
        return new SeedanceAudioReferenceMetadata(System.IO.Path.GetFileName(path), mime, new FileInfo(path).Length, duration);
    }

    /// <summary>
    /// The pixel size of an image file or an image data URI.
    /// </summary>
    public static async Task<(uint Width, uint Height)> ImageSizeAsync(string source, CancellationToken cancellationToken = default)
    {
        var path = source;
        string? temporary = null;
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Only the text after the first comma is used, and it must be base64.
            var comma = source.IndexOf(',');
            if (comma < 0) throw new ArgumentException("The image data is not readable.");
            // The temporary file has no extension, so ffprobe goes by the file's contents.
            temporary = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talnovel-image-" + Guid.NewGuid().ToString("N"));
            await File.WriteAllBytesAsync(temporary, Convert.FromBase64String(source[(comma + 1)..]), cancellationToken);
            path = temporary;
        }
        try
        {
            // ffprobe lists a still image as a video stream, so the size is read from the "video"
            // stream. Both sides must be positive.
            if (await MediaTools.ProbeAsync(path, cancellationToken) is { } probe && MediaTools.Stream(probe, "video") is { } image
                && MediaTools.Number(image, "width") is { } width and > 0 && MediaTools.Number(image, "height") is { } height and > 0)
                return ((uint)width, (uint)height);
            throw new InvalidDataException("Could not read the image size.");
        }
        finally
        {
            // The temporary copy is deleted whether or not the probe succeeded.
            if (temporary is not null) File.Delete(temporary);
        }
    }

    /// <summary>
    /// A length as shown on a card: "12s", "2m 5s"; the first known value wins, "—" without one.
    /// </summary>
    public static string FormatDuration(double? seconds, double? fallbackSeconds)
    {
        // The fallback is used only when seconds is null; a zero or negative seconds value gives
        // "—" and does not fall back.
        if ((seconds ?? fallbackSeconds) is not { } value || !double.IsFinite(value) || value <= 0) return "—";
        // Example: 125.4 rounds to 125 and gives "2m 5s", 120 gives "2m", and 0.3 is raised to 1
        // and gives "1s".
        var whole = Math.Max(1, (int)Math.Round(value));
        return whole < 60 ? $"{whole}s" : whole % 60 == 0 ? $"{whole / 60}m" : $"{whole / 60}m {whole % 60}s";
    }

    /// <summary>
    /// Takes text of the form "numerator/denominator", for example "30000/1001" ≈ 29.97. Any part
    /// that is zero, negative or unparsable, as in "0/0", gives null.
    /// </summary>
    private static double? Ratio(string? text)
    {
        var parts = text?.Split('/');
        return parts is { Length: 2 } && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) && numerator > 0 && denominator > 0
            ? numerator / denominator : null;
    }
}

/// <summary>
/// Decides whether a failure came from the system's media codecs (Media Foundation errors, or a
/// format it does not support), in which case the bundled tools take over.
/// </summary>
public static class WindowsAudioStreamProbe
{
    /// <summary>
    /// The mask keeps only the high 16 bits of the HRESULT, so every error code in that one family
    /// matches, whatever its low 16-bit code.
    /// </summary>
    public static bool IsNativeCodecFailure(Exception exception) =>
        exception is NotSupportedException
        || exception is COMException && ((uint)exception.HResult & 0xFFFF0000) == 0xC00D0000;
}

/// <summary>
/// Exports with the bundled ffmpeg when the system transcoder can't: a video as H.264/AAC MP4, audio
/// as AAC, MP3 or PCM WAV by the destination's extension, optionally trimmed and at a new frame rate.
/// </summary>
public static class WindowsMediaTranscodeFallback
{
    public static async Task ExportAsync(string sourcePath, string destinationPath, bool isVideo, TimeSpan? start = null, TimeSpan? end = null,
        double? targetFrameRate = null, IProgress<double>? progress = null, CancellationToken cancellationToken = default, bool pcm = false, int bitsPerSample = 16)
    {
        var arguments = new List<string> { "-v", "error", "-y" };
        // Placing -ss before -i makes ffmpeg seek in the input, and a zero start adds nothing.
        if (start is { } from && from > TimeSpan.Zero) arguments.AddRange(["-ss", MediaTools.Seconds(from.TotalSeconds)]);
        arguments.AddRange(["-i", sourcePath]);
        // The length is end minus start, or end itself when there is no start. A zero or negative
        // span adds no -t and leaves length non-null, which skips the probe below.
        double? length = end is { } to ? (to - (start ?? TimeSpan.Zero)).TotalSeconds : null;
        if (length is > 0) arguments.AddRange(["-t", MediaTools.Seconds(length.Value)]);
        if (isVideo)
        {
            // Only the first video stream is kept, and all audio streams are optional, so silent
            // clips still convert.
            arguments.AddRange(["-map", "0:v:0", "-map", "0:a?", "-c:v", "libx264", "-preset", "fast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"]);
            if (targetFrameRate is > 0) arguments.AddRange(["-r", MediaTools.Seconds(targetFrameRate.Value)]);
        }
        else
        {
            // Video is dropped and only the first audio stream is kept; PCM depth is 24-bit only
            // when asked for exactly 24, and 16-bit otherwise.
            arguments.AddRange(["-vn", "-map", "0:a:0"]);
            arguments.AddRange(pcm || System.IO.Path.GetExtension(destinationPath).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? ["-c:a", bitsPerSample == 24 ? "pcm_s24le" : "pcm_s16le", "-f", "wav"]
                : System.IO.Path.GetExtension(destinationPath).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                    ? ["-c:a", "libmp3lame", "-b:a", "192k", "-f", "mp3"]
                    : ["-c:a", "aac", "-b:a", "192k", "-f", "ipod"]);
        }
        arguments.Add(destinationPath);
        // The source is probed only when no end was given, so that progress has a total to measure
        // against.
        if (length is null && await MediaTools.ProbeAsync(sourcePath, cancellationToken) is { } probe)
            length = MediaTools.Number(probe.GetProperty("format"), "duration");
        await MediaTools.RunAsync("ffmpeg", arguments, cancellationToken, length, progress);
        // Reports completion explicitly, because ffmpeg's last progress line may fall short of the
        // full length.
        progress?.Report(1);
    }
}
