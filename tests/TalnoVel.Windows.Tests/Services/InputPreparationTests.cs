/*
 * Checks the Windows input preparers on real media files: metadata reading, resizing of reference
 * images, trimming by selection, conversion to MP4, face-grid overlays and end-frame extraction.
 * Test images come from the local SkiaSharp helper Image, and videos and tones from MediaFiles;
 * every test works in its own directory from MediaFiles.Directory. The end-frame test runs ffmpeg
 * itself to build a clip whose last frame has a known colour and time.
 */
using SkiaSharp;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Services;

public class InputPreparationTests
{
    /// <summary>
    /// Writes a solid-colour PNG at the given size; reusing a name overwrites the earlier file.
    /// </summary>
    private static string Image(string directory, int width, int height, SKColor color, string name = "image.png")
    {
        var path = Path.Combine(directory, name);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// Decodes the whole file to read a single pixel, so the colour reflects the encoded result.
    /// </summary>
    private static SKColor Pixel(string path, int x, int y)
    {
        using var bitmap = SKBitmap.Decode(path);
        return bitmap.GetPixel(x, y);
    }

    [Fact]
    public async Task MetadataOfAnImageAVideoWithSoundAndAnAudioFileIsRead()
    {
        var directory = MediaFiles.Directory();
        Assert.Equal((640u, 360u), await WindowsInputMetadataReader.ImageSizeAsync(Image(directory, 640, 360, SKColors.Red)));
        var video = (await WindowsInputMetadataReader.VideoAsync(MediaFiles.Video(directory, 2, 320, 240, 25)))!;
        Assert.Equal((320u, 240u, 2.0, 25.0), (video.Width, video.Height, Math.Round(video.Metadata.DurationSeconds!.Value, 1), video.Metadata.FrameRate!.Value));
        // clip.mp4 is the file the call above wrote; it has sound, so audio metadata is found.
        Assert.NotNull(await WindowsInputMetadataReader.AudioAsync(Path.Combine(directory, "clip.mp4")));
        // A video without an audio track gives null rather than an exception.
        Assert.Null(await WindowsInputMetadataReader.AudioAsync(MediaFiles.Video(directory, 1, audio: false, name: "silent.mp4")));
        var tone = (await WindowsInputMetadataReader.AudioAsync(MediaFiles.Tone(directory, 1.5)))!;
        Assert.Equal(("audio/flac", 1.5), (tone.MimeType, Math.Round(tone.DurationSeconds!.Value, 2)));
        // A missing file also gives null instead of throwing.
        Assert.Null(await WindowsInputMetadataReader.VideoAsync(Path.Combine(directory, "missing.mp4")));
    }

    [Fact]
    public async Task ImagesArePreparedWithinTheirLimitsAndMissingOnesAreRefused()
    {
        var directory = MediaFiles.Directory();
        var large = Image(directory, 6000, 3000, SKColors.SteelBlue);
        var prepared = await WindowsImageInputPreparer.PrepareReferenceAsync(large, Path.Combine(directory, "Prepared"));
        // The 6000x3000 opaque image is shrunk so its wide side equals ReferenceMaxSide and its
        // height is 2048, and it is re-encoded as JPEG.
        Assert.Equal((WindowsImageInputPreparer.ReferenceMaxSide, 2048, ".jpg"), (prepared.Width, prepared.Height, Path.GetExtension(prepared.Path)));
        // Preparing the same source into the same folder again returns the same output path.
        Assert.Equal(prepared.Path, (await WindowsImageInputPreparer.PrepareReferenceAsync(large, Path.Combine(directory, "Prepared"))).Path);

        var transparent = Image(directory, 100, 80, SKColors.Transparent, "cut-out.png");
        // A transparent image stays PNG, so its alpha channel is kept.
        Assert.Equal(".png", Path.GetExtension((await WindowsImageInputPreparer.PrepareReferenceAsync(transparent, directory)).Path));
        var full = await WindowsImageInputPreparer.PrepareFullResolutionAsync(large, Path.Combine(directory, "Full"));
        // Full-resolution preparation keeps the original 6000x3000 size.
        Assert.Equal((6000, 3000), (full.Width, full.Height));

        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => WindowsImageInputPreparer.PrepareReferenceAsync(Path.Combine(directory, "gone.png"), directory));
        Assert.Equal("Image input is unavailable.", missing.Message);
        // A file with a .png name but text content is refused with InvalidDataException, not
        // FileNotFoundException.
        File.WriteAllText(Path.Combine(directory, "text.png"), "not an image");
        await Assert.ThrowsAsync<InvalidDataException>(() => WindowsImageInputPreparer.PrepareReferenceAsync(Path.Combine(directory, "text.png"), directory));
    }

