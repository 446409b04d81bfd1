// Stand-in for Windows.Storage: files and folders by path, and the video duration property.
using Windows.Foundation;
using Windows.Media.Core;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }

    public enum StorageDeleteOption { Default, PermanentDelete }

    public sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public StorageItemContentProperties Properties => new(Path);

        public static AsyncOperation<StorageFile> GetFileFromPathAsync(string path) => new(Task.Run(() =>
            File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException("The file does not exist.", path)));

        /// <summary>
        /// The option is ignored and the file is always deleted outright; in WinRT, Default moves
        /// it to the Recycle Bin.
        /// </summary>
        public AsyncAction DeleteAsync(StorageDeleteOption option) => new(Task.Run(() => File.Delete(Path)));

        internal static StorageFile Create(string path) => new(path);
    }

    public sealed class StorageFolder
    {
        private StorageFolder(string path) => Path = path;

        public string Path { get; }

        public static AsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => new(Task.Run(() =>
            Directory.Exists(path) ? new StorageFolder(path) : throw new DirectoryNotFoundException("The folder does not exist: " + path)));

        public AsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => new(Task.Run(() =>
        {
            var target = System.IO.Path.Combine(Path, desiredName);
            if (File.Exists(target))
            {
                switch (options)
                {
                    case CreationCollisionOption.FailIfExists: throw new IOException("The file already exists: " + target);
                    case CreationCollisionOption.OpenIfExists: return StorageFile.Create(target);
                    case CreationCollisionOption.GenerateUniqueName:
                        // A name clash adds six random hex digits in parentheses, whereas WinRT
                        // numbers the copy, as in "name (2).ext".
                        target = System.IO.Path.Combine(Path, System.IO.Path.GetFileNameWithoutExtension(desiredName) + " (" + Guid.NewGuid().ToString("N")[..6] + ")" + System.IO.Path.GetExtension(desiredName));
                        break;
                }
            }
            using (File.Create(target)) { }
            return StorageFile.Create(target);
        }));
    }

    public sealed class StorageItemContentProperties(string path)
    {
        public AsyncOperation<Windows.Storage.FileProperties.VideoProperties> GetVideoPropertiesAsync() => new(Task.Run(async () =>
            new Windows.Storage.FileProperties.VideoProperties(TimeSpan.FromSeconds(Ffmpeg.Duration(await Ffmpeg.ProbeAsync(path)) ?? 0))));
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class VideoProperties(TimeSpan duration)
    {
        public TimeSpan Duration { get; } = duration;
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A readable stream of bytes, such as a rendered thumbnail.</summary>
    public interface IRandomAccessStream : IDisposable
    {
        Stream AsStream();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IRandomAccessStream stream) => stream.AsStream();
    }
}
