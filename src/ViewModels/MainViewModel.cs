/*
 * Runs a chat window that talks to a server over a WebSocket. It loads saved settings and history,
 * opens one socket per chat id, sends text with optional base64 image and audio attachments, and
 * turns each incoming JSON frame into either a status update or a chat message. Settings and
 * history are saved through a single StorageService instance. The current connection is the
 * _webSocket and _cts pair, which ConnectWebSocketAsync replaces and the receive loop reads.
 * Startup runs in a fixed order: config, then history, then connect. Most changes to bound
 * properties and collections go through the dispatcher queue captured at construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using lanvarix.Models;
using lanvarix.Services;

namespace lanvarix.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Replaced on every connect rather than reused, because a ClientWebSocket that has already
        /// connected cannot connect again.
        /// </summary>
        private ClientWebSocket _webSocket = new ClientWebSocket();
        private readonly StorageService _storageService = new StorageService();
        /// <summary>
        /// Belongs to the current socket. Cancelling it when the connection is replaced ends the
        /// receive loop that was started with its token.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Captured from the constructing thread, so the view model has to be created on the UI
        /// thread for the queued updates to run there.
        /// </summary>
        private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue;

        [ObservableProperty]
        private string _inputText = string.Empty;

        [ObservableProperty]
        private string _targetUrl = string.Empty;

        [ObservableProperty]
        private string _apiKey = string.Empty;

        [ObservableProperty]
        private string _chatId = string.Empty;

        /// <summary>
        /// Changing StatusText also raises IsStatusVisible, so setting it to an empty string hides
        /// the status display.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsStatusVisible))]
        private string _statusText = string.Empty;

        public bool IsStatusVisible => !string.IsNullOrEmpty(StatusText);

        [ObservableProperty]
        private bool _statusSpinner = false;

        /// <summary>
        /// Any value other than the three listed ones falls through to the default label and the
        /// neutral colour below.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ConnectionLabel), nameof(ConnectionBrush), nameof(ConnectionTagBrush))]
        private string _connectionStatus = "disconnected"; // "disconnected", "connecting", "connected", "error"

        public string ConnectionLabel => ConnectionStatus switch
        {
            "connecting" => "Connexion...",
            "connected"  => "Connecté",
            "error"      => "Erreur",
            _            => "Non connecté"
        };

        /// <summary>
        /// Read from the application resources on every access and cast to Color, so the theme
        /// entries must hold colour values.
        /// </summary>
        private Windows.UI.Color ConnectionColor => ConnectionStatus switch
        {
            "connecting" => (Windows.UI.Color)Application.Current.Resources["SystemFillColorCaution"],
            "connected"  => (Windows.UI.Color)Application.Current.Resources["SystemFillColorSuccess"],
            "error"      => (Windows.UI.Color)Application.Current.Resources["SystemFillColorCritical"],
            _            => (Windows.UI.Color)Application.Current.Resources["SystemFillColorNeutral"]
        };

        /// <summary>
        /// A new brush is built on each read; a ConnectionStatus change re-raises this property so
        /// the binding picks up the new colour.
        /// </summary>
        public Microsoft.UI.Xaml.Media.Brush ConnectionBrush => new Microsoft.UI.Xaml.Media.SolidColorBrush(ConnectionColor);

        /// <summary>
        /// Uses the same colour as ConnectionBrush at 15% opacity, as a faint background tint.
        /// </summary>
        public Microsoft.UI.Xaml.Media.Brush ConnectionTagBrush => new Microsoft.UI.Xaml.Media.SolidColorBrush(ConnectionColor) { Opacity = 0.15 };

        private void SetConnectionStatus(string status)
        {
            // Queued onto the UI thread because this is called from async continuations and from
            // the receive loop.
            _dispatcherQueue.TryEnqueue(() => ConnectionStatus = status);
        }

        private void SetDisconnectedStatus()
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                // Rewrites the status only while one is showing, so a hidden status area stays
                // hidden after a disconnect; the spinner also stops.
                if (IsStatusVisible)
                {
                    StatusText = "❌ Déconnecté.";
                    StatusSpinner = false;
                }
            });
        }

        /// <summary>
        /// Holds the whole image file as base64 until it is sent or cleared.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPendingImage))]
        private string? _pendingImageBase64;

        [ObservableProperty]
        private string? _pendingImageName;

        public bool HasPendingImage => !string.IsNullOrEmpty(PendingImageBase64);

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPendingAudio))]
        private string? _pendingAudioBase64;

        [ObservableProperty]
        private bool _isRecording;

        /// <summary>
        /// Saved with the rest of the config; defaults to 1.0 until a saved value is loaded.
        /// </summary>
        [ObservableProperty]
        private double _volume = 1.0;

        [ObservableProperty]
        private string? _pendingAudioDuration;

        public bool HasPendingAudio => !string.IsNullOrEmpty(PendingAudioBase64);

        /// <summary>
        /// The capture session and its temporary file exist only between StartRecordingAsync and
        /// StopRecordingAsync.
        /// </summary>
        private MediaCapture? _mediaCapture;
        private StorageFile? _recordingFile;

        public ObservableCollection<ChatMessage> Messages { get; } = new ObservableCollection<ChatMessage>();
        public ObservableCollection<string> AppLogs { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Deserialized from each complete incoming frame. A non-null Status marks a status update;
        /// otherwise the frame is a chat reply. Members missing from the JSON stay null.
        /// </summary>
        private record WebSocketResponse(
            [property: JsonPropertyName("chat_id")] string ChatId,
            [property: JsonPropertyName("text")] string Text,
            [property: JsonPropertyName("image_b64")] string? ImageBase64,
            [property: JsonPropertyName("audio_b64")] string? AudioBase64,
            [property: JsonPropertyName("link_confirmed")] string? LinkConfirmed,
            [property: JsonPropertyName("stats")] object? Stats,
            [property: JsonPropertyName("status")] string? Status = null,
            [property: JsonPropertyName("spinner")] bool? Spinner = null,
            [property: JsonPropertyName("thinking")] bool? Thinking = null
        );

        public MainViewModel()
        {
            _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            // Starts without being awaited, so properties and history fill in after the
            // constructor has returned.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // 1. Load config
            var config = await _storageService.LoadConfigAsync();
            // A null config means nothing was saved yet, so defaults are used and written out
            // straight away.
            if (config != null)
            {
                ApiKey = config.ApiKey;
                TargetUrl = config.TargetUrl;
                ChatId = config.ChatId;
                Volume = config.Volume;
                LogMessage($"Config loaded. Target URL: {TargetUrl}");
            }
            else
            {
                ApiKey = "votre-cle-api";
                TargetUrl = "ws://localhost:5000/api/v1/chat";
                // A fresh random id, which becomes the last path segment of the socket URL.
                ChatId = Guid.NewGuid().ToString();
                LogMessage($"New config created. ChatId: {ChatId}");
                // SaveVolumeAsync saves the whole config without connecting; step 3 connects.
                await SaveVolumeAsync();
            }

            // 2. Load chat history
            var history = await _storageService.LoadHistoryAsync();
            // Adds into the existing collection instead of replacing it, so views already bound to
            // Messages see each entry.
            foreach (var msg in history)
            {
                Messages.Add(msg);
            }
            LogMessage($"History loaded with {Messages.Count} messages.");

            // 3. Connect WebSocket
            _ = ConnectWebSocketAsync();
        }

        [RelayCommand]
        private async Task SendMessage()
        {
            // Nothing is sent when the text is blank and nothing is attached; whitespace-only text
            // with an image still goes out.
            if (string.IsNullOrWhiteSpace(InputText) && !HasPendingImage && !HasPendingAudio) return;
            // Refuses to send while a capture is running, so an unfinished recording is not left
            // behind.
            if (_isRecording) return;

            // Add to local messages
            var userMsg = new ChatMessage
            {
                Text = InputText,
                Sender = "Me",
                IsOutgoing = true,
                Timestamp = DateTime.Now,
                ImageBase64 = PendingImageBase64,
                AudioBase64 = PendingAudioBase64
            };
            
            Messages.Add(userMsg);
            // The message is added and saved before any network attempt, so it stays in history
            // even if sending fails.
            await _storageService.SaveHistoryAsync(Messages);

            // Send via WebSocket
            var textToSend = InputText;
            // Values are copied first because the clears below null the pending properties.
            var imageToSend = PendingImageBase64;
            var audioToSend = PendingAudioBase64;

            InputText = string.Empty;
            ClearPendingImage();
            ClearPendingAudio();

            try
            {
                // Makes a single reconnect attempt. ConnectWebSocketAsync catches its own errors,
                // so the state check that follows decides whether sending goes ahead.
                if (_webSocket.State != WebSocketState.Open)
                {
                    LogMessage("WebSocket is not connected. Attempting to reconnect...");
                    await ConnectWebSocketAsync();
                }

                if (_webSocket.State == WebSocketState.Open)
                {
                    // Missing attachments are written as JSON nulls for image_b64 and audio_b64.
                    var payload = JsonSerializer.Serialize(new { text = textToSend, image_b64 = imageToSend, audio_b64 = audioToSend });
                    var bytes = Encoding.UTF8.GetBytes(payload);
                    // Sent as a single text frame with the end-of-message flag set.
                    await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                    LogMessage($"Message sent via WebSocket.{(imageToSend != null ? " (with image)" : "")}{(audioToSend != null ? " (with audio)" : "")}");
                    // Shows the sent state with the spinner on; later status frames from the
                    // server replace this text.
                    _dispatcherQueue.TryEnqueue(() =>
                    {
                        StatusText = "📨 Message envoyé.";
                        StatusSpinner = true;
                    });
                }
                else
                {
                    // The system message appears in the chat, and the disconnect status is set
                    // only if a status is already visible.
                    AddSystemMessage("Failed to connect to WebSocket.");
                    SetDisconnectedStatus();
                }
            }
            catch (Exception ex)
            {
                AddSystemMessage("Connection error: " + ex.Message);
                LogMessage($"Exception in SendMessage: {ex.Message}");
                SetDisconnectedStatus();
            }
        }

        public async Task PickImageAsync(nint windowHandle)
        {
            var picker = new FileOpenPicker();
            // The picker has to be tied to the owning window handle before it can be shown from a
            // desktop app.
            InitializeWithWindow.Initialize(picker, windowHandle);
            picker.ViewMode = PickerViewMode.Thumbnail;
            picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");

            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                // The whole file is read into memory. The logged size uses integer division, so
                // 1500 bytes shows as 1 KB.
                var buffer = await FileIO.ReadBufferAsync(file);
                var bytes = new byte[buffer.Length];
                using var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer);
                reader.ReadBytes(bytes);
                PendingImageBase64 = Convert.ToBase64String(bytes);
                PendingImageName = file.Name;
                LogMessage($"Image attached: {file.Name} ({bytes.Length / 1024} KB)");
            }
        }

        public void ClearPendingImage()
        {
            PendingImageBase64 = null;
            PendingImageName = null;
        }

        public async Task StartRecordingAsync()
        {
            // Ignores a second start while a capture is already running.
            if (_isRecording) return;

            try
            {
                _mediaCapture = new MediaCapture();
                await _mediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Audio
                });

                // Uses a fixed name with ReplaceExisting, so each recording overwrites the
                // previous temporary file.
                _recordingFile = await ApplicationData.Current.TemporaryFolder
                    .CreateFileAsync("cysania_recording.wav", CreationCollisionOption.ReplaceExisting);

                var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Medium);
                await _mediaCapture.StartRecordToStorageFileAsync(profile, _recordingFile);

                // Set only after capture has actually started, so any failure above leaves
                // IsRecording false.
                IsRecording = true;
                LogMessage("Audio recording started.");
            }
            catch (UnauthorizedAccessException)
            {
                AddSystemMessage("Microphone access denied. Enable it in Windows Settings > Privacy > Microphone.");
                LogMessage("Recording failed: microphone access denied.");
                // Disposes the capture object if it was created before the failure and clears it
                // so a later start begins fresh.
                _mediaCapture?.Dispose();
                _mediaCapture = null;
            }
            catch (Exception ex)
            {
                AddSystemMessage("Recording failed: " + ex.Message);
                LogMessage($"Failed to start recording: {ex}");
                _mediaCapture?.Dispose();
                _mediaCapture = null;
            }
        }

        public async Task StopRecordingAsync()
        {
            // Does nothing unless a capture is running and its session still exists.
            if (!_isRecording || _mediaCapture == null) return;

            try
            {
                await _mediaCapture.StopRecordAsync();
                // Cleared right after stopping, before the file is read, so SendMessage stops
                // refusing once the audio is attached.
                IsRecording = false;

                if (_recordingFile != null)
                {
                    var buffer = await FileIO.ReadBufferAsync(_recordingFile);
                    var bytes = new byte[buffer.Length];
                    using var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer);
                    reader.ReadBytes(bytes);
                    // The finished WAV file becomes the pending audio and is sent as base64 with
                    // the next message.
                    PendingAudioBase64 = Convert.ToBase64String(bytes);
                    LogMessage($"Recording saved: {bytes.Length / 1024} KB");
                }

                // The session is released after each recording; the next start creates a new one.
                _mediaCapture.Dispose();
                _mediaCapture = null;
            }
            catch (Exception ex)
            {
                // On failure no audio is attached, and the flag and session are reset so a new
                // recording can start.
                LogMessage($"Failed to stop recording: {ex.Message}");
                IsRecording = false;
                _mediaCapture?.Dispose();
                _mediaCapture = null;
            }
        }

        public void ClearPendingAudio()
        {
            PendingAudioBase64 = null;
            PendingAudioDuration = null;
        }

        public async Task ClearHistoryAsync()
        {
            Messages.Clear();
            // Saving the now empty collection is what clears the stored history.
            await _storageService.SaveHistoryAsync(Messages);
            LogMessage("Chat history cleared.");
        }

        public void LogMessage(string message)
        {
            // Can be called from any thread. The timestamp is taken when the queued action runs on
            // the UI thread, not when this is called.
            _dispatcherQueue.TryEnqueue(() =>
            {
                AppLogs.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
            });
        }

        private void AddSystemMessage(string text)
        {
            // Not saved here; these entries are written to disk only when a later history save
            // writes the whole collection.
            _dispatcherQueue.TryEnqueue(() =>
            {
                Messages.Add(new ChatMessage
                {
                    Text = text,
                    Sender = "System",
                    IsOutgoing = false,
                    Timestamp = DateTime.Now
                });
            });
        }

        /// <summary>
        /// Builds the config from the current properties, saves it, then reconnects without
        /// waiting, so a new URL, key or chat id takes effect.
        /// </summary>
        public async Task SaveSettings()
        {
            var config = new StorageService.AppConfig
            {
                ChatId = ChatId,
                ApiKey = ApiKey,
                TargetUrl = TargetUrl,
                Volume = Volume
            };
            await _storageService.SaveConfigAsync(config);

            // Reconnect websocket with new settings
            _ = ConnectWebSocketAsync();
        }

        /// <summary>
        /// Saves the same full config as SaveSettings but leaves the connection alone; startup uses
        /// it so that only the later step connects.
        /// </summary>
        public async Task SaveVolumeAsync()
        {
            var config = new StorageService.AppConfig
            {
                ChatId = ChatId,
                ApiKey = ApiKey,
                TargetUrl = TargetUrl,
                Volume = Volume
            };
            await _storageService.SaveConfigAsync(config);
        }

        private async Task ConnectWebSocketAsync()
        {
            try
            {
                // An empty URL just marks the connection as not connected and makes no attempt.
                if (string.IsNullOrWhiteSpace(TargetUrl))
                {
                    SetConnectionStatus("disconnected");
                    return;
                }

                // Cancels the old receive loop and disposes the open or opening socket before a
                // new one replaces it.
                if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.Connecting)
                {
                    _cts.Cancel();
                    _webSocket.Dispose();
                    SetDisconnectedStatus();
                }

                SetConnectionStatus("connecting");
                // A new token source and socket are created for every connection.
                _cts = new CancellationTokenSource();
                _webSocket = new ClientWebSocket();

                // URI: ws://host:port/api/v1/chat/<chat_id>
                var uriString = $"{TargetUrl.TrimEnd('/')}/{ChatId}";
                LogMessage($"Connecting to WebSocket: {uriString}...");

                // Add X-Cysania-Key header inside the WebSocket open request
                _webSocket.Options.SetRequestHeader("X-Cysania-Key", ApiKey);
                
                // The key header is set before this call because request headers are only sent in
                // the opening handshake.
                await _webSocket.ConnectAsync(new Uri(uriString), _cts.Token);
                LogMessage("WebSocket connected successfully.");
                // The receive loop starts after this without being awaited, using this
                // connection's token so a later reconnect can stop it.
                SetConnectionStatus("connected");

                // Start read loop
                _ = ReceiveLoopAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                LogMessage($"WebSocket connection failed: {ex.Message}");
                SetConnectionStatus("error");
                SetDisconnectedStatus();
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            // A 64 KB chunk buffer; longer messages arrive over several receives and are joined in
            // the memory stream.
            var buffer = new byte[65536];
            
            try
            {
                // Stops when the socket leaves the Open state or this connection's token is
                // cancelled.
                while (_webSocket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    using var ms = new System.IO.MemoryStream();
                    WebSocketReceiveResult? result;

                    do
                    {
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        // A close frame stops the joining so it can be handled after the inner
                        // loop.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                        ms.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result != null && result.MessageType == WebSocketMessageType.Close)
                    {
                        LogMessage($"WebSocket closed by server: {result.CloseStatusDescription}");
                        // Answers the server's close to finish the closing handshake, then marks
                        // the connection as down and leaves the loop.
                        await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Acknowledge Close", CancellationToken.None);
                        SetConnectionStatus("disconnected");
                        SetDisconnectedStatus();
                        return;
                    }

                    // GetBuffer can be longer than the data written, so decoding is limited to the
                    // stream's length.
                    var jsonMessage = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    // Only the first 100 characters go to the log, which keeps large base64
                    // payloads out.
                    LogMessage($"Received WebSocket message: {jsonMessage.Substring(0, Math.Min(jsonMessage.Length, 100))}...");

                    try
                    {
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        // Frames that fail to parse, or whose chat_id differs from the current
                        // ChatId, are only logged.
                        var response = JsonSerializer.Deserialize<WebSocketResponse>(jsonMessage, options);

                        // Verify chat_id matches
                        if (response != null && response.ChatId == ChatId)
                        {
                            // Check if this is a status update
                            if (response.Status != null)
                            {
                                var status = response.Status;
                                // Copied into locals before queuing; a status frame with no
                                // spinner field shows the spinner.
                                var spinner = response.Spinner ?? true;
                                _dispatcherQueue.TryEnqueue(() =>
                                {
                                    StatusText = status;
                                    StatusSpinner = spinner;
                                });
                                LogMessage($"Status updated: \"{status}\"");
                            }
                            else
                            {
                                // Normal AI response
                                var responseMessage = new ChatMessage
                                {
                                    Sender = "Cysania",
                                    Text = response.Text,
                                    ImageBase64 = response.ImageBase64,
                                    AudioBase64 = response.AudioBase64,
                                    IsThinking = response.Thinking ?? false,
                                    IsOutgoing = false,
                                    Timestamp = DateTime.Now
                                };

                                // The UI thread adds the message, calls the taskbar flash and beep
                                // helper, and saves the whole history without waiting.
                                _dispatcherQueue.TryEnqueue(() =>
                                {
                                    Messages.Add(responseMessage);
                                    WindowNotificationHelper.FlashTaskbarAndBeep();
                                    _ = _storageService.SaveHistoryAsync(Messages);
                                });
                                LogMessage("Message received from Cysania and added to UI.");

                                // Handle link_confirmed
                                if (!string.IsNullOrEmpty(response.LinkConfirmed))
                                {
                                    // When a link is confirmed, ChatId is replaced and
                                    // SaveSettings saves it and reconnects, so the socket reopens
                                    // under the new id and this loop ends.
                                    var newChatId = response.LinkConfirmed;
                                    _dispatcherQueue.TryEnqueue(() =>
                                    {
                                        ChatId = newChatId;
                                        LogMessage($"Profile linked. ChatId updated to {ChatId}.");
                                        _ = SaveSettings();
                                    });
                                }
                            }
                        }
                        else
                        {
                            LogMessage("Received callback but ChatId mismatched or null.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad frame is logged and skipped; the loop keeps reading the next one.
                        LogMessage($"Failed to parse WebSocket message: {ex.Message}");
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation from a reconnect ends the loop quietly; any other error marks the
                // connection as failed.
                LogMessage($"Error in receive loop: {ex.Message}");
                SetConnectionStatus("error");
                SetDisconnectedStatus();
            }
        }
    }
}
