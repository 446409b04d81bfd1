/*
 * Trims audio or video files and re-encodes videos whose frame rate falls outside a range, writing
 * MP4 or M4A output with the Windows media transcoder. Each public method first checks its input
 * and then asks PreparedReferenceCache for a result keyed by the source and the settings,
 * supplying a factory that writes the file into a staging directory. The private core methods
 * create a uniquely named destination file and build an encoding profile from the source's own
 * properties. They use the fallback exporter when the transcoder cannot handle the input, and
 * delete the partial output on any failure.
 */
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace TalnoVel.Windows.Services;

public sealed class WindowsMediaTrimService : IMediaTrimService
{
    /// <summary>
    /// Directory where results are placed; it is created on demand, not in the constructor.
    /// </summary>
    private readonly string _mediaDirectory;

    public WindowsMediaTrimService(string mediaDirectory) => _mediaDirectory = mediaDirectory;

    public async Task<TrimExportResult> ExportAsync(TrimExportRequest request, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        Validate(request);
        // The key holds the trim bounds in ticks and the video flag, formatted invariantly so
        // culture cannot change it; a 1 s to 3 s video trim gives
        // "trim-v2:10000000:30000000:True".
        var preparationKey = FormattableString.Invariant($"trim-v2:{request.Start.Ticks}:{request.End.Ticks}:{request.IsVideo}");
        // The factory builds a second service rooted at the staging directory, so ExportCoreAsync
        // writes there rather than into _mediaDirectory.
        var outputPath = await PreparedReferenceCache.GetOrCreateAsync(
            request.SourcePath,
            _mediaDirectory,
            preparationKey,
            request.IsVideo ? ".mp4" : ".m4a",
            async staging => (await new WindowsMediaTrimService(staging).ExportCoreAsync(request, progress, cancellationToken)).OutputPath,
            cancellationToken);
        // Progress is completed here even when the cache returns a result without running the
        // factory.
        progress?.Report(1);
        return new TrimExportResult(outputPath, request.End - request.Start);
    }

