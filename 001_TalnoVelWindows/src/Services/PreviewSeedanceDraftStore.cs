/*
 * Stores recovery records for Seedance drafts as a JSON list and builds the requests around them.
 * Apply turns a Seedance 2.5 request into a 480p draft. ExtractDraftId pulls the draft identifier
 * from a provider response. Save keeps one record per provider, account and id, and FinalRequest
 * builds the 1080p completion call from a stored record. A static lock serializes file access
 * across instances, and CompletionLock hands out one single-slot semaphore per draft key.
 */
using TalnoVel.Windows.Models;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

/// <summary>Preview-only recovery record for a completed low-cost Seedance draft.</summary>
public sealed record PreviewSeedanceDraft
    (string Id, AIProvider Provider, string Account, DateTimeOffset CreatedAt,
     string? DraftId = null, string? PreviewPath = null, string? FinalPath = null,
     bool CompletionStarted = false, FalQueueSubmission? Completion = null,
     double? FinalCostUSD = null, string? FinalRemoteURL = null,
     string? FinalEndpoint = null) { public bool Expired => CreatedAt.AddDays(7) <= DateTimeOffset.UtcNow; }

public sealed class PreviewSeedanceDraftStore
{
    /// <summary>
    /// The lock is static, so every instance, including each new one from Current, shares it; C#
    /// locks are reentrant, so Save can call Read while holding it.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CompletionLocks = new();
    private string _path;
    /// <summary>
    /// A semaphore is created on first request for a provider:account:id key and then stays in the
    /// static dictionary for reuse.
    /// </summary>
    public static SemaphoreSlim CompletionLock(PreviewSeedanceDraft draft) =>
        CompletionLocks.GetOrAdd($"{draft.Provider}:{draft.Account}:{draft.Id}", _ => new(1, 1));
    public PreviewSeedanceDraftStore(string path) => _path = path;
    public static PreviewSeedanceDraftStore Current => new(Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "seedance-drafts.json"));
    public static string AccountHash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim())));
    public IReadOnlyList<PreviewSeedanceDraft> Read() { lock (Sync) return File.Exists(_path) ? JsonSerializer.Deserialize<List<PreviewSeedanceDraft>>(File.ReadAllText(_path)) ?? new() : new(); }
    public void Save(PreviewSeedanceDraft value)
    {
        lock (Sync)
        {
            // Drops any record with the same id, provider and account, then inserts the new one
            // first, so the list has no duplicates and the latest save leads.
            var values = Read().Where(x => x.Id != value.Id || x.Provider != value.Provider || x.Account != value.Account).ToList();
            values.Insert(0, value);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writes to a uniquely named temporary file and then moves it over the target. The
            // finally block deletes the temporary file only if the move did not happen.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, JsonSerializer.Serialize(values)); File.Move(temp, _path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
    public static string? ExtractDraftId(JsonElement value, int depth = 0)
    {
        // Recursion stops past depth 8. A string value is parsed as JSON, so a resultJson string
        // such as {"draft_id":"d1"} yields d1, while an unparseable string gives null.
        if (depth > 8) return null;
        if (value.ValueKind == JsonValueKind.String)
        {
            try { using var nested = JsonDocument.Parse(value.GetString()!); return ExtractDraftId(nested.RootElement, depth + 1); }
            catch (JsonException) { return null; }
        }
        if (value.ValueKind != JsonValueKind.Object) return null;
        foreach (var key in new[] { "draft_id", "draft_task_id", "draftId", "draftTaskId" })
            if (value.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(element.GetString())) return element.GetString();
        // The direct id keys are checked before these wrapper properties, and the first wrapper
        // that yields an id wins.
        foreach (var key in new[] { "data", "resultJson", "resultObject", "origin_data", "result", "output" })
            if (value.TryGetProperty(key, out var nested) && ExtractDraftId(nested, depth + 1) is { } found) return found;
        return null;
    }
    /// <summary>
    /// Looks for draft set to true inside the "input" dictionary when there is one, and on the
    /// top-level payload otherwise.
    /// </summary>
    public static bool IsDraftRequest(MediaGenerationRequest request) =>
        (request.Endpoint.Contains("seedance-2.5") || request.Endpoint == "bytedance/seedance-2-5") &&
        ((request.Payload.GetValueOrDefault("input") as IReadOnlyDictionary<string, object?>
            ?? request.Payload).GetValueOrDefault("draft") is true);
    public static MediaGenerationRequest FinalRequest(PreviewSeedanceDraft draft)
    {
        // A draft without an id always throws, while an expired draft throws only when no
        // completion submission is recorded.
        if (string.IsNullOrWhiteSpace(draft.DraftId) || draft.Expired && draft.Completion is null)
            throw new InvalidOperationException("Draft has expired or has no completion ID.");
        return draft.Provider == AIProvider.Kie
            ? new("bytedance/seedance-2-5-draft", new Dictionary<string, object?>
            { ["model"] = "bytedance/seedance-2-5-draft",
              ["input"] = new Dictionary<string, object?>
              { ["draft_task_id"] = draft.DraftId, ["resolution"] = "1080p",
                ["output_format"] = "mp4" }}, "video", ".mp4")
            : new("bytedance/seedance-2.5/draft/complete", new Dictionary<string, object?>
            { ["draft_id"] = draft.DraftId, ["resolution"] = "1080p" }, "video", ".mp4");
    }
    public static MediaGenerationRequest Apply(MediaGenerationRequest request, bool enabled)
    {
        if (!enabled) return request;
        var payload = new Dictionary<string, object?>(request.Payload);
        bool kie = request.Endpoint == "bytedance/seedance-2-5";
        // The KIE endpoint nests parameters under "input", so a copy of that dictionary is edited
        // and put back. Other endpoints edit the copied top-level payload, so the incoming
        // request's dictionaries stay unchanged.
        var input = kie ? new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)payload["input"]!) : payload;
        input["draft"] = true; input["resolution"] = "480p";
        if (kie) payload["input"] = input;
        return request with { Payload = payload };
    }
}
