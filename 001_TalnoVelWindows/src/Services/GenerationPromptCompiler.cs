/*
 * Builds prompt text from rules read once from an embedded JSON resource. Image prompts are
 * trimmed, may gain the identity lock block, and then pass through the camera preset catalog.
 * Camera movement text combines the chosen movement, a speed modifier and fixed rules, and can add
 * negative blocks. Join puts all of these blocks together.
 */
using System.Text.Json;

namespace TalnoVel.Windows.Services;

public sealed record CameraMovementDefinition(
    string Id, string Label, string ShortDescription, string PromptBlock, string NegativePromptBlock);
public sealed record CameraSpeedDefinition(string Id, string Label, string PromptModifier);

public static class GenerationPromptCompiler
{
    private sealed record Rules(
        IReadOnlyList<CameraMovementDefinition> Movements, IReadOnlyList<CameraSpeedDefinition> Speeds,
        string IdentityLock, IReadOnlyList<string> IdentityChangePatterns);

    /// <summary>
    /// The rules are read when the class is first used; a missing resource or bad JSON throws
    /// during type initialization.
    /// </summary>
    private static readonly Rules Presets = Load();
    public static IReadOnlyList<string> CameraMovementOptions => Presets.Movements.Select(x => x.Label).ToArray();
    /// <summary>
    /// Any pattern found anywhere in the prompt, ignoring case, counts as a requested identity
    /// change.
    /// </summary>
    public static bool RequestsIdentityChange(string prompt) =>
        Presets.IdentityChangePatterns.Any(x => prompt.Contains(x, StringComparison.OrdinalIgnoreCase));

    public static string CompileImage(string prompt, bool hasReferences, bool identityLock, string camera,
        string lens, string focal, string depth, bool raw)
    {
        var value = prompt.Trim();
        // Raw mode returns only the trimmed prompt, with no identity lock and no camera preset.
        if (raw) return value;
        // The identity lock is added only when references exist, the lock is on and the prompt
        // asks for no identity change.
        if (hasReferences && identityLock && !RequestsIdentityChange(value))
            value = Join(value, Presets.IdentityLock);
        return CameraPresetCatalog.Compile(value, camera, lens, focal, depth, false);
    }

    public static string CameraMovement(string movementValue, string speedValue, bool includeNegative = false)
    {
        // A movement matches by Id or by Label, and the first match wins; no match or the
        // "default" movement gives an empty string.
        var movement = Presets.Movements.FirstOrDefault(x => x.Id == movementValue || x.Label == movementValue);
        if (movement is null || movement.Id == "default") return "";
        // An unknown speed falls back to "medium"; Single throws unless the rules hold exactly one
        // speed with that Id.
        var speed = Presets.Speeds.FirstOrDefault(x => x.Id == speedValue || x.Label == speedValue)
                    ?? Presets.Speeds.Single(x => x.Id == "medium");
        var block = Join(movement.PromptBlock, "MOVEMENT SPEED:\n" + speed.PromptModifier,
            "CAMERA MOVEMENT RULES:\nUse one clear camera movement for the shot.\n" +
            "The movement must match the selected preset and remain physically believable.\n" +
            "Do not mix multiple conflicting camera moves unless the main prompt explicitly asks for it.\n" +
            "Keep the subject and action readable.");
        // The negative sections follow the positive block.
        return includeNegative ? Join(block, "NEGATIVE CAMERA MOVEMENT:", movement.NegativePromptBlock,
            "GLOBAL CAMERA MOVEMENT NEGATIVE RULES:\n" +
            "Avoid conflicting camera movements, random drifting, broken perspective, unnatural warping, " +
            "teleporting camera positions, unreadable motion, inconsistent subject framing and movement " +
            "that contradicts the selected camera movement preset.") : block;
    }

    /// <summary>
    /// Blocks are trimmed, and empty ones dropped; Join(" a ", "", "b") gives "a\n\nb".
    /// </summary>
    public static string Join(params string[] blocks) =>
        string.Join("\n\n", blocks.Select(x => x.Trim()).Where(x => x.Length > 0));

    private static Rules Load()
    {
        using var stream = typeof(GenerationPromptCompiler).Assembly
            .GetManifestResourceStream("TalnoVel.Windows.Resources.GenerationPromptRules.json")!;
        // Case-insensitive matching lets the JSON keys bind to the Rules record whatever their
        // case.
        return JsonSerializer.Deserialize<Rules>(stream, new JsonSerializerOptions
        { PropertyNameCaseInsensitive = true })!;
    }
}
