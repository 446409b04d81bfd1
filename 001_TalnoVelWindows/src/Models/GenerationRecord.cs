/*
 * Holds everything known about one generation job in mutable properties: its inputs such as
 * prompt, presets, references, mask and audio or video settings; the provider endpoint, request id
 * and status URLs; output paths and sizes; cost and timing figures; error details; and remix
 * lineage. Code that reads or saves a record while other code keeps changing it can take a
 * Snapshot, which copies every property and gives the copy its own lists.
 */
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Models;

public sealed class GenerationRecord
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens or
    /// braces.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string MediaType { get; set; } = "image";
    public string Model { get; set; } = "Unknown";
    public string Provider { get; set; } = "Fal";
    public string Prompt { get; set; } = "";
    public string CameraPreset { get; set; } = "Default";
    public string LensPreset { get; set; } = "Default";
    public string FocalLengthPreset { get; set; } = "Default";
    public string DepthOfFieldPreset { get; set; } = "Default";
    public string ImageQuality { get; set; } = "high";
    public bool IdentityRealismLockEnabled { get; set; }
    /// <summary>
    /// The list properties start as empty lists, so a newly constructed record never has null
    /// collections. Snapshot gives the copy its own instances of this list, ReferencePaths and
    /// RemoteUrls.
    /// </summary>
    public List<KlingShotInput> StoryboardShots { get; set; } = [];
    public string? VideoCameraMovement { get; set; }
    public string? VideoCameraSpeed { get; set; }
    public bool CameraMovementNegativePromptEnabled { get; set; }
    public bool IsInputAsset { get; set; }
    public string? CompiledPrompt { get; set; }
    /// <summary>
    /// This is set to the current UTC time when the object is constructed, so code that rebuilds an
    /// older record must assign it explicitly.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to "completed", so a record created without setting State reads as finished.
    /// </summary>
    public string State { get; set; } = "completed";
    public string DurationText { get; set; } = "";
    public bool VideoNoSpeak { get; set; }
    public bool VideoReferencesMode { get; set; }
    public string? GenerationOptionsJson { get; set; }
    public string? GenerationInputsJson { get; set; }
    public int? VideoDurationSeconds { get; set; }
    public bool AutomaticVideoDuration { get; set; }
    public bool NativeAudio { get; set; }
    public string? SunoAudioId { get; set; }
    public string? SunoOperation { get; set; }
    public string? SunoModelVersion { get; set; }
    public string? AudioVoice { get; set; }
    public string? AudioLanguage { get; set; }
    public string? AudioStyleInstructions { get; set; }
    public string? AudioEmotion { get; set; }
    public double? AudioSpeed { get; set; }
    public int? AudioPitch { get; set; }
    public double? AudioStability { get; set; }
    public double? AudioTemperature { get; set; }
    public string AspectRatio { get; set; } = "";
    public string Resolution { get; set; } = "";
    public string OutputFormat { get; set; } = "PNG";
    /// <summary>
    /// A new record expects one output image unless this is changed.
    /// </summary>
    public int ImageCount { get; set; } = 1;
    public List<string> ReferencePaths { get; set; } = [];
    public string? MaskPath { get; set; }
    public string? LocalPath { get; set; }
    public string? ImportedSourcePath { get; set; }
    public string? ImportedContentSha256 { get; set; }
    public MediaSourceSelection? SourceSelection { get; set; }
    public string? PreviewPath { get; set; }
    public string? AssetUri { get; set; }
    public string? RemoteUrl { get; set; }
    public string? Endpoint { get; set; }
    public string? RequestId { get; set; }
    public string? StatusUrl { get; set; }
    public string? ResponseUrl { get; set; }
    public string? CancelUrl { get; set; }
    public string? Error { get; set; }
    public int? ErrorStatusCode { get; set; }
    public string? ErrorResponseBody { get; set; }
    public string? LatestLog { get; set; }
    public string? RequestPayloadJson { get; set; }
    public bool SubmissionStarted { get; set; }
    public bool RequiresSubmissionReview { get; set; }
    /// <summary>The provider's last progress message for a running job.</summary>
    public string? ProviderProgress { get; set; }
    public string? RecoveryContextJson { get; set; }
    public string? RecoveryMediaType { get; set; }
    public string? RecoveryExtension { get; set; }
    public double? EstimatedCost { get; set; }
    public double? TaskTotalCost { get; set; }
    /// <summary>
    /// Defaults to "USD" even though EstimatedCost and TaskTotalCost start as null.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public bool PreviewCostPending { get; set; }
    public double? EstimatedDurationSeconds { get; set; }
    public double? ElapsedSeconds { get; set; }
    public int? QueuePosition { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public bool IsFavorite { get; set; }
    public List<string> RemoteUrls { get; set; } = [];
    public string? TaskId { get; set; }
    public string? ParentTaskId { get; set; }
    public string? OutputFilePath { get; set; }
    public int? OutputWidth { get; set; }
    public int? OutputHeight { get; set; }
    public int? OutputDurationSeconds { get; set; }
    public GenerationOutputOrigin? OutputOrigin { get; set; }
    public string? OutputWarning { get; set; }
    public string? PromptJourneyJson { get; set; }
    public string? ProviderMetricsJson { get; set; }
    public string? JobState { get; set; }
    public string? JobPolicy { get; set; }
    public string? BillingUnit { get; set; }
    public string? ContentVerificationState { get; set; }
    public DateTimeOffset? QueuedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? RemixOfGenerationId { get; set; }
    public string? RemixRootGenerationId { get; set; }
    public int? RemixVersion { get; set; }
    public string? MatchedReferencesJson { get; set; }

    /// <summary>
    /// Returns a copy whose three lists are separate List objects, so adding or removing items on
    /// either record leaves the other's lists unchanged.
    /// </summary>
    public GenerationRecord Snapshot()
    {
        // MemberwiseClone copies each property value as it stands. The list properties in the copy
        // still point at this record's lists until the lines below replace them.
        var copy = (GenerationRecord)MemberwiseClone();
        // ToList builds a new list with the same elements in the same order, but it does not clone
        // the elements. All three lists must be non-null here, because ToList throws on a null
        // source.
        copy.StoryboardShots = StoryboardShots.ToList();
        copy.ReferencePaths = ReferencePaths.ToList();
        copy.RemoteUrls = RemoteUrls.ToList();

        return copy;
    }
}
