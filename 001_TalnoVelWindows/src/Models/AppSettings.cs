/*
 * Holds the application's remembered generation, audio, interface and hotkey settings as plain
 * mutable properties, together with LyricsJobState, which tracks one lyrics job through its
 * submission. Every property has a public setter and most carry an initializer, so a freshly
 * constructed AppSettings already holds usable defaults. Its lists, dictionaries and arrays start
 * empty rather than null. LyricsJobState expects BeginSubmission before the queue call and
 * RecordAcceptedSubmission once a request id and status URL are known. RestoreSubmissionSafety
 * re-marks a submitting or failed job that never got a request id, and CanRecover then decides
 * whether the job can be recovered.
 */
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Models;

/// <summary>
/// Includes the application's remembered generation settings.
/// </summary>
public sealed class AppSettings
{
    public bool IdentityRealismLockEnabled { get; set; }

    public bool SeedanceFaceGridEnabled { get; set; }

    /// <summary>
    /// Stored as a plain double with no clamping, so any value assigned here is kept as is.
    /// </summary>
    public double SeedanceFaceGridOpacity { get; set; } = 0.35;

    public string SeedanceFaceGridStyle { get; set; } = "diamond";

    /// <summary>
    /// Starts as an empty array rather than null, so a fresh instance can be read without a null
    /// check.
    /// </summary>
    public byte[] SeedanceFaceGridPng { get; set; } = [];

    /// <summary>
    /// The per-mode prompts stay null until assigned, unlike Prompt, which starts as an empty
    /// string.
    /// </summary>
    public string? ImagePrompt { get; set; }

    public string? VideoPrompt { get; set; }

    public string? AudioPrompt { get; set; }

    /// <summary>
    /// Nullable yet initialized to an empty string, so a fresh instance holds empty text while null
    /// can still be stored by assignment.
    /// </summary>
    public string? PromptEnhancerSystemPrompt { get; set; } = "";

    public WorkflowInputState? WorkflowInputs { get; set; }

    /// <summary>
    /// Modes, model names, filters and formats are free strings rather than enums, so any text is
    /// accepted and matching is left to the code that reads them.
    /// </summary>
    public string Mode { get; set; } = "Image";

    public string Prompt { get; set; } = "";

    /// <summary>
    /// SelectedModel and SelectedImageModel start with the same value, while the image, video and
    /// audio selections are each kept separately.
    /// </summary>
    public string SelectedModel { get; set; } = "Nano Banana Pro";

    public string SelectedImageModel { get; set; } = "Nano Banana Pro";

    public string SelectedVideoModel { get; set; } = "Kling O3";

    public string SelectedAudioModel { get; set; } = "Gemini 3.1 Flash TTS";

    /// <summary>
    /// Both this list and the single ReferenceImageId below are stored, and neither is derived from
    /// the other in this class.
    /// </summary>
    public List<string> ReferenceImageIds { get; set; } = [];

    public string? SelectedGalleryItemId { get; set; }

    public string? ReferenceImageId { get; set; }

    public string GalleryFilter { get; set; } = "all";

    public string GalleryLayout { get; set; } = "detail";

    public string AspectRatio { get; set; } = "16:9";

    public string Resolution { get; set; } = "2K";

    public string OutputFormat { get; set; } = "PNG";

    /// <summary>
    /// Counts and durations are plain ints with no range checks in this class.
    /// </summary>
    public int ImageCount { get; set; } = 1;

    public int VideoDuration { get; set; } = 5;

    public bool NativeAudio { get; set; }

    public bool VideoNoSpeak { get; set; }

    public string ImageQuality { get; set; } = "auto";

    public string VideoCamera { get; set; } = "Default";

    public string VideoSpeed { get; set; } = "Medium";

    public string MotionCharacterOrientation { get; set; } = "Video";

    public bool MotionKeepOriginalSound { get; set; } = true;

    public string SeedanceTask { get; set; } = "reference";

