namespace TalnoVel.Windows.Services;

public enum BridgeAudioDestination
{
    Reference,
    LipSync,
    Avatar,
    VoiceCloneTarget
}

/// <summary>
/// Describes how a generation cut off by a shutdown is handled on the next start. None means there
/// is nothing to resume.
/// </summary>
public enum InterruptedGenerationDisposition
{
    None,
    RecoverKnownTask,
    ReviewSubmission,
    PreparationInterrupted
}

public enum PreviewEntityRole
{
    Character,
    Location,
    Prop,
    General
}

public enum PromptReferenceKind
{
    Image,
    Video,
    Audio
}

/// <summary>
/// Whether a result came from the provider or from a local fallback.
/// </summary>
public enum GenerationOutputOrigin
{
    Generated,
    LocalFallback
}

/// <summary>The studio's three workspaces; their names are the values of the view model's Mode.</summary>
public enum GenerationMode
{
    Image,
    Video,
    Audio
}
