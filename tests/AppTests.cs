/*
 * Integration tests drive MainViewModel end to end: config and history files, sending, picking
 * images, recording, receiving, settings and clearing. InitializeAsync points the app folders at a
 * fresh temp directory and clears the picker and microphone settings. StartAsync then starts a
 * chat server on a free loopback port, writes config and history, builds the view model on the
 * dispatcher thread, and waits for its first connection attempt. OnUi, OnUiAsync and Until run
 * every action and every read on that thread, and Until polls because replies and file writes
 * arrive asynchronously.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using lanvarix.Services;
using lanvarix.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Xunit;

namespace lanvarix.Tests;

// The view model runs on a dispatcher thread, as MainWindow creates it on the UI thread, against the
// stand-in chat server on a loopback port and app folders of the test's own.
public sealed class AppTests : IAsyncLifetime
{
    private const string Key = "test-key";
    private const string ChatId = "0123456789";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and dispatcher
    /// thread.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lanvarix-").FullName;
    private readonly DispatcherQueue _ui = DispatcherQueueController.CreateOnDedicatedThread().DispatcherQueue;
    private WebApplication? _server;
    private MainViewModel _vm = null!;

    public Task InitializeAsync()
    {
        // Environment variables are process-wide, and the stubs read them when called, so each
        // test resets them so that settings from an earlier test do not leak into it.
        Environment.SetEnvironmentVariable("LANVARIX_APPDATA", _dir);
        Environment.SetEnvironmentVariable("LANVARIX_PICKED_FILE", null);
        Environment.SetEnvironmentVariable("LANVARIX_MICROPHONE", null);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Tests that never call StartAsync, such as the config loading test, have no server to
        // stop.
        if (_server == null) return;
        // An already cancelled token makes the host stop without waiting for open WebSocket
        // connections to close gracefully.
        await _server.StopAsync(new CancellationToken(true));
        await _server.DisposeAsync();
    }

    private string LocalFile(string name) => Path.Combine(_dir, "LocalState", name);

    private async Task StartAsync(string key = Key, string history = "[]", WebApplication? server = null)
    {
        // Port 0 lets the system pick a free port. The server always expects the test key, while
        // the config written below may hold another key, which is how the wrong-key test is
        // refused.
        _server = server ?? CysaniaServer.Create(["--urls", "http://127.0.0.1:0", $"--CYSANIA_API_KEY={Key}"]);
        await _server.StartAsync();
        var url = _server.Urls.First().Replace("http", "ws") + "/api/v1/chat";
        // The folder must exist before the files are written; the storage stub creates it only
        // when the app asks for its local folder.
        Directory.CreateDirectory(Path.Combine(_dir, "LocalState"));
        File.WriteAllText(LocalFile("config.json"), JsonSerializer.Serialize(new StorageService.AppConfig { ChatId = ChatId, ApiKey = key, TargetUrl = url }));
        File.WriteAllText(LocalFile("history.json"), history);
        // Created on the dispatcher thread so the view model takes that thread's queue, as it
        // takes the UI thread's in MainWindow.
        await OnUi(() => _vm = new MainViewModel());
        // The substring matches log lines about the connection's outcome but not "Connecting to
        // WebSocket", so this returns once the first attempt has ended; the wrong-key test reads
        // the error state right afterwards.
        await Until(() => _vm.AppLogs.Any(l => l.Contains("WebSocket conn")));
    }

    /// <summary>
    /// The action runs on the dispatcher thread. Its result or exception completes the returned
    /// task, so failures surface in the awaiting test.
    /// </summary>
    private Task<T> OnUi<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>();
        _ui.TryEnqueue(() =>
        {
            try { done.SetResult(action()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>
    /// The inner await yields the task the action started on the dispatcher thread; the outer await
    /// waits for that work to finish.
    /// </summary>
    private async Task OnUiAsync(Func<Task> action) => await await OnUi(action);

    /// <summary>
    /// Types the text and runs the send command, as a user pressing send would; the returned task
    /// ends when the command's task does.
    /// </summary>
    private Task SendAsync(string text) => OnUiAsync(() =>
    {
        _vm.InputText = text;
        return _vm.SendMessageCommand.ExecuteAsync(null);
    });

    private async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times, 25 ms apart, so about five seconds plus dispatcher time, before
        // failing with every log line.
        for (var i = 0; i < 200; i++)
        {
            if (await OnUi(condition)) return;
            await Task.Delay(25);
        }
        Assert.Fail("Timed out. Logs:\n" + string.Join("\n", await OnUi(() => _vm.AppLogs.ToList())));
    }

    [Fact]
    public async Task Start_LoadsConfigAndHistoryAndConnects()
    {
        // Put into the resources before the view model exists, so the connected brush can be
        // checked against this exact color.
        var success = new Windows.UI.Color { A = 255, G = 128 };
        Application.Current.Resources["SystemFillColorSuccess"] = success;

        await StartAsync(history: """[{"Text":"bonjour","Sender":"Me","IsOutgoing":true}]""");

        Assert.Equal(ChatId, _vm.ChatId);
        Assert.Equal("bonjour", Assert.Single(await OnUi(() => _vm.Messages.ToList())).Text);
        await Until(() => _vm.ConnectionLabel == "Connecté");
        Assert.Equal(success, ((SolidColorBrush)_vm.ConnectionBrush).Color);
        // The tag background is a translucent brush at 15% opacity.
        Assert.Equal(0.15, _vm.ConnectionTagBrush.Opacity);
    }

    [Fact]
    public async Task LoadConfig_FirstRunSavesNewId_UnreadableGivesNewIdUnsaved()
    {
        // Used directly without StartAsync, so no config file exists: the first load creates and
        // saves a ten-digit id, and the second load reads the same id back.
        var storage = new StorageService();
        var first = await storage.LoadConfigAsync();
        Assert.Matches("^[0-9]{10}$", first.ChatId);
        Assert.Equal(first.ChatId, (await storage.LoadConfigAsync()).ChatId);

        // An unreadable file yields a new id but is not overwritten, as the last assertion checks.
        File.WriteAllText(LocalFile("config.json"), "{broken");
        var unreadable = await storage.LoadConfigAsync();
        Assert.Matches("^[0-9]{10}$", unreadable.ChatId);
        Assert.NotEqual(first.ChatId, unreadable.ChatId);
        Assert.Equal("{broken", File.ReadAllText(LocalFile("config.json")));
    }

    [Fact]
    public async Task Send_AddsToChatAndHistoryAndGoesOut()
    {
        await StartAsync();
        await SendAsync("hello");

        var sent = Assert.Single(await OnUi(() => _vm.Messages.Where(m => m.IsOutgoing).ToList()));
        Assert.Equal(("hello", "Me", true), (sent.Text, sent.Sender, sent.IsOutgoing));
        Assert.Equal("", _vm.InputText);
        // The history is written asynchronously, so the test polls the file rather than reading it
        // once.
        await Until(() => File.ReadAllText(LocalFile("history.json")).Contains("\"Text\":\"hello\""));
        await Until(() => _vm.Messages.Any(m => m.Text == "Vous avez dit : hello"));
        Assert.Contains(_vm.AppLogs, l => l.EndsWith("Message sent via WebSocket."));
    }

    [Fact]
    public async Task Send_NothingWhenEmpty_SystemMessageWhenServerGone()
    {
        await StartAsync();
        // Text of only spaces, with nothing attached, adds no message.
        await SendAsync("  ");
        Assert.Empty(await OnUi(() => _vm.Messages.ToList()));

        // With the server gone, the next send cannot connect; the outgoing message is still
        // written to history.
        await _server!.StopAsync(new CancellationToken(true));
        await SendAsync("perdu");
        await Until(() => _vm.Messages.Any(m => m.Sender == "System" && m.Text == "Failed to connect to WebSocket."));
        Assert.Contains("perdu", File.ReadAllText(LocalFile("history.json")));
    }

    [Fact]
    public async Task Image_IsPickedShownAndSentWithNextMessage()
    {
        var image = Path.Combine(_dir, "photo.png");
        // The bytes 1, 2, 3 encode as the base64 "AQID", which the server echoes back in image_b64
        // on its reply.
        File.WriteAllBytes(image, [1, 2, 3]);
        Environment.SetEnvironmentVariable("LANVARIX_PICKED_FILE", image);
        await StartAsync();

        // The stub picker ignores the window handle, so 0 is enough here.
        await OnUiAsync(() => _vm.PickImageAsync(0));
        Assert.True(_vm.HasPendingImage);
        Assert.Equal("photo.png", _vm.PendingImageName);

        // An empty text still sends when an image is pending, and sending clears the pending
        // image.
        await SendAsync("");
        Assert.False(_vm.HasPendingImage);
        await Until(() => _vm.Messages.Any(m => !m.IsOutgoing && m.ImageBase64 == "AQID"));
    }

    [Fact]
    public async Task Recording_IsHeldWhileRecordingThenSent_DeniedMicrophoneSaysSo()
    {
        await StartAsync();
        await OnUiAsync(_vm.StartRecordingAsync);
        Assert.True(_vm.IsRecording);
        // A message sent while recording is not added to the chat.
        await SendAsync("pendant");
        Assert.Empty(await OnUi(() => _vm.Messages.ToList()));

        await OnUiAsync(_vm.StopRecordingAsync);
        Assert.False(_vm.IsRecording);
        var audio = _vm.PendingAudioBase64;
        Assert.StartsWith("UklGR", audio); // "RIFF": the recorded WAV file
        await SendAsync("");
        // The server echoes the audio it received, so the incoming reply must carry the same
        // base64.
        await Until(() => _vm.Messages.Any(m => !m.IsOutgoing && m.AudioBase64 == audio));

        // The stub checks this when capture is initialized, so setting it now affects only the
        // second start.
        Environment.SetEnvironmentVariable("LANVARIX_MICROPHONE", "denied");
        await OnUiAsync(_vm.StartRecordingAsync);
        Assert.False(_vm.IsRecording);
        await Until(() => _vm.Messages.Any(m => m.Sender == "System" && m.Text.StartsWith("Microphone access denied")));
    }

    [Fact]
    public async Task Receive_StatusThinkingAndReplyAreShownAndSaved()
    {
        await StartAsync();
        await SendAsync("salut");

        // The server sends a status, a thinking reply, a final reply and a closing status, so
        // after "salut" the chat holds three messages: the outgoing one at index 0, the thinking
        // reply at 1 and "Vous avez dit : salut" at 2. The status is hidden once the closing
        // status arrives.
        await Until(() => _vm.Messages.Count == 3 && !_vm.IsStatusVisible);
        var messages = await OnUi(() => _vm.Messages.ToList());
        Assert.True(messages[1].IsThinking);
        Assert.Equal(("Cysania", "Vous avez dit : salut", false), (messages[2].Sender, messages[2].Text, messages[2].IsThinking));
        Assert.False(_vm.StatusSpinner);
        Assert.Contains(_vm.AppLogs, l => l.Contains("Status updated: \"⏳"));
        await Until(() => File.ReadAllText(LocalFile("history.json")).Contains("Vous avez dit : salut"));
    }

    [Fact]
    public async Task Receive_LinkConfirmedSwitchesChatIdSavesAndReconnects()
    {
        await StartAsync();
        // The server answers "/link " with link_confirmed set to the rest of the text, here
        // "9876543210".
        await SendAsync("/link 9876543210");

        // SkipWhile makes the success log count only if it comes after the reconnection to the new
        // chat id, not from the first connection.
        await Until(() => _vm.ChatId == "9876543210" && _vm.ConnectionStatus == "connected"
            && _vm.AppLogs.SkipWhile(l => !l.Contains("/9876543210...")).Any(l => l.EndsWith("connected successfully.")));
        Assert.Contains("\"ChatId\":\"9876543210\"", File.ReadAllText(LocalFile("config.json")));
        await SendAsync("encore");
        await Until(() => _vm.Messages.Any(m => m.Text == "Vous avez dit : encore"));
    }

    [Fact]
    public async Task Receive_DropsOtherChat_LogsMalformedAndReadsOn_ShowsServerClose()
    {
        // A hand-written server with no key check sends a frame for another chat, a malformed
        // frame and a frame for this chat, then closes.
        var server = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        server.UseWebSockets();
        server.Run(async context =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            foreach (var frame in new[] { """{"chat_id":"1111111111","text":"pas pour moi"}""", "{oops", $$"""{"chat_id":"{{ChatId}}","text":"pour moi"}""" })
                await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", default);
        });
        await StartAsync(server: server);

        await Until(() => _vm.ConnectionStatus == "disconnected" && _vm.AppLogs.Any(l => l.Contains("closed by server: fin")));
        // Only the frame for this chat is shown; the malformed one is logged and reading goes on
        // to the next frame.
        Assert.Equal("pour moi", Assert.Single(await OnUi(() => _vm.Messages.ToList())).Text);
        Assert.Contains(_vm.AppLogs, l => l.Contains("ChatId mismatched"));
        Assert.Contains(_vm.AppLogs, l => l.Contains("Failed to parse WebSocket message"));
    }

    [Fact]
    public async Task Settings_WrongKeyIsRefused_SaveWritesConfigAndReconnects()
    {
        // The server refuses the wrong key with 401, so the handshake fails and the status is
        // already "error" when StartAsync returns.
        await StartAsync(key: "wrong");
        Assert.Equal("error", _vm.ConnectionStatus);

        await OnUiAsync(() =>
        {
            _vm.ApiKey = Key;
            // The task from SaveSettings is returned, so OnUiAsync waits for the save and the
            // reconnection it starts.
            return _vm.SaveSettings();
        });
        await Until(() => _vm.ConnectionStatus == "connected");
        Assert.Contains($"\"ApiKey\":\"{Key}\"", File.ReadAllText(LocalFile("config.json")));
    }

    [Fact]
    public async Task Volume_IsSavedWithoutReconnecting()
    {
        await StartAsync();
        await OnUiAsync(() =>
        {
            _vm.Volume = 0.25;
            return _vm.SaveVolumeAsync();
        });

        Assert.Equal(0.25, JsonSerializer.Deserialize<StorageService.AppConfig>(File.ReadAllText(LocalFile("config.json")))!.Volume);
        // Only one connection log line means saving the volume did not reconnect.
        Assert.Equal(1, await OnUi(() => _vm.AppLogs.Count(l => l.Contains("Connecting to WebSocket"))));
    }

    [Fact]
    public async Task ClearHistory_EmptiesChatAndHistoryFile()
    {
        // A history entry may hold only Text; its other fields take their defaults when loaded.
        await StartAsync(history: """[{"Text":"vieux"}]""");
        await OnUiAsync(_vm.ClearHistoryAsync);

        Assert.Empty(await OnUi(() => _vm.Messages.ToList()));
        // Clearing rewrites the file as an empty JSON array rather than deleting it.
        Assert.Equal("[]", File.ReadAllText(LocalFile("history.json")));
    }
}
