/*
 * Records for provider pricing, lyrics candidates, usage line items and per-day or per-category
 * spend, plus an exception carrying a provider's status code, response body and request id. Usage
 * items get their category from the endpoint text by keyword matching. A mutable record holds one
 * speech cleanup job's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoVel.Windows.Models;

public sealed record KiePricingRecord(string ModelDescription, double CreditPrice, string CreditUnit, double UsdPrice, DateTimeOffset? FetchedAt = null);
public sealed record SunoLyricsCandidate(string Title, string Text);
public sealed record UsageLineItem(DateTimeOffset? Date, string Endpoint, double Cost, string Currency)
{
    /// <summary>
    /// Recomputed from Endpoint on every read, not stored.
    /// </summary>
    public UsageCategory Category => Classify(Endpoint);

    public static UsageCategory Classify(string endpoint)
    {
        var lower = endpoint.ToLowerInvariant();
        // Lowercased substring tests run in the order Audio, Video, Image, and the first match
        // wins: "suno-video" lands in Audio because "suno" is checked before "video". Anything
        // unmatched falls to Tools, and a null endpoint throws here.
        return new[] { "tts", "voice", "speech", "audio", "eleven", "music", "suno", "sounds", "persona" }.Any(lower.Contains)
            ? UsageCategory.Audio
            : new[] { "video", "kling", "veo", "sora", "seedance", "hailuo", "minimax", "wan" }.Any(lower.Contains)
                ? UsageCategory.Video
                : new[] { "image", "nano", "banana", "flux", "photo" }.Any(lower.Contains)
                    ? UsageCategory.Image
                    : UsageCategory.Tools;
    }
}

public sealed record UsageDaySpend(
    DateTimeOffset Date,
    double Cost,
    string Currency,
    IReadOnlyDictionary<UsageCategory, double> CategoryCosts);

public sealed record UsageCategoryTotal(UsageCategory Category, double Cost, string Currency);

/// <summary>
/// The optional details default to null, so it can be raised with only a provider and a message.
/// </summary>
public sealed class ProviderApiException : Exception
{
    public ProviderApiException(AIProvider provider, string message, int? statusCode = null, string? responseBody = null, string? requestId = null) : base(message)
    {
        Provider = provider;
        StatusCode = statusCode;
        ResponseBody = responseBody;
        RequestId = requestId;
    }

    public AIProvider Provider { get; }
    public int? StatusCode { get; }
    public string? ResponseBody { get; }
    public string? RequestId { get; }
}

/// <summary>
/// Its properties are settable so one instance is updated in place, and CreatedAt takes the UTC
/// time at construction unless it is set.
/// </summary>
public sealed record SpeechCleanupJobState
{
    public string Identity { get; set; } = "";
    public FalQueueSubmission? Submission { get; set; }
    public bool Submitted { get; set; }
    public string? Path { get; set; }
    public string? UploadedSourceUrl { get; set; }
    public double Strength { get; set; } = 0.874;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
