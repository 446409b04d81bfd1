/*
 * Normalizes a chosen start/end window inside a source media file and derives what uploads, audio
 * preflight and trimmed copies need from it. Normalize is the shared gate: the other methods pass
 * selections through it, and a null result means there is no usable window. ForUpload pads short
 * windows for SharkAI edit models, and CreateTrimCopy turns a generation record into a fresh
 * completed entry for the trimmed output.
 */
using TalnoVel.Windows.Models;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

public sealed record MediaSourceSelection(string SourcePath, double StartSeconds, double EndSeconds, double SourceDurationSeconds)
{
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
}

public static class MediaSelectionPlanner
{
    /// <summary>
    /// When the window is usable, the caller's metadata is replaced by a fixed WAV name, MIME type
    /// and size value carrying the window's duration; otherwise it is returned unchanged.
    /// </summary>
    public static SeedanceAudioReferenceMetadata AudioPreflightMetadata(SeedanceAudioReferenceMetadata metadata, MediaSourceSelection? selection)
    {
        var normalized = Normalize(selection);
        return normalized is null ? metadata : new SeedanceAudioReferenceMetadata("reference.wav", "audio/wav", 44, normalized.DurationSeconds);
    }

    public static MediaSourceSelection? Normalize(MediaSourceSelection? selection)
    {
        if (selection is null || string.IsNullOrWhiteSpace(selection.SourcePath) ||
            !double.IsFinite(selection.StartSeconds) || !double.IsFinite(selection.EndSeconds) ||
            !double.IsFinite(selection.SourceDurationSeconds) || selection.SourceDurationSeconds <= 0) return null;
        var start = Math.Clamp(selection.StartSeconds, 0, selection.SourceDurationSeconds);
        // End is forced to at least 0.1 s past start before clamping, so 5.0–5.02 in a 10 s source
        // becomes 5.0–5.1, while 9.95–9.96 only reaches 9.95–10. A start clamped to the source end
        // leaves no span and the selection is rejected.
        var end = Math.Clamp(Math.Max(start + .1, selection.EndSeconds), 0, selection.SourceDurationSeconds);
        return end > start ? selection with { StartSeconds = start, EndSeconds = end } : null;
    }

    public static MediaSourceSelection? ForUpload(AIProvider provider, VideoModelId model, MediaSourceSelection? selection, bool isElement = false)
    {
        selection = Normalize(selection);
        if (selection is null || provider != AIProvider.SharkAI) return selection;
        // Elements get 3 s whatever the model; unlisted models have no minimum and pass through
        // normalized.
        double? limit = isElement ? 3.0 : model switch
        {
            VideoModelId.KlingO3Edit or VideoModelId.KlingO1Edit or VideoModelId.KlingMotionTransfer or VideoModelId.KlingO3ProEdit => 3.0,
            VideoModelId.KlingLipSyncAudio or VideoModelId.KlingLipSyncText or VideoModelId.Wan27Edit => 2.0,
            VideoModelId.Seedance20FastEdit or VideoModelId.Seedance20Edit or VideoModelId.Seedance20MiniEdit => 1.0,
            _ => null
        };
        if (limit is null || selection.DurationSeconds >= limit.Value + 0.08) return selection;
        var target = limit.Value + 0.08;
        var start = selection.StartSeconds; var end = selection.EndSeconds;
        // Padding to limit + 0.08 s first extends the end as far as the source allows, then moves
        // the start back for the shortfall, never below 0. With limit 1.0, 9.6–9.9 in a 10 s
        // source gets end 10, then start 8.92, giving 1.08 s.
        var after = Math.Min(target - selection.DurationSeconds, selection.SourceDurationSeconds - selection.EndSeconds);
        end += after;
        start = Math.Max(0, start - Math.Max(0, target - (end - start)));
        var duration = end - start;
        // Re-anchors a full target-length window if the result is still under the limit while the
        // source is long enough; a source shorter than the limit yields its whole length.
        if (duration < limit.Value && selection.SourceDurationSeconds >= limit.Value)
        {
            end = Math.Min(selection.SourceDurationSeconds, start + target);
            start = Math.Max(0, end - target);
        }
        return Normalize(selection with { StartSeconds = start, EndSeconds = end });
    }

    public static GenerationRecord CreateTrimCopy(GenerationRecord original, string sourcePath, double sourceDuration, double start, double end, string outputPath, double outputDuration)
    {
        // A JSON round trip gives the copy newly built objects rather than references into the
        // original.
        var copyJson = JsonSerializer.Serialize(original);
        var copy = JsonSerializer.Deserialize<GenerationRecord>(copyJson)!;
        copy.Id = Guid.NewGuid().ToString("N");
        copy.CreatedAt = DateTimeOffset.UtcNow;
        copy.State = "completed";
        copy.LocalPath = outputPath;
        copy.PreviewPath = null;
        copy.RemoteUrl = null;
        // Null when the trim range fails Normalize.
        copy.SourceSelection = Normalize(new MediaSourceSelection(sourcePath, start, end, sourceDuration));
        copy.OutputFormat = original.MediaType.Equals("video", StringComparison.OrdinalIgnoreCase) ? "MP4" : "M4A";
        // Audio copies get no video duration; video is rounded to whole seconds with a floor of 1,
        // so 0.4 s records 1.
        copy.VideoDurationSeconds = copy.OutputFormat == "MP4" ? Math.Max(1, (int)Math.Round(outputDuration)) : null;
        copy.Endpoint = copy.RequestId = copy.StatusUrl = copy.ResponseUrl = copy.CancelUrl = copy.RequestPayloadJson = null;
        copy.RecoveryContextJson = copy.RecoveryMediaType = copy.RecoveryExtension = null;
        copy.SubmissionStarted = copy.RequiresSubmissionReview = false;
        copy.Error = copy.ErrorResponseBody = copy.LatestLog = null; copy.ErrorStatusCode = null;
        copy.EstimatedCost = copy.ElapsedSeconds = copy.EstimatedDurationSeconds = null;
        copy.QueuePosition = null; copy.IsFavorite = false;
        return copy;
    }
}
