/*
 * Holds the IDs of media chosen as workflow inputs: one optional ID per single slot, plus two
 * lists of image reference IDs.
 */
namespace TalnoVel.Windows.Models;

public sealed class WorkflowInputState
{
    public string? EditSourceVideoId { get; set; }
    public string? LipSyncSourceVideoId { get; set; }
    public string? MotionReferenceVideoId { get; set; }
    public string? LipSyncAudioId { get; set; }
    public string? AvatarAudioId { get; set; }
    public string? VoiceSampleId { get; set; }
    public string? StartFrameId { get; set; }
    public string? MotionCharacterImageId { get; set; }
    public string? AvatarImageId { get; set; }
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<string> KlingImageReferenceIds { get; set; } = [];
    public List<string> MultiImageReferenceIds { get; set; } = [];
}
