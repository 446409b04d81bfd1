// Stand-in for Windows.Media.Transcoding: MediaTranscoder writes the profile's container, codecs,
// size, frame rate and trim range with ffmpeg.
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Windows.Media.Transcoding;

public sealed class MediaTranscoder
{
    /// <summary>
    /// Both flags are stored but never read in this stub, which always re-encodes with software
    /// encoders; in WinRT they allow passthrough and hardware encoding.
    /// </summary>
    public bool AlwaysReencode { get; set; }
    public bool HardwareAccelerationEnabled { get; set; }
    public TimeSpan TrimStartTime { get; set; }
    public TimeSpan TrimStopTime { get; set; }

    /// <summary>
    /// A transcode is possible when the source has the streams the profile asks for.
    /// </summary>
    public AsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile) => new(Task.Run(async () =>
    {
        var probe = await Ffmpeg.ProbeAsync(source.Path);
        var duration = Ffmpeg.Duration(probe) ?? 0;
        var hasVideo = Ffmpeg.Stream(probe, "video") is not null;
        var hasAudio = Ffmpeg.Stream(probe, "audio") is not null;
        var can = profile.Video is not null ? hasVideo : hasAudio;
        var start = TrimStartTime.TotalSeconds;
        // TrimStopTime is the interval cut from the end of the source, as in WinRT.
        var stop = Math.Max(0, duration - TrimStopTime.TotalSeconds);
        return new PrepareTranscodeResult(can, source.Path, destination.Path, profile, start, stop, hasAudio);
    }));
}

/// <summary>
/// This stub's result has no FailureReason, unlike WinRT's PrepareTranscodeResult, which says why
/// CanTranscode is false.
/// </summary>
public sealed class PrepareTranscodeResult
{
    private readonly string _source, _destination;
    private readonly MediaEncodingProfile _profile;
    private readonly double _start, _stop;
    private readonly bool _sourceHasAudio;

    internal PrepareTranscodeResult(bool canTranscode, string source, string destination, MediaEncodingProfile profile, double start, double stop, bool sourceHasAudio)
    {
        CanTranscode = canTranscode;
        _source = source; _destination = destination; _profile = profile; _start = start; _stop = stop; _sourceHasAudio = sourceHasAudio;
    }

    public bool CanTranscode { get; }

    /// <summary>Runs the transcode; progress goes from 0 to 100.</summary>
    public AsyncActionWithProgress<double> TranscodeAsync() => new((token, report) =>
    {
        var arguments = new List<string> { "-v", "error", "-y" };
        if (_start > 0) arguments.AddRange(["-ss", Ffmpeg.Text(_start)]);
        arguments.AddRange(["-i", _source]);
        if (_stop > _start) arguments.AddRange(["-t", Ffmpeg.Text(_stop - _start)]);
        if (_profile.Video is { } video)
        {
            var rate = video.FrameRate.Denominator > 0 ? Ffmpeg.Text((double)video.FrameRate.Numerator / video.FrameRate.Denominator) : "30";
            arguments.AddRange(["-map", "0:v:0", "-c:v", video.Subtype == "HEVC" ? "libx265" : "libx264", "-preset", "fast", "-pix_fmt", "yuv420p",
                "-vf", $"scale={video.Width}:{video.Height},setsar=1", "-r", rate]);
            if (video.Bitrate > 0) arguments.AddRange(["-b:v", video.Bitrate.ToString()]);
        }
        else arguments.Add("-vn");
        if (_profile.Audio is { } audio && _sourceHasAudio)
        {
            arguments.AddRange(["-map", "0:a:0", "-c:a", audio.Subtype switch { "PCM" => audio.BitsPerSample == 24 ? "pcm_s24le" : "pcm_s16le", "MP3" => "libmp3lame", _ => "aac" }]);
            if (audio.SampleRate > 0) arguments.AddRange(["-ar", audio.SampleRate.ToString()]);
            if (audio.ChannelCount > 0) arguments.AddRange(["-ac", audio.ChannelCount.ToString()]);
            if (audio.Bitrate > 0 && audio.Subtype != "PCM") arguments.AddRange(["-b:a", audio.Bitrate.ToString()]);
        }
        else arguments.Add("-an");
        arguments.AddRange(["-f", _profile.Container switch { "MP3" => "mp3", "WAVE" => "wav", _ => _profile.Video is null ? "ipod" : "mp4" }, _destination]);
        return Ffmpeg.RunAsync("ffmpeg", arguments, token, _stop - _start, report);
    });
}
