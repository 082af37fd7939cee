// Stand-in for the Windows storage and file picker APIs, which only Windows has: the app's folders
// are folders on disk under LANVARIX_APPDATA (default: lanvarix in the temp folder), and the picker
// dialog returns the file that LANVARIX_PICKED_FILE names, or null (cancelled) when none does.
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Name { get; }
    }

    public sealed class StorageFile(string path) : IStorageItem
    {
        public string Path { get; } = path;
        public string Name => System.IO.Path.GetFileName(Path);
    }

    public enum CreationCollisionOption { ReplaceExisting }

    public sealed class StorageFolder(string path)
    {
        /// <summary>
        /// Finds only files; the Windows method also returns a folder of that name.
        /// </summary>
        public Task<IStorageItem?> TryGetItemAsync(string name) => Task.Run(() =>
        {
            var file = new StorageFile(Path.Combine(path, name));
            return File.Exists(file.Path) ? file : (IStorageItem?)null;
        });

        // ReplaceExisting: the file is created empty, or emptied.
        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option) => Task.Run(() =>
        {
            var file = new StorageFile(Path.Combine(path, name));
            File.WriteAllBytes(file.Path, []);
            return file;
        });
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new();

        public StorageFolder LocalFolder => Folder("LocalState");
        public StorageFolder TemporaryFolder => Folder("TempState");

        private static StorageFolder Folder(string name)
        {
            var root = Environment.GetEnvironmentVariable("LANVARIX_APPDATA") ?? Path.Combine(Path.GetTempPath(), "lanvarix");
            return new StorageFolder(Directory.CreateDirectory(Path.Combine(root, name)).FullName);
        }
    }

    public static class FileIO
    {
        public static Task<string> ReadTextAsync(StorageFile file) => File.ReadAllTextAsync(file.Path);
        public static Task WriteTextAsync(StorageFile file, string contents) => File.WriteAllTextAsync(file.Path, contents);
        public static async Task<IBuffer> ReadBufferAsync(StorageFile file) => new Streams.Buffer(await File.ReadAllBytesAsync(file.Path));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;
        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        /// <summary>
        /// Takes only buffers made by this stub's FileIO.ReadBufferAsync and throws
        /// InvalidCastException on any other IBuffer, unlike Windows, which reads any buffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new(((Buffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerViewMode { Thumbnail }

    public enum PickerLocationId { PicturesLibrary }

    public sealed class FileOpenPicker
    {
        public PickerViewMode ViewMode { get; set; }
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();

        public Task<StorageFile?> PickSingleFileAsync()
        {
            var path = Environment.GetEnvironmentVariable("LANVARIX_PICKED_FILE");
            // The dialog offers only the files whose type the filter names.
            return Task.FromResult(path != null && FileTypeFilter.Contains(Path.GetExtension(path).ToLowerInvariant()) ? new StorageFile(path) : null);
        }
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        /// <summary>
        /// Does nothing here; on Windows it sets the window as the picker's owner, which a desktop
        /// app needs before showing it.
        /// </summary>
        public static void Initialize(object target, nint hwnd) { }
    }
}
