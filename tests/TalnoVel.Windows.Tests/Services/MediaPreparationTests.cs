/*
 * Checks the Windows media preparers by measuring their outputs with WindowsInputMetadataReader:
 * trims, frame-rate normalisation, audio conversion, Seedance shape and edit length, padding of
 * short references, and pitch shift. The helper SecondsAsync reads the duration of either kind of
 * file so each test can compare lengths in seconds.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

public class MediaPreparationTests
{
    /// <summary>
    /// Reads video or audio metadata depending on the flag; a file the reader cannot open yields
    /// -1, so the comparison fails instead of throwing.
    /// </summary>
    private static async Task<double> SecondsAsync(string path, bool video) =>
        (video ? (await WindowsInputMetadataReader.VideoAsync(path))?.Metadata.DurationSeconds : (await WindowsInputMetadataReader.AudioAsync(path))?.DurationSeconds) ?? -1;

    [Fact]
    public async Task TrimExportsTheAskedRangeOfAVideoAndOfAnAudioFile()
    {
        var directory = MediaFiles.Directory();
        var trim = new WindowsMediaTrimService(Path.Combine(directory, "Trim"));
        var video = MediaFiles.Video(directory, 4);
        // The range from 1 s to 2.5 s of the 4-second video must come out 1.5 s long.
        var clip = await trim.ExportAsync(new TrimExportRequest(video, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), true, TimeSpan.FromSeconds(4)));
        Assert.Equal(1.5, await SecondsAsync(clip.OutputPath, true), 1);
        Assert.Equal(".mp4", Path.GetExtension(clip.OutputPath));

        var tone = MediaFiles.Tone(directory, 3);
        var part = await trim.ExportAsync(new TrimExportRequest(tone, TimeSpan.Zero, TimeSpan.FromSeconds(1), false, TimeSpan.FromSeconds(3)));
        Assert.Equal(1.0, await SecondsAsync(part.OutputPath, false), 1);

        // A start of 2 s after an end of 1 s is refused with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => trim.ExportAsync(new TrimExportRequest(tone, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), false, TimeSpan.FromSeconds(3))));
    }

    [Fact]
    public async Task FrameRatesOutsideTheAllowedRangeAreNormalized()
    {
        var directory = MediaFiles.Directory();
        var slow = MediaFiles.Video(directory, 2, fps: 12);
        // The frame rate is read straight from the ISO container of the 12 fps file.
        Assert.Equal(12, IsoMediaFrameRateReader.TryRead(slow)!.Value, 2);
        var result = await new WindowsMediaTrimService(Path.Combine(directory, "Derived")).EnsureCompatibleVideoAsync(slow);
        Assert.True(result.WasNormalized);
        // A 12 fps source falls outside the allowed range and is re-encoded to 24 fps.
        Assert.Equal(24, (await WindowsInputMetadataReader.VideoAsync(result.OutputPath))!.Metadata.FrameRate!.Value, 1);
    }

    [Fact]
    public async Task AudioInputsBecomeWavOrASelectedMp3()
    {
        var directory = MediaFiles.Directory();
        var tone = MediaFiles.Tone(directory, 8);
        var wav = await WindowsAudioInputPreparer.PrepareAsync(tone, Path.Combine(directory, "Prepared"));
        Assert.Equal(".wav", Path.GetExtension(wav.Path));
        // Without a selection the whole 8-second tone becomes WAV at its full length.
        Assert.Equal(8, wav.Metadata!.DurationSeconds!.Value, 1);

        var selection = new MediaSourceSelection(tone, 2, 6, 8);
        // Seconds 2 to 6 of the 8-second tone give 4 seconds of MP3 when MP3 is required.
        var mp3 = await WindowsAudioInputPreparer.PrepareAsync(tone, Path.Combine(directory, "Prepared"), selection: selection, requireMP3: true);
        Assert.Equal(".mp3", Path.GetExtension(mp3.Path));
        Assert.Equal(4, mp3.Metadata!.DurationSeconds!.Value, 1);
    }

    [Fact]
    public async Task SeedanceReferencesGetACompatibleShapeAndEditLength()
    {
        var directory = MediaFiles.Directory();
        var odd = MediaFiles.Video(directory, 3, width: 300, height: 210, fps: 15);
        var prepared = await WindowsSeedanceVideoPreparer.PrepareAsync(odd, Path.Combine(directory, "Seedance"), AIProvider.Fal, VideoModelId.Seedance20);
        var info = (await WindowsInputMetadataReader.VideoAsync(prepared))!;
        // The expected size comes from SeedanceVideoGeometry for this 300x210 source, so the test
        // follows any change to that rule.
        var shape = SeedanceVideoGeometry.Compatible(300, 210, 8294400);
        Assert.Equal((shape.Width, shape.Height), ((int)info.Width, (int)info.Height));
        Assert.Equal(24, info.Metadata.FrameRate!.Value, 1);

        var edit = await WindowsSeedanceEditDurationPreparer.PrepareAsync(odd, Path.Combine(directory, "Edit"), 4, CancellationToken.None);
        // The 3-second source is brought to the requested 4 seconds.
        Assert.Equal(4, await SecondsAsync(edit, true), 1);
    }

    [Fact]
    public async Task ShortReferencesArePaddedToTheMinimum()
    {
        var directory = MediaFiles.Directory();
        var video = MediaFiles.Video(directory, 1.2);
        var padded = await WindowsPreviewReferencePadding.PrepareAsync(video, true, 1.2, 3, null, Path.Combine(directory, "Padded"));
        // A 1.2-second reference with a 3-second minimum is padded to at least 3 seconds.
        Assert.True(await SecondsAsync(padded, true) >= 3);
        // When the minimum is already met, the source path comes back unchanged.
        Assert.Equal(video, await WindowsPreviewReferencePadding.PrepareAsync(video, true, 1.2, 1, null, directory));
    }

    [Fact]
    public async Task PitchShiftChangesPitchAndKeepsLength()
    {
        var directory = MediaFiles.Directory();
        var tone = MediaFiles.Tone(directory, 3, name: "voice.wav");
        var shifted = await WindowsReferenceAudioPitch.PrepareAsync(tone, Path.Combine(directory, "Pitch"), false, 200);
        Assert.Equal(3, await SecondsAsync(shifted, false), 1);
        // The tone is measured against its 440 Hz base: the shifted pitch must fall between 484
        // and about 501.6 Hz, while the length stays 3 seconds.
        Assert.InRange(MediaFiles.Frequency(shifted), 440 * 1.10, 440 * 1.14);
        // A shift of zero returns the original file.
        Assert.Equal(tone, await WindowsReferenceAudioPitch.PrepareAsync(tone, directory, false, 0));
    }
}
