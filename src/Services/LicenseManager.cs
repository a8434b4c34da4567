/*
 * Keeps one process-wide license record that decides whether Pro features are unlocked. Activation
 * posts the key to Gumroad's verify endpoint. On success it stores the result as DPAPI-protected,
 * Base64-encoded JSON in the user's roaming application data folder and in a static cache. Every
 * later query goes through GetLicenseInfo, which serves the cache, else the file, else a Free
 * record, so feature checks after the first call touch neither disk nor network. Deactivation asks
 * Gumroad to decrement the key's use count, then deletes the file and resets the cache to Free.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace EvveVex.Services
{
    /// <summary>
    /// Record written to and read from the license file by System.Text.Json with default options,
    /// so the property names are the keys in the stored JSON and renaming one makes older files
    /// load without that value.
    /// </summary>
    public class LicenseInfo
    {
        public LicenseStatus Status { get; set; }
        public string LicenseKey { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Local time stamped by ActivateLicenseAsync; nullable, so the Free records built in this
        /// class leave it null.
        /// </summary>
        public DateTime? ActivatedDate { get; set; }
        /// <summary>
        /// Use count as reported by Gumroad at activation; nothing in this class updates it
        /// afterwards.
        /// </summary>
        public int DevicesUsed { get; set; }
        /// <summary>
        /// The default of 2 applies to records built without the value and to stored JSON that
        /// lacks the property.
        /// </summary>
        public int MaxDevices { get; set; } = 2;

        /// <summary>
        /// Only Pro counts as valid; Free, or any other status value, keeps the Pro features
        /// locked.
        /// </summary>
        public bool IsValid => Status == LicenseStatus.Pro;
    }

    public class LicenseManager
    {
        // Gumroad product ID, permalink and access token, read from the app settings
        private static readonly string PRODUCT_ID = System.Configuration.ConfigurationManager.AppSettings["GumroadProductId"] ?? "YOUR_GUMROAD_PRODUCT_ID";
        private static readonly string PRODUCT_PERMALINK = System.Configuration.ConfigurationManager.AppSettings["GumroadProductPermalink"] ?? "YOUR_GUMROAD_PRODUCT_PERMALINK";
        /// <summary>
        /// Falls back to an empty string when the setting is missing; it is sent only by
        /// DeactivateLicenseAsync.
        /// </summary>
        private static readonly string GUMROAD_ACCESS_TOKEN = System.Configuration.ConfigurationManager.AppSettings["GumroadAccessToken"] ?? "";
        
        /// <summary>
        /// Verify is called with POST and no token; decrement is called with PUT and the access
        /// token.
        /// </summary>
        private const string GUMROAD_API_URL = "https://api.gumroad.com/v2/licenses/verify";
        private const string GUMROAD_DECREMENT_URL = "https://api.gumroad.com/v2/licenses/decrement_uses_count";
        /// <summary>
        /// Shared by load, save and delete; it resolves under the current Windows user's roaming
        /// ApplicationData folder, which matches the per-user DPAPI scope used for the file's
        /// contents.
        /// </summary>
        private static readonly string LicenseFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvveVex",
            "license.dat");

        /// <summary>
        /// Once any method sets this, GetLicenseInfo returns it as is, so a license file written by
        /// another process is not seen until this process restarts.
        /// </summary>
        private static LicenseInfo _cachedLicense = null;
        /// <summary>
        /// One HttpClient reused for both Gumroad calls.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Gets the current license information
        /// </summary>
        public static LicenseInfo GetLicenseInfo()
        {
            // Even a cached Free result is returned without rereading the file; only activation
            // and deactivation replace the cache.
            if (_cachedLicense != null)
                return _cachedLicense;

            // Try to load from file
            if (File.Exists(LicenseFilePath))
            {
                try
                {
                    // Bad Base64, a DPAPI failure on a file protected by another user account, or
                    // malformed JSON all throw into the empty catch and fall through to Free.
                    var encryptedData = File.ReadAllText(LicenseFilePath);
                    var decryptedData = DecryptString(encryptedData);
                    // The stored record may carry any status; a non-Pro one is overwritten by the
                    // fresh Free record below, so a record read from disk is kept only when it is
                    // Pro.
                    _cachedLicense = JsonSerializer.Deserialize<LicenseInfo>(decryptedData);

                    if (_cachedLicense != null && _cachedLicense.Status == LicenseStatus.Pro)
                    {
                        // License file exists and was readable - trust it and proceed
                        // No network requests at startup
                        return _cachedLicense; // Return cached license immediately
                    }
                }
                catch
                {
                    // If decryption fails, treat as free
                }
            }

            // Default to Free
            _cachedLicense = new LicenseInfo { Status = LicenseStatus.Free };
            return _cachedLicense;
        }

        /// <summary>
        /// Validates a license key with Gumroad API
        /// </summary>
        public static async Task<(bool Success, string Message)> ActivateLicenseAsync(string licenseKey)
        {
            // Null, empty and whitespace-only keys are rejected before any network call; other
            // keys are trimmed both for the request and for storage.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return (false, "Please enter a license key");
            }

            try
            {
                // Use multipart/form-data instead of URL-encoded form
                var formData = new MultipartFormDataContent
                {
                    { new StringContent(PRODUCT_ID), "product_id" },
                    { new StringContent(licenseKey.Trim()), "license_key" },
                    { new StringContent("true"), "increment_uses_count" }
                };

                // The HTTP status code is not inspected; the body is parsed as JSON whatever the
                // status, and a non-JSON body throws into the catch at the end.
                var response = await _httpClient.PostAsync(GUMROAD_API_URL, formData);
                var jsonResponse = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(jsonResponse);
                var root = doc.RootElement;

                // The success property must be present and a JSON boolean; GetBoolean throws on
                // any other kind, which also lands in the catch.
                if (root.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                {
                    // The purchase object and its email are required on success; GetProperty
                    // throws KeyNotFoundException when either is missing.
                    var purchase = root.GetProperty("purchase");
                    var email = purchase.GetProperty("email").GetString();
                    var usesCount = 0;
                    // These defaults apply when the response omits the counts, so a key with no
                    // reported uses passes the device check.
                    var maxUses = 2;

                    // Try to read uses count (may not exist in all responses)
                    if (purchase.TryGetProperty("uses", out var usesProp))
                    {
                        // GetInt32 throws if the value is not a JSON number that fits in an int.
                        usesCount = usesProp.GetInt32();
                    }

                    if (purchase.TryGetProperty("max_uses", out var maxUsesProp))
                    {
                        maxUses = maxUsesProp.GetInt32();
                    }

                    // Check device limit
                    if (usesCount > maxUses)
                    {
                        // The test is strictly greater than, so with maxUses 2 a reported count of
                        // 0, 1 or 2 passes and 3 is refused; nothing is saved or cached on
                        // refusal.
                        return (false,
                            $"License key has been used on {usesCount} devices. Maximum is {maxUses}.\n\n" +
                            "Please deactivate on another device first, or contact support.");
                    }

                    // Create license info
                    var licenseInfo = new LicenseInfo
                    {
                        Status = LicenseStatus.Pro,
                        LicenseKey = licenseKey.Trim(),
                        Email = email,
                        ActivatedDate = DateTime.Now,
                        DevicesUsed = usesCount,
                        MaxDevices = maxUses
                    };

                    // Save locally
                    SaveLicense(licenseInfo);
                    // The cache is set even if SaveLicense silently failed, so Pro holds for this
                    // session; the next process start then finds no file and falls back to Free.
                    _cachedLicense = licenseInfo;

                    // Track license activation
                    AnalyticsManager.TrackLicenseActivated(true);

                    return (true, "License activated successfully!\n\nEvveVex Pro is now unlocked.");
                }
                else
                {
                    // Gumroad's own message replaces this default when present; a JSON null keeps
                    // the default, and a non-string value throws into the catch.
                    var message = "Invalid license key";
                    if (root.TryGetProperty("message", out var messageProp))
                        message = messageProp.GetString() ?? message;

                    AnalyticsManager.TrackLicenseActivated(false);
                    return (false, message);
                }
            }
            catch (Exception ex)
            {
                // Network failures, bad JSON and missing properties all end here; the cache and
                // the file are left as they were.
                return (false, $"License verification failed:\n\n{ex.Message}\n\nPlease check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Deactivates the current license on this device (decrements device count)
        /// </summary>
        public static async Task<(bool Success, string Message)> DeactivateLicenseAsync()
        {
            // Reads through GetLicenseInfo, so the key comes from the cache or from the stored
            // file.
            var currentLicense = GetLicenseInfo();
            // A Pro record without a key has nothing to decrement, so it is refused like a Free
            // one.
            if (currentLicense.Status != LicenseStatus.Pro || string.IsNullOrEmpty(currentLicense.LicenseKey))
            {
                return (false, "No active license to deactivate");
            }

            try
            {
                // Use multipart/form-data for decrement call (requires access_token)
                var formData = new MultipartFormDataContent
                {
                    { new StringContent(GUMROAD_ACCESS_TOKEN), "access_token" },
                    { new StringContent(PRODUCT_ID), "product_id" },
                    { new StringContent(currentLicense.LicenseKey), "license_key" }
                };

                var response = await _httpClient.PutAsync(GUMROAD_DECREMENT_URL, formData);
                var jsonResponse = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(jsonResponse);
                var root = doc.RootElement;

                // Local state is cleared only after Gumroad reports success; on any failure the
                // license stays active on this device.
                if (root.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                {
                    // Delete local license file
                    DeleteLicense();
                    // Without this reset, GetLicenseInfo would keep returning the old Pro record
                    // from the cache.
                    _cachedLicense = new LicenseInfo { Status = LicenseStatus.Free };

                    return (true, "License deactivated successfully.\n\nYou can now activate this license on another device.");
                }
                else
                {
                    var message = "Deactivation failed";
                    if (root.TryGetProperty("message", out var messageProp))
                        message = messageProp.GetString() ?? message;

                    return (false, message);
                }
            }
            catch (Exception ex)
            {
                return (false, $"Deactivation failed:\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Saves license to encrypted local file
        /// </summary>
        private static void SaveLicense(LicenseInfo license)
        {
            // Any directory, serialization, DPAPI or write error is swallowed, so the caller gets
            // no sign that the file was not written.
            try
            {
                // The folder is created first because WriteAllText throws when the directory does
                // not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
                var data = JsonSerializer.Serialize(license);
                var encryptedData = EncryptString(data);
                File.WriteAllText(LicenseFilePath, encryptedData);
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Deletes the local license file
        /// </summary>
        private static void DeleteLicense()
        {
            // Errors such as a locked file are swallowed; the cache reset in
            // DeactivateLicenseAsync still happens.
            try
            {
                if (File.Exists(LicenseFilePath))
                {
                    File.Delete(LicenseFilePath);
                }
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Simple encryption using Windows DPAPI
        /// </summary>
        private static string EncryptString(string plainText)
        {
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope binds the ciphertext to this Windows user account; null entropy
            // adds no extra secret. Base64 turns the bytes into text for WriteAllText.
            byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Decrypt string using Windows DPAPI
        /// </summary>
        private static string DecryptString(string encryptedText)
        {
            // Throws FormatException on invalid Base64 and CryptographicException when the data
            // cannot be unprotected for this user; GetLicenseInfo catches both.
            byte[] encrypted = Convert.FromBase64String(encryptedText);
            byte[] data = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Checks if a feature is available for the current license
        /// </summary>
        public static bool IsFeatureAvailable(string featureName)
        {
            var license = GetLicenseInfo();

            // Pro unlocks every name, including unknown ones. Free gets only the four names
            // listed, matched exactly and case-sensitively; any other name, null included, falls
            // to the default arm and returns false.
            if (license.IsValid)
                return true;

            // Free features
            return featureName switch
            {
                "csv_export" => true,
                "view_messages" => true,
                "contact_integration" => true,
                "edit_messages" => true,
                _ => false
            };
        }

        /// <summary>
        /// Checks if this is a Pro user
        /// </summary>
        public static bool IsPro()
        {
            return GetLicenseInfo().IsValid;
        }

        /// <summary>
        /// Checks if this is a Free user
        /// </summary>
        public static bool IsFree()
        {
            // Defined as the negation of IsPro, so any non-Pro status counts as Free.
            return !IsPro();
        }

        /// <summary>
        /// Checks if message count is within free limit
        /// </summary>
        public static int GetMessageLimit()
        {
            // int.MaxValue stands for no limit, so a count check against it cannot trip for Pro
            // users; Free users are capped at 250.
            return IsPro() ? int.MaxValue : 250; // Free users: 250 messages
        }
    }
}
