/*
 * Sends anonymous usage events as JSON POSTs to the Google Analytics 4 Measurement Protocol
 * endpoint. Initialize has to run first: it reads or creates a random client ID kept in a small
 * JSON file under the user's application data folder and records the app version. Until then,
 * SendEventAsync does nothing and SendTestEventAsync reports failure. Each Track method wraps its
 * arguments in an anonymous parameter object and starts SendEventAsync without awaiting it, so
 * callers never wait on the network and errors only reach the console. All requests go through one
 * shared HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvveVex.Services
{
    public static class AnalyticsManager
    {
        /// <summary>
        /// Resolves per user to ApplicationData\EvveVex\analytics.json, a file that only ever holds
        /// the client ID.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvveVex",
            "analytics.json"
        );

        /// <summary>
        /// One client instance is reused by every send for the life of the process.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Set as the last step of Initialize, so sends are skipped until both the client ID and
        /// the version are in place.
        /// </summary>
        private static bool _isInitialized = false;

        // Google Analytics 4 Measurement Protocol configuration
        private const string GA4_ENDPOINT = "https://www.google-analytics.com/mp/collect";
        private const string MEASUREMENT_ID = "G-XXXXXXXXXX";
        private const string API_SECRET = "YOUR_API_SECRET";

        /// <summary>
        /// Serialized with default naming, so the file contents look like
        /// {"ClientId":"&lt;guid&gt;"}.
        /// </summary>
        private class AnalyticsSettings
        {
            public string? ClientId { get; set; }
        }

        // Anonymous, non-identifiable ID - just a random UUID for counting unique sessions
        // This cannot identify the user or link to any personal information
        private static string? _clientId;
        /// <summary>
        /// Major.Minor.Build text, sent with the launch and test events, and null until Initialize
        /// runs.
        /// </summary>
        private static string? _appVersion;

        /// <summary>
        /// Repeat calls return at the guard, so the settings file is read or written at most once
        /// per process.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized) return;

            // Load or create anonymous client ID
            _clientId = GetOrCreateClientId();

            // Set app version
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            _appVersion = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

            _isInitialized = true;
        }

        /// <summary>
        /// Returns the stored ID when the file exists and parses to a non-empty ClientId. Otherwise
        /// it makes a new GUID and overwrites the file, which also replaces empty or ID-less
        /// content.
        /// </summary>
        private static string GetOrCreateClientId()
        {
            try
            {
                // Ensure directory exists
                var directory = Path.GetDirectoryName(SettingsFilePath);
                // Creating the folder first lets WriteAllText below succeed on a first run, when
                // ApplicationData\EvveVex does not exist yet.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // A file containing JSON null yields null and falls through to creating a new
                    // ID; malformed JSON throws into the catch.
                    var settings = JsonSerializer.Deserialize<AnalyticsSettings>(json);
                    if (settings != null && !string.IsNullOrEmpty(settings.ClientId))
                    {
                        return settings.ClientId;
                    }
                }

                // Create new anonymous client ID
                var newClientId = Guid.NewGuid().ToString();
                var newSettings = new AnalyticsSettings { ClientId = newClientId };
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(newSettings));
                return newClientId;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to get/create client ID: {ex.Message}");
                // After any file or parse error, this run uses an ID that is never saved. The
                // process counts as a new client, and the next launch tries the file again.
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Returns without sending before Initialize, and never throws: every failure, including
        /// network errors, ends as a console line.
        /// </summary>
        private static async Task SendEventAsync(string eventName, object? parameters = null)
        {
            if (!_isInitialized || string.IsNullOrEmpty(_clientId)) return;

            try
            {
                var payload = new
                {
                    client_id = _clientId,
                    events = new[]
                    {
                        new
                        {
                            name = eventName,
                            @params = parameters ?? new { }
                        }
                    }
                };

                // Default System.Text.Json options keep the anonymous property names as written,
                // e.g. {"client_id":"…","events":[{"name":"app_launched","params":{…}}]}.
                var json = JsonSerializer.Serialize(payload);

                Console.WriteLine($"[GA4] Sending event: {eventName}");
                Console.WriteLine($"[GA4] Payload: {json}");

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The measurement ID and API secret travel in the query string; the body carries
                // only the client and the events.
                var url = $"{GA4_ENDPOINT}?measurement_id={MEASUREMENT_ID}&api_secret={API_SECRET}";
                var response = await _httpClient.PostAsync(url, content);

                Console.WriteLine($"[GA4] Response: {response.StatusCode}");
                // The body is read only on a non-success status, so the service's error text can
                // be logged.
                if (!response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[GA4] Error response: {responseBody}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GA4] Analytics error: {ex.Message}");
            }
        }

        /// <summary>
        /// Awaited diagnostic send that reports instead of logging. It returns true with the client
        /// ID and status on success, false with the status and response body on an HTTP error,
        /// false with the exception message on failure, and false before Initialize.
        /// </summary>
        public static async Task<(bool success, string message)> SendTestEventAsync()
        {
            if (!_isInitialized || string.IsNullOrEmpty(_clientId))
            {
                return (false, "Analytics not initialized");
            }

            try
            {
                var payload = new
                {
                    client_id = _clientId,
                    non_personalized_ads = true,
                    events = new[]
                    {
                        new
                        {
                            name = "debug_test_event",
                            @params = new
                            {
                                platform = "windows",
                                app_version = _appVersion,
                                timestamp = DateTime.UtcNow.ToString("o"),
                                debug_mode = true
                            }
                        }
                    }
                };

                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var url = $"{GA4_ENDPOINT}?measurement_id={MEASUREMENT_ID}&api_secret={API_SECRET}";
                var response = await _httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    return (true, $"Event sent successfully!\n\nClient ID: {_clientId}\nStatus: {response.StatusCode}\n\nCheck GA4 Realtime > Events for 'debug_test_event'");
                }
                else
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    return (false, $"HTTP {response.StatusCode}\n\n{responseBody}");
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}");
            }
        }

        public static void TrackAppLaunched()
        {
            // Discarding the task starts the send and returns at once; this pattern is shared by
            // every Track method below.
            _ = SendEventAsync("app_launched", new
            {
                platform = "windows",
                app_version = _appVersion
            });
        }

        /// <summary>
        /// The source string is passed through unchanged, and load time is whatever the caller
        /// measured.
        /// </summary>
        public static void TrackDatabaseLoaded(int messageCount, int conversationCount, long loadTimeMs, string source)
        {
            _ = SendEventAsync("database_loaded", new
            {
                message_count = messageCount,
                conversation_count = conversationCount,
                load_time_ms = loadTimeMs,
                source = source
            });
        }

        public static void TrackConversationOpened(int messageCount, bool isGroupChat, bool hasMedia)
        {
            _ = SendEventAsync("conversation_opened", new
            {
                message_count = messageCount,
                is_group_chat = isGroupChat,
                has_media = hasMedia
            });
        }

        public static void TrackPdfExportStarted(int messageCount, bool includeImages, string theme)
        {
            _ = SendEventAsync("pdf_export_started", new
            {
                message_count = messageCount,
                include_images = includeImages,
                theme = theme
            });
        }

        public static void TrackPdfExportCompleted(int messageCount, int pageCount, long fileSizeKb, long durationMs)
        {
            _ = SendEventAsync("pdf_export_completed", new
            {
                message_count = messageCount,
                page_count = pageCount,
                file_size_kb = fileSizeKb,
                duration_ms = durationMs
            });
        }

        public static void TrackCsvExportCompleted(int messageCount)
        {
            _ = SendEventAsync("csv_export_completed", new
            {
                message_count = messageCount
            });
        }

        /// <summary>
        /// Reports the outcome of an activation attempt, whether it succeeded or failed.
        /// </summary>
        public static void TrackLicenseActivated(bool success)
        {
            _ = SendEventAsync("license_activated", new
            {
                success = success
            });
        }

        public static void TrackLargeConversationWarning(int messageCount)
        {
            _ = SendEventAsync("large_conversation_warning", new
            {
                message_count = messageCount
            });
        }

        /// <summary>
        /// Counterpart of the warning event: counting both shows how often users continue after the
        /// warning.
        /// </summary>
        public static void TrackLargeConversationProceeded(int messageCount)
        {
            _ = SendEventAsync("large_conversation_proceeded", new
            {
                message_count = messageCount
            });
        }
    }
}
