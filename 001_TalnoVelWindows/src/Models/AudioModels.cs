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
    string? Emotion,
    double Speed,
    int Pitch,
    double Stability,
    double Temperature,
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
