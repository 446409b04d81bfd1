namespace TalnoVel.Windows.Services;

/// <summary>A native decoder extraction of the last presentable frame of a video.</summary>
public sealed record VideoEndFrame(string Path, double PresentationTimeSeconds);
