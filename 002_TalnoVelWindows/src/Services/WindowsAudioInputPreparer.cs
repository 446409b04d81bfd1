/*
 * Turns a local audio file into a prepared input, a path plus its audio metadata, converting it to
 * WAV or MP3 and trimming it to a selected range when required. PrepareAsync decides whether
 * conversion is needed and, if so, routes it through PreparedReferenceCache under a key built from
 * the selection and flags. PrepareCoreAsync then writes the converted file into the staging
 * directory the cache supplies. It tries MediaTranscoder first and falls back to
 * WindowsMediaTranscodeFallback when the transcoder cannot run or hits a native codec failure,
 * except for MP3, which has no fallback and must also pass a length and size check.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using TalnoVel.Windows.Models;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using WindowsPath = System.IO.Path;

namespace TalnoVel.Windows.Services;

public static class WindowsAudioInputPreparer
{
    public static async Task<PreparedAudioInput> PrepareAsync(string sourcePath, string directory, CancellationToken cancellationToken = default, MediaSourceSelection? selection = null, bool preserveUnselectedFormat = false, bool requireMP3 = false)
    {
        if (!File.Exists(sourcePath)) { throw new FileNotFoundException("Audio input is unavailable.", sourcePath); }
        cancellationToken.ThrowIfCancellationRequested();
        selection = MediaSelectionPlanner.Normalize(selection);
        // The selection is kept only when its SourcePath names an existing file, which then
        // replaces sourcePath; otherwise the selection is dropped and the whole original file is
        // used.
        if (selection?.SourcePath is { } urlSource && File.Exists(urlSource)) { sourcePath = urlSource; } else { selection = null; }
        var extension = WindowsPath.GetExtension(sourcePath).ToLowerInvariant();
        // Conversion is needed for any selection, for a non-MP3 source when MP3 is required, or
        // for a source that is neither WAV nor MP3 unless its format may be preserved.
        // PrepareCoreAsync repeats this test, so both paths agree.
        if (selection is not null || (requireMP3 && extension != ".mp3") || (!preserveUnselectedFormat && extension is not (".wav" or ".mp3")))
        {
            var selected = selection;
            // The "R" format keeps the bounds round-trippable, so a selection of 1.5 to 4.25 with
            // MP3 required gives "audio-v2:1.5:4.25:True:False". With no selection, both bounds
            // interpolate as empty.
            var key = FormattableString.Invariant($"audio-v2:{selected?.StartSeconds:R}:{selected?.EndSeconds:R}:{requireMP3}:{preserveUnselectedFormat}");
            var output = await PreparedReferenceCache.GetOrCreateAsync(sourcePath, directory, key, requireMP3 ? ".mp3" : ".wav", async staging => (await PrepareCoreAsync(sourcePath, staging, cancellationToken, selected, preserveUnselectedFormat, requireMP3)).Path, cancellationToken);
            var outputMetadata = await WindowsInputMetadataReader.AudioAsync(output, cancellationToken)
                ?? throw new InvalidOperationException("The prepared input does not contain a readable audio stream.");
            return new(output, outputMetadata);
        }
        // The condition is false here, so the core call skips conversion and returns the source
        // path with its metadata.
        var prepared = await PrepareCoreAsync(sourcePath, directory, cancellationToken, selection, preserveUnselectedFormat, requireMP3);
        return prepared;
    }

    private static async Task<PreparedAudioInput> PrepareCoreAsync(string sourcePath, string directory, CancellationToken cancellationToken, MediaSourceSelection? selection, bool preserveUnselectedFormat, bool requireMP3)
    {
        var source = await StorageFile.GetFileFromPathAsync(WindowsPath.GetFullPath(sourcePath));
        var output = sourcePath;
        var extension = WindowsPath.GetExtension(sourcePath).ToLowerInvariant();
        if (selection is not null || (requireMP3 && extension != ".mp3") || (!preserveUnselectedFormat && extension is not (".wav" or ".mp3")))
        {
            Directory.CreateDirectory(directory);
            var folder = await StorageFolder.GetFolderFromPathAsync(WindowsPath.GetFullPath(directory));
            // A fresh GUID name with FailIfExists keeps concurrent preparations in one directory
            // from sharing a staged file.
            var stagedOutput = await folder.CreateFileAsync($"audio-reference-{Guid.NewGuid():N}.{(requireMP3 ? "mp3" : "wav")}", CreationCollisionOption.FailIfExists);
	            var transcoded = 0;
	            try
	            {
                try
                {
                var transcoder = new MediaTranscoder { AlwaysReencode = true };
                // TrimStopTime is the amount cut from the end, so the source duration is needed.
                double? sourceSeconds = selection is null ? null : (await WindowsInputMetadataReader.AudioAsync(sourcePath, cancellationToken))?.DurationSeconds;
                // For a 20-second source and a selection of 5 to 12, TrimStartTime is 5 s and
                // TrimStopTime is 8 s. Without a known source duration the stop trim is 0, but the
                // transcode is then skipped below.
                if (selection is not null) { transcoder.TrimStartTime = TimeSpan.FromSeconds(selection.StartSeconds); transcoder.TrimStopTime = TimeSpan.FromSeconds(Math.Max(0, (sourceSeconds ?? selection.EndSeconds) - selection.EndSeconds)); }
                var profile = requireMP3 ? MediaEncodingProfile.CreateMp3(AudioEncodingQuality.High) : MediaEncodingProfile.CreateWav(AudioEncodingQuality.High);
                var sourceProfile = await MediaEncodingProfile.CreateFromFileAsync(source);
                if (!requireMP3) {
                    var sourceAudio = sourceProfile.Audio;
                    if (sourceAudio is not null && profile.Audio is not null)
                    {
                        // WAV output becomes 16-bit PCM at the source's sample rate and channel
                        // count, using 44100 Hz and mono when the source reports zero.
                        profile.Audio = AudioEncodingProperties.CreatePcm(
                            sourceAudio.SampleRate > 0 ? sourceAudio.SampleRate : 44100,
                            sourceAudio.ChannelCount > 0 ? sourceAudio.ChannelCount : 1,
                            16);
                    }
                }
                var prepareResult = await transcoder.PrepareFileTranscodeAsync(source, stagedOutput, profile);
                // A selection whose source duration could not be read cannot be trimmed correctly,
                // so it is left to the fallback.
                if (prepareResult.CanTranscode && (selection is null || sourceSeconds is not null))
                {
		                    var operation = prepareResult.TranscodeAsync();
		                    // Cancelling the token cancels the running transcode, and disposing
		                    // the registration detaches the callback once the transcode ends.
		                    using var registration = cancellationToken.Register(operation.Cancel);
		                    await operation;
				                    transcoded = 1;
                }
                }
	            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && WindowsAudioStreamProbe.IsNativeCodecFailure(exception)) { }
                // A transcode that was skipped, or that failed with a swallowed codec error,
                // leaves the flag at 0.
                if (transcoded == 0 && requireMP3) { throw new InvalidOperationException("Windows could not export this selection as MP3. Choose an MP3 voice clip that is already 3–12 seconds."); }
				if (transcoded == 0)
				{
					await WindowsMediaTranscodeFallback.ExportAsync(sourcePath, stagedOutput.Path, false,
						selection is null ? null : TimeSpan.FromSeconds(selection.StartSeconds),
						selection is null ? null : TimeSpan.FromSeconds(selection.EndSeconds), null,
						null, cancellationToken, true, 16);
				}
                cancellationToken.ThrowIfCancellationRequested();
                output = stagedOutput.Path;
	            }
		            catch 
	            {
                // Any failure, including cancellation, deletes the staged file before rethrowing,
                // and an error during that deletion is ignored so the original exception is kept.
                try { await stagedOutput.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
                throw;
            }
        }
        var metadata = await WindowsInputMetadataReader.AudioAsync(output, cancellationToken) ?? throw new InvalidOperationException("The input does not contain a readable audio stream.");
        // Selecting 4.0 seconds accepts an export of 4.08 s but rejects 4.2 s, since the tolerance
        // is 0.1 s.
        if (requireMP3 && (!string.Equals(WindowsPath.GetExtension(output), ".mp3", StringComparison.OrdinalIgnoreCase) || metadata.DurationSeconds is not { } exportedDuration || !double.IsFinite(exportedDuration) || exportedDuration < 3 || exportedDuration > 12 || (selection is not null && Math.Abs(exportedDuration - selection.DurationSeconds) > .1) || metadata.ByteCount > 50L * 1024 * 1024))
        {
            throw new InvalidOperationException("Prepared MP3 voice must match the selected 3–12 second range and be at most 50 MB.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        return new(output, metadata);
    }

    /// <summary>
    /// Cancellation is only checked after the properties have been read, so it does not interrupt
    /// the read itself.
    /// </summary>
    public static async Task<double> GetVideoDurationAsync(string path, CancellationToken cancellationToken = default)
    { var file = await StorageFile.GetFileFromPathAsync(WindowsPath.GetFullPath(path)); var properties = await file.Properties.GetVideoPropertiesAsync(); cancellationToken.ThrowIfCancellationRequested(); return properties.Duration.TotalSeconds; }
}
