/*
 * Saves a generated media stream to a new, uniquely named file in a directory chosen by the
 * storage provider, and returns the file's full path. The caller's extension is normalized and
 * checked against an allow-list. The prefix is cut down to ASCII letters, digits and hyphens. When
 * the prefix is "image", the first bytes of the stream decide the stored extension instead of the
 * caller's value, and those bytes are written back ahead of the rest so the saved file is
 * complete.
 */
namespace TalnoVel.Windows.Services;

public sealed class FileSystemGeneratedAssetStore : IGeneratedAssetStore
{
    private readonly IGenerationStorageProvider _storageProvider;
    /// <summary>
    /// Compared case-insensitively. The caller's extension must pass this list even when image
    /// sniffing later replaces it.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".bmp",
        ".mp4", ".mov", ".webm",
        ".mp3", ".wav", ".m4a", ".aac"
    };

    public FileSystemGeneratedAssetStore(IGenerationStorageProvider storageProvider)
    {
        _storageProvider = storageProvider;
    }

    public async Task<string> StoreAsync(
        Stream source,
        string extension,
        string prefix,
        CancellationToken cancellationToken = default)
    {
        // "png" and ".PNG" both become ".png".
        var normalizedExtension = extension.StartsWith('.')
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();
        if (!AllowedExtensions.Contains(normalizedExtension))
        {
            throw new ArgumentException("Unsupported generated media extension.", nameof(extension));
        }

        // Keeps only ASCII letters, digits and '-', so "my image!" becomes "myimage" and no path
        // separator can reach the directory lookup or file name. A prefix with none of these
        // characters falls back to "media".
        var safePrefix = new string(prefix.Where(character => char.IsAsciiLetterOrDigit(character) || character == '-').ToArray());
        if (string.IsNullOrWhiteSpace(safePrefix))
        {
            safePrefix = "media";
        }

        byte[]? prefetchedHeader = null;
        // Only the "image" prefix, in any casing, triggers sniffing. The detected extension wins,
        // so a ".png" request carrying JPEG bytes is stored as ".jpg". Content that matches no
        // known image signature throws before any directory or file is created.
        if (safePrefix.Equals("image", StringComparison.OrdinalIgnoreCase))
        {
            prefetchedHeader = await ReadHeaderAsync(source, cancellationToken).ConfigureAwait(false);
            normalizedExtension = DetectImageExtension(prefetchedHeader)
                ?? throw new InvalidDataException("fal.ai returned an unsupported image file.");
        }

        var directory = _storageProvider.GetMediaDirectory(safePrefix);
        Directory.CreateDirectory(directory);

        // The timestamp has one-second resolution, so the GUID in "N" form (32 hex digits) keeps
        // names distinct within the same second.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        var randomPart = Guid.NewGuid().ToString("N");
        var path = Path.Combine(directory, $"{safePrefix}-{timestamp}-{randomPart}{normalizedExtension}");

        // CreateNew makes the open fail instead of overwriting if the path already exists.
        await using var destination = new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                BufferSize = 64 * 1024,
                Options = FileOptions.WriteThrough | FileOptions.Asynchronous
            });
        // ReadHeaderAsync consumed these bytes from the source, so they must be written first or
        // the file would lose its beginning.
        if (prefetchedHeader is not null)
        {
            await destination.WriteAsync(prefetchedHeader, cancellationToken).ConfigureAwait(false);
        }
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked. It stops at 12 bytes, the
    /// longest prefix DetectImageExtension inspects, or at end of stream. A 5-byte stream therefore
    /// yields a 5-byte array.
    /// </summary>
    private static async Task<byte[]> ReadHeaderAsync(Stream source, CancellationToken cancellationToken)
    {
        var header = new byte[12];
        var totalRead = 0;
        while (totalRead < header.Length)
        {
            var read = await source.ReadAsync(header.AsMemory(totalRead, header.Length - totalRead), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            totalRead += read;
        }
        return header[..totalRead];
    }

    /// <summary>
    /// Each test checks the length first, so a short header falls through instead of indexing past
    /// the end. Null means no known image signature matched.
    /// </summary>
    private static string? DetectImageExtension(ReadOnlySpan<byte> header)
    {
        if (header.Length >= 8 && header[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return ".png";
        }
        if (header.Length >= 3 && header[0] == 255 && header[1] == 216 && header[2] == 255)
        {
            return ".jpg";
        }
        if (header.Length >= 12 && header[..4].SequenceEqual("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8))
        {
            return ".webp";
        }
        if (header.Length >= 2 && header[0] == (byte)'B' && header[1] == (byte)'M')
        {
            return ".bmp";
        }
        return null;
    }
}