    public string VideoSeed { get; set; } = "";

    public string VideoPromptExpansion { get; set; } = "balanced";

    public string VideoBitrateMode { get; set; } = "standard";

    public string VideoNegativePrompt { get; set; } = "";

    public string PixverseThinking { get; set; } = "auto";

    public bool VideoAutoFix { get; set; } = true;

    public bool VeoReferencesMode { get; set; }

    public bool AutomaticVideoDuration { get; set; }

    public bool PixverseMultiClip { get; set; }

    public bool KeepSourceAudio { get; set; } = true;

    public bool ReferenceAudioPitchEnabled { get; set; }

    /// <summary>
    /// Defaults to zero and is stored independently of ReferenceAudioPitchEnabled, so a non-zero
    /// value persists while that flag is off.
    /// </summary>
    public int ReferenceAudioPitchCents { get; set; }

    public string? LipSyncText { get; set; }

    public string LipSyncVoiceId { get; set; } = "genshin_klee2";

    public string LipSyncVoiceLanguage { get; set; } = "en";

    public double LipSyncVoiceSpeed { get; set; } = 1;

    public string Sync3DurationMode { get; set; } = "cut_off";

    /// <summary>
    /// Created with the default string comparer, so keys match ordinally and case-sensitively;
    /// AudioVoiceSelections below behaves the same way.
    /// </summary>
    public Dictionary<string, string[]> FavoriteAudioVoices { get; set; } = new();

    public Dictionary<string, string> AudioVoiceSelections { get; set; } = new();

    public string AudioVoice { get; set; } = "Kore";

    public string AudioLanguage { get; set; } = "Russian";

    public int AudioPitch { get; set; }

    public string AudioStyleInstructions { get; set; } = "";

    public string AudioEmotion { get; set; } = "neutral";

    public double AudioSpeed { get; set; } = 1;

    public SpeechGenerationOptions? Speech262 { get; set; }

    public double AudioStability { get; set; } = 0.5;

    public double AudioTemperature { get; set; } = 1;

    public string HeygenReferencePath { get; set; } = "";

    public bool VoiceCloneNoiseReduction { get; set; } = true;

    public bool SpeechCleanupEnabled { get; set; } = true;

    public double SpeechCleanupStrength { get; set; } = 0.874;

    public string SpeechRecordingDeviceId { get; set; } = "default";

    public string? SpeechSourceId { get; set; }

    public string? SpeechCleanedPath { get; set; }

    public string? SpeechCleanedIdentity { get; set; }

    public List<SpeechCleanupJobState> SpeechCleanupJobs { get; set; } = [];

    public string VoiceCloneReferenceText { get; set; } = "";

    public string SunoCreationMode { get; set; } = "Description";

    public string SunoModelVersion { get; set; } = "V6";

    public string SunoTitle { get; set; } = "";

    public string SunoStyle { get; set; } = "";

    public string SunoNegativeTags { get; set; } = "";

    public string SunoVocalGender { get; set; } = "auto";

    public double SunoStyleWeight { get; set; } = 0.65;

    public double SunoWeirdnessConstraint { get; set; } = 0.65;

    public double SunoAudioWeight { get; set; } = 0.65;

    public List<string> SunoImageReferenceIds { get; set; } = [];

    public List<string> SunoVideoReferenceIds { get; set; } = [];

    public List<string> SunoAudioReferenceIds { get; set; } = [];

    public string SunoSimpleLyrics { get; set; } = "";

    public string SunoOperation { get; set; } = "song";

    public int SunoDuration { get; set; } = 20;

    public int SunoVariety { get; set; } = 1;

    public bool SunoSoundLoop { get; set; }

    public string SunoSoundKey { get; set; } = "";

    public string SunoSoundTempo { get; set; } = "";

    public bool SunoGrabLyrics { get; set; }

    public string SunoPersonaName { get; set; } = "";

