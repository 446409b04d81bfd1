/*
 * Builds small media fixtures by running ffmpeg with its lavfi generators, and measures the pitch
 * of decoded audio. Every call starts an ffmpeg process resolved from the PATH. Run throws with
 * ffmpeg's error text when the process fails.
 */
using System.Diagnostics;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>Test media made with ffmpeg: a test-pattern video and a sine tone.</summary>
internal static class MediaFiles
{
    /// <summary>
    /// Each call returns a new, uniquely named temp directory.
    /// </summary>
    public static string Directory() => System.IO.Directory.CreateTempSubdirectory("talnovel-media-").FullName;

    public static string Video(string directory, double seconds, int width = 320, int height = 240, int fps = 25, bool audio = true, string name = "clip.mp4")
    {
        var path = Path.Combine(directory, name);
        // The sine track gets the same duration as the video, and -shortest ends the output with
        // the shorter stream.
        string[] sound = audio ? ["-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-shortest"] : [];
        // A name ending in .png takes the pattern's first frame as a picture.
        string[] encoding = name.EndsWith(".png") ? ["-frames:v", "1"] : ["-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p"];
        // Collection spreads place the optional audio input and the encoding arguments between the
        // video input and the output path.
        Run(["-f", "lavfi", "-i", $"testsrc2=s={width}x{height}:r={fps}:d={seconds}", .. sound, .. encoding, path]);
        return path;
    }

    public static string Tone(string directory, double seconds, double frequency = 440, string name = "tone.flac")
    {
        var path = Path.Combine(directory, name);
        // The output format follows the extension of name, which is flac by default.
        Run("-f", "lavfi", "-i", $"sine=frequency={frequency}:sample_rate=44100:duration={seconds}", path);
        return path;
    }

    /// <summary>The main frequency of an audio file, from the zero crossings of its samples.</summary>
    public static double Frequency(string path)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Decodes to mono, 16-bit little-endian samples at 44100 Hz on standard output, so every
        // sample is two bytes.
        foreach (var argument in new[] { "-v", "error", "-i", path, "-ac", "1", "-ar", "44100", "-f", "s16le", "pipe:1" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        using var memory = new MemoryStream();
        // All the samples are read before waiting for the process to exit.
        process.StandardOutput.BaseStream.CopyTo(memory);
        process.WaitForExit();
        var bytes = memory.ToArray();
        var crossings = 0;
        // Compares the sign of each sample with the previous one, counting one crossing per sign
        // change.
        for (var index = 2; index + 1 < bytes.Length; index += 2)
            if (BitConverter.ToInt16(bytes, index - 2) < 0 != BitConverter.ToInt16(bytes, index) < 0) crossings++;
        // A sine crosses zero twice per cycle, and the duration in seconds is the byte count / 2 /
        // 44100. One second at 440 Hz gives about 880 crossings over 44100 samples: 880 / 2 / 1 =
        // 440.
        return crossings / 2.0 / (bytes.Length / 2.0 / 44100);
    }

    private static void Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // -v error limits stderr to errors, and -y overwrites an existing output file.
        foreach (var argument in new[] { "-v", "error", "-y" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stderr is read to the end before waiting, then becomes the exception message if the exit
        // code is not zero.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(error);
    }
}
