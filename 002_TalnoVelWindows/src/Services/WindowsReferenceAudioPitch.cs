/*
 * Shifts the pitch of a reference's audio by a number of cents while keeping its tempo, and
 * returns a cached copy of the result. PrepareAsync first runs the bundled ffprobe to find an
 * audio stream and its duration. It then asks PreparedReferenceCache for a file keyed by cents and
 * the video flag, and runs the bundled ffmpeg only inside the creation callback. Both tools go
 * through RunAsync, which kills the process tree on cancellation and throws on a nonzero exit.
 * Zero cents, or a video with no audio stream, returns the source path unchanged.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

public static class WindowsReferenceAudioPitch
{
    public static async Task<string> PrepareAsync(
        string source,
        string directory,
        bool video,
        int cents,
        CancellationToken ct = default)
    {
        if (cents == 0) return source;
        // Accepted range is -200 to 200 cents, that is, at most two semitones either way.
        if (cents is < -200 or > 200)
            throw new ArgumentOutOfRangeException(nameof(cents));
        var probe = await RunAsync("ffprobe.exe", new[]
        {
            "-v", "error", "-select_streams", "a",
            "-show_entries", "stream=index,duration:format=duration",
            "-of", "json", Path.GetFullPath(source)
        }, ct);
        using var metadata = JsonDocument.Parse(probe);
        if (metadata.RootElement.GetProperty("streams").GetArrayLength() == 0)
        {
            if (video) return source;
            throw new InvalidOperationException(
                "This reference has no readable audio track.");
        }
        var stream = metadata.RootElement.GetProperty("streams")[0];
        // Video uses the container duration. Audio prefers the stream's own duration and falls
        // back to the container's when the stream has none.
        var text = video || !stream.TryGetProperty("duration", out var d)
            ? metadata.RootElement.GetProperty("format").GetProperty("duration").ToString()
            : d.ToString();
        if (!double.TryParse(text,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            || !double.IsFinite(seconds) || seconds <= 0)
            throw new InvalidOperationException("Could not read reference audio duration.");
        return await PreparedReferenceCache.GetOrCreateAsync(
            source, directory, $"reference-pitch-v1:{cents}:{video}",
            video ? ".mp4" : ".wav", async work =>
            {
                var output = Path.Combine(work, video ? "shifted.mp4" : "shifted.wav");
                // Converts cents to a frequency ratio, for example 100 cents gives 2^(100/1200) ≈
                // 1.0595, one semitone up. The "R" invariant format keeps a period as the decimal
                // separator.
                var ratio = Math.Pow(2.0, cents / 1200.0)
                    .ToString("R", CultureInfo.InvariantCulture);
                var duration = seconds.ToString("R", CultureInfo.InvariantCulture);
                var args = new List<string>
                {
                    "-v", "error", "-nostdin", "-y", "-i", Path.GetFullPath(source)
                };
                // Video copies its first video stream unchanged and maps every audio stream.
                // Audio-only output keeps the first audio stream and drops any video.
                if (video) args.AddRange(new[] { "-map", "0:v:0", "-map", "0:a", "-c:v", "copy" });
                else args.AddRange(new[] { "-map", "0:a:0", "-vn" });
                // apad followed by atrim first pads with silence and then cuts to the probed
                // duration, so the audio length is held to the source's measured length.
                args.AddRange(new[]
                {
                    "-af", $"rubberband=tempo=1:pitch={ratio},apad,atrim=duration={duration}"
                });
                if (video) args.AddRange(new[] { "-c:a", "aac", "-b:a", "256k", "-movflags", "+faststart" });
                else args.AddRange(new[] { "-c:a", "pcm_s24le" });
                args.Add(output);
                await RunAsync("ffmpeg.exe", args, ct);
                return output;
            }, ct);
    }

    private static async Task<string> RunAsync(
        string executable,
        IEnumerable<string> arguments,
        CancellationToken ct)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "tools", executable);
        if (!File.Exists(path))
            throw new InvalidOperationException(
                "Audio pitch requires TalnoVel's bundled FFmpeg. Reinstall TalnoVel to restore it.");
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ??
            throw new InvalidOperationException("Could not start Audio pitch.");
        using var registration = ct.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        });
        // Both pipes are read before waiting on exit, so a full output buffer cannot stall the
        // tool.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(ct);
        var diagnostics = await error;
        // A cancellation that arrives after the exit wait is reported as cancellation rather than
        // as a tool failure.
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                "Audio pitch failed: " + diagnostics[..Math.Min(diagnostics.Length, 1200)].Trim());
        // For ffprobe this is the JSON text that PrepareAsync parses.
        return await output;
    }
}
