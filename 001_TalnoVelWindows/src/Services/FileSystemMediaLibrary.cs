/*
 * Classifies paths as image, video or audio by extension and imports chosen files into the
 * reference directory through ContentAddressedReferenceStore. It also deletes files, but only when
 * they lie in managed locations. Image imports also check that the content's leading bytes match
 * the claimed extension; for SVG the check is the XML root element. For that check, non-seekable
 * streams are first buffered into memory so the header can be read and the stream rewound before
 * storing. Video and audio imports check only the extension and that the file exists. IO and
 * access errors come back as failure results rather than exceptions.
 */
using System.Xml;

namespace TalnoVel.Windows.Services;

public sealed class FileSystemMediaLibrary : IMediaLibrary
{
    private readonly AppPaths _paths;
    /// <summary>
    /// Optional. When null, only paths under the app's media directory count as managed, besides
    /// the reference-directory exclusion.
    /// </summary>
    private readonly IGenerationStorageProvider? _generationStorageProvider;

    public FileSystemMediaLibrary(AppPaths paths, IGenerationStorageProvider? generationStorageProvider = null)
    {
        _paths = paths;
        _generationStorageProvider = generationStorageProvider;
    }

    /// <summary>
    /// Path.GetExtension returns the extension with its dot, which is the form the sets hold. A
    /// path without an extension yields "" and is rejected.
    /// </summary>
    public bool IsSupportedImage(string path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedImageExtensions.Contains(Path.GetExtension(path));

    public bool IsSupportedVideo(string path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedVideoExtensions.Contains(Path.GetExtension(path));

    public bool IsSupportedAudio(string path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedAudioExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Expects a dotted extension and tries image, then video, then audio, returning null for
    /// anything else. The three sets share no entry, so the order does not change the answer.
    /// </summary>
    internal static string? ReferenceKind(string extension) =>
        SupportedImageExtensions.Contains(extension) ? "image" :
        SupportedVideoExtensions.Contains(extension) ? "video" :
        SupportedAudioExtensions.Contains(extension) ? "audio" : null;

    public bool IsManagedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Both roots get a trailing separator so that a sibling folder such as "Media2" does not
        // pass a prefix test against "Media".
        var managedRoot = Path.GetFullPath(_paths.MediaDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        var referenceRoot = Path.GetFullPath(_paths.ReferenceDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The reference directory is checked first and wins even if it lies inside the media
        // directory. Imported references therefore never count as managed, and
        // DeleteManagedFileAsync returns false for them.
        if (fullPath.StartsWith(referenceRoot, PathComparison)) return false;
        // Paths outside the media directory can still qualify through the generation storage
        // provider's own check.
        return fullPath.StartsWith(managedRoot, PathComparison)
            || (_generationStorageProvider?.IsManagedPath(fullPath) ?? false);
    }

    /// <summary>
    /// Checks the extension, then existence, then opens the file. If the file disappears between
    /// the check and the open, the IOException catch turns that into a failure result.
    /// </summary>
    public async Task<MediaImportResult> ImportImageFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupportedImage(sourcePath))
        {
            return MediaImportResult.Failure("Choose a supported image file (PNG, JPEG, WebP, BMP, TIFF, HEIC, HEIF, AVIF, GIF, ICO, JXR, PSD, SVG, JPEG 2000, or JPEG XL).");
        }

        if (!File.Exists(sourcePath))
        {
            return MediaImportResult.Failure("The selected image no longer exists.");
        }

        try
        {
            // FileShare.Read lets other readers keep the file open while it is being imported.
            await using var source = new FileStream(
                sourcePath,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read,
                    BufferSize = 64 * 1024,
                    Options = FileOptions.SequentialScan | FileOptions.Asynchronous
                });
            // Passes the extension exactly as it appears in the path; ImportImageStreamAsync
            // normalizes it.
            return await ImportImageStreamAsync(
                source,
                Path.GetExtension(sourcePath),
                cancellationToken).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            return MediaImportResult.Failure($"Could not read the selected image: {exception.Message}");
        }
        catch (UnauthorizedAccessException exception)
        {
            return MediaImportResult.Failure($"Could not read the selected image: {exception.Message}");
        }
    }

    public async Task<MediaImportResult> ImportImageStreamAsync(
        Stream source,
        string extension,
        CancellationToken cancellationToken = default)
    {
        // A blank extension becomes "", which no set contains, so it fails here.
        var normalizedExtension = NormalizeExtension(extension);
        if (!SupportedImageExtensions.Contains(normalizedExtension))
        {
            return MediaImportResult.Failure("Choose a supported image file (PNG, JPEG, WebP, BMP, TIFF, HEIC, HEIF, AVIF, GIF, ICO, JXR, PSD, SVG, JPEG 2000, or JPEG XL).");
        }

        string? storedPath = null;
        MemoryStream? bufferedSource = null;
        try
        {
            try
            {
                // The signature check reads ahead and then resets Position, which needs a seekable
                // stream. Non-seekable input is copied in full into memory first, so memory use
                // grows with the stream's size.
                if (!source.CanSeek)
                {
                    bufferedSource = new MemoryStream();
                    await source.CopyToAsync(bufferedSource, cancellationToken).ConfigureAwait(false);
                    bufferedSource.Position = 0;
                    // From here on the local refers to the buffer. The caller's stream has been
                    // read to its end and is never disposed by this method.
                    source = bufferedSource;
                }

                // A mismatch, such as a ".png" file whose bytes begin like a JPEG, fails before
                // anything is written to disk.
                if (!await HasSupportedImageSignatureAsync(source, normalizedExtension, cancellationToken).ConfigureAwait(false))
                {
                    return MediaImportResult.Failure("The selected file is not a valid supported image.");
                }

                // The signature check has reset the stream to its starting position, so the store
                // receives the complete content.
                storedPath = await ContentAddressedReferenceStore.StoreAsync(
                    source,
                    _paths.ReferenceDirectory,
                    normalizedExtension,
                    cancellationToken).ConfigureAwait(false);
                return MediaImportResult.Success(storedPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                try
                {
                    if (storedPath is not null &&
                        IsManagedPath(storedPath) &&
                        File.Exists(storedPath))
                    {
                        File.Delete(storedPath);
                    }
                }
                catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
                {
                    // The original failure is more useful than a cleanup failure.
                }
                return MediaImportResult.Failure($"Could not store the image: {exception.Message}");
            }
        }
        finally
        {
            // Disposes only the buffer this method created. The caller keeps ownership of the
            // stream it passed in.
            if (bufferedSource is not null)
            {
                await bufferedSource.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task<MediaImportResult> ImportVideoFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupportedVideo(sourcePath))
        {
            return MediaImportResult.Failure("Choose an MP4, MOV, M4V, AVI, MXF, or WebM video.");
        }

        if (!File.Exists(sourcePath))
        {
            return MediaImportResult.Failure("The selected video no longer exists.");
        }

        try
        {
            // Video files are copied by path with no content signature check.
            var storedPath = await ContentAddressedReferenceStore.ImportAsync(
                sourcePath,
                _paths.ReferenceDirectory,
                cancellationToken).ConfigureAwait(false);
            return MediaImportResult.Success(storedPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return MediaImportResult.Failure($"Could not store the reference: {exception.Message}");
        }
    }

    public async Task<MediaImportResult> ImportAudioFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupportedAudio(sourcePath))
        {
            return MediaImportResult.Failure("Choose an MP3, WAV, M4A, AAC, FLAC, or OGG audio file.");
        }

        if (!File.Exists(sourcePath))
        {
            return MediaImportResult.Failure("The selected audio file no longer exists.");
        }

        try
        {
            var storedPath = await ContentAddressedReferenceStore.ImportAsync(
                sourcePath,
                _paths.ReferenceDirectory,
                cancellationToken).ConfigureAwait(false);
            return MediaImportResult.Success(storedPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return MediaImportResult.Failure($"Could not store the reference: {exception.Message}");
        }
    }

    public Task<MediaImportResult> ImportReferenceFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default) =>
        IsSupportedImage(sourcePath) ? ImportImageFileAsync(sourcePath, cancellationToken)
        : IsSupportedVideo(sourcePath) ? ImportVideoFileAsync(sourcePath, cancellationToken)
        : IsSupportedAudio(sourcePath) ? ImportAudioFileAsync(sourcePath, cancellationToken)
        : Task.FromResult(MediaImportResult.Failure("Choose a supported image, video or audio file."));

    /// <summary>
    /// Returns false when the path is not managed, when the file is missing, or when deletion fails
    /// with an IO or access error. The work is synchronous, and cancellation is checked once before
    /// it starts.
    /// </summary>
    public Task<bool> DeleteManagedFileAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsManagedPath(path) || !File.Exists(path))
        {
            return Task.FromResult(false);
        }

        try
        {
            File.Delete(path);
            return Task.FromResult(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// "PNG" becomes ".png", ".Jpg" becomes ".jpg", and blank input becomes "".
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        return extension.StartsWith('.')
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();
    }

    /// <summary>
    /// Windows paths are compared without regard to case; on other platforms the comparison is
    /// exact.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    // Magic-byte validation for image imports. SVG is a bounded XML probe
    // because its textual prologue is the standard format signature.
    private static async Task<bool> HasSupportedImageSignatureAsync(
        Stream source,
        string extension,
        CancellationToken cancellationToken)
    {
        // Reads up to 64 bytes, or 4096 for SVG, looping because reads may come back short. It
        // then restores the original Position so the store starts from the same byte. Cancellation
        // during the read leaves Position wherever the read stopped.
        var initialPosition = source.Position;
        var header = new byte[extension == ".svg" ? 4096 : 64];
        var totalRead = 0;
        while (totalRead < header.Length)
        {
            var read = await source.ReadAsync(
                header.AsMemory(totalRead, header.Length - totalRead),
                cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            totalRead += read;
        }
        source.Position = initialPosition;

        // Every case checks totalRead before comparing, because bytes past the read count are
        // still zero and could otherwise match a signature that begins with zeros. Extensions
        // without a case return false. ".jxl" accepts either a 2-byte form or a 12-byte container
        // form.
        return extension switch
        {
            ".png" => totalRead >= 8 && header.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
            ".jpg" or ".jpeg" => totalRead >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF,
            ".webp" => totalRead >= 12 && header.AsSpan(0, 4).SequenceEqual("RIFF"u8) && header.AsSpan(8, 4).SequenceEqual("WEBP"u8),
            ".bmp" => totalRead >= 2 && header[0] == (byte)'B' && header[1] == (byte)'M',
            ".tif" or ".tiff" => totalRead >= 4 && (header.AsSpan(0, 4).SequenceEqual(new[] { (byte)'I', (byte)'I', (byte)42, (byte)0 }) || header.AsSpan(0, 4).SequenceEqual(new[] { (byte)'M', (byte)'M', (byte)0, (byte)42 })),
            ".gif" => totalRead >= 6 && (header.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || header.AsSpan(0, 6).SequenceEqual("GIF89a"u8)),
            ".ico" => totalRead >= 4 && header.AsSpan(0, 4).SequenceEqual(new byte[] { 0, 0, 1, 0 }),
            ".jxr" or ".wdp" or ".hdp" => totalRead >= 4 && header.AsSpan(0, 4).SequenceEqual(new byte[] { 0x49, 0x49, 0xBC, 0x01 }),
            ".psd" => totalRead >= 6 && header.AsSpan(0, 6).SequenceEqual(new byte[] { (byte)'8', (byte)'B', (byte)'P', (byte)'S', 0, 1 }),
            ".jp2" => totalRead >= 12 && header.AsSpan(0, 12).SequenceEqual(new byte[] { 0, 0, 0, 12, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A, 0x87, 0x0A }),
            ".j2k" => totalRead >= 4 && header.AsSpan(0, 4).SequenceEqual(new byte[] { 0xFF, 0x4F, 0xFF, 0x51 }),
            ".jxl" => totalRead >= 2 && (header.AsSpan(0, 2).SequenceEqual(new byte[] { 0xFF, 0x0A }) || (totalRead >= 12 && header.AsSpan(0, 12).SequenceEqual(new byte[] { 0, 0, 0, 12, (byte)'J', (byte)'X', (byte)'L', (byte)' ', 0x0D, 0x0A, 0x87, 0x0A }))),
            ".svg" => IsSvgHeader(header.AsSpan(0, totalRead)),
            ".heic" or ".heif" or ".avif" => IsHeifHeader(header.AsSpan(0, totalRead), extension == ".avif"),
            _ => false
        };
    }

    /// <summary>
    /// Parses only the probed bytes, up to 4096. MoveToContent stops at the first element, so later
    /// content is never read, but a root tag cut off by the limit raises XmlException and counts as
    /// invalid. DTDs are skipped and no resolver is set, so no external resources are fetched.
    /// </summary>
    private static bool IsSvgHeader(ReadOnlySpan<byte> header)
    {
        try
        {
            using var stream = new MemoryStream(header.ToArray(), writable: false);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            });
            // Accepts an "svg" root element with either no namespace or the SVG namespace.
            return reader.MoveToContent() == XmlNodeType.Element &&
                   reader.LocalName == "svg" &&
                   reader.NamespaceURI is "" or "http://www.w3.org/2000/svg";
        }
        catch (XmlException)
        {
            return false;
        }
    }

    private static bool IsHeifHeader(ReadOnlySpan<byte> header, bool avif)
    {
        // Needs at least 16 bytes with the ISO base media "ftyp" box type at bytes 4 to 7.
        if (header.Length < 16 || !header.Slice(4, 4).SequenceEqual("ftyp"u8))
        {
            return false;
        }

        var expectedBrands = avif
            ? new[] { "avif", "avis" }
            : new[] { "heic", "heix", "hevc", "hevx", "heim", "heis", "mif1", "msf1" };
        // Checks each 4-byte slot from offset 8: first the major brand, then, after skipping the
        // minor-version field at offset 12, the compatible brands up to the end of the probe.
        // Example: a file whose major brand is "mif1" and whose brand at offset 16 is "avif"
        // passes as ".avif" and also as ".heic".
        for (var offset = 8; offset + 4 <= header.Length; offset += 4)
        {
            if (offset == 12)
            {
                continue;
            }
            foreach (var brand in expectedBrands)
            {
                if (header.Slice(offset, 4).SequenceEqual(System.Text.Encoding.ASCII.GetBytes(brand)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Every entry has a case in HasSupportedImageSignatureAsync. Adding an extension here without
    /// a case makes every import with that extension fail the signature check.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp",
        ".bmp",
        ".tif",
        ".tiff",
        ".heic",
        ".heif",
        ".avif",
        ".gif",
        ".ico",
        ".jxr",
        ".wdp",
        ".hdp",
        ".psd",
        ".svg",
        ".jp2",
        ".j2k",
        ".jxl"
    };

    /// <summary>
    /// Video imports are accepted only for these extensions, with their leading dot.
    /// </summary>
    private static readonly HashSet<string> SupportedVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".mov",
        ".m4v",
        ".avi",
        ".mxf",
        ".webm"
    };

    /// <summary>
    /// Audio imports are accepted only for these extensions, with their leading dot.
    /// </summary>
    private static readonly HashSet<string> SupportedAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3",
        ".wav",
        ".m4a",
        ".aac",
        ".flac",
        ".ogg",
        ".aif",
        ".aiff"
    };
}
