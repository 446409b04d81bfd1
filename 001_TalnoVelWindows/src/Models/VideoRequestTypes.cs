/*
 * Immutable input records for video requests, built once and copied rather than changed.
 */
using System.Collections.Generic;

namespace TalnoVel.Windows.Models;

public sealed record KlingShotInput(string Prompt, int Duration);
/// <summary>
/// Every parameter has a default, so callers pass only what differs or copy it with a
/// with-expression. Null on Seed, ManualEditDuration and FramePositions means no value was given.
/// Record equality compares FramePositions by list reference, not by its contents.
/// </summary>
public sealed record VideoRequestOptions(
    string SeedanceTask = "reference",
    bool AutomaticDuration = false,
    int? Seed = null,
    string PromptExpansion = "balanced",
    string BitrateMode = "standard",
    string NegativePrompt = "",
    bool AutoFix = true,
    string Sync3DurationMode = "cut_off",
    int? ManualEditDuration = null,
    string WanDocumentURL = "",
    string WanWebURL = "",
    bool WanThinking = false,
    bool WanPromptExpansion = true,
    bool SeedanceDraft = false,
    string ReasoningLevel = "high",
    string ExtensionOutput = "extended",
    IReadOnlyList<int>? FramePositions = null,
    bool GenerateMultiClip = false,
    string ThinkingType = "auto");
/// <summary>
/// Both members default to null, and nothing here requires either one to be set.
/// </summary>
public sealed record VideoElementInput(string? ImageDataUri = null, string? VideoUrl = null);
