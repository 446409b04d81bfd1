/*
 * Turns a video of up to 60 seconds into a grayscale depth video that keeps the source's frame
 * timing and any audio. PrepareAsync probes the source with ffprobe and gets a verified model path
 * from ModelAsync. Inside the cache factory, ffmpeg pipes fixed-size RGB frames into an ONNX
 * Runtime session, and each raw float output is written to disk. A second pass maps those floats
 * to 8-bit PGM frames using one clip-wide range, and a final ffmpeg run encodes them at the source
 * size. Info, RunAsync and Stop handle process launch and teardown, and ModelGate lets only one
 * download run at a time.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using TalnoVel.Windows.Services;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

public static class WindowsDepthMapProcessor {
    const int InputWidth = 518, InputHeight = 392;
    const string ModelHash = "afb6a5c28f3b6bf1618c6e43f02073ef9dfdc70e937502d51603e57b0a1df10c";
    /// <summary>
    /// Allows one caller at a time into ModelAsync, so concurrent first runs cannot both download
    /// and move the model file.
    /// </summary>
    static readonly SemaphoreSlim ModelGate = new(1, 1);

    public static async Task<string> PrepareAsync(string source, string directory,
        IProgress<(double,string)>? progress=null, CancellationToken ct=default,
        string? modelOverride=null, string? toolsOverride=null)
    {
        var tools = toolsOverride ?? Path.Combine(AppContext.BaseDirectory, "tools");
        progress?.Report((0,"Preparing depth model (first download: 99 MB)…"));
        string model = modelOverride ?? await ModelAsync(ct);
        string Tool(string name) => Path.Combine(tools, name + (OperatingSystem.IsWindows()?".exe":""));
        var probe = await RunAsync(Tool("ffprobe"), ["-v","error","-select_streams","v:0","-show_streams","-show_frames","-show_entries","stream=width,height,duration:stream_side_data=rotation:frame=best_effort_timestamp_time:format=duration","-of","json",source], ct);
        using var document = JsonDocument.Parse(probe);
        var root = document.RootElement; var stream = root.GetProperty("streams")[0];
        // Uses the stream duration when ffprobe reports one and falls back to the container's
        // format duration otherwise.
        var seconds = double.Parse((stream.TryGetProperty("duration", out var duration) ? duration : root.GetProperty("format").GetProperty("duration")).ToString(), CultureInfo.InvariantCulture);
        if (!double.IsFinite(seconds) || seconds <= 0 || seconds > 60) throw new InvalidOperationException("Depth map supports selections up to 60 seconds. Use Trim to select a shorter clip.");
        int width = stream.GetProperty("width").GetInt32(), height = stream.GetProperty("height").GetInt32();
        // Swaps the output size for rotated sources. For example, rotation -90 gives -90 % 180 =
        // -90, whose absolute value 90 is over 45, so the values swap; rotation 180 gives 0 and
        // leaves the size unchanged.
        if (stream.TryGetProperty("side_data_list", out var side))foreach(var item in side.EnumerateArray())
            if (item.TryGetProperty("rotation", out var rotation) && Math.Abs(rotation.GetDouble()%180)>45)
                (width,height)=(height,width);
        var times = root.GetProperty("frames").EnumerateArray().Select(frame=>double.Parse(frame.GetProperty("best_effort_timestamp_time").ToString(),CultureInfo.InvariantCulture)).ToArray();
        // Even dimensions are required because the final encode uses yuv420p, which halves chroma
        // in both directions.
        if (times.Length > 7200 || times.Length == 0 || width <= 0 || height <= 0 || width % 2 != 0 || height % 2 != 0) throw new InvalidOperationException("Unsupported depth input geometry or frame count.");
        // Rebases every timestamp onto the first frame, so frame 0 starts at 0 even when the
        // source starts later.
        double timeOrigin = times[0]; for (int i = 0; i < times.Length; i++) times[i] -= timeOrigin;
        // Integer microseconds match the 1:1000000 time base used by the final encode. For
        // example, 0.0333667 s becomes 33367.
        var timestampUnits = times.Select(t => (long)Math.Round(t * 1_000_000)).ToArray();
        long endUnits = (long)Math.Round(seconds * 1_000_000);
        return await PreparedReferenceCache.GetOrCreateAsync(source, directory, "depth-v2", ".mp4", async work => {
            // Uses half the processors, clamped to between 1 and 4 threads. For example, 12 cores
            // gives 4 threads and 1 core gives 0, raised to 1.
            using var sessionOptions = new SessionOptions { IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2)), GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            using var session = new InferenceSession(model, sessionOptions);
            string inputName = session.InputMetadata.Keys.First();
            var tensor = new DenseTensor<float>([1,3,InputHeight,InputWidth]);
            // The named value wraps the same tensor that is refilled for each frame, so one input
            // object serves every Run call.
            var input = NamedOnnxValue.CreateFromTensor(inputName, tensor);
            var samples = new List<float>(); var rgb = new byte[InputWidth*InputHeight*3];
            var decodeInfo = Info(Tool("ffmpeg"), ["-v","error","-nostdin","-i",source,"-map","0:v:0","-vf",$"scale={InputWidth}:{InputHeight}:flags=bicubic","-fps_mode","passthrough","-pix_fmt","rgb24","-f","rawvideo","pipe:1"]);
            using var decoder = Process.Start(decodeInfo) ?? throw new InvalidOperationException("Could not start depth decoding.");
            using var stop = ct.Register(()=>Stop(decoder));
            // Starts draining stderr immediately so a full error pipe cannot stall the decoder
            // while stdout is being read.
            var decodeErrors = decoder.StandardError.ReadToEndAsync();
            int depthWidth = 0, depthHeight = 0;
            try {
                for (int frame = 0; frame < times.Length; frame++) {
                    // ReadExactlyAsync throws if the stream ends before a whole frame arrives, so
                    // a decoder that yields fewer frames than ffprobe counted fails here.
                    await decoder.StandardOutput.BaseStream.ReadExactlyAsync(rgb, ct); ct.ThrowIfCancellationRequested();
                    float[] mean = [.485f,.456f,.406f], deviation = [.229f,.224f,.225f];
                    // Converts interleaved rgb24 bytes into the tensor's planar layout, one
                    // channel plane after another, and normalizes each value with its channel's
                    // mean and deviation.
                    for (int channel = 0; channel < 3; channel++)
                        for (int pixel = 0; pixel < InputWidth*InputHeight; pixel++)
                            tensor.Buffer.Span[channel*InputWidth*InputHeight+pixel] = (rgb[pixel*3+channel]/255f-mean[channel])/deviation[channel];
                    using (var values = session.Run([input])) {
                        var output = values.First().AsTensor<float>();
                        // The last two output dimensions become the PGM width and height written
                        // in the second pass.
                        depthWidth = output.Dimensions[^1]; depthHeight = output.Dimensions[^2];
                        // Raw floats are kept on disk because the gray mapping needs a range taken
                        // from the whole clip, and that range is only known after every frame has
                        // run.
                        var raw = output.ToArray(); var bytes=new byte[raw.Length*sizeof(float)]; Buffer.BlockCopy(raw,0,bytes,0,bytes.Length);
                        await File.WriteAllBytesAsync(Path.Combine(work,$"depth-{frame:D5}.bin"),bytes,ct);
                        // Takes every 1024th finite value. The cap is checked once per frame, so
                        // the list can grow slightly past 500,000.
                        if (samples.Count < 500_000) for (int i=0;i<raw.Length;i+=1024) if (float.IsFinite(raw[i])) samples.Add(raw[i]);
                    }
                    progress?.Report((0.02+0.68*(frame+1.0)/times.Length,"Creating depth map…"));
                }
                // Any byte left after the expected frames means ffmpeg decoded more frames than
                // ffprobe reported.
                if (await decoder.StandardOutput.BaseStream.ReadAsync(new byte[1],ct)!=0) throw new InvalidOperationException("Decoded frame count does not match the source timeline.");
                await decoder.WaitForExitAsync(ct);
                if (decoder.ExitCode != 0) { string decodeError = await decodeErrors; throw new InvalidOperationException("Depth decoding failed: "+decodeError); }
            } finally { Stop(decoder); }
            samples.Sort(); if (samples.Count==0) throw new InvalidOperationException("Depth model returned no finite values.");
            // Uses the 2nd and 98th percentiles so that outliers do not stretch the range. With
            // 101 samples, low is at index 2 and high at index 98. The 1e-6 floor avoids division
            // by zero on a flat clip.
            float low=samples[(int)((samples.Count-1)*.02)], high=samples[(int)((samples.Count-1)*.98)], scale=Math.Max(high-low,1e-6f);
            var list=new StringBuilder("ffconcat version 1.0\n");
            for (int frame = 0; frame < times.Length; frame++) {
                ct.ThrowIfCancellationRequested();
                string path=Path.Combine(work,$"depth-{frame:D5}.bin"); var raw=await File.ReadAllBytesAsync(path,ct);
                var floats=new float[raw.Length/sizeof(float)]; Buffer.BlockCopy(raw,0,floats,0,raw.Length);
                // Maps low to 0 and high to 255 and clamps values outside that range. Non-finite
                // values become 0.
                byte[] gray=floats.Select(v=>float.IsFinite(v)?(byte)Math.Clamp(Math.Round((v-low)/scale*255),0,255):(byte)0).ToArray();
                string pgm=$"frame-{frame:D5}.pgm"; await using (var file=File.Create(Path.Combine(work,pgm))){ await file.WriteAsync(Encoding.ASCII.GetBytes($"P5\n{depthWidth} {depthHeight}\n255\n"),ct); await file.WriteAsync(gray,ct); }
                // Deletes each float file as soon as its PGM frame has been written.
                File.Delete(path);
                // Each frame lasts until the next timestamp, and the last frame lasts until the
                // probed end. For example, a last timestamp of 1968367 with a 2.0 s clip gives
                // 0.031633 s.
                double duration=((frame+1<times.Length?timestampUnits[frame+1]:endUnits)-timestampUnits[frame])/1_000_000.0;
                if(!(duration>0))throw new InvalidOperationException("The source contains invalid frame timestamps.");
                list.Append($"file '{pgm}'\noption framerate 1000000\nduration {duration.ToString("F6",CultureInfo.InvariantCulture)}\n");
                progress?.Report((0.70+0.20*(frame+1.0)/times.Length,"Saving depth video…"));
            }
            var manifest=Path.Combine(work,"frames.txt"); await File.WriteAllTextAsync(manifest,list.ToString(),ct);
            string result=Path.Combine(work,"depth.mp4");
            // Bitstream filter that sets the duration of the packet whose PTS equals the last
            // timestamp to the remaining time before the end, leaving other packets' durations
            // unchanged. Commas are escaped so the filter option parses them as part of the
            // expression.
            string retime=FormattableString.Invariant($"setts=pts=PTS:dts=DTS:duration=if(eq(PTS\\,{timestampUnits[^1]})\\,{endUnits-timestampUnits[^1]}\\,DURATION)");
            // Takes video from the concat manifest and, through the optional 1:a? mapping, audio
            // from the source if it has any. It scales back to the probed size and cuts the output
            // at the probed duration.
            await RunAsync(Tool("ffmpeg"),["-v","error","-nostdin","-y","-safe","0","-f","concat","-i",manifest,"-i",source,"-map","0:v:0","-map","1:a?","-vf",$"scale={width}:{height}:flags=bicubic","-c:v","libx264","-preset","fast","-crf","18","-pix_fmt","yuv420p","-fps_mode","passthrough","-enc_time_base","1:1000000","-video_track_timescale","1000000","-bsf:v",retime,"-c:a","copy","-t",seconds.ToString("R",CultureInfo.InvariantCulture),"-movflags","+faststart",result],ct);
            progress?.Report((1,"Depth map ready")); return result;
        }, ct);
    }
    static async Task<string> ModelAsync(CancellationToken ct) {
        await ModelGate.WaitAsync(ct);
        try {
            string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TalnoVel","Models");
            Directory.CreateDirectory(directory); string path=Path.Combine(directory,"depth-anything-v2-small.onnx");
            // Reuses a model already in place. Only verified downloads are moved to this path.
            if(File.Exists(path))return path;
            // Download to a unique file and publish only after length and SHA-256 verification.
            string temporary=path+"."+Guid.NewGuid().ToString("N")+".download";
            try{
                using var http=new HttpClient{Timeout=TimeSpan.FromMinutes(10)};
                await using (var response = await http.GetStreamAsync("https://huggingface.co/onnx-community/depth-anything-v2-small/resolve/4472b7362082ad9968fee890ca0f1e5aca36b93d/onnx/model.onnx",ct))
                    await using (var output=File.Create(temporary)) await response.CopyToAsync(output,ct);
                // Checks both the exact byte length and the SHA-256 digest against the expected
                // constants before the file is published.
                await using(var verified=File.OpenRead(temporary)) if(verified.Length!=99_060_839||Convert.ToHexStringLower(await SHA256.HashDataAsync(verified,ct))!=ModelHash) throw new InvalidOperationException("The depth model download is incomplete. Please retry.");
                File.Move(temporary,path);
                return path;
            }finally{if(File.Exists(temporary))File.Delete(temporary);}
        } finally{ModelGate.Release();}
    }
    static ProcessStartInfo Info(string executable, IEnumerable<string> arguments){
        // Redirects both output streams so callers can read them, and adds each argument
        // separately so that no quoting is needed.
        var info=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        foreach(var argument in arguments)info.ArgumentList.Add(argument);
        return info; }
    static async Task<string> RunAsync(string executable,IEnumerable<string> arguments,CancellationToken ct){
        using var process=Process.Start(Info(executable,arguments)) ?? throw new InvalidOperationException("Could not start the depth media tool.");
        using var stop=ct.Register(()=>Stop(process));
        // Both streams are read concurrently before waiting for exit, which prevents the child
        // process from blocking on a full pipe.
        var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync();
        try{await process.WaitForExitAsync(ct);ct.ThrowIfCancellationRequested();
            // Limits the error detail to its first 1200 characters.
            if(process.ExitCode!=0){string detail=await error;throw new InvalidOperationException("Depth processing failed: "+detail[..Math.Min(detail.Length,1200)]);}
        }finally{Stop(process);}
        return await output;
    }
    /// <summary>
    /// Kills the whole process tree if the process is still running, and ignores errors from a
    /// process that has already exited or cannot be accessed.
    /// </summary>
    static void Stop(Process process){try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(Win32Exception){}}
}
