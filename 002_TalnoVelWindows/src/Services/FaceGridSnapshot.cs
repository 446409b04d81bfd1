/*
 * Two immutable records carry face grid settings and a prepared result.
 */
namespace TalnoVel.Windows.Services;

public sealed record FaceGridSnapshot(bool Enabled, double Opacity, string Style, byte[]? CustomPng);

public sealed record FaceGridPrepared(string? Path, int FaceCount);
