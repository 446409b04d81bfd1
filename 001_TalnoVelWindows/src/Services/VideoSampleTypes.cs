/*
 * Immutable records describing Kling 4 media assets and the elements that group images, an
 * optional video and a voice under a category and description.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Seconds and Bytes default to 0, and width and height to null, when unknown.
/// </summary>
public sealed record Kling4Asset(string Path, string Kind, double Seconds = 0, int? Width = null, int? Height = null, long Bytes = 0, MediaSourceSelection? Selection = null);

public sealed record Kling4Element
{
    /// <summary>
    /// Each element gets a fresh GUID string unless an id is set at initialization.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public IReadOnlyList<Kling4Asset> Images { get; init; } = [];
    public Kling4Asset? Video { get; init; }
    public string Category { get; init; } = "character";
    public string Description { get; init; } = "";
    public Kling4Asset? Voice { get; init; }
    public string? VoiceId { get; init; }
}
