/*
 * Pairs a queue submission with the JSON payload element returned for it.
 */
using System.Text.Json;

namespace TalnoVel.Windows.Models;

public sealed record FalQueueResult(FalQueueSubmission Submission, JsonElement Payload);
