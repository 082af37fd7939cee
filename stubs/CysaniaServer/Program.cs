// Stand-in for the Cysania chat server, which can't be had here: a WebSocket at
// /api/v1/chat/{chatId} (http://localhost:5000 unless --urls says otherwise) that accepts only the
// key named by the CYSANIA_API_KEY setting and answers each message with a progress status, a
// thinking reply, a reply built from what came in, and a status that ends the progress.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class CysaniaServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var key = app.Configuration["CYSANIA_API_KEY"];
        app.UseWebSockets();
        app.Map("/api/v1/chat/{chatId}", async (HttpContext context, string chatId) =>
        {
            if (key is null || context.Request.Headers["X-Cysania-Key"] != key)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await ChatAsync(socket, chatId);
        });
        return app;
    }

    private static async Task ChatAsync(WebSocket socket, string chatId)
    {
        var buffer = new byte[1 << 16];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Bye", CancellationToken.None);
                return;
            }

            var request = JsonNode.Parse(message.ToArray())!;
            var text = (string?)request["text"] ?? "";
            string? image = (string?)request["image_b64"], audio = (string?)request["audio_b64"];
            await SendAsync(socket, new { chat_id = chatId, status = "⏳ Cysania réfléchit...", spinner = true });
            await SendAsync(socket, new { chat_id = chatId, text = $"Reçu : {text.Length} caractères{(image != null ? ", une image" : "")}{(audio != null ? ", un audio" : "")}.", thinking = true });
            if (text.StartsWith("/link "))
            {
                var linked = text["/link ".Length..].Trim();
                await SendAsync(socket, new { chat_id = chatId, text = $"Profil lié : {linked}", link_confirmed = linked });
            }
            else
            {
                await SendAsync(socket, new { chat_id = chatId, text = $"Vous avez dit : {text}", image_b64 = image, audio_b64 = audio });
            }
            await SendAsync(socket, new { chat_id = chatId, status = "", spinner = false });
        }
    }

    private static Task SendAsync(WebSocket socket, object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
}
