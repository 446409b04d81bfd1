// Stand-in for the Windows Runtime media stack: the ffmpeg and ffprobe runner behind it. The tools
// are looked for in tools/ beside the program (as the program's own code does), then on PATH.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Windows.Media.Core;

internal static class Ffmpeg
{
    public static string Tool(string name)
    {
        foreach (var candidate in new[] { name, name + ".exe" })
        {
            var bundled = Path.Combine(AppContext.BaseDirectory, "tools", candidate);
            if (File.Exists(bundled)) return bundled;
        }
        return name;
    }

    /// <summary>Runs the tool; progress reads ffmpeg's out_time against the expected length.</summary>
    public static async Task<string> RunAsync(string tool, IEnumerable<string> arguments, CancellationToken cancellationToken, double? totalSeconds = null, Action<double>? progress = null)
    {
        var start = new ProcessStartInfo(Tool(tool)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        if (progress is not null) { start.ArgumentList.Add("-progress"); start.ArgumentList.Add("pipe:1"); start.ArgumentList.Add("-nostats"); }
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"Could not start {tool}.");
        using var registration = cancellationToken.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var output = new System.Text.StringBuilder();
        while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
        {
            output.AppendLine(line);
            if (progress is not null && totalSeconds is > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(line[12..], out var micros))
                progress(Math.Clamp(micros / 1_000_000d / totalSeconds.Value * 100, 0, 100));
        }
        await process.WaitForExitAsync(CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
        // Failures surface as Media Foundation errors do on Windows.
        if (process.ExitCode != 0) throw new System.Runtime.InteropServices.COMException($"{tool} failed: {(await error).Trim()}", unchecked((int)0xC00D5212));
        progress?.Invoke(100);
        return output.ToString();
    }

    public static async Task<JsonElement> ProbeAsync(string path, CancellationToken cancellationToken = default)
    {
        var json = await RunAsync("ffprobe", ["-v", "error", "-print_format", "json", "-show_streams", "-show_format", path], cancellationToken);
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    public static double? Duration(JsonElement probe) =>
        probe.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var value)
        && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : null;

    public static JsonElement? Stream(JsonElement probe, string type) =>
        probe.TryGetProperty("streams", out var streams)
            ? streams.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(s => s!.Value.TryGetProperty("codec_type", out var t) && t.GetString() == type)
            : null;

    public static string Text(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
