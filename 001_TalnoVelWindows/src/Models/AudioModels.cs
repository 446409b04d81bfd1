using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Models;

/// <summary>
/// Describes one selectable audio model. TextLimit caps the request text for that model;
/// FallbackPricePerThousandCharacters is a per-1000-character rate, so 2500 characters at 0.2 costs
/// 0.5.
/// </summary>
public sealed record AudioModelDefinition(
    AudioModelId Id,
    string DisplayName,
    string Endpoint,
    string DefaultVoice,
    string DefaultLanguage,
    int TextLimit,
    double FallbackPricePerThousandCharacters);

/// <summary>
/// Settings for one generation request; Mode defaults to TextToSpeech, and cleanup and
/// background-noise removal default to on, so callers must pass false explicitly to skip them.
/// </summary>
public sealed record AudioGenerationOptions(
    AudioModelId Model,
    string Text,
    string? Voice,
    string Language,
    string? StyleInstructions,
    string? Emotion = null,
    double Speed = 1,
    int Pitch = 0,
    double Stability = 0.5,
    double Temperature = 1,
    AudioGenerationMode Mode = AudioGenerationMode.TextToSpeech,
    string? VoiceSampleUrl = null,
    string? SpeakerEmbeddingUrl = null,
    string? ClonedVoiceId = null,
    string ReferenceText = "",
    SunoGenerationOptions? Suno = null,
    bool RemoveBackgroundNoise = true,
    MediaSourceSelection? VoiceSampleSelection = null,
    double? VoiceSampleDurationSeconds = null,
    string? SourceAudioUrl = null,
    MediaSourceSelection? SourceAudioSelection = null,
    double? SourceAudioDurationSeconds = null,
    bool SpeechCleanupEnabled = true,
    double SpeechCleanupStrength = 0.874,
    bool SpeechCleanupRequired = true,
    double SoundDuration = 5,
    bool SoundLoop = false,
    SpeechGenerationOptions? Speech = null);

/// <summary>
/// The speech settings of the newer TTS models, passed by position as (own script, variety,
/// gender code "auto"/"m"/"f", background music, expressiveness 0..1).
/// </summary>
public sealed record SpeechGenerationOptions(
    bool OwnScript = true,
    int Variety = 1,
    string Gender = "auto",
    bool BackgroundMusic = false,
    double Expressiveness = 1);

/// <summary>
/// One insertable tag chip: the token put into the text, its label, and its colour. Compared by
/// value, so a new colour makes a different option.
/// </summary>
public sealed record VoiceTagOption(string Token, string Label, string Color);