    public string SunoPersonaDescription { get; set; } = "";

    public string SunoPersonaId { get; set; } = "";

    public string SunoPersonaModel { get; set; } = "style_persona";

    public List<SunoPersona> SunoPersonas { get; set; } = [];

    public SunoPersonaRequest? PendingSunoPersonaRequest { get; set; }

    public FalQueueSubmission? PendingSunoPersonaSubmission { get; set; }

    public bool SunoPersonaSubmissionUncertain { get; set; }

    /// <summary>
    /// A single nullable job, so these settings hold at most one pending lyrics job at a time.
    /// </summary>
    public LyricsJobState? PendingLyricsJob { get; set; }

    public bool HasSeenWelcome { get; set; }

    public bool BifrostThemeMigration041 { get; set; }

    public string Theme { get; set; } = "Bifrost";

    public string InterfaceDesign { get; set; } = "New";

    public string DefaultAppearanceRelease { get; set; } = "";

    public double UiScale { get; set; } = 1;

    public string? GenerationStoragePath { get; set; }

    public string CameraPreset { get; set; } = "Default";

    public string LensPreset { get; set; } = "Default";

    public string FocalLengthPreset { get; set; } = "Default";

    public string DepthOfFieldPreset { get; set; } = "Default";

    public string Provider { get; set; } = "Fal";

    public string AudioGenerationMode { get; set; } = "Speech";

    public string Language { get; set; } = "en";

    public string DefaultEditingApplication { get; set; } = "premiere";

    public string? PremiereFramesPath { get; set; }

    public bool MasterModeEnabled { get; set; }

    public bool RawPromptEnabled { get; set; }

    public bool DiagnosticsEnabled { get; set; } = true;

    /// <summary>
    /// The code, symbol and rate below keep their values whether or not this flag is set.
    /// </summary>
    public bool CustomCurrencyEnabled { get; set; }

    public string CustomCurrencyCode { get; set; } = "RUB";

    public string CustomCurrencySymbol { get; set; } = "₽";

    public double CustomCurrencyRate { get; set; } = 90;

    public bool CustomCurrencyBalanceInUsd { get; set; }

    public bool KieCreditsInCustomCurrency { get; set; }

    /// <summary>
    /// Each sound setting starts as the literal text "Default sound" rather than a file path, so
    /// the stored value is not always a path.
    /// </summary>
    public string SendSoundPath { get; set; } = "Default sound";

    public string CompleteSoundPath { get; set; } = "Default sound";

    public string ErrorSoundPath { get; set; } = "Default sound";

    /// <summary>
    /// Holds raw JSON text rather than a parsed object, and stays null until set.
    /// </summary>
    public string? Kling4DraftJson { get; set; }

    public string? SourceVideoId { get; set; }

    public string? SourceAudioId { get; set; }

    public string? VideoStartFrameId { get; set; }

    public string? VideoEndFrameId { get; set; }

    public bool VideoMultiShotEnabled { get; set; }

    public string? InpaintMaskPath { get; set; }

    public List<string> VideoReferenceImageIds { get; set; } = [];

    public List<string> VideoElementIds { get; set; } = [];

    public List<string> VideoReferenceVideoIds { get; set; } = [];

    public List<string> VideoReferenceAudioIds { get; set; } = [];

    public string KlingShotMode { get; set; } = "Single shot";

    public List<KlingShotInput> StoryboardShots { get; set; } = [];

    /// <summary>
    /// CreateDefault gives each action Ctrl + Alt + Win with its own key: 1 for image to image, 2
    /// for image to video, and 3 for video to video through its fallback arm.
    /// </summary>
    public BifrostHotkeyBinding BifrostImageToImageHotkey { get; set; } = BifrostHotkeyBinding.CreateDefault(BifrostHotkeyAction.ImageToImage);

    public BifrostHotkeyBinding BifrostImageToVideoHotkey { get; set; } = BifrostHotkeyBinding.CreateDefault(BifrostHotkeyAction.ImageToVideo);

