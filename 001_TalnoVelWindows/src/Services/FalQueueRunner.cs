/*
 * Drives one queued fal request from submission to result. RunAsync submits the payload and hands
 * the returned submission to ResumeAsync. ResumeAsync polls the status URL until completion, then
 * downloads the result. ResumeAsync can also be called directly with a saved submission to
 * continue polling. Progress goes to an optional async callback under the stage names submitting,
 * queued, running, recovering and downloading. Transient polling errors are retried up to eight
 * times in a row, and an unrecognised status ends the run with FalApiException.
 */
using System.Net.Http;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class FalQueueRunner
{
    private readonly IFalApiClient _client;
    private readonly TimeSpan _pollInterval;

    public FalQueueRunner(IFalApiClient client, TimeSpan? pollInterval = null)
    {
        _client = client;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
    }

    public async Task<FalQueueResult> RunAsync(string endpoint, object payload, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // No submission exists yet, so a placeholder with empty URLs is sent and the endpoint is
        // passed separately.
        await NotifyAsync(onProgress, new FalQueueProgress(
            "submitting",
            "Submitting request to fal.ai…",
            new("", "", "", null),
            Endpoint: endpoint)).ConfigureAwait(false);
        // Submission is not retried; any failure here propagates straight to the caller.
        var submission = await _client.SubmitAsync(endpoint, payload, cancellationToken).ConfigureAwait(false);
        await NotifyAsync(onProgress, new FalQueueProgress(
            "queued",
            "Queued on fal.ai",
            submission)).ConfigureAwait(false);
        return await ResumeAsync(submission, onProgress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FalQueueResult> ResumeAsync(FalQueueSubmission submission, Func<FalQueueProgress, Task>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // Counts consecutive failed status reads and is reset after every successful one.
        var retryCount = 0;
        while (true)
        {
            // The wait comes before each poll, including the first, so the first status check
            // happens one poll interval after submission.
            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
            FalQueueStatus status;
            try
            {
                status = await _client.GetQueueStatusAsync(submission.StatusUrl, cancellationToken).ConfigureAwait(false);
                retryCount = 0;
            }
            catch (Exception exception) when (IsTransient(exception) && retryCount < 8)
            {
                retryCount++;
                // The backoff grows as 3 + 3n seconds: 6 s on the first retry, 9 s on the second,
                // up to 27 s on the eighth. The 30 s cap is never reached within eight retries.
                TimeSpan delay = TimeSpan.FromSeconds(Math.Min(30, 3 + retryCount * 3));
                await NotifyAsync(onProgress, new FalQueueProgress(
                    "recovering",
                    $"Connection interrupted. Retrying in {(int)delay.TotalSeconds}s…",
                    submission)).ConfigureAwait(false);
                // After this delay, continue returns to the top of the loop, which also waits the
                // regular poll interval before retrying.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The comparison is case-insensitive, so completed and COMPLETED are treated alike.
            switch (status.Status.ToUpperInvariant())
            {
                case "COMPLETED":
                {
                    // Prefers the response URL reported with the status and falls back to the one
                    // from submission. The returned submission carries whichever URL was used.
                    var responseUrl = status.ResponseUrl ?? submission.ResponseUrl;
                    await NotifyAsync(onProgress, new FalQueueProgress("downloading", "Downloading result…", submission)).ConfigureAwait(false);
                    // Downloading the result is outside the retry handling, so a failure here
                    // propagates.
                    var result = await _client.GetQueueResultAsync(responseUrl, cancellationToken).ConfigureAwait(false);
                    return new FalQueueResult(submission with { ResponseUrl = responseUrl }, result);
                }
                case "IN_PROGRESS":
                    await NotifyAsync(onProgress, new FalQueueProgress(
                        "running",
                        status.LatestLogMessage ?? "Generating…",
                        submission,
                        status.QueuePosition)).ConfigureAwait(false);
                    break;
                case "IN_QUEUE":
                    await NotifyAsync(onProgress, new FalQueueProgress(
                        "queued",
                        status.QueuePosition is null ? "Waiting in queue…" : $"Waiting in queue: {status.QueuePosition}",
                        submission,
                        status.QueuePosition)).ConfigureAwait(false);
                    break;
                // Any status other than the three above is treated as a failure, and the server's
                // log message and response body are carried into the exception.
                default:
                    var message = string.IsNullOrWhiteSpace(status.LatestLogMessage)
                        ? "fal.ai generation failed with status " + status.Status + "."
                        : "fal.ai generation failed: " + status.LatestLogMessage;
                    throw new FalApiException(message, responseBody: status.ResponseBody);
            }
        }
    }

    private static Task NotifyAsync(Func<FalQueueProgress, Task>? callback, FalQueueProgress progress)
        => callback?.Invoke(progress) ?? Task.CompletedTask;

    /// <summary>
    /// Timeouts, network errors and HTTP 408, 425, 429 and 5xx count as retryable. A cancelled
    /// caller token also surfaces as TaskCanceledException, but the following Task.Delay on that
    /// token throws, so cancellation still ends the loop.
    /// </summary>
    private static bool IsTransient(Exception exception)
        => exception is HttpRequestException or TaskCanceledException
            || exception is FalApiException { StatusCode: 408 or 425 or 429 or >= 500 and <= 599 };
}
