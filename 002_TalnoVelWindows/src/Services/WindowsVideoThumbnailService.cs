/*
 * Pulls one still frame from a video through the Windows media composition APIs and keeps
 * first-frame previews on disk under .jpg names built from a SHA-256 hash of the file's full path,
 * size and last write time. CachedPreviewAsync returns a cached file when it exists. Otherwise it
 * waits on one of 32 shared gates chosen from the hash, checks the cache again, renders through
 * ReadFrameAsync, and writes a temp file that it then moves into place.
 */
using System.Buffers;
using System.Security.Cryptography;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;

namespace TalnoVel.Windows.Services;

public static class WindowsVideoThumbnailService
{
    public static async Task<byte[]> ReadFrameAsync(
        string path,
        double? seconds = null,
        int width = 1024,
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Video stills require Windows.");
        cancellationToken.ThrowIfCancellationRequested();

        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        var clip = await MediaClip.CreateFromFileAsync(file);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        // With no time given the midpoint is used, and the upper bound stops 0.05 s short of the
        // end: a 10 s clip gives 5 s, a request for 12 s becomes 9.95 s, and clips shorter than
        // 0.05 s clamp to 0.
        var target = Math.Clamp(
            seconds ?? clip.OriginalDuration.TotalSeconds * 0.5,
            0,
            Math.Max(0, clip.OriginalDuration.TotalSeconds - 0.05));
        using var stream = await composition.GetThumbnailAsync(
            TimeSpan.FromSeconds(target),
            Math.Clamp(width, 64, 1024),
            0,
            VideoFramePrecision.NearestFrame);
        await using var input = stream.AsStreamForRead();
        using var output = new MemoryStream();
        await input.CopyToAsync(output, cancellationToken);
        return output.ToArray();
    }

    /// <summary>
    /// Each file key always maps to the same gate, but different files may share one.
    /// </summary>
    private static readonly SemaphoreSlim[] PreviewLocks =
        Enumerable.Range(0, 32).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    public static async Task<string?> CachedPreviewAsync(
        string path,
        string cacheDirectory,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var info = new FileInfo(path);
        var key = System.Text.Encoding.UTF8.GetBytes(
            $"{Path.GetFullPath(path)}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
        var hashBytes = SHA256.HashData(key);
        var hash = Convert.ToHexString(hashBytes);
        var output = Path.Combine(cacheDirectory, $"video-{hash}.jpg");
        if (File.Exists(output)) return output;

        var gate = PreviewLocks[hashBytes[0] % PreviewLocks.Length];
        await gate.WaitAsync(cancellationToken);
        string? temp = null;
        try
        {
            // A caller with the same key may have finished the file while this one was waiting.
            if (File.Exists(output)) return output;
            var bytes = await ReadFrameAsync(path, 0, 512, cancellationToken);
            Directory.CreateDirectory(cacheDirectory);
            // A unique temp name keeps concurrent writers from colliding and leaves no partial
            // file under the final name.
            temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // If the move fails because the output now exists, that file is returned; other IO
                // errors propagate.
                File.Move(temp, output);
            }
            catch (IOException) when (File.Exists(output))
            {
            }
            return output;
        }
        finally
        {
            // The temp file is removed on every exit, and the gate is released even if deletion
            // throws.
            try
            {
                if (temp is not null && File.Exists(temp))
                    File.Delete(temp);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
