/*
 * Immutable record of a video file's name, byte size, optional duration, dimensions and frame
 * rate.
 */
namespace TalnoVel.Windows.Services;

/// <summary>
/// Width and Height default to 0 and FrameRate to null when omitted.
/// </summary>
public sealed record VideoMediaReferenceMetadata(
    string FileName,
    long ByteCount,
    double? DurationSeconds,
    uint Width = 0,
    uint Height = 0,
    double? FrameRate = null);
