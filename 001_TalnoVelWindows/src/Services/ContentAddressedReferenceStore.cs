/*
 * Copies a reference file or stream into a directory under a name derived from its SHA-256 digest,
 * so identical bytes with the same extension share one path. The bytes are hashed as they stream
 * into a private temporary file, which is then moved into place without overwriting. An existing
 * file with that name is reused only after its length and hash match.
 */
using System.IO;
using System.Security.Cryptography;

namespace TalnoVel.Windows.Services;

public static class ContentAddressedReferenceStore
{
    public static async Task<string> ImportAsync(string sourcePath, string directory,
        CancellationToken cancellationToken = default)
    {
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, useAsync: true);
        return await StoreAsync(source, directory, Path.GetExtension(sourcePath), cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<string> StoreAsync(Stream source, string directory, string extension,
        CancellationToken cancellationToken = default)
    {
        // The Unity bridge is an external process. A stream already decoded and
        // validated by the app must likewise be converted to a digest-named,
        // append-only input before provider work can start. Caller paths are
        // never reused in provider requests, so concurrent edits cannot alias a
        // submitted reference or a completed artifact.
        Directory.CreateDirectory(directory);
        // Extensions are lowercased and .jpeg folds to .jpg, so photo.JPEG and photo.jpg holding
        // equal bytes end up as one file.
        extension = extension.ToLowerInvariant() is ".jpeg" ? ".jpg" : extension.ToLowerInvariant();
        // Allows at most 12 characters, limited to dots, ASCII letters and digits, which keeps the
        // extension from adding path separators to the final name.
        if (extension.Length > 12 || extension.Any(character => character != '.' && !char.IsAsciiLetterOrDigit(character)))
            throw new ArgumentException("Invalid reference extension.");
        // The leading dot and random GUID keep temporaries apart from reference files and from
        // each other, and CreateNew fails rather than clobbering an existing file.
        string temporary = Path.Combine(directory, ".reference-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;
            await using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 128 * 1024, useAsync: true))
            {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    length += read;
                    hash.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                }
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Empty input is rejected only after the copy, and the finally block removes the
            // temporary file.
            if (length == 0) throw new InvalidDataException("The selected reference is empty.");
            byte[] expectedHash = hash.GetHashAndReset();

            // The final name is "reference-", then 64 lowercase hex digits, then the extension.
            string path = Path.Combine(directory,
                "reference-" + Convert.ToHexStringLower(expectedHash) + extension);
            if (File.Exists(path))
            {
                await using var existing = File.OpenRead(path);
                bool matches = existing.Length == length && CryptographicOperations.FixedTimeEquals(
                    await SHA256.HashDataAsync(existing, cancellationToken).ConfigureAwait(false), expectedHash);
                if (!matches)
                    throw new InvalidDataException("An existing reference failed its integrity check. The original was preserved.");
                return path;
            }

            try
            {
                // With overwrite: false, a racing writer fails here instead of replacing a file
                // that another import already published.
                File.Move(temporary, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // A concurrent import or prior process created the exact
                // content-addressed name. Validate it before reusing it.
                await using var existing = File.OpenRead(path);
                bool matches = existing.Length == length && CryptographicOperations.FixedTimeEquals(
                    await SHA256.HashDataAsync(existing, cancellationToken).ConfigureAwait(false), expectedHash);
                // A name clash with different content rethrows the original IOException from Move.
                if (!matches) throw;
            }
            return path;
        }
        finally
        {
            // Runs on every exit. After a successful move the temporary no longer exists, so only
            // abandoned copies are deleted.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
