using System.Diagnostics;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Menu-preview reference padding: a short normalized reference is
/// extended to the live model's minimum with the last frame (video)
/// or trailing silence (audio), preserving the original cut's offset.
/// Only prepared copies are padded; the source file is never modified.
/// </summary>
public static class WindowsPreviewReferencePadding
{
    /// <summary>
    /// Returns the path to use: the original when long enough, or a
    /// latest-overwrite staged padded copy otherwise.
    /// </summary>
    public static async Task<string> PrepareAsync(
        string localPath,
        bool video,
        double sourceSeconds,
        double minimum,
        MediaSourceSelection? selection,
        string directory,
        CancellationToken cancellationToken = default)
    {
        // Existence is checked on the selection's source before the length test, so a missing
        // original throws even when no padding would be needed.
        var source = selection?.SourcePath ?? localPath;
        if (!File.Exists(source))
            throw new FileNotFoundException("The reference original is missing.", source);
        if (sourceSeconds >= minimum) return localPath;
        var executable = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
        if (!File.Exists(executable))
            throw new FileNotFoundException("Bundled FFmpeg is unavailable.", executable);
        // Invariant formatting keeps the key stable across cultures. A null selection leaves its
        // two fields empty.
        var key = FormattableString.Invariant(
            $"pad-v2:{video}:{sourceSeconds}:{minimum}:{selection?.StartSeconds}:{selection?.EndSeconds}");
        return await PreparedReferenceCache.GetOrCreateAsync(
            source, directory, key, video ? ".mp4" : ".wav", async staging =>
        {
            var output = Path.Combine(staging, video ? "padded.mp4" : "padded.wav");
            var info = new ProcessStartInfo(executable)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true
            };
            double target;
            if (video)
            {
                // Whole source frames, so the padded length is never
                // short of the minimum by a partial frame.
                var frame = (await WindowsInputMetadataReader.VideoAsync(source,
                    cancellationToken))?.Metadata.FrameRate;
                // With minimum 5 at 29.97 fps, 149.85 frames rounds up to 150, giving about 5.005
                // s. The 1e-7 stops an exact product such as 5 × 24 = 120 from rounding up to 121.
                target = frame is > 0 && double.IsFinite(frame.Value)
                    ? double.Ceiling(minimum * frame.Value - 1e-7) / frame.Value
                    : minimum;
            }
            else target = minimum;
            foreach (var argument in PreviewReferencePadding.Arguments(
                source, output, video, sourceSeconds, target, selection))
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ??
                throw new IOException("Could not start media preparation.");
            using var registration = cancellationToken.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
            });
            // Both pipes are drained while waiting, so a full stderr buffer cannot stall the tool.
            var errorRead = process.StandardError.ReadToEndAsync(cancellationToken);
            var outputRead = process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            await outputRead;
            var diagnostics = await errorRead;
            if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
                throw new IOException("Reference padding failed: " + diagnostics.Trim());
            // Verify the actual output length, defending against a
            // muxer cap or a silence-padding shortfall.
            var observed = video
                ? (await WindowsInputMetadataReader.VideoAsync(output))?.Metadata.DurationSeconds
                : (await WindowsInputMetadataReader.AudioAsync(output))?.DurationSeconds;
            // The result must reach the minimum and may exceed the frame-rounded target by at most
            // 0.1 s.
            if (observed is null || observed.Value < minimum || observed.Value > target + 0.1)
                throw new IOException("Could not verify the duration of the prepared reference.");
            return output;
        }, cancellationToken);
    }
}
