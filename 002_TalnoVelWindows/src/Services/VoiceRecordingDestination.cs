namespace TalnoVel.Windows.Services;

/// <summary>
/// Identifies which import slot should receive a recorded voice file.
/// </summary>
public enum VoiceRecordingDestination
{
    /// <summary>
    /// Imports the recording as source speech.
    /// </summary>
    SpeechSource,

    /// <summary>
    /// Imports the recording as lip-sync audio.
    /// </summary>
    LipSyncAudio,

    /// <summary>
    /// Imports the recording as avatar audio.
    /// </summary>
    AvatarAudio,
}
