/*
 * Immutable record describing an audio reference file, whose duration may be null.
 */
namespace TalnoVel.Windows.Models;

public sealed record SeedanceAudioReferenceMetadata(string FileName, string MimeType, long ByteCount, double? DurationSeconds);
