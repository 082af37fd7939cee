/*
 * Keeps the app's settings and chat history as JSON files in the app's local folder, and each save
 * rewrites the whole file. The load methods never throw. A missing file, unreadable text or a null
 * result gives defaults: a new config with a fresh ten-digit chat id, or an empty history list.
 * The save methods have no catch, so their failures reach the caller.
 */
using Windows.Storage;
using System.Text.Json;
using lanvarix.Models;

namespace lanvarix.Services
{
    public class StorageService
    {
        private static readonly string ConfigFileName = "config.json";
        private static readonly string HistoryFileName = "history.json";

        /// <summary>
        /// Defaults used whenever no stored config is read, so fields absent from the stored JSON
        /// keep these values.
        /// </summary>
        public class AppConfig
        {
            public string ChatId { get; set; } = string.Empty;
            public string ApiKey { get; set; } = string.Empty;
            public string TargetUrl { get; set; } = "ws://localhost:5000/api/v1/chat";
            public double Volume { get; set; } = 1.0;
        }

        public async Task<AppConfig> LoadConfigAsync()
        {
            try
            {
                var item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(ConfigFileName);
                // Both a null result and a folder with this name fall into this branch.
                if (item is not StorageFile file)
                {
                    // Create default config if missing
                    var newConfig = new AppConfig { ChatId = GenerateChatId() };
                    // Only this branch stores the default config.
                    await SaveConfigAsync(newConfig);
                    return newConfig;
                }

                string text = await FileIO.ReadTextAsync(file);
                var config = JsonSerializer.Deserialize<AppConfig>(text);
                
                // A file whose JSON is the literal null lands here; this new id is not saved, so
                // the next load makes another.
                if (config == null) 
                {
                   config = new AppConfig { ChatId = GenerateChatId() };
                }
                
                return config;
            }
            catch
            {
                // A failed read, parse or save of the new default comes here, with a new unsaved
                // id.
                return new AppConfig { ChatId = GenerateChatId() };
            }
        }

        public async Task SaveConfigAsync(AppConfig config)
        {
            // ReplaceExisting overwrites the previous settings completely.
            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(ConfigFileName, CreationCollisionOption.ReplaceExisting);
            string json = JsonSerializer.Serialize(config);
            await FileIO.WriteTextAsync(file, json);
        }

        public async Task<List<ChatMessage>> LoadHistoryAsync()
        {
            try
            {
                var item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(HistoryFileName);
                if (item is not StorageFile file)
                {
                    return new List<ChatMessage>();
                }

                string text = await FileIO.ReadTextAsync(file);
                return JsonSerializer.Deserialize<List<ChatMessage>>(text) ?? new List<ChatMessage>();
            }
            catch
            {
                return new List<ChatMessage>();
            }
        }

        public async Task SaveHistoryAsync(IEnumerable<ChatMessage> history)
        {
            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(HistoryFileName, CreationCollisionOption.ReplaceExisting);
            string json = JsonSerializer.Serialize(history);
            await FileIO.WriteTextAsync(file, json);
        }

        private string GenerateChatId()
        {
            var random = new Random();
            string id = "";
            // Ten random digits from 0 to 9; leading zeros stay because the id is a string.
            for (int i = 0; i < 10; i++)
            {
                id += random.Next(0, 10).ToString();
            }
            return id;
        }
    }
}
