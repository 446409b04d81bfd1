/*
 * Estimates a video's frames per second by walking the box tree of an ISO base media file
 * (MP4/MOV). TryRead finds the top-level moov box, and FromMovie looks for the first trak whose
 * handler is "vide". It divides that track's mdhd timescale by the average sample duration summed
 * from its stts entries. Children enumerates the boxes inside a byte range, and Find takes the
 * first box of a given type. Read always seeks to an absolute offset, so nested enumerations over
 * the same stream do not disturb each other.
 */
using System.Buffers.Binary;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Reads a video track's frame rate straight from an MP4/MOV file: the track's media timescale
/// (mdhd) over its average sample duration (stts). Null when the file is not ISO media or has no
/// video track.
/// </summary>
public static class IsoMediaFrameRateReader
{
    public static double? TryRead(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            // Any IO or access error, or a file with no moov box, gives null instead of an
            // exception.
            return Find(file, 0, file.Length, "moov") is { } moov ? FromMovie(file, moov.Start, moov.End) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static double? FromMovie(Stream file, long start, long end)
    {
        foreach (var track in Children(file, start, end).Where(box => box.Type == "trak"))
        {
            if (Find(file, track.Start, track.End, "mdia") is not { } media) continue;
            // The handler type comes after 4 bytes of version and flags and 4 more reserved bytes,
            // so it starts 8 bytes into the payload.
            if (Find(file, media.Start, media.End, "hdlr") is not { } handler || Read(file, handler.Start + 8, 4) is not { } kind
                || System.Text.Encoding.ASCII.GetString(kind) != "vide") continue;
            if (Find(file, media.Start, media.End, "mdhd") is not { } header || Read(file, header.Start, 4) is not { } version) continue;
            // Version 1 headers hold 64-bit creation and modification times, so the timescale sits
            // at offset 20 (4 + 8 + 8), while version 0 puts it at 12 (4 + 4 + 4).
            var timescale = version[0] == 1 ? Read(file, header.Start + 20, 4) : Read(file, header.Start + 12, 4);
            // A zero timescale skips the track, which also keeps the later division defined.
            if (timescale is null || BinaryPrimitives.ReadUInt32BigEndian(timescale) is not (> 0 and var scale)) continue;
            var table = Find(file, media.Start, media.End, "minf") is { } info && Find(file, info.Start, info.End, "stbl") is { } samples
                ? Find(file, samples.Start, samples.End, "stts") : null;
            // The entry count follows the 4 bytes of version and flags, and the 8-byte entries
            // start at offset 8.
            if (table is null || Read(file, table.Value.Start + 4, 4) is not { } countBytes) continue;
            long frames = 0, ticks = 0;
            var entries = BinaryPrimitives.ReadUInt32BigEndian(countBytes);
            for (var index = 0; index < entries; index++)
            {
                // Each entry is a sample count followed by a sample duration; reading stops at the
                // end of the file.
                if (Read(file, table.Value.Start + 8 + index * 8L, 8) is not { } entry) break;
                var count = BinaryPrimitives.ReadUInt32BigEndian(entry);
                frames += count;
                ticks += count * (long)BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(4));
            }
            // Example: timescale 30000 and one entry of 300 samples lasting 1001 ticks each give
            // 300 × 30000 / 300300 ≈ 29.97.
            if (frames > 0 && ticks > 0) return frames * (double)scale / ticks;
        }
        return null;
    }

    private readonly record struct Box(string Type, long Start, long End);

    /// <summary>
    /// Casting to Box? makes FirstOrDefault return null when no box matches, instead of a default
    /// Box.
    /// </summary>
    private static Box? Find(Stream file, long start, long end, string type) =>
        Children(file, start, end).Cast<Box?>().FirstOrDefault(box => box!.Value.Type == type);

    /// <summary>The boxes directly inside a range: Start is where the payload begins.</summary>
    private static IEnumerable<Box> Children(Stream file, long start, long end)
    {
        var position = start;
        while (position + 8 <= end && Read(file, position, 8) is { } head)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = System.Text.Encoding.ASCII.GetString(head, 4, 4);
            var payload = position + 8;
            // Size 1 means a 64-bit size follows the type, which moves the payload 8 bytes
            // further; size 0 means the box runs to the end of the range.
            if (size == 1 && Read(file, position + 8, 8) is { } large) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(large); payload += 8; }
            else if (size == 0) size = end - position;
            // A size smaller than the header, or one past the range, ends the enumeration instead
            // of reading garbage.
            if (size < payload - position || position + size > end) yield break;
            // A full box's version and flags come first; hdlr, mdhd and stts keep them in their payload.
            yield return new Box(type, payload, position + size);
            position += size;
        }
    }

    private static byte[]? Read(Stream file, long offset, int count)
    {
        // Reads past the end of the file return null, so the ReadExactly call below has the bytes
        // it needs.
        if (offset < 0 || offset + count > file.Length) return null;
        var buffer = new byte[count];
        file.Position = offset;
        file.ReadExactly(buffer);
        return buffer;
    }
}
