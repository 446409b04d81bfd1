/*
 * Wraps a LibVLC media player as a bindable Avalonia view model that loads one local file at a
 * time, plays, pauses and seeks it, and exposes state flags plus derived visibility properties for
 * the views. Native player events arrive on LibVLC threads, and every handler routes through
 * Dispatch so that state changes happen on the UI thread. Range playback swaps in a new Media
 * carrying start-time and stop-time options, then runs a 50 ms timer that estimates progress from
 * the last native time and pauses at the range end. A revision counter, bumped by each transport
 * command, lets a pending asynchronous start notice that it has been superseded and give up. When
 * RewindAtEnd is off, a bitmap of the video's last frame can be prepared and kept visible after
 * the end.
 */
using System.Diagnostics;
using Avalonia.Media;
using System.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.ViewModels;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Owns the LibVLC instance, its MediaPlayer and the current Media, and disposes all three.
/// </summary>
public sealed class VlcPlaybackController : ViewModelBase, IDisposable
{
    private readonly LibVLC? _libVlc;
    private readonly MediaPlayer? _mediaPlayer;
    private Media? _media;
    /// <summary>
    /// Ticks only during range playback and drives UpdateSelectionClock.
    /// </summary>
    private readonly DispatcherTimer _selectionTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50)
    };
    /// <summary>
    /// Measures the time since the last native time reading, so the estimated time is that anchor
    /// plus elapsed time scaled by the playback rate.
    /// </summary>
    private readonly Stopwatch _selectionClock = new();
    private bool _isLoaded;
    private bool _isVideo;
    private bool _isPlaying;
    private bool _hasStarted;
    private bool _hasEnded;
    private bool _isTrimEditorActive;
    /// <summary>
    /// Set while the player pushes a position into the Position setter, so that setter updates the
    /// display without seeking back.
    /// </summary>
    private bool _isUpdatingPosition;
    /// <summary>
    /// Volatile so that code running on other threads sees the flag once Dispose sets it.
    /// </summary>
    private volatile bool _isDisposed;
    private double _position;
    private long _timeMilliseconds;
    private long _lengthMilliseconds;
    /// <summary>
    /// Non-null only while a selected range is playing; the time, position and end handlers all
    /// branch on it.
    /// </summary>
    private long? _selectionEndMilliseconds;
    private long _selectionStartMilliseconds;
    /// <summary>
    /// True from PlayRange until the native clock first reports a time near the range start;
    /// IsPlaying is held false during that window.
    /// </summary>
    private bool _selectionAwaitingSeek;
    /// <summary>
    /// Last native time reading, used as the base that progress is interpolated from.
    /// </summary>
    private long _selectionNativeAnchor;
    /// <summary>
    /// True when the current Media carries start-time options, which tells RestoreFullMedia to
    /// rebuild it.
    /// </summary>
    private bool _mediaHasTimeOptions;
    private string? _loadedPath;
    private string? _errorText;
    private Bitmap? _retainedEndFrame;
    /// <summary>
    /// Lets a newer PrepareEndFrameAsync call, or an unload, cancel an end-frame preparation still
    /// in flight.
    /// </summary>
    private CancellationTokenSource? _endFrameCancellation;
    /// <summary>
    /// Each async start captures this value and refuses to call Play if a later command has changed
    /// it.
    /// </summary>
    private long _playbackRevision;

    /// <summary>
    /// When true, the end resets the time to 0; when false, the time stays at the length and a
    /// retained end frame may be shown. Setting it raises no change notification.
    /// </summary>
    public bool RewindAtEnd { get; set; } = true;

    public VlcPlaybackController()
    {
        _selectionTimer.Tick += (_, _) => UpdateSelectionClock();

        // Off Windows no player is created, so MediaPlayer stays null and IsAvailable is false.
        if (!OperatingSystem.IsWindows())
        {
            ErrorText = "Embedded playback is available in the Windows build.";
            return;
        }

        try
        {
            // Loads the native libvlc libraries; load failures surface as the exception types
            // caught below, and any other type propagates.
            Core.Initialize();
            _libVlc = new LibVLC("--no-video-title-show", "--quiet");
            _mediaPlayer = new MediaPlayer(_libVlc);
            // These events fire on LibVLC threads; each handler marshals its work to the UI
            // thread.
            _mediaPlayer.Playing += (_, _) => UpdateState(true, hasStarted: true);
            _mediaPlayer.Paused += (_, _) => UpdateState(false);
            _mediaPlayer.Stopped += (_, _) => UpdateState(false);
            _mediaPlayer.EndReached += (_, _) => HandleEndReached();
            _mediaPlayer.EncounteredError += (_, _) => HandlePlaybackError();
            _mediaPlayer.TimeChanged += (_, eventArgs) => UpdateTime(eventArgs.Time);
            _mediaPlayer.LengthChanged += (_, eventArgs) => UpdateLength(eventArgs.Length);
            _mediaPlayer.PositionChanged += (_, eventArgs) => UpdatePosition(eventArgs.Position);
        }
        catch (Exception exception) when (exception is VLCException or DllNotFoundException or BadImageFormatException)
        {
            ErrorText = $"Embedded playback is unavailable: {exception.Message}";
        }
    }

    /// <summary>
    /// Returns null after disposal so bindings and callers stop reaching the disposed player.
    /// </summary>
    public MediaPlayer? MediaPlayer => _isDisposed ? null : _mediaPlayer;
    public bool IsAvailable => MediaPlayer is not null;

    public bool IsLoaded
    {
        get => _isLoaded;
        private set
        {
            if (SetProperty(ref _isLoaded, value))
            {
                RaisePlaybackVisibilityProperties();
            }
        }
    }

    public bool IsVideo
    {
        get => _isVideo;
        private set
        {
            if (SetProperty(ref _isVideo, value))
            {
                RaisePlaybackVisibilityProperties();
            }
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (SetProperty(ref _isPlaying, value))
            {
                RaisePlaybackVisibilityProperties();
            }
        }
    }

    public bool HasStarted
    {
        get => _hasStarted;
        private set
        {
            if (SetProperty(ref _hasStarted, value))
            {
                RaisePlaybackVisibilityProperties();
            }
        }
    }

    public bool HasEnded
    {
        get => _hasEnded;
        private set
        {
            if (SetProperty(ref _hasEnded, value))
            {
                RaisePlaybackVisibilityProperties();
            }
        }
    }

    public Bitmap? RetainedEndFrame
    {
        get => _retainedEndFrame;
        private set
        {
            // Assigning the same bitmap again is a no-op, so that bitmap is never disposed while
            // still in use.
            if (ReferenceEquals(_retainedEndFrame, value))
            {
                return;
            }

            var previous = _retainedEndFrame;
            _retainedEndFrame = value;
            RaisePropertyChanged();
            RaisePlaybackVisibilityProperties();
            // The previous bitmap is disposed only after bindings have been told to switch away
            // from it.
            previous?.Dispose();
        }
    }

    public bool ShowRetainedEndFrame => IsLoaded && IsVideo && HasEnded && !RewindAtEnd && RetainedEndFrame is not null;

    public double Position
    {
        get => _position;
        set
        {
            // For example, a value of 1.3 is stored as 1, and -0.2 is stored as 0.
            var clamped = Math.Clamp(value, 0, 1);
            // Unchanged values, values pushed by the player, and a missing player produce no seek.
            if (!SetProperty(ref _position, clamped) || _isUpdatingPosition || MediaPlayer is null)
            {
                return;
            }

            // Seeks by time when the length is known: with a length of 120000 ms, 0.25 sets Time
            // to 30000; otherwise it falls back to the fractional position.
            if (_lengthMilliseconds > 0)
            {
                MediaPlayer.Time = (long)(_lengthMilliseconds * clamped);
            }
            else
            {
                MediaPlayer.Position = (float)clamped;
            }
            // Positions from 0.999 upward count as the end, matching the threshold the play paths
            // use to rewind.
            if (clamped < 0.999)
            {
                HasEnded = false;
            }
            // A paused video that has started already advances one frame, so the surface shows the
            // frame at the new position.
            if (IsVideo && HasStarted && !IsPlaying)
            {
                MediaPlayer.NextFrame();
            }
            // Updates the shown time at once, without waiting for the next TimeChanged event.
            _timeMilliseconds = _lengthMilliseconds > 0 ? (long)(_lengthMilliseconds * clamped) : MediaPlayer.Time;
            RaisePropertyChanged(nameof(PositionText));
        }
    }

    public string PositionText => $"{FormatTime(_timeMilliseconds)} / {FormatTime(_lengthMilliseconds)}";
    /// <summary>
    /// Takes the largest of the stored length, the player's length and the parsed duration; for
    /// example, 0, 61500 and 61480 give 61.5 seconds.
    /// </summary>
    public double DurationSeconds => _isDisposed ? 0 : Math.Max(Math.Max(_lengthMilliseconds, MediaPlayer?.Length ?? 0), _media?.Duration ?? 0) / 1000.0;
    public string? LoadedPath
    {
        get => _loadedPath;
        private set
        {
            SetProperty(ref _loadedPath, value);
        }
    }
    public string? ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public bool IsTrimEditorActive
    {
        get => _isTrimEditorActive;
        set
        {
            if (SetProperty(ref _isTrimEditorActive, value))
            {
                RaisePlaybackVisibilityProperties();
            }
        }
    }

    /// <summary>
    /// Each visibility property below combines several flags, so RaisePlaybackVisibilityProperties
    /// re-announces all of them whenever any one flag changes.
    /// </summary>
    public bool ShowVideo => IsLoaded && IsVideo && HasStarted && !IsTrimEditorActive && !ShowRetainedEndFrame;
    public bool ShowNativeVideoSurface => IsLoaded && IsVideo && !IsTrimEditorActive && !ShowRetainedEndFrame;
    public bool ShowTrimNativeSurface => IsLoaded && IsVideo && IsTrimEditorActive;
    public bool ShowTrimVideo => IsLoaded && IsVideo && IsTrimEditorActive && HasStarted;
    public bool ShowTrimStaticPreview => IsTrimEditorActive && (!IsVideo || !HasStarted);
    public bool ShowTrimPlayButton => IsTrimEditorActive && IsLoaded && !IsPlaying;
    public bool ShowTrimPauseButton => IsTrimEditorActive && IsLoaded && IsPlaying;
    /// <summary>
    /// The static preview shows whenever there is neither live video nor a retained end frame,
    /// which includes the state before a video's first frame.
    /// </summary>
    public bool ShowStaticPreview => !ShowVideo && !ShowRetainedEndFrame;
    public bool ShowStaticPlayButton => IsLoaded && (!IsVideo || !HasStarted) && !IsPlaying;
    public bool ShowStaticPauseButton => IsLoaded && !IsVideo && IsPlaying;
    public bool ShowVideoPlayButton => ShowVideo && !IsPlaying;
    public bool ShowVideoPauseButton => ShowVideo && IsPlaying;

    public async Task LoadAsync(string path, bool isVideo, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // An empty path, a missing file or an unavailable player leaves nothing loaded instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(path)
            || !File.Exists(path)
            || MediaPlayer is null
            || _libVlc is null)
        {
            Unload();
            return;
        }

        // When the same file is already loaded, only the video flag is refreshed and the media is
        // not reparsed; on Windows the paths are compared ignoring case.
        if (IsLoaded && string.Equals(
            LoadedPath,
            path,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))
        {
            IsVideo = isVideo;
            return;
        }

        // The previous media is unloaded before the cancellation check, so a cancelled call still
        // leaves nothing loaded.
        Unload();
        cancellationToken.ThrowIfCancellationRequested();
        var media = new Media(_libVlc, new Uri(Path.GetFullPath(path)));
        _media = media;
        MediaPlayer.Media = media;
        LoadedPath = path;
        IsVideo = isVideo;
        // The media counts as loaded before parsing finishes, so playback controls appear at once.
        IsLoaded = true;
        ErrorText = null;

        try
        {
            // Parsing may take up to 5000 ms and fills in the duration used as the length below.
            await media.Parse(MediaParseOptions.ParseLocal, timeout: 5000, cancellationToken);
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            // Another Load or Unload may have replaced the media during the awaits, so only a
            // still-current media may set the length.
            if (!_isDisposed && ReferenceEquals(_media, media))
            {
                UpdateLength(media.Duration);
            }
        }
        catch (OperationCanceledException)
        {
            // Unloads only when this call's media is still current, then rethrows the cancellation
            // to the caller.
            if (ReferenceEquals(_media, media))
            {
                Unload();
            }
            throw;
        }
        catch (VLCException exception)
        {
            // A parse failure keeps the file loaded and only reports the error text.
            if (!_isDisposed && ReferenceEquals(_media, media))
            {
                ErrorText = $"Could not read media: {exception.Message}";
            }
        }
    }

    /// <summary>
    /// Returns before video playback has actually started: the video path runs in the background,
    /// while audio calls Play directly and returns its result.
    /// </summary>
    public bool Toggle()
    {
        ThrowIfDisposed();
        if (!IsLoaded || MediaPlayer is null)
        {
            return false;
        }

        if (IsPlaying)
        {
            Pause();
            return true;
        }

        if (IsVideo)
        {
            _ = ToggleVideoSafelyAsync();
            return true;
        }

        StopSelectionClock();
        RestoreFullMedia();
        // An ended or nearly ended player is rewound first, so Play restarts from the beginning
        // instead of doing nothing at the end.
        if (HasEnded || Position >= 0.999)
        {
            ResetEndedPlayer();
        }

        HasEnded = false;
        return MediaPlayer.Play();
    }

    /// <summary>
    /// Catches and reports the exceptions of the fire-and-forget start launched by Toggle.
    /// </summary>
    private async Task ToggleVideoSafelyAsync()
    {
        try
        {
            await ToggleAsync();
        }
        catch (OperationCanceledException)
        {
            // The user clicked again while the surface was still being attached.
        }
        catch (Exception exception)
        {
            Dispatch(() =>
            {
                if (!_isDisposed)
                {
                    ErrorText = $"Could not start embedded video: {exception.Message}";
                }
            });
        }
    }

    public async Task<bool> ToggleAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (!IsLoaded || MediaPlayer is null)
        {
            return false;
        }

        if (IsPlaying)
        {
            Pause();
            return true;
        }

        // RestoreFullMedia may replace _media, so the media is captured only afterwards.
        RestoreFullMedia();
        var media = _media;
        // Raising the revision invalidates any start still waiting for the video surface.
        var revision = ++_playbackRevision;
        StopSelectionClock();
        if (HasEnded || Position >= 0.999)
        {
            ResetEndedPlayer();
        }

        HasEnded = false;
        // For audio the surface wait returns at once, so Play runs on the next UI dispatch.
        return await StartAttachedPlaybackAsync(media!, revision, cancellationToken);
    }

    private void RestoreFullMedia()
    {
        if (!_mediaHasTimeOptions || _libVlc is null || LoadedPath is null || MediaPlayer is null)
        {
            return;
        }

        // Playback outside a range drops the stop-time option; a paused range resumes from its
        // current time, and the plain media is restored on the next start after the end.
        var resumeMilliseconds = HasEnded || Position >= 0.999 ? 0 : _timeMilliseconds;
        var previousMedia = _media;
        var fullMedia = new Media(_libVlc, new Uri(Path.GetFullPath(LoadedPath)));
        if (resumeMilliseconds > 0)
        {
            // For example, a range paused at 42500 ms becomes start-time=42.5 with the invariant
            // culture, so the decimal separator is always a dot.
            fullMedia.AddOption($":start-time={(resumeMilliseconds / 1000.0).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}");
        }
        // The flag stays set when a start-time option was added, so the next start after the end
        // rebuilds plain media again.
        _mediaHasTimeOptions = resumeMilliseconds > 0;
        // The player is stopped and given the new media before the old one is disposed, so it
        // never keeps a disposed Media.
        MediaPlayer.Stop();
        _media = fullMedia;
        MediaPlayer.Media = fullMedia;
        previousMedia?.Dispose();
    }

    /// <summary>
    /// Stopping and reassigning the same media rewinds the player to the start; the displayed time
    /// and position reset to 0 at the same moment.
    /// </summary>
    private void ResetEndedPlayer()
    {
        if (MediaPlayer is not { } player || _media is null)
        {
            return;
        }

        player.Stop();
        player.Media = _media;
        _timeMilliseconds = 0;
        SetPositionFromPlayer(0);
        RaisePropertyChanged(nameof(PositionText));
    }

    /// <summary>
    /// For audio this returns IsLoaded right away. For video it polls the UI thread every 16 ms for
    /// up to 3 seconds for a native window handle, and it returns false early if the media has
    /// changed.
    /// </summary>
    public async Task<bool> EnsureNativeVideoSurfaceAsync(CancellationToken cancellationToken = default)
    {
        if (!IsVideo)
        {
            return IsLoaded;
        }

        var media = _media;
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(3))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The flags and handle are read on the UI thread, where all other state changes
            // happen.
            var state = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var mediaIsCurrent = !_isDisposed && IsLoaded && ReferenceEquals(media, _media);
                var hasSurface = !_isDisposed && MediaPlayer is { } player && player.Hwnd != IntPtr.Zero;
                return (mediaIsCurrent, hasSurface);
            }, DispatcherPriority.Render);
            if (!state.mediaIsCurrent)
            {
                return false;
            }
            if (state.hasSurface)
            {
                return true;
            }
            await Task.Delay(16, cancellationToken);
        }

        // On timeout the error text is set only if the same media is still loaded.
        Dispatch(() =>
        {
            if (!_isDisposed && ReferenceEquals(media, _media))
            {
                ErrorText = "The embedded video surface is not ready.";
            }
        });
        return false;
    }

    /// <summary>
    /// Checks again on the UI thread after the wait, because a pause, unload or newer command may
    /// have happened in between; any of these means false without playing.
    /// </summary>
    private async Task<bool> StartAttachedPlaybackAsync(Media media, long revision, CancellationToken cancellationToken)
    {
        if (!await EnsureNativeVideoSurfaceAsync(cancellationToken))
        {
            return false;
        }

        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_isDisposed
                || revision != _playbackRevision
                || !IsLoaded
                || !ReferenceEquals(media, _media)
                || MediaPlayer is null)
            {
                return false;
            }

            if (IsVideo && MediaPlayer.Hwnd == IntPtr.Zero)
            {
                return false;
            }

            return MediaPlayer.Play();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Plays a selected range: it rejects an empty or reversed range and, for example, turns 1.5 s
    /// to 4 s into start-time=1.5 and stop-time=4 options on fresh media.
    /// </summary>
    public bool PlayRange(TimeSpan start, TimeSpan end)
    {
        ThrowIfDisposed();
        if (!IsLoaded || MediaPlayer is null || end <= start)
        {
            return false;
        }
        if (_libVlc is null || LoadedPath is null)
        {
            return false;
        }

        MediaPlayer.Stop();
        var previousMedia = _media;
        var rangeMedia = new Media(_libVlc, new Uri(Path.GetFullPath(LoadedPath)));
        rangeMedia.AddOption($":start-time={start.TotalSeconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}");
        rangeMedia.AddOption($":stop-time={end.TotalSeconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}");
        _media = rangeMedia;
        _mediaHasTimeOptions = true;
        MediaPlayer.Media = rangeMedia;
        previousMedia?.Dispose();

        // StopSelectionClock clears the range fields, so it must run before they are set below.
        StopSelectionClock();
        _selectionStartMilliseconds = Math.Max(0, (long)start.TotalMilliseconds);
        _selectionNativeAnchor = _selectionStartMilliseconds;
        _selectionAwaitingSeek = true;
        HasEnded = false;
        // Keeps the range at least 100 ms long: a start of 2000 and an end of 2050 give an end of
        // 2100.
        _selectionEndMilliseconds = Math.Max(_selectionStartMilliseconds + 100, (long)end.TotalMilliseconds);
        _timeMilliseconds = _selectionStartMilliseconds;
        // Moves the displayed position to the range start before the native player has seeked.
        SetPositionFromPlayer(_lengthMilliseconds > 0 ? (double)_timeMilliseconds / _lengthMilliseconds : 0);
        var media = _media;
        var revision = ++_playbackRevision;
        // Returns true before playback starts, and any failure is reported through ErrorText.
        _ = StartRangeSafelyAsync(media, revision);
        return true;
    }

    private async Task StartRangeSafelyAsync(Media media, long revision)
    {
        try
        {
            await StartAttachedPlaybackAsync(media, revision, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // A newer transport command won the race.
        }
        catch (Exception exception)
        {
            Dispatch(() =>
            {
                if (!_isDisposed && ReferenceEquals(media, _media))
                {
                    ErrorText = $"Could not play the selected range: {exception.Message}";
                }
            });
        }
    }

    public void Pause()
    {
        // Raised before the disposed check, so a pending asynchronous start is cancelled in every
        // case.
        _playbackRevision++;
        if (_isDisposed)
        {
            return;
        }

        StopSelectionClock();
        // Pauses only a player that reports it is playing; IsPlaying then changes through the
        // Paused event.
        if (MediaPlayer is { IsPlaying: true })
        {
            MediaPlayer.Pause();
        }
    }

    public void SeekTo(TimeSpan position)
    {
        if (_isDisposed || !IsLoaded || MediaPlayer is null)
        {
            return;
        }

        StopSelectionClock();
        // Clamps to the known length: with a length of 60000 ms, a seek to 75 s goes to 60000 and
        // leaves HasEnded unchanged. With no known length, every seek goes to 0.
        var milliseconds = Math.Clamp((long)position.TotalMilliseconds, 0, Math.Max(0, _lengthMilliseconds));
        MediaPlayer.Time = milliseconds;
        if (milliseconds < _lengthMilliseconds)
        {
            HasEnded = false;
        }

        _timeMilliseconds = milliseconds;
        SetPositionFromPlayer(_lengthMilliseconds > 0 ? (double)milliseconds / _lengthMilliseconds : 0);
        RaisePropertyChanged(nameof(PositionText));
    }

    public void Unload()
    {
        if (_isDisposed)
        {
            return;
        }

        // Takes no action after disposal, because Dispose has already run the same cleanup.
        UnloadCore(MediaPlayer);
    }

    /// <summary>
    /// Takes the player as a parameter because Dispose must pass the field directly, since the
    /// MediaPlayer property returns null once disposal starts.
    /// </summary>
    private void UnloadCore(MediaPlayer? player)
    {
        _playbackRevision++;
        StopSelectionClock();
        // The end-frame job is cancelled before the bitmap is cleared, so it cannot assign a frame
        // afterwards.
        _endFrameCancellation?.Cancel();
        _endFrameCancellation = null;
        RetainedEndFrame = null;

        if (player is not null)
        {
            // The player is stopped and detached before the media is disposed.
            player.Stop();
            player.Media = null;
        }

        _media?.Dispose();
        _media = null;
        _mediaHasTimeOptions = false;
        LoadedPath = null;
        IsLoaded = false;
        IsVideo = false;
        IsPlaying = false;
        HasStarted = false;
        HasEnded = false;
        _timeMilliseconds = 0;
        _lengthMilliseconds = 0;
        _selectionEndMilliseconds = null;
        IsTrimEditorActive = false;
        SetPositionFromPlayer(0);
        RaisePropertyChanged(nameof(PositionText));
    }

    /// <summary>
    /// Runs only for a loaded video while RewindAtEnd is off, and cancels any earlier preparation
    /// before starting its own linked cancellation source.
    /// </summary>
    public async Task PrepareEndFrameAsync(string cacheDirectory, CancellationToken cancellationToken = default)
    {
        if (_isDisposed || RewindAtEnd || !IsLoaded || !IsVideo || LoadedPath is null)
        {
            return;
        }

        var media = _media;
        var loadedPath = LoadedPath;
        _endFrameCancellation?.Cancel();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _endFrameCancellation = cancellation;
        try
        {
            var frame = await WindowsVideoEndFrameService.PrepareAsync(
                loadedPath,
                cacheDirectory,
                cancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The bitmap is built on the UI thread, and only if this job was not cancelled and
                // its media is still loaded.
                if (!_isDisposed && !cancellation.IsCancellationRequested && ReferenceEquals(_media, media))
                {
                    RetainedEndFrame = new Bitmap(frame.Path);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // The current end ended up rewinding, or the playback was unloaded.
        }
        catch (Exception exception)
        {
            Dispatch(() =>
            {
                if (!_isDisposed && ReferenceEquals(_media, media))
                {
                    ErrorText = $"Could not retain the final video frame: {exception.Message}";
                }
            });
        }
        finally
        {
            // Clears the shared field only while it still points at this job's source, so a newer
            // job's source is left in place.
            if (ReferenceEquals(_endFrameCancellation, cancellation))
            {
                _endFrameCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // The flag is set first, so the MediaPlayer and IsAvailable notifications that follow
        // report null and false.
        _isDisposed = true;
        RaisePropertyChanged(nameof(MediaPlayer));
        RaisePropertyChanged(nameof(IsAvailable));
        UnloadCore(_mediaPlayer);
        // The player is disposed before the LibVLC instance it was created from.
        _mediaPlayer?.Dispose();
        _libVlc?.Dispose();
    }

    private void UpdateState(bool isPlaying, bool? hasStarted = null)
    {
        Dispatch(() =>
        {
            if (_isDisposed)
            {
                return;
            }

            // A range that is still waiting for its seek does not show as playing yet.
            IsPlaying = isPlaying && !_selectionAwaitingSeek;
            if (isPlaying)
            {
                HasEnded = false;
            }
            if (isPlaying && _selectionEndMilliseconds is not null)
            {
                // On the first Playing event of a range, the player is sent to the range start,
                // because the native clock may still report an old time.
                if (_selectionAwaitingSeek && MediaPlayer is not null)
                {
                    MediaPlayer.Time = _selectionStartMilliseconds;
                }
                else
                {
                    // On a later Playing event, such as after a pause, the interpolation anchor is
                    // reset to the native time.
                    _selectionNativeAnchor = Math.Max(0, MediaPlayer?.Time ?? _selectionNativeAnchor);
                }
                _selectionClock.Restart();
                _selectionTimer.Start();
            }
            else if (!isPlaying)
            {
                _selectionTimer.Stop();
                _selectionClock.Stop();
            }
            if (hasStarted is not null)
            {
                HasStarted = hasStarted.Value;
            }
        });
    }

    private void HandleEndReached()
    {
        Dispatch(() =>
        {
            if (_isDisposed || !IsLoaded)
            {
                return;
            }

            // A range end is used only while the trim editor is active.
            var selectionEnd = IsTrimEditorActive ? _selectionEndMilliseconds : null;
            StopSelectionClock();
            IsPlaying = false;
            HasEnded = true;
            // For example, with a length of 90000 ms and RewindAtEnd off, the time stays at 90000
            // and the position at 1; with it on, both go to 0.
            _timeMilliseconds = selectionEnd ?? (RewindAtEnd ? 0 : _lengthMilliseconds);
            SetPositionFromPlayer(selectionEnd is not null && _lengthMilliseconds > 0
                ? (double)selectionEnd.Value / _lengthMilliseconds
                : RewindAtEnd ? 0 : 1);
            RaisePropertyChanged(nameof(PositionText));
        });
    }

    private void HandlePlaybackError()
    {
        Dispatch(() =>
        {
            if (_isDisposed)
            {
                return;
            }

            StopSelectionClock();
            IsPlaying = false;
            ErrorText = "The media file could not be played.";
        });
    }

    private void UpdateTime(long milliseconds)
    {
        Dispatch(() =>
        {
            // Time updates are ignored after a retained end while RewindAtEnd is off, so the
            // displayed time stays at the end. During a range, times are dropped while the seek is
            // still pending, and stale times more than 100 ms before the range start are dropped.
            if (!_isDisposed && (!HasEnded || RewindAtEnd)
                && (_selectionEndMilliseconds is null
                    || (!_selectionAwaitingSeek && milliseconds >= _selectionStartMilliseconds - 100)))
            {
                // With a range starting at 5000 ms, native times below 4900 are dropped by the
                // condition above.
                _timeMilliseconds = Math.Max(0, milliseconds);
                if (_selectionEndMilliseconds is not null
                    && milliseconds >= 0 && milliseconds != _selectionNativeAnchor)
                {
                    _selectionNativeAnchor = milliseconds;
                    _selectionClock.Restart();
                }
                RaisePropertyChanged(nameof(PositionText));
                // A native time at or past the range end pauses playback there.
                if (_selectionEndMilliseconds is not null && _timeMilliseconds >= _selectionEndMilliseconds.Value
                    && MediaPlayer is not null)
                {
                    StopSelectedPlayback();
                }
            }
        });
    }

    private void StopSelectionClock()
    {
        _selectionTimer.Stop();
        _selectionClock.Reset();
        // Clearing the range end also takes the time and position handlers out of range mode.
        _selectionEndMilliseconds = null;
        _selectionAwaitingSeek = false;
    }

    private void UpdateSelectionClock()
    {
        // Without an active range, a player or the controller, the timer shuts itself off.
        if (_isDisposed || _selectionEndMilliseconds is not { } selectionEnd
            || MediaPlayer is not { } player)
        {
            StopSelectionClock();
            return;
        }
        if (!player.IsPlaying)
        {
            return;
        }

        var nativeTime = player.Time;
        if (_selectionAwaitingSeek)
        {
            // A range restart first exposes the previous native clock briefly;
            // only the configured start position may drive visible progress.
            if (nativeTime < _selectionStartMilliseconds - 100
                || nativeTime > _selectionStartMilliseconds + 750)
            {
                // If the start is never reached, the range gives up 5 seconds after the stopwatch
                // last restarted.
                if (_selectionClock.Elapsed > TimeSpan.FromSeconds(5))
                {
                    StopSelectedPlayback();
                    ErrorText = "Could not seek to the selected range.";
                }
                return;
            }
            _selectionAwaitingSeek = false;
            _selectionNativeAnchor = nativeTime;
            _selectionClock.Restart();
            IsPlaying = true;
        }
        if (!IsPlaying)
        {
            return;
        }

        if (nativeTime >= 0 && nativeTime != _selectionNativeAnchor)
        {
            _selectionNativeAnchor = nativeTime;
            _selectionClock.Restart();
        }
        // The rate has a floor of 0.01 so the estimate always moves forward: an anchor of 12000
        // plus 200 ms at rate 1.5 gives 12300.
        var elapsed = _selectionClock.Elapsed.TotalMilliseconds * Math.Max(0.01, player.Rate);
        var estimated = _selectionNativeAnchor + (long)elapsed;
        _timeMilliseconds = Math.Max(0, estimated);
        SetPositionFromPlayer(_lengthMilliseconds > 0 ? (double)_timeMilliseconds / _lengthMilliseconds : 0);
        RaisePropertyChanged(nameof(PositionText));
        if (estimated >= selectionEnd)
        {
            StopSelectedPlayback();
        }
    }

    private void StopSelectedPlayback()
    {
        StopSelectionClock();
        // Pauses rather than stops, so the frame at the range end stays on screen.
        MediaPlayer?.SetPause(true);
        IsPlaying = false;
    }

    private void UpdateLength(long milliseconds)
    {
        Dispatch(() =>
        {
            if (!_isDisposed)
            {
                // Negative lengths reported by the player are stored as 0.
                _lengthMilliseconds = Math.Max(0, milliseconds);
                RaisePropertyChanged(nameof(PositionText));
                RaisePropertyChanged(nameof(DurationSeconds));
            }
        });
    }

    private void UpdatePosition(float position)
    {
        Dispatch(() =>
        {
            // Native positions are ignored while a range runs, because the timer drives them, and
            // after a held end when RewindAtEnd is off.
            if (!_isDisposed && _selectionEndMilliseconds is null && (!HasEnded || RewindAtEnd))
            {
                SetPositionFromPlayer(Math.Clamp(position, 0, 1));
            }
        });
    }

    private void SetPositionFromPlayer(double position)
    {
        // Marks the assignment as coming from the player, so the Position setter skips seeking;
        // the finally block clears the mark even if the setter throws.
        _isUpdatingPosition = true;
        try
        {
            Position = position;
        }
        finally
        {
            _isUpdatingPosition = false;
        }
    }

    /// <summary>
    /// Raising every derived property keeps the bindings consistent whichever flag changed.
    /// </summary>
    private void RaisePlaybackVisibilityProperties()
    {
        RaisePropertyChanged(nameof(ShowRetainedEndFrame));
        RaisePropertyChanged(nameof(ShowVideo));
        RaisePropertyChanged(nameof(ShowNativeVideoSurface));
        RaisePropertyChanged(nameof(ShowTrimNativeSurface));
        RaisePropertyChanged(nameof(ShowTrimVideo));
        RaisePropertyChanged(nameof(ShowTrimStaticPreview));
        RaisePropertyChanged(nameof(ShowTrimPlayButton));
        RaisePropertyChanged(nameof(ShowTrimPauseButton));
        RaisePropertyChanged(nameof(ShowStaticPreview));
        RaisePropertyChanged(nameof(ShowStaticPlayButton));
        RaisePropertyChanged(nameof(ShowStaticPauseButton));
        RaisePropertyChanged(nameof(ShowVideoPlayButton));
        RaisePropertyChanged(nameof(ShowVideoPauseButton));
    }

    private static string FormatTime(long milliseconds)
    {
        // Zero and negative values both display as 0:00.
        if (milliseconds <= 0)
        {
            return "0:00";
        }

        var time = TimeSpan.FromMilliseconds(milliseconds);
        // For example, 75000 ms shows as 1:15, and 3723000 ms shows as 1:02:03.
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time:mm\\:ss}"
            : $"{(int)time.TotalMinutes}:{time.Seconds:00}";
    }

    private static void Dispatch(Action action)
    {
        // Runs inline on the UI thread; from any other thread the action is posted and this call
        // returns before it runs.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    private void ThrowIfDisposed()
    {
        // Load, Toggle, ToggleAsync and PlayRange throw after disposal, while Pause, SeekTo and
        // Unload return silently.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
