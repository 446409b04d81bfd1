/*
 * Produces a support report as indented JSON and packs it into a zip. Classify reduces each error
 * message to a category, an optional 4xx/5xx status and an optional task ID. Build passes at most
 * 30 messages through Classify and adds runtime, reference-directory and Premiere-heartbeat facts.
 * ExportZip writes that report plus a fixed README into a uniquely named archive and deletes a
 * partial archive if writing fails.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVel.Windows.Services;

/// <summary>Allowlisted Preview-only evidence; raw failing responses are never published.</summary>
public static class PreviewDiagnostics
{
    public sealed record Failure(DateTimeOffset Date, string Category, int? HttpStatus, string? TaskId);

    public static Failure Classify(string message)
    {
        var lower = message.ToLowerInvariant();
        // The groups are checked top to bottom and the first match wins, so "connection timed out"
        // becomes timeout rather than network, and "validation: low balance" becomes
        // input-validation. A message matching no group becomes "generation".
        string category = lower.Contains("timeout") || lower.Contains("timed out") ? "timeout" : lower.Contains("ssl") || lower.Contains("tls") ? "tls" : lower.Contains("network") || lower.Contains("connection") ? "network" : lower.Contains("validation") || lower.Contains("invalid parameter") ? "input-validation" : lower.Contains("credit") || lower.Contains("balance") ? "billing" : lower.Contains("copyright") || lower.Contains("safety") ? "provider-policy" : "generation";
        // The status needs "error", "status" or "code", then spaces or colons, then a number from
        // 400 to 599, so "status: 503" gives 503 and "status 200" gives null. The task ID needs
        // "task id:" or "request id:" followed by 16 to 64 hex digits or hyphens, matched
        // case-insensitively.
        return new(DateTimeOffset.UtcNow, category, int.TryParse(Match(@"(?:error|status|code)[ :]+([45][0-9]{2})\b"), out var status) ? status : null, Match(@"(?:task|request) id:[ ]*([a-f0-9-]{16,64})\b"));

        string? Match(string pattern)
        {
            var m = Regex.Match(message, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    public static string Build(AppPaths paths, IEnumerable<string>? errors = null, string? provider = null, string? model = null, string? version = null)
    {
        int entries = 0; double? age = null;
        // Enumeration stops at 100,000 entries. A missing or inaccessible directory leaves the
        // count at 0.
        try { entries = Directory.EnumerateFiles(paths.ReferenceDirectory).Take(100_000).Count(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The age is clamped at 0, so a write time in the future does not give a negative value;
        // with no heartbeat file it stays null.
        if (File.Exists(paths.PremiereHeartbeatFilePath)) age = Math.Max(0, (DateTime.UtcNow - File.GetLastWriteTimeUtc(paths.PremiereHeartbeatFilePath)).TotalSeconds);
        // Failures appear only as Classify output (time, category, status, ID), so message text
        // itself is not serialized.
        return JsonSerializer.Serialize(new { SchemaVersion = 2, App = PreviewRuntime.IsEnabled ? "TalnoVel Preview" : "TalnoVel", AppVersion = version ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(), Provider = provider, Model = model, CreatedAt = DateTimeOffset.UtcNow, OperatingSystem = RuntimeInformation.OSDescription, Architecture = RuntimeInformation.ProcessArchitecture.ToString(), ProcessorCount = Environment.ProcessorCount, Framework = RuntimeInformation.FrameworkDescription, ProductionLibraryUntouched = !PreviewRuntime.IsEnabled, HasSandboxDataDirectory = Directory.Exists(paths.DataDirectory), ReferenceEntryCount = entries, PremiereHeartbeatAgeSeconds = age, RecentFailures = (errors ?? []).Take(30).Select(Classify).ToArray() }, new JsonSerializerOptions { WriteIndented = true });
    }

    public static string ExportZip(AppPaths paths, string directory, IEnumerable<string>? errors = null, string? provider = null, string? model = null, string? version = null)
    {
        Directory.CreateDirectory(directory);
        var zip = Path.Combine(directory, $"TalnoVel-diagnostics-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        // The using declaration closes the archive when the try block exits, so the catch can
        // delete the partial file before rethrowing.
        try
        {
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            // Each writer is disposed before the next entry is created, because a zip archive in
            // Create mode allows only one open entry stream at a time.
            using (var writer = new StreamWriter(archive.CreateEntry("report.json").Open())) writer.Write(Build(paths, errors, provider, model, version));
            using (var writer = new StreamWriter(archive.CreateEntry("README.txt").Open())) writer.Write("TalnoVel support report. System checks, error categories and task IDs only. No keys, prompts, media, raw logs or local paths. Created locally; nothing was sent automatically.");
            return zip;
        }
        catch { if (File.Exists(zip)) File.Delete(zip); throw; }
    }
}
