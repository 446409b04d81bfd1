/*
 * Conforms a Seedance edit source to the selected duration by re-encoding it with the bundled
 * ffmpeg. It reads the source length, asks SeedanceTiming for a target, and returns the source
 * unchanged when the two already agree. Otherwise it hands PreparedReferenceCache a key tied to
 * the target and a factory that encodes into a staging folder, then re-reads the result to confirm
 * its length.
 */
namespace TalnoVel.Windows.Services;

public static class WindowsSeedanceEditDurationPreparer
{
    public static async Task<string> PrepareAsync(string source, string directory, int? requested, CancellationToken ct)
    {
        var info = await WindowsInputMetadataReader.VideoAsync(source, ct)
            ?? throw new IOException("Could not read Seedance source video.");
        var seconds = info.Metadata.DurationSeconds
            ?? throw new IOException("Could not read Seedance source duration.");
        // With no requested duration, 4 is passed and the final flag is true.
        var target = SeedanceTiming.SelectedDuration(seconds, requested ?? 4, !requested.HasValue);
        // A 0.02 s tolerance: a 4.01 s source with a 4 s target skips encoding.
        if (Math.Abs(seconds - target) < 0.02) return source;
        return await PreparedReferenceCache.GetOrCreateAsync(
            source, directory, $"seedance-edit-v2-cfr:{target:R}", ".mp4",
            async staging =>
            {
                // The factory writes only inside the staging folder it is given and returns that
                // path.
                var output = Path.Combine(staging, "source.mp4");
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe"),
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                // For a 3.5 s source and a 5 s target, tpad clones the last frame for 1.5 s and
                // apad extends audio. -t 5 then cuts both to length. For a shorter target, "null"
                // passes frames through and -t alone trims. Numbers use the invariant culture, so
                // a decimal comma never reaches ffmpeg.
                foreach (var a in new[]
                {
                    "-v","error","-nostdin","-y","-i",Path.GetFullPath(source),
                    "-map","0:v:0","-map","0:a?","-vf",target>seconds
                        ? "tpad=stop_mode=clone:stop_duration="+(target-seconds).ToString("R",System.Globalization.CultureInfo.InvariantCulture)
                        : "null",
                    "-r","30","-fps_mode","cfr","-af","apad","-t",target.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
                    "-c:v","libx264","-preset","fast","-crf","18",
                    "-pix_fmt","yuv420p","-c:a","aac","-b:a","256k","-movflags","+faststart",output
                }) startInfo.ArgumentList.Add(a);
                using var ffmpeg = System.Diagnostics.Process.Start(startInfo) ?? throw new IOException("Could not prepare Seedance timing.");
                // Cancelling kills ffmpeg's whole process tree; the exception from a process that
                // is already gone is ignored.
                using var reg = ct.Register(() => { try { if (!ffmpeg.HasExited) ffmpeg.Kill(true); } catch (InvalidOperationException) { } });
                // Both pipes are read while ffmpeg runs, so a full pipe buffer cannot stall it.
                var stderr = ffmpeg.StandardError.ReadToEndAsync(ct);
                var stdout = ffmpeg.StandardOutput.ReadToEndAsync(ct);
                await ffmpeg.WaitForExitAsync(ct);
                await stdout;
                if (ffmpeg.ExitCode != 0) throw new IOException("Seedance timing preparation failed: " + await stderr);
                var prepared = await WindowsInputMetadataReader.VideoAsync(output, ct)
                    ?? throw new IOException("Prepared video could not be read.");
                // A missing duration counts as 0, so it fails this 0.1 s check.
                if (Math.Abs((prepared.Metadata.DurationSeconds ?? 0) - target) > 0.1)
                    throw new IOException("Prepared video does not match the selected duration. Nothing was sent.");
                return output;
            }, ct);
    }
}
