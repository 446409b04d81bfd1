namespace TalnoVel.Windows.Services;

/// <summary>
/// Service for media playback (preview of video/audio files).
/// </summary>
public interface IMediaPlaybackService
{
    /// <summary>
    /// Opens a media file for playback.
    /// </summary>
    Task OpenAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Plays the currently loaded media.
    /// </summary>
    Task PlayAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Pauses playback.
    /// </summary>
    Task PauseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Seeks to a specific position.
    /// </summary>
    Task SeekAsync(TimeSpan position, CancellationToken cancellationToken = default);
}