    [Fact]
    public async Task SelectedRangeOfAVideoBecomesAFileOfThatLength()
    {
        var directory = MediaFiles.Directory();
        var video = MediaFiles.Video(directory, 4);
        var trim = new WindowsMediaTrimService(Path.Combine(directory, "Trim"));
        // The selection runs from second 1 to second 3 of a 4-second video, so the cut is 2
        // seconds long.
        var cut = await WindowsMediaSelectionPreparer.PrepareAsync(trim, video, new MediaSourceSelection(video, 1, 3, 4), AIProvider.Fal, VideoModelId.KlingO3Edit, false);
        Assert.Equal(2.0, (await WindowsInputMetadataReader.VideoAsync(cut))!.Metadata.DurationSeconds!.Value, 1);
        // With no selection the original path comes back unchanged.
        Assert.Equal(video, await WindowsMediaSelectionPreparer.PrepareAsync(trim, video, null, AIProvider.Fal, VideoModelId.KlingO3Edit, false));

        var mkv = Path.Combine(directory, "clip.mkv");
        // The copy has MP4 content under a .mkv name; conversion must still produce a .mp4 file of
        // the full 4 seconds.
        File.Copy(video, mkv);
        var mp4 = await WindowsVideoInputPreparer.EnsureMp4Async(mkv, Path.Combine(directory, "Video"));
        Assert.Equal(".mp4", Path.GetExtension(mp4));
        Assert.Equal(4.0, (await WindowsInputMetadataReader.VideoAsync(mp4))!.Metadata.DurationSeconds!.Value, 1);
    }

    [Fact]
    public async Task FaceGridLandsOnAnImageAndAVideoAndOnlyTransparentPngsAreAccepted()
    {
        var directory = MediaFiles.Directory();
        var black = Image(directory, 200, 200, SKColors.Black);
        var off = await WindowsFaceGridService.PrepareImageAsync(black, new FaceGridSnapshot(false, 0.5, "diamond", null), directory);
        // A disabled snapshot returns the input path as it is, with no new file.
        Assert.Equal(black, off.Path);
        var gridded = await WindowsFaceGridService.PrepareImageAsync(black, new FaceGridSnapshot(true, 1, "diamond", null), Path.Combine(directory, "Grid"));
        Assert.NotEqual(black, gridded.Path);
        using (var bitmap = SKBitmap.Decode(gridded.Path))
            Assert.Contains(bitmap.Pixels, pixel => pixel.Red > 128);

        var video = MediaFiles.Video(directory, 1);
        var griddedVideo = await WindowsFaceGridService.PrepareVideoAsync(video, new FaceGridSnapshot(true, 0.6, "contour", null), Path.Combine(directory, "GridVideo"));
        var info = (await WindowsInputMetadataReader.VideoAsync(griddedVideo.Path))!;
        Assert.Equal((320u, 240u), (info.Width, info.Height));
        // The overlaid video keeps the 320x240 size and its audio track.
        Assert.NotNull(await WindowsInputMetadataReader.AudioAsync(griddedVideo.Path));

        // An opaque PNG and GIF bytes are rejected; only the transparent PNG below passes without
        // throwing.
        Assert.Throws<ArgumentException>(() => WindowsFaceGridService.ValidateOverlay(File.ReadAllBytes(black)));
        Assert.Throws<ArgumentException>(() => WindowsFaceGridService.ValidateOverlay("GIF89a"u8.ToArray()));
        WindowsFaceGridService.ValidateOverlay(File.ReadAllBytes(Image(directory, 64, 64, SKColors.Transparent, "clear.png")));
    }

    [Fact]
    public async Task EndFrameIsTheLastFrameOfTheVideo()
    {
        var directory = MediaFiles.Directory();
        var video = Path.Combine(directory, "red-then-blue.mp4");
        // One second of red plus 0.2 seconds of blue at 25 fps gives 30 frames, so the last frame
        // starts at 29 / 25 = 1.16 seconds and is blue.
        var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "color=red:s=64x64:r=25:d=1", "-f", "lavfi", "-i", "color=blue:s=64x64:r=25:d=0.2",
            "-filter_complex", "[0:v][1:v]concat=n=2:v=1[v]", "-map", "[v]", "-c:v", "libx264", "-pix_fmt", "yuv420p", video])!;
        await ffmpeg.WaitForExitAsync();

        var frame = await WindowsVideoEndFrameService.PrepareAsync(video, Path.Combine(directory, "EndFrames"));
        Assert.Equal(1.16, frame.PresentationTimeSeconds, 2);
        var pixel = Pixel(frame.Path, 32, 32);
        Assert.True(pixel.Blue > 200 && pixel.Red < 60, pixel.ToString());
        // A missing video ends in FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => WindowsVideoEndFrameService.PrepareAsync(video + ".gone", directory));
    }
}