    public BifrostHotkeyBinding BifrostVideoToVideoHotkey { get; set; } = BifrostHotkeyBinding.CreateDefault(BifrostHotkeyAction.VideoToVideo);
}

/// <summary>
/// Represents the persisted state of a single Suno lyrics-generation task.
/// </summary>
public sealed class LyricsJobState
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex id from the "N" format; Snapshot overwrites
    /// it with the source id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Prompt { get; set; } = "";
    /// <summary>
    /// State is a free string; the code here checks only "submitting", "failed" and "completed".
    /// </summary>
    public string State { get; set; } = "submitting";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? RequestId { get; set; }
    public string? StatusUrl { get; set; }
    public string? ResponseUrl { get; set; }
    public string StatusMessage { get; set; } = "";
    public string? Error { get; set; }
    public List<SunoLyricsCandidate> Candidates { get; set; } = [];

    /// <summary>
    /// Unlike RequiresSubmissionReview, the methods here only ever set this flag to true and never
    /// clear it.
    /// </summary>
    public bool SubmissionStarted { get; set; }

    public bool RequiresSubmissionReview { get; set; }

    /// <summary>
    /// True only when no review is pending, RequestId and StatusUrl are both non-blank, and State
    /// is not "completed". Right after BeginSubmission it is false because review is required;
    /// after RecordAcceptedSubmission("r1", "s1", null), with State still "submitting", it becomes
    /// true.
    /// </summary>
    public bool CanRecover =>
        !RequiresSubmissionReview &&
        !string.IsNullOrWhiteSpace(RequestId) &&
        !string.IsNullOrWhiteSpace(StatusUrl) &&
        State != "completed";

    /// <summary>
    /// Records the boundary immediately before fal Queue submission. If the
    /// client loses the response, the job remains visible instead of allowing a duplicate paid lyrics render.
    /// </summary>
    public void BeginSubmission()
    {
        // Raising the review flag before the call is the guard: if RecordAcceptedSubmission never
        // runs, CanRecover stays false for this job.
        SubmissionStarted = true;
        RequiresSubmissionReview = true;
        State = "submitting";
    }

    /// <summary>
    /// Stores the queue identifiers and lifts the review block, but leaves State unchanged.
    /// </summary>
    public void RecordAcceptedSubmission(string requestId, string statusUrl, string? responseUrl)
    {
        // Blank ids are ignored entirely, so a review flag raised by BeginSubmission stays in
        // place and the job cannot count as recoverable.
        if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(statusUrl))
            return;

        RequestId = requestId;
        StatusUrl = statusUrl;
        // ResponseUrl may be null, and CanRecover does not depend on it.
        ResponseUrl = responseUrl;
        SubmissionStarted = true;
        RequiresSubmissionReview = false;
    }

    public void RestoreSubmissionSafety()
    {
        // This only ever raises the flag. A "failed" job with no RequestId is re-marked for
        // review, while the same job with RequestId "r1" is left as it was.
        if ((State is "submitting" or "failed") && string.IsNullOrWhiteSpace(RequestId))
            RequiresSubmissionReview = true;
    }

    /// <summary>
    /// Copies every field, including Id, so the copy keeps the source id. Candidates becomes a new
    /// list with the same elements, so adding to or removing from one list leaves the other
    /// unchanged.
    /// </summary>
    public LyricsJobState Snapshot() =>
        new()
        {
            Id = Id,
            Prompt = Prompt,
            State = State,
            CreatedAt = CreatedAt,
            RequestId = RequestId,
            StatusUrl = StatusUrl,
            ResponseUrl = ResponseUrl,
            StatusMessage = StatusMessage,
            Error = Error,
            Candidates = Candidates.ToList(),
            SubmissionStarted = SubmissionStarted,
            RequiresSubmissionReview = RequiresSubmissionReview
        };
}
