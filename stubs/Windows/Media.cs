// Stand-in for the Windows media capture APIs, which only Windows has: the microphone records
// silence, written as a 16 kHz 16-bit mono WAV as long as the recording lasted; when
// LANVARIX_MICROPHONE is "denied", access is refused as Windows' privacy settings would.
namespace Windows.Media.Capture
{
    using Windows.Media.MediaProperties;
    using Windows.Storage;

    public enum StreamingCaptureMode { Audio }

    public sealed class MediaCaptureInitializationSettings
    {
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
    }

    public sealed class MediaCapture : IDisposable
    {
        private const int SampleRate = 16000;
        private StorageFile? _file;
        private DateTime _started;

        public Task InitializeAsync(MediaCaptureInitializationSettings settings) =>
            Environment.GetEnvironmentVariable("LANVARIX_MICROPHONE") == "denied"
                ? Task.FromException(new UnauthorizedAccessException("Access to the microphone is denied."))
                : Task.CompletedTask;

        public Task StartRecordToStorageFileAsync(MediaEncodingProfile profile, StorageFile file)
        {
            _file = file;
            _started = DateTime.UtcNow;
            return Task.CompletedTask;
        }

        public async Task StopRecordAsync()
        {
            var dataLength = (int)((DateTime.UtcNow - _started).TotalSeconds * SampleRate) * 2;
            await using var writer = new BinaryWriter(File.Create(_file!.Path));
            writer.Write("RIFF"u8);
            writer.Write(36 + dataLength);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // mono
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(dataLength);
            writer.Write(new byte[dataLength]);
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.MediaProperties
{
    public enum AudioEncodingQuality { Medium }

    public sealed class MediaEncodingProfile
    {
        public static MediaEncodingProfile CreateWav(AudioEncodingQuality quality) => new();
    }
}
