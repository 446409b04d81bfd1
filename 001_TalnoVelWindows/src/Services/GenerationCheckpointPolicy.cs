/*
 * Tracks how far a generation got so that a restart can decide what to do with it.
 * AcceptQueueProgress copies queue progress into the record, and ClassifyRestart later reads those
 * same fields. The review flag set while submitting outranks every other field.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class GenerationCheckpointPolicy
{
    public static bool IsPending(string state) =>
        state is "submitting" or "queued" or "running" or "recovering" or "downloading";

    public static bool AcceptQueueProgress(GenerationRecord record, FalQueueProgress progress)
    {
        // While submitting there is no request id yet; the flag makes a restart at this point
        // return ReviewSubmission.
        if (progress.Stage == "submitting")
        {
            record.SubmissionStarted = true;
            record.RequiresSubmissionReview = true;
            return false;
        }
        // Progress without a request id leaves the record unchanged, so any review flag set
        // earlier stays set.
        if (string.IsNullOrWhiteSpace(progress.Submission.RequestId)) return false;
        record.RequiresSubmissionReview = false;
        record.RequestId = progress.Submission.RequestId;
        record.StatusUrl = progress.Submission.StatusUrl;
        record.ResponseUrl = progress.Submission.ResponseUrl;
        record.CancelUrl = progress.Submission.CancelUrl;
        // A missing endpoint or recovery context keeps the value already stored.
        record.Endpoint = progress.Endpoint ?? record.Endpoint;
        if (progress.RecoveryContextJson is not null)
            record.RecoveryContextJson = progress.RecoveryContextJson;
        return true;
    }

    public static InterruptedGenerationDisposition ClassifyRestart(GenerationRecord record)
    {
        // This check comes before the state check, so even a finished record with the flag set is
        // reviewed.
        if (record.RequiresSubmissionReview) return InterruptedGenerationDisposition.ReviewSubmission;
        if (!IsPending(record.State)) return InterruptedGenerationDisposition.None;
        // All four fields are needed; with RequestId and Endpoint but no ResponseUrl, the method
        // falls through and returns ReviewSubmission because RequestId is set.
        if (!string.IsNullOrWhiteSpace(record.RequestId) &&
            !string.IsNullOrWhiteSpace(record.Endpoint) &&
            !string.IsNullOrWhiteSpace(record.StatusUrl) &&
            !string.IsNullOrWhiteSpace(record.ResponseUrl))
            return InterruptedGenerationDisposition.RecoverKnownTask;
        return !record.SubmissionStarted && string.IsNullOrWhiteSpace(record.RequestId)
            ? InterruptedGenerationDisposition.PreparationInterrupted
            : InterruptedGenerationDisposition.ReviewSubmission;
    }
}
