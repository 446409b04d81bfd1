// Stand-in for Windows.Media.MediaProperties: encoding profiles read from a file with ffprobe or
// made from the presets, with the video and audio properties the program sets.
using System.Globalization;
using System.Text.Json;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage;

namespace Windows.Media.MediaProperties;

public enum VideoEncodingQuality { Auto, HD1080p, HD720p, Wvga, Ntsc, Pal, Vga, Qvga, Uhd2160p, Uhd4320p }

public enum AudioEncodingQuality { Auto, High, Medium, Low }

public sealed class MediaRatio
{
    public uint Numerator { get; set; }
    public uint Denominator { get; set; }
}

public sealed class VideoEncodingProperties
{
    public uint Width { get; set; }
    public uint Height { get; set; }
    public uint Bitrate { get; set; }
    public string Subtype { get; set; } = "H264";
    public MediaRatio FrameRate { get; } = new() { Numerator = 30, Denominator = 1 };
    public MediaRatio PixelAspectRatio { get; } = new() { Numerator = 1, Denominator = 1 };
}

public sealed class AudioEncodingProperties
{
    public uint Bitrate { get; set; }
    public uint SampleRate { get; set; }
    public uint ChannelCount { get; set; }
    public uint BitsPerSample { get; set; }
    public string Subtype { get; set; } = "AAC";

    public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample) =>
        new() { Subtype = "PCM", SampleRate = sampleRate, ChannelCount = channelCount, BitsPerSample = bitsPerSample, Bitrate = sampleRate * channelCount * bitsPerSample };
}

/// <summary>What to write: a container with an optional video and audio part.</summary>
public sealed class MediaEncodingProfile
{
    public string Container { get; private init; } = "MPEG4";
    public VideoEncodingProperties? Video { get; set; }
    public AudioEncodingProperties? Audio { get; set; }

    public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
    {
        // Every quality except HD1080p gives 1280×720 in this stub, Uhd2160p and Vga included;
        // WinRT sizes each preset to the resolution it names.
        var (width, height) = quality == VideoEncodingQuality.HD1080p ? (1920u, 1080u) : (1280u, 720u);
        return new MediaEncodingProfile
        {
            Container = "MPEG4",
            Video = new VideoEncodingProperties { Width = width, Height = height, Bitrate = height * 6_000, Subtype = "H264" },
            Audio = new AudioEncodingProperties { Subtype = "AAC", SampleRate = 48000, ChannelCount = 2, Bitrate = 192_000 },
        };
    }

    public static MediaEncodingProfile CreateM4a(AudioEncodingQuality quality) =>
        new() { Container = "MPEG4", Audio = new AudioEncodingProperties { Subtype = "AAC", SampleRate = 48000, ChannelCount = 2, Bitrate = Bitrate(quality) } };

    public static MediaEncodingProfile CreateMp3(AudioEncodingQuality quality) =>
        new() { Container = "MP3", Audio = new AudioEncodingProperties { Subtype = "MP3", SampleRate = 44100, ChannelCount = 2, Bitrate = Bitrate(quality) } };

    public static MediaEncodingProfile CreateWav(AudioEncodingQuality quality) =>
        new() { Container = "WAVE", Audio = AudioEncodingProperties.CreatePcm(44100, 2, 16) };

    private static uint Bitrate(AudioEncodingQuality quality) => quality switch { AudioEncodingQuality.Low => 96_000, AudioEncodingQuality.Medium => 128_000, _ => 192_000 };

    /// <summary>The file's own streams as a profile; a part the file lacks stays null.</summary>
    public static AsyncOperation<MediaEncodingProfile> CreateFromFileAsync(StorageFile file) => new(Task.Run(async () =>
    {
        var probe = await Ffmpeg.ProbeAsync(file.Path);
        // Container is a plain string here and is always MPEG4, whatever the file holds; in WinRT
        // it is a ContainerEncodingProperties read from the file.
        var profile = new MediaEncodingProfile { Container = "MPEG4" };
        if (Ffmpeg.Stream(probe, "video") is { } video)
        {
            profile.Video = new VideoEncodingProperties
            {
                Width = UInt(video, "width"), Height = UInt(video, "height"), Bitrate = UInt(video, "bit_rate"),
                Subtype = Text(video, "codec_name") switch { "h264" => "H264", "hevc" => "HEVC", var codec => codec.ToUpperInvariant() },
            };
            SetRatio(profile.Video.FrameRate, Text(video, "r_frame_rate"), '/');
            SetRatio(profile.Video.PixelAspectRatio, Text(video, "sample_aspect_ratio"), ':');
        }
        if (Ffmpeg.Stream(probe, "audio") is { } audio)
            profile.Audio = new AudioEncodingProperties
            {
                Bitrate = UInt(audio, "bit_rate"), SampleRate = UInt(audio, "sample_rate"), ChannelCount = UInt(audio, "channels"),
                Subtype = Text(audio, "codec_name").ToUpperInvariant(),
            };
        return profile;
    }));

    private static string Text(JsonElement stream, string name) => stream.TryGetProperty(name, out var value) ? value.ToString() : "";

    private static uint UInt(JsonElement stream, string name) =>
        uint.TryParse(Text(stream, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static void SetRatio(MediaRatio ratio, string text, char separator)
    {
        var parts = text.Split(separator);
        if (parts.Length == 2 && uint.TryParse(parts[0], out var numerator) && uint.TryParse(parts[1], out var denominator) && numerator > 0 && denominator > 0)
        {
            ratio.Numerator = numerator;
            ratio.Denominator = denominator;
        }
    }
}
