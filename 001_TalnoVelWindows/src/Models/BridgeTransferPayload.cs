/*
 * Holds a media transfer request whose fields arrive as strings and nullable numbers. From them it
 * derives the media kind, an ordered list of usable source paths, the expected clip length, and
 * whether the request is too old to act on.
 */
using System.Globalization;

namespace TalnoVel.Windows.Models;

public sealed class BridgeTransferPayload
{
    public string Id { get; set; } = "";
    public string Action { get; set; } = "";
    public string? ImagePath { get; set; }
    public string? VideoPath { get; set; }
    public string? AudioPath { get; set; }
    public string? MediaPath { get; set; }
    public string? MediaKind { get; set; }
    public string? CreatedAt { get; set; }
    public string? ExportedAt { get; set; }
    public string? Source { get; set; }
    public double? StartSeconds { get; set; }
    public double? EndSeconds { get; set; }
    public string? RangeSource { get; set; }
    public string? ProjectPath { get; set; }
    public string? SequenceId { get; set; }
    public string? SequenceName { get; set; }

    /// <summary>
    /// Only the "generate-video-edit" action can be audio. An explicit MediaKind wins; when it is
    /// blank, an AudioPath or an audio-extension MediaPath decides, so MediaKind "video" with an
    /// AudioPath set still gives false.
    /// </summary>
    public bool IsAudioTransfer => Action.Equals("generate-video-edit", StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(MediaKind) ? (!string.IsNullOrWhiteSpace(AudioPath) || IsAudioPath(MediaPath)) : MediaKind.Trim().Equals("audio", StringComparison.OrdinalIgnoreCase));
    public DateTimeOffset? CreatedDate => ParseDate(CreatedAt);

    /// <summary>
    /// Null unless both ends are finite and the end exceeds the start; 2.5 to 7 gives 4.5.
    /// </summary>
    public double? ExpectedDuration => StartSeconds is { } start && EndSeconds is { } end && double.IsFinite(start) && double.IsFinite(end) && end > start ? end - start : null;

    /// <summary>
    /// ExportedAt takes precedence over CreatedAt, and with neither parseable the payload is never
    /// stale. One exported 121 seconds before now is stale; one exported 120 seconds before is not.
    /// </summary>
    public bool IsStale(DateTimeOffset now) => ParseDate(ExportedAt) is { } exported ? now - exported > TimeSpan.FromSeconds(120) : CreatedDate is { } created && now - created > TimeSpan.FromSeconds(120);

    /// <summary>
    /// The order sets preference: audio transfers try AudioPath then MediaPath, other video edits
    /// try VideoPath, MediaPath, then ImagePath, and everything else tries ImagePath then
    /// MediaPath. Blank entries are dropped and the rest are trimmed.
    /// </summary>
    public IEnumerable<string> SourceCandidates => (IsAudioTransfer
        ? new[] { AudioPath, MediaPath }
        : Action.Equals("generate-video-edit", StringComparison.OrdinalIgnoreCase) ? new[] { VideoPath, MediaPath, ImagePath } : new[] { ImagePath, MediaPath })
        .Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path!.Trim());

    /// <summary>
    /// Matches by lower-cased extension, so "Clip.WAV" counts as audio.
    /// </summary>
    public static bool IsAudioPath(string? path) => path is not null && Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".wav" or ".m4a" or ".aac" or ".ogg" or ".aif" or ".flac" or ".aiff";

    /// <summary>
    /// Text without an offset is read as UTC, and null or unparseable text yields null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null;
}
