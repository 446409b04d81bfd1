/*
 * Hashes a source file, combines that digest with a recipe string, and uses the result to name one
 * prepared file in a directory. Callers asking for the same output path take turns through a
 * per-path semaphore. A cached output is returned only when the SHA-256 of its content matches its
 * ".sha256" receipt. Otherwise the caller's callback builds a new file in a private staging
 * subdirectory, and that file is hashed, moved into place, and given its receipt. If the callback
 * hands back the source path itself, the source is returned and nothing is cached.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace TalnoVel.Windows.Services;

/// <summary>A digest-keyed, never-mutated prepared media artifact.</summary>
public static class PreparedReferenceCache
{
    /// <summary>
    /// Holds one semaphore per output path; entries are only ever added. Keys compare
    /// case-insensitively, so paths that differ only in letter case share a gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    public static async Task<string> GetOrCreateAsync(
        string sourcePath, string directory, string recipe, string extension,
        Func<string, Task<string>> prepareInDirectory,
        CancellationToken cancellationToken = default)
    {
        // The extension becomes part of a file name, so it may hold only dots, ASCII letters and
        // digits, up to 12 characters; an empty extension passes.
        if (extension.Length > 12 || extension.Any(character =>
            character != '.' && !char.IsAsciiLetterOrDigit(character)))
            throw new ArgumentException("Invalid prepared reference extension.");
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true);
        string sourceDigest = Convert.ToHexStringLower(
            await SHA256.HashDataAsync(source, cancellationToken).ConfigureAwait(false));
        // The recipe comes after a newline following the source digest, so the same source under a
        // different recipe gets a different key. Hashing again gives a fixed 64-hex-character
        // name.
        string key = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(sourceDigest + '\n' + recipe)));
        Directory.CreateDirectory(directory);
        string output = Path.Combine(directory, $"prepared-{key}{extension}");
        string receipt = output + ".sha256";
        var gate = Gates.GetOrAdd(output, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? work = null;
        try
        {
            // The receipt is written only after the output is moved in. An interrupted write
            // therefore leaves a missing or mismatched receipt, and this check rejects it.
            if (File.Exists(output) && File.Exists(receipt))
            {
                bool valid;
                await using (var cached = File.OpenRead(output))
                {
                    valid = cached.Length > 0 &&
                        Convert.ToHexStringLower(await SHA256.HashDataAsync(cached, cancellationToken).ConfigureAwait(false)) ==
                        (await File.ReadAllTextAsync(receipt, cancellationToken).ConfigureAwait(false)).Trim();
                }
                if (valid) return output;
                // A file that fails the check is renamed aside under a random suffix, not deleted.
                File.Move(output, output + ".invalid-" + Guid.NewGuid().ToString("N"));
            }
            work = Path.Combine(directory, ".prepare-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The callback gets an empty staging directory and must return the path of the file it
            // produced.
            string prepared = await prepareInDirectory(work).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (Path.GetFullPath(prepared).Equals(
                Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
                return sourcePath;
            // The trailing separator stops a sibling such as ".prepare-abcX" from passing as a
            // child of ".prepare-abc".
            if (!Path.GetFullPath(prepared).StartsWith(
                Path.GetFullPath(work) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Prepared reference must be created in its private staging directory.");
            string digest;
            await using (var preparedFile = File.OpenRead(prepared))
            {
                if (preparedFile.Length == 0)
                    throw new InvalidDataException("The prepared reference is empty.");
                digest = Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(preparedFile, cancellationToken).ConfigureAwait(false));
            }
            // The output is moved before the receipt is written, in the order the check above
            // relies on.
            File.Move(prepared, output, overwrite: true);
            string temporaryReceipt = Path.Combine(work, "receipt.sha256");
            await File.WriteAllTextAsync(temporaryReceipt, digest, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryReceipt, receipt, overwrite: true);
            return output;
        }
        finally
        {
            // The nested finally releases the gate even when deleting the staging directory
            // throws.
            try { if (work != null && Directory.Exists(work)) Directory.Delete(work, recursive: true); }
            finally { gate.Release(); }
        }
    }
}