    private async Task<TrimExportResult> ExportCoreAsync(TrimExportRequest request, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Validated again because this method also runs inside the cache factory.
        Validate(request);
        cancellationToken.ThrowIfCancellationRequested();

        Directory.CreateDirectory(_mediaDirectory);

        var source = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(request.SourcePath));
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(_mediaDirectory));
        var extension = request.IsVideo ? ".mp4" : ".m4a";
        // A UTC timestamp plus a GUID makes collisions practically impossible, and FailIfExists
        // turns any collision into an error rather than overwriting.
        var name = $"trim-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{extension}";
        var destination = await folder.CreateFileAsync(name, CreationCollisionOption.FailIfExists);

        try
        {
            // Stays false when the transcoder declines the input or throws a native codec failure,
            // which routes the work to the fallback exporter.
            var transcoded = false;
            try
            {
                var sourceProfile = await MediaEncodingProfile.CreateFromFileAsync(source);
                var encodingProfile = request.IsVideo
                    ? CreateVideoProfile(sourceProfile, IsoMediaFrameRateReader.TryRead(request.SourcePath))
                    : CreateAudioProfile(sourceProfile);
                // TrimStopTime is the length cut from the end, not an end position: with a 10 s
                // source, start 2 s and end 7 s, it is 3 s and the output lasts 5 s.
                var transcoder = new MediaTranscoder
                {
                    AlwaysReencode = true,
                    HardwareAccelerationEnabled = true,
                    TrimStartTime = request.Start,
                    TrimStopTime = request.SourceDuration - request.End
                };

                var prepareResult = await transcoder.PrepareFileTranscodeAsync(source, destination, encodingProfile);
                if (prepareResult.CanTranscode)
                {
                    var operation = prepareResult.TranscodeAsync();
                    // The transcoder reports 0 to 100, while callers expect 0 to 1.
                    operation.Progress = (_, value) => progress?.Report(value / 100);
                    // Cancelling the token cancels the running operation, and disposing the
                    // registration detaches it once the operation finishes.
                    using var registration = cancellationToken.Register(operation.Cancel);
                    await operation;
                    transcoded = true;
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && WindowsAudioStreamProbe.IsNativeCodecFailure(ex))
            {
            }

            if (!transcoded)
                await WindowsMediaTranscodeFallback.ExportAsync(request.SourcePath, destination.Path, request.IsVideo, request.Start, request.End, progress: progress, cancellationToken: cancellationToken);

            // The fallback may return normally after cancellation, so the token is checked again
            // before the path is reported.
            cancellationToken.ThrowIfCancellationRequested();
            return new TrimExportResult(destination.Path, request.End - request.Start);
        }
        catch
        {
            // Any failure, including cancellation, removes the half-written file; an error while
            // deleting is ignored so the original exception is rethrown.
            try { await destination.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
            throw;
        }
    }

    public async Task<VideoCompatibilityResult> EnsureCompatibleVideoAsync(
        string sourcePath, double minimumFrameRate = 24, double maximumFrameRate = 60,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("The source video is unavailable.", sourcePath);
        if (minimumFrameRate <= 0 || maximumFrameRate < minimumFrameRate) throw new ArgumentOutOfRangeException(nameof(minimumFrameRate));
        cancellationToken.ThrowIfCancellationRequested();

        var sourceFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(sourcePath));
        var sourceProfile = await MediaEncodingProfile.CreateFromFileAsync(sourceFile);
        var video = sourceProfile.Video;
        if (video is null || video.FrameRate.Denominator == 0) throw new InvalidOperationException("The source file does not contain a readable video stream.");
        // The container-level reading is preferred, and the profile's numerator/denominator is
        // used only when it returns null.
        var sourceFrameRate = IsoMediaFrameRateReader.TryRead(sourcePath) ?? (double)video.FrameRate.Numerator / video.FrameRate.Denominator;
        // A rate already inside the range needs no work, so the source path is returned with the
        // flag false.
        if (sourceFrameRate >= minimumFrameRate && sourceFrameRate <= maximumFrameRate)
            return new VideoCompatibilityResult(sourcePath, sourceFrameRate, false);

        // The round-trip "R" format keeps the bounds exact, so distinct ranges never share a
        // cached result.
        var key = FormattableString.Invariant($"normalize-v2:{minimumFrameRate:R}:{maximumFrameRate:R}");
        var output = await PreparedReferenceCache.GetOrCreateAsync(
            sourcePath,
            _mediaDirectory,
            key,
            ".mp4",
            staging => NormalizeCoreAsync(staging, sourcePath, sourceFile, sourceProfile, Math.Clamp(sourceFrameRate, minimumFrameRate, maximumFrameRate), progress, cancellationToken),
            cancellationToken);
        progress?.Report(1);
        return new VideoCompatibilityResult(output, sourceFrameRate, true);
    }

    private static async Task<string> NormalizeCoreAsync(
        string directory, string sourcePath, StorageFile sourceFile, MediaEncodingProfile sourceProfile,
        double targetFrameRate, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(directory));
        var name = $"normalized-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.mp4";
        var destination = await folder.CreateFileAsync(name, CreationCollisionOption.FailIfExists);
        try
        {
            var transcoder = new MediaTranscoder { AlwaysReencode = true, HardwareAccelerationEnabled = true };
            var prepare = await transcoder.PrepareFileTranscodeAsync(sourceFile, destination, CreateVideoProfile(sourceProfile, targetFrameRate));
            // Unlike the trim path, exceptions here are not caught for the fallback; only a
            // refusal from PrepareFileTranscodeAsync uses it.
            if (prepare.CanTranscode)
            {
                var operation = prepare.TranscodeAsync();
                operation.Progress = (_, value) => progress?.Report(value / 100);
                using var registration = cancellationToken.Register(operation.Cancel);
                await operation;
                cancellationToken.ThrowIfCancellationRequested();
            }
            else
                await WindowsMediaTranscodeFallback.ExportAsync(sourcePath, destination.Path, true, targetFrameRate: targetFrameRate, progress: progress, cancellationToken: cancellationToken);
            return destination.Path;
        }
        catch
        {
            try { await destination.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
            throw;
        }
    }

    private static MediaEncodingProfile CreateVideoProfile(MediaEncodingProfile sourceProfile, double? targetFrameRate = null)
    {
        // Sources taller than 720 lines start from the 1080p preset, all others from 720p; the
        // dimensions are then overwritten with the source's.
        var quality = sourceProfile.Video is { Height: > 720 }
            ? VideoEncodingQuality.HD1080p
            : VideoEncodingQuality.HD720p;
        var profile = MediaEncodingProfile.CreateMp4(quality);
        if (sourceProfile.Video is { } sourceVideo && profile.Video is not null)
        {
            // Even dimensions are required here, so odd source sizes are rounded down.
            profile.Video.Width = MakeEven(sourceVideo.Width);
            profile.Video.Height = MakeEven(sourceVideo.Height);
            // A zero bitrate or frame rate from the source leaves the preset's value in place.
            if (sourceVideo.Bitrate > 0) profile.Video.Bitrate = sourceVideo.Bitrate;
            if (targetFrameRate is { } canonicalFrameRate)
                SetFrameRate(profile.Video, canonicalFrameRate);
            else if (sourceVideo.FrameRate.Numerator > 0 && sourceVideo.FrameRate.Denominator > 0)
            {
                profile.Video.FrameRate.Numerator = sourceVideo.FrameRate.Numerator;
                profile.Video.FrameRate.Denominator = sourceVideo.FrameRate.Denominator;
            }
            if (sourceVideo.PixelAspectRatio.Numerator > 0 && sourceVideo.PixelAspectRatio.Denominator > 0)
            {
                profile.Video.PixelAspectRatio.Numerator = sourceVideo.PixelAspectRatio.Numerator;
                profile.Video.PixelAspectRatio.Denominator = sourceVideo.PixelAspectRatio.Denominator;
            }
        }
        if (sourceProfile.Audio is { } sourceAudio && profile.Audio is not null)
        {
            // Audio bitrate is never set below 128 kbps, even for lower-bitrate sources.
            profile.Audio.Bitrate = Math.Max(sourceAudio.Bitrate, 128_000);
            if (sourceAudio.SampleRate > 0) profile.Audio.SampleRate = sourceAudio.SampleRate;
            if (sourceAudio.ChannelCount > 0) profile.Audio.ChannelCount = sourceAudio.ChannelCount;
        }
        // Without this, the MP4 preset would ask for an audio track that the source cannot supply.
        if (sourceProfile.Audio is null) profile.Audio = null;
        return profile;
    }

    private static MediaEncodingProfile CreateAudioProfile(MediaEncodingProfile sourceProfile)
    {
        var profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High);
        if (sourceProfile.Audio is { } sourceAudio && profile.Audio is { } targetAudio)
        {
            if (sourceAudio.SampleRate > 0) targetAudio.SampleRate = sourceAudio.SampleRate;
            if (sourceAudio.ChannelCount > 0) targetAudio.ChannelCount = sourceAudio.ChannelCount;
        }
        return profile;
    }

    private static void SetFrameRate(VideoEncodingProperties video, double frameRate)
    {
        // Rates near n/1001 get an exact fraction: 29.97003 is within 0.0001 of 30000/1001 and is
        // stored that way.
        foreach (var numerator in new uint[] { 24000, 30000, 60000, 120000 })
        {
            if (Math.Abs(frameRate - numerator / (double)1001) < 0.0001)
            {
                video.FrameRate.Numerator = numerator;
                video.FrameRate.Denominator = 1001;
                return;
            }
        }
        var rounded = Math.Round(frameRate);
        // Whole rates become n/1; any other rate is stored in millionths, so 25.5 becomes
        // 25500000/1000000.
        if (Math.Abs(frameRate - rounded) < 0.000_000_5)
        {
            video.FrameRate.Numerator = (uint)rounded;
            video.FrameRate.Denominator = 1;
        }
        else
        {
            video.FrameRate.Numerator = (uint)Math.Round(frameRate * 1_000_000);
            video.FrameRate.Denominator = 1_000_000;
        }
    }

    private static uint MakeEven(uint value)
    {
        // Values below 2 become 2, and odd values drop by one: 1081 gives 1080, while 0 and 1 give
        // 2.
        var safe = Math.Max(value, 2u);
        return safe % 2 == 0 ? safe : safe - 1;
    }

    private static void Validate(TrimExportRequest request)
    {
        if (!File.Exists(request.SourcePath))
            throw new FileNotFoundException("The source media file is unavailable.", request.SourcePath);
        if (request.SourceDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(request), "The source duration is unknown.");
        // The range must lie inside the source and be non-empty; End equal to SourceDuration is
        // allowed.
        if (request.Start < TimeSpan.Zero || request.End > request.SourceDuration || request.End <= request.Start)
            throw new ArgumentOutOfRangeException(nameof(request), "The selected trim range is invalid.");
        // A range shorter than 100 ms is rejected, so 1.00 s to 1.05 s fails even though it is
        // otherwise valid.
        if (request.End - request.Start < TimeSpan.FromMilliseconds(100))
            throw new ArgumentOutOfRangeException(nameof(request), "Select at least 0.1 seconds.");
    }
}
