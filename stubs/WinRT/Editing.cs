// Stand-in for Windows.Media.Editing and Windows.Graphics.Imaging: a clip's length and a
// composition's still frame, rendered by ffmpeg as JPEG.
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Storage;

namespace Windows.Media.Editing
{
    public enum VideoFramePrecision { NearestFrame, NearestKeyFrame }

    public sealed class MediaClip
    {
        private MediaClip(string path, TimeSpan duration) { Path = path; OriginalDuration = duration; }

        internal string Path { get; }
        public TimeSpan OriginalDuration { get; }

        public static AsyncOperation<MediaClip> CreateFromFileAsync(StorageFile file) => new(Task.Run(async () =>
        {
            var probe = await Ffmpeg.ProbeAsync(file.Path);
            if (Ffmpeg.Stream(probe, "video") is null) throw new InvalidOperationException("The file has no video stream.");
            return new MediaClip(file.Path, TimeSpan.FromSeconds(Ffmpeg.Duration(probe) ?? 0));
        }));
    }

    public sealed class MediaComposition
    {
        public IList<MediaClip> Clips { get; } = new List<MediaClip>();

        /// <summary>The frame at the given time of the composition; a height of 0 keeps the aspect ratio.</summary>
        public AsyncOperation<ImageStream> GetThumbnailAsync(TimeSpan timeFromStart, int scaledWidth, int scaledHeight, VideoFramePrecision framePrecision) => new(Task.Run(async () =>
        {
            var clip = Clips.FirstOrDefault() ?? throw new InvalidOperationException("The composition has no clips.");
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "winrt-frame-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                await Ffmpeg.RunAsync("ffmpeg", ["-v", "error", "-y", "-ss", Ffmpeg.Text(timeFromStart.TotalSeconds), "-i", clip.Path, "-frames:v", "1",
                    "-vf", $"scale={scaledWidth}:{(scaledHeight > 0 ? scaledHeight : -2)}", "-f", "image2", "-c:v", "mjpeg", file], CancellationToken.None);
                return new ImageStream(await File.ReadAllBytesAsync(file));
            }
            finally { File.Delete(file); }
        }));
    }
}

namespace Windows.Graphics.Imaging
{
    /// <summary>An encoded image held in memory.</summary>
    public sealed class ImageStream(byte[] bytes) : Windows.Storage.Streams.IRandomAccessStream
    {
        public Stream AsStream() => new MemoryStream(bytes, false);
        public void Dispose() { }
    }
}
