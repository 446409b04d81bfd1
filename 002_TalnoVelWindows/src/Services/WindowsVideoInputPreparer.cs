using System.Globalization;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Cuts the selected range of a video or audio input, as the upload for that provider and model
/// asks it (MediaSelectionPlanner.ForUpload), through the trim service. Without a selection the
/// input goes as it is.
/// </summary>
public static class WindowsMediaSelectionPreparer
{
    public static async Task<string> PrepareAsync(IMediaTrimService trim, string path, MediaSourceSelection? selection, AIProvider provider,
        VideoModelId model, bool isElement, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Media input is unavailable.", path);
        var upload = MediaSelectionPlanner.ForUpload(provider, model, selection, isElement);
        if (upload is null) return path;
        var source = File.Exists(upload.SourcePath) ? upload.SourcePath : path;
        var isVideo = FileSystemMediaLibrary.ReferenceKind(Path.GetExtension(source).ToLowerInvariant()) != "audio";
        var result = await trim.ExportAsync(new TrimExportRequest(source, TimeSpan.FromSeconds(upload.StartSeconds), TimeSpan.FromSeconds(upload.EndSeconds),
            isVideo, TimeSpan.FromSeconds(upload.SourceDurationSeconds)), null, cancellationToken);
        return result.OutputPath;
    }
}

/// <summary>Video inputs rewritten for providers that can't read them as they are.</summary>
public static class WindowsVideoInputPreparer
{
    /// <summary>
    /// Kling on KIE.ai refuses a video whose duration it can't read: the input is written again as
    /// an H.264/AAC MP4 with its index at the front.
    /// </summary>
    public static Task<string> PrepareKlingAsync(string path, string directory, CancellationToken cancellationToken = default) =>
        ConvertAsync(path, directory, "kling-mp4-v1", cancellationToken);

    /// <summary>An MP4 input is used as it is; any other container is converted to MP4.</summary>
    public static Task<string> EnsureMp4Async(string path, string directory, CancellationToken cancellationToken = default) =>
        Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase) && File.Exists(path)
            ? Task.FromResult(path)
            : ConvertAsync(path, directory, "mp4-v1", cancellationToken);

    private static Task<string> ConvertAsync(string path, string directory, string recipe, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Video input is unavailable.", path);
        return PreparedReferenceCache.GetOrCreateAsync(path, directory, recipe, ".mp4", async staging =>
        {
            var target = Path.Combine(staging, "video.mp4");
            await WindowsMediaTranscodeFallback.ExportAsync(path, target, isVideo: true, cancellationToken: cancellationToken);
            return target;
        }, cancellationToken);
    }
}

/// <summary>The last frame of a video as a PNG, kept per file version in the cache folder.</summary>
public static class WindowsVideoEndFrameService
{
    public static async Task<VideoEndFrame> PrepareAsync(string path, string cacheDirectory, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Video input is unavailable.", path);
        var info = new FileInfo(path);
        var key = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}")))[..32];
        var output = Path.Combine(cacheDirectory, $"end-frame-{key}.png");
        var timeFile = output + ".time";
        if (File.Exists(output) && File.Exists(timeFile)
            && double.TryParse(await File.ReadAllTextAsync(timeFile, cancellationToken), NumberStyles.Float, CultureInfo.InvariantCulture, out var cached))
            return new VideoEndFrame(output, cached);

        var duration = (await WindowsInputMetadataReader.VideoAsync(path, cancellationToken))?.Metadata.DurationSeconds
            ?? throw new InvalidDataException("The video could not be read.");
        // The timestamps of the frames in the last two seconds; the greatest is the last frame.
        var times = await MediaTools.RunAsync("ffprobe",
        [
            "-v", "error", "-select_streams", "v:0", "-read_intervals", MediaTools.Seconds(Math.Max(0, duration - 2)) + "%",
            "-show_entries", "frame=best_effort_timestamp_time", "-of", "csv=p=0", path,
        ], cancellationToken);
        var last = times.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => double.TryParse(line.TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var time) ? time : (double?)null)
            .Where(time => time is not null).DefaultIfEmpty(null).Max()
            ?? throw new InvalidDataException("The video has no frames to take the end frame from.");
        Directory.CreateDirectory(cacheDirectory);
        var staging = output + "." + Guid.NewGuid().ToString("N") + ".png";
        try
        {
            await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-ss", MediaTools.Seconds(last), "-i", path, "-frames:v", "1", staging], cancellationToken);
            File.Move(staging, output, overwrite: true);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
        }
        await File.WriteAllTextAsync(timeFile, last.ToString("R", CultureInfo.InvariantCulture), cancellationToken);
        return new VideoEndFrame(output, last);
    }
}
