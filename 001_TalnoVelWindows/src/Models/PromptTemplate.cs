namespace TalnoVel.Windows.Models;

/// <summary>
/// A saved, reusable prompt.
/// </summary>
public sealed class PromptTemplate
{
    /// <summary>
    /// Each new template gets a fresh 32-character hex id with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Creation time is recorded in UTC, so it is independent of the local zone.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// An image shown to the prompt improver as visual context: its role label and a data URI.
/// </summary>
public sealed record PromptVisualInput(string Role, string DataUri);
