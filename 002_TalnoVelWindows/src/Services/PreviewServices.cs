using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Collections.Generic;


namespace TalnoVel.Windows.Services;

public sealed record TrimExportResult(
    string OutputPath,
    TimeSpan Duration);

public sealed record VideoCompatibilityResult(
    string OutputPath,
    double SourceFrameRate,
    bool WasNormalized);


public sealed record BridgeCommand(
    string Id,
    string Action,
    DateTimeOffset CreatedAt,
    string SourcePath,
    string SourceKind,
    string SourceApplication,
    bool IsStale = false,
    double? ExpectedDurationSeconds = null,
    PreviewBridgeOrigin? PreviewOrigin = null);

public static class PreviewAudioDSP
{
    public sealed record Segment(string Path, double PauseAfter);

    // Dialogue pauses are capped at thirty seconds by the product contract.

    public static async Task<double> DurationAsync(string source, CancellationToken ct = default)
    {
        using var document = JsonDocument.Parse(await RunAsync(
            "ffprobe",
            ["-v", "error", "-show_entries", "format=duration", "-of", "json", Path.GetFullPath(source)],
            ct));
        if (!double.TryParse(
                document.RootElement.GetProperty("format").GetProperty("duration").ToString(),
                CultureInfo.InvariantCulture,
                out var duration)
            || !double.IsFinite(duration) || duration <= 0)
        {
            throw new InvalidOperationException("Could not read audio duration.");
        }
        return duration;
    }

    /// <summary>Persists a generated 48 kHz PCM timeline.</summary>
    public static async Task RenderAsync(IReadOnlyList<Segment> segments, string output, double? targetDuration = null, CancellationToken ct = default)
    {
        if (segments.Count == 0) throw new ArgumentException("Generate at least one dialogue line.");
        if (File.Exists(output)) throw new IOException("Choose a new output filename; originals are never overwritten.");
        var arguments = new List<string> { "-v", "error", "-nostdin", "-n" };
        var filters = new List<string>();
        var labels = new List<string>();
        double duration = 0;
        for (int index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            if (!double.IsFinite(segment.PauseAfter) || segment.PauseAfter is < 0 or > 30)
                throw new ArgumentException("Pauses must be 0–30 seconds.");
            var segmentDuration = await DurationAsync(segment.Path, ct);
            duration += segmentDuration + segment.PauseAfter;
            arguments.AddRange(["-i", Path.GetFullPath(segment.Path)]);
            filters.Add($"[{index}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad=pad_dur={N(segment.PauseAfter)}[line{index}]");
            labels.Add($"[line{index}]");
        }
        filters.Add(string.Concat(string.Join("", labels), $"concat=n={segments.Count}:v=0:a=1[mix]"));
        var output_label = "[mix]";
        if (targetDuration is { } outputDuration)
        {
            var factor = PreviewAudioContract.FitRate(duration, outputDuration);
            filters.Add($"[mix]rubberband=tempo={N(factor)}:pitch=1[fit]");
            output_label = "[fit]";
        }
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        arguments.AddRange(["-filter_complex", string.Join(";", filters), "-map", output_label, "-c:a", "pcm_s24le", "-ar", "48000", output]);
        try
        {
            await RunAsync("ffmpeg", arguments, ct);
            var actualDuration = await DurationAsync(output, ct);
            var expectedDuration = targetDuration ?? duration;
            if (Math.Abs(actualDuration - expectedDuration) > 0.15)
                throw new InvalidOperationException(
                    $"Audio export duration mismatch: expected {expectedDuration:F2}s, got {actualDuration:F2}s. Original audio is unchanged.");
        }
        catch
        {
            if (File.Exists(output))
            {
                File.Delete(output);
            }

            throw;
        }
    }
    static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    static async Task<string> RunAsync(string executable, IEnumerable<string> arguments, CancellationToken ct)
    {
        var tool = Path.Combine(AppContext.BaseDirectory, "tools", executable + (OperatingSystem.IsWindows() ? ".exe" : ""));
        if (!File.Exists(tool))
            throw new InvalidOperationException("Audio processing requires TalnoVel's bundled media tools.");
        var info = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start audio processing.");
        using var registration = ct.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        });
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        var message = await error;
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new InvalidOperationException("Audio processing failed: " + message[..Math.Min(message.Length, 1200)].Trim());
        return await output;
    }
}

public static class PreviewBridgeSender
{
    public static async Task SendAsync(AppPaths paths, string file, string mediaKind, string bin,
        PreviewBridgeOrigin origin, bool returnToOrigin, CancellationToken cancellationToken = default,
        string? returnMode = null)
    {
        if (!File.Exists(file)) throw new FileNotFoundException("The generated file is unavailable.", file);
        var id = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}";
        var requestBin = string.IsNullOrWhiteSpace(bin) ? "TalnoVel" : bin.Trim();
        var protocol = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["id"] = id,
            ["path"] = Path.GetFullPath(file),
            ["name"] = Path.GetFileName(file),
            ["kind"] = mediaKind,
            ["target"] = "premiere",
            ["priority"] = "4",
            ["bin"] = requestBin,
            ["select"] = "true",
            ["preview_origin"] = origin is { IsValid: true } knownOrigin ? knownOrigin : null,
            ["return_to_origin"] = returnToOrigin,
            ["local_preview"] = true,
            ["preview_target"] = new
            {
                required = true,
                mode = returnMode ?? (returnToOrigin ? "source" : "project"),
                requestBin,
                mediaKind,
                origin = origin is { IsValid: true } targetOrigin ? targetOrigin : null,
            },
            ["sent_at"] = DateTimeOffset.UtcNow,
        };
        Directory.CreateDirectory(paths.BridgeImportRequestsDirectory);
        var target = Path.Combine(paths.BridgeImportRequestsDirectory, id + ".json");
        var temporary = target + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(
                protocol,
                new JsonSerializerOptions{ WriteIndented = true }),
                cancellationToken);
            File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
