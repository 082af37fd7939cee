/*
 * Holds one chat entry as shown and saved: text, sender, direction, time, optional base64 image
 * and audio, and a thinking flag.
 */
namespace lanvarix.Models
{
    public class ChatMessage
    {
        public string Text { get; set; } = string.Empty;
        public string Sender { get; set; } = string.Empty;
        public bool IsOutgoing { get; set; }
        public DateTime Timestamp { get; set; }
        public string? ImageBase64 { get; set; }
        public string? AudioBase64 { get; set; }
        public bool IsThinking { get; set; }
    }
}
