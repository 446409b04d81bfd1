/*
 * Keeps a PreviewBridgeState as indented JSON at one file path. Load returns a fresh state when
 * the file is missing. When the file is unreadable or unsupported, it also returns a fresh state,
 * but it sets Warning and blocks every later Save on this instance. Save first folds in entries
 * that are on disk but missing from the given state, then replaces the file through a temp file
 * and keeps a ".backup" copy of the previous contents.
 */
using System.IO;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

public sealed class PreviewBridgeStore(string path)
{
    private readonly string file = path;
    private bool readOnly;
    public string? Warning { get; private set; }

    public PreviewBridgeState Load()
    {
        if (!File.Exists(file)) return new();
        try
        {
            var state = JsonSerializer.Deserialize<PreviewBridgeState>(File.ReadAllText(file)) ?? throw new InvalidDataException("Empty bridge state.");
            if (state.SchemaVersion != 1 || state.InputOrigins is null || state.GenerationOrigins is null) throw new InvalidDataException("Unsupported bridge state.");
            // The dictionary is rebuilt with OrdinalIgnoreCase so that path lookups in Resolve
            // ignore case after deserialization, for example "C:\A.mov" finds "c:\a.mov".
            state.InputOrigins = new(state.InputOrigins, StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            // The flag never resets on this instance, so Save throws instead of overwriting a file
            // it could not parse.
            readOnly = true;
            Warning = "Preview bridge settings could not be read. The original is preserved.";
            return new();
        }
    }

    public void Save(PreviewBridgeState state)
    {
        if (readOnly) throw new InvalidDataException(Warning);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        if (File.Exists(file))
        {
            // Keep entries already stored on disk that the given state lacks.
            try
            {
                // Because of TryAdd, keys already in the given state win and only absent keys come
                // from disk, so an entry dropped in memory but still stored on disk reappears
                // after saving.
                if (JsonSerializer.Deserialize<PreviewBridgeState>(File.ReadAllText(file)) is { SchemaVersion: 1 } existing)
                {
                    foreach (var entry in existing.RequestRecordIds) state.RequestRecordIds.TryAdd(entry.Key, entry.Value);
                    foreach (var entry in existing.InputOrigins) state.InputOrigins.TryAdd(entry.Key, entry.Value);
                    foreach (var entry in existing.GenerationOrigins) state.GenerationOrigins.TryAdd(entry.Key, entry.Value);
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }

        // The GUID in the name gives each save its own temp file, so two saves never write to the
        // same one.
        var temp = $"{file}.{Guid.NewGuid():N}.tmp";
        // After a successful Move the temp file is gone, so the delete in finally only runs when
        // writing or moving failed.
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            // The backup holds the contents from before this save, and each save overwrites it.
            if (File.Exists(file)) File.Copy(file, file + ".backup", overwrite: true);
            File.Move(temp, file, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
