/*
 * Hosts the chat view model and gives it what only the window can supply. After the XAML is built,
 * the window reads its native handle, passes it to the notification helper, and later passes it to
 * the image picker. Small static helpers turn message fields into XAML values: alignment by
 * direction, dimmed opacity for thinking replies, visibility for optional strings, and a bitmap
 * from base64 image data. Click handlers play a message's base64 WAV audio through one replaceable
 * player, start image picking, and toggle recording.
 */
using System.IO;
using lanvarix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using WinRT.Interop;

namespace lanvarix
{
    public sealed partial class MainWindow : Window
    {
        // Created here, on the UI thread, whose DispatcherQueue the view model takes.
        public MainViewModel ViewModel { get; } = new MainViewModel();

        private readonly nint _hwnd;
        private MediaPlayer? _player;

        public MainWindow()
        {
            InitializeComponent();
            // The handle can only be read once the window exists; AttachImage_Click later passes
            // it to PickImageAsync.
            _hwnd = WindowNative.GetWindowHandle(this);
            WindowNotificationHelper.WindowHandle = _hwnd;
        }

        public static HorizontalAlignment Side(bool isOutgoing) => isOutgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        /// <summary>
        /// A thinking reply is drawn at 60% opacity so it reads as provisional next to final
        /// replies.
        /// </summary>
        public static double ThinkingOpacity(bool isThinking) => isThinking ? 0.6 : 1.0;

        /// <summary>
        /// Null and empty both collapse, so a message without an image or audio takes no space for
        /// it.
        /// </summary>
        public static Visibility Shown(string? value) => string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;

        public static BitmapImage? ToImage(string? base64)
        {
            // Any string that is not empty must be valid base64, or Convert.FromBase64String
            // throws a FormatException.
            if (string.IsNullOrEmpty(base64)) return null;
            var image = new BitmapImage();
            image.SetSource(new MemoryStream(Convert.FromBase64String(base64)).AsRandomAccessStream());
            return image;
        }

        private void PlayAudio_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the message's audio as a base64 string; any other Tag
            // makes the cast or the decoding throw.
            var bytes = Convert.FromBase64String((string)((Button)sender).Tag);
            // Disposing the previous player stops any sound still playing, so at most one clip
            // plays at a time.
            _player?.Dispose();
            // The volume is copied when the button is clicked, so a later volume change does not
            // affect a clip already playing.
            _player = new MediaPlayer
            {
                Volume = ViewModel.Volume,
                Source = MediaSource.CreateFromStream(new MemoryStream(bytes).AsRandomAccessStream(), "audio/wav")
            };
            _player.Play();
        }

        private async void AttachImage_Click(object sender, RoutedEventArgs e) => await ViewModel.PickImageAsync(_hwnd);

        private async void Record_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsRecording) await ViewModel.StopRecordingAsync();
            else await ViewModel.StartRecordingAsync();
            // The toggle is set from the view model after the await, so when recording fails to
            // start, for example with a denied microphone, the button unchecks instead of staying
            // pressed.
            RecordButton.IsChecked = ViewModel.IsRecording;
        }
    }
}
