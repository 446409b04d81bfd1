/*
 * Immutable records for a queue-based generation service: submission handles and status snapshots
 * bind snake_case JSON names through JsonPropertyName, alongside plain billing, pricing, image and
 * progress records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
namespace TalnoVel.Windows.Models;
public sealed record FalQueueSubmission([property: JsonPropertyName("request_id")] string RequestId, [property: JsonPropertyName("response_url")] string ResponseUrl, [property: JsonPropertyName("status_url")] string StatusUrl, [property: JsonPropertyName("cancel_url")] string? CancelUrl = null);
public sealed record FalQueueLog([property: JsonPropertyName("message")] string Message);
public sealed record FalQueueStatus([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("queue_position")] int? QueuePosition, [property: JsonPropertyName("response_url")] string ResponseUrl, [property: JsonPropertyName("logs")] IReadOnlyList<FalQueueLog> Logs)
{
    /// <summary>
    /// Gives the last log entry's message, or null when Logs is null or empty, so callers need no
    /// guard of their own.
    /// </summary>
    public string? LatestLogMessage => this.Logs is { } logs ? logs.LastOrDefault()?.Message : null;

    /// <summary>
    /// Kept out of JSON so deserialization never fills it; it can only be set through init, for
    /// example with a with expression.
    /// </summary>
    [JsonIgnore]
    public string? ResponseBody { get; init; }
}
public sealed record FalBillingInfo(string Username, double Balance, string Currency);
public sealed record FalPricingInfo(string EndpointId, double UnitPrice, string Unit, string Currency);
public sealed record FalGeneratedImage(string Url, int? Width, int? Height);
public sealed record FalQueueProgress(string Stage, string Message, FalQueueSubmission Submission, int? QueuePosition = null, string? Endpoint = null, string? RecoveryContextJson = null, double? Progress = null)
{
    /// <summary>The message shown for this step.</summary>
    public string Status => Message;
    /// <summary>
    /// Turns both null and "" request ids into null, so callers test only for null.
    /// </summary>
    public string? RequestId => string.IsNullOrEmpty(Submission.RequestId) ? null : Submission.RequestId;
}
