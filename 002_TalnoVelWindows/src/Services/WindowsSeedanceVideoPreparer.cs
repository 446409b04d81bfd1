/*
 * Turns a reference video into a file Seedance accepts: the right frame size, 24–60 fps, H.264 or
 * HEVC in .mp4 or .mov, and under a size limit. Unsupported provider and model pairs, and files
 * that already meet every rule, are returned as given. Any other file is re-encoded by the bundled
 * ffmpeg through PreparedReferenceCache, keyed by provider and model. The output is then re-read
 * and checked against SeedanceVideoGeometry, the byte limit and the source duration before its
 * path is returned.
 */
using Windows.Storage;
using Windows.Media.MediaProperties;

namespace TalnoVel.Windows.Services;

public static class WindowsSeedanceVideoPreparer
{
    public static async Task<string> PrepareAsync(
        string path, string directory, Models.AIProvider provider, Models.VideoModelId model,
        CancellationToken ct = default)
    {
        if (!SeedanceVideoGeometry.Supported(provider, model)) return path;
        var info = await WindowsInputMetadataReader.VideoAsync(path, ct)
            ?? throw new ArgumentException("Could not read the reference video.");
        // The duration rule is checked before any encoding; a non-null message rejects the input.
        var duration = SeedanceVideoGeometry.DurationError(provider, model, info.Metadata.DurationSeconds);
        if (duration != null) throw new ArgumentException(duration);
        var shape = SeedanceVideoGeometry.Compatible(
            info.Width, info.Height, provider == Models.AIProvider.Bytedance ? 927408 : 8294400);
        var fps = info.Metadata.FrameRate ?? 0;
        // A missing rate becomes 0 and is rejected here, along with NaN and infinity.
        if (!double.IsFinite(fps) || fps <= 0) throw new ArgumentException("Could not read the reference video frame rate.");
        // Both Seedance2Fast variants allow 200 MB; every other model allows 50 MB.
        var maxBytes = model is Models.VideoModelId.Seedance2Fast or Models.VideoModelId.Seedance2FastVip
            ? 200_000_000 : 50_000_000;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        // The Windows media APIs read the codec subtype from the file's encoding profile.
        var profile = await MediaEncodingProfile.CreateFromFileAsync(file).AsTask(ct);
        var codecOk = profile.Video?.Subtype is "H264" or "HEVC";
        // Every condition must hold to skip re-encoding; for example, a 30 fps H.264 .mp4 at the
        // exact shape but over maxBytes is still re-encoded.
        var alreadyExact = shape.Width == info.Width && shape.Height == info.Height
            && fps is >= 24 and <= 60 && ext is ".mp4" or ".mov"
            && codecOk
            && info.Metadata.ByteCount <= maxBytes;
        if (alreadyExact) return path;

        return await PreparedReferenceCache.GetOrCreateAsync(
            path, directory, $"seedance-video-v1:{provider}:{model}", ".mp4", async staging =>
            {
                var output = Path.Combine(staging, "reference.mp4");
                // The frame is scaled down to fit inside the shape without changing its aspect
                // ratio, with even dimensions. It is then padded and centred to the exact size.
                // Example: 1000x500 into 800x600 scales to 800x400, then adds 100 rows above and
                // below.
                var filter = $"scale={shape.Width}:{shape.Height}:force_original_aspect_ratio=decrease:force_divisible_by=2," +
                    $"pad={shape.Width}:{shape.Height}:(ow-iw)/2:(oh-ih)/2,setsar=1";
                // An out-of-range rate is clamped: 120 fps gets fps=60 and 12 fps gets fps=24. An
                // in-range rate adds no fps filter.
                if (fps is < 24 or > 60)
                    filter += ",fps=" + Math.Clamp(fps, 24, 60).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe"),
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                foreach (var a in new[]
                {
                    "-v","error","-y","-i",path,"-map","0:v:0","-map","0:a?","-vf",filter,
                    "-c:v","libx264","-preset","fast","-crf","18","-pix_fmt","yuv420p",
                    "-fps_mode","passthrough","-c:a","aac","-b:a","256k","-movflags","+faststart",output
                }) startInfo.ArgumentList.Add(a);
                using var process = System.Diagnostics.Process.Start(startInfo)
                    ?? throw new IOException("Could not prepare Seedance video.");
                // Cancelling kills the ffmpeg process tree; the exception from a process that has
                // already exited is ignored.
                using var reg = ct.Register(() => {
                    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                    catch (InvalidOperationException) { }
                });
                // Both pipes are drained while ffmpeg runs, so a full pipe buffer cannot stall it.
                var stderr = process.StandardError.ReadToEndAsync(ct);
                var stdout = process.StandardOutput.ReadToEndAsync(ct);
                await process.WaitForExitAsync(ct);
                await stdout;
                if (process.ExitCode != 0)
                    throw new IOException("Seedance video preparation failed: " + await stderr);
                var prepared = await WindowsInputMetadataReader.VideoAsync(output, ct)
                    ?? throw new IOException("Prepared reference could not be read.");
                // The output is checked against the Seedance rules again, because a re-encode does
                // not by itself guarantee them.
                SeedanceVideoGeometry.ValidatePrepared(provider, model, prepared.Metadata);
                if (prepared.Metadata.ByteCount > maxBytes)
                    throw new ArgumentException($"Prepared Seedance reference exceeds {maxBytes / 1_000_000} MB. Select a shorter range. Nothing was sent.");
                // A missing duration on either side counts as 0, so the output must stay within
                // 0.1 s of the source.
                if (Math.Abs((prepared.Metadata.DurationSeconds ?? 0) - (info.Metadata.DurationSeconds ?? 0)) > 0.1)
                    throw new IOException("Prepared reference duration changed unexpectedly. Nothing was sent.");
                return output;
            }, ct);
    }
}
