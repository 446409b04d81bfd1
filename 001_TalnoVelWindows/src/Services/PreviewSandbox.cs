/*
 * Data types for the preview library: projects, task drafts and named presets, entities with their
 * images, and a document tying generation records to projects. PreviewLibraryDocument stores
 * membership as a record-ID-to-project-ID map. It refuses to assign records to unknown or archived
 * projects, and archiving the active project clears the active selection.
 */
using System.Text.Json.Serialization;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class PreviewProject
{
    /// <summary>
    /// Each new instance gets a 32-digit GUID with no hyphens; deserialization replaces it when the
    /// JSON carries an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool Archived { get; set; }
    public override string ToString() => Name + (Archived ? " · Archived" : "");
}
public sealed class PreviewTaskDraft
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.UtcNow;
    public Dictionary<string, System.Text.Json.JsonElement> Settings { get; set; } = [];
    public List<GenerationRecord> References { get; set; } = [];
    public Dictionary<string, PreviewBridgeOrigin> ReferenceOrigins { get; set; } = [];
    public string? ProjectId { get; set; }
    public string Summary => $"{SettingText("Provider")} · {SettingText("Mode")} · {SettingText("SelectedModel")} · {References.Count} refs";
    /// <summary>
    /// A missing key or a non-string JSON value gives "", so a numeric Mode leaves an empty slot in
    /// Summary, for example "X ·  · Y · 2 refs".
    /// </summary>
    public string SettingText(string name) => Settings.TryGetValue(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() ?? "" : "";
}
public sealed class PreviewTaskPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public PreviewTaskDraft Draft { get; set; } = new();
    public override string ToString() => Name;
}
public sealed class PreviewEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public PreviewEntityRole Role { get; set; }
    public string Notes { get; set; } = "";
    public List<GenerationRecord> Images { get; set; } = [];
    public override string ToString() => $"{Name} · {Role} · {Images.Count}";
}
public sealed class PreviewLibraryDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<PreviewProject> Projects { get; set; } = [];
    /// <summary>
    /// A record missing from this map belongs to no project.
    /// </summary>
    public Dictionary<string, string> GenerationProjects { get; set; } = [];
    public string? ActiveProjectId { get; set; }
    public List<PreviewTaskPreset> Presets { get; set; } = [];
    public List<PreviewEntity> Entities { get; set; } = [];

    /// <summary>
    /// A null or empty project filter matches every record; with a filter, an unassigned record
    /// never matches.
    /// </summary>
    public bool MatchesProject(string recordId, string? projectId) =>
        string.IsNullOrEmpty(projectId) || GenerationProjects.GetValueOrDefault(recordId) == projectId;

    public void AssignGeneration(string recordId, string? projectId)
    {
        // A failed assignment throws without touching any existing mapping for the record.
        if (string.IsNullOrEmpty(projectId)) GenerationProjects.Remove(recordId);
        else if (Projects.Any(project => project.Id == projectId && !project.Archived)) GenerationProjects[recordId] = projectId;
        else throw new InvalidOperationException("The project is missing or archived.");
    }

    public void ArchiveProject(string id, bool archived)
    {
        // This throws InvalidOperationException when no project has the ID. Unarchiving does not
        // make the project active again.
        Projects.First(item => item.Id == id).Archived = archived;
        if (archived && ActiveProjectId == id) ActiveProjectId = null;
    }
}
