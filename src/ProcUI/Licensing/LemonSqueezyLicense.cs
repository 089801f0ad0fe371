/*
 * Binds a software license to one Windows machine through the Lemon Squeezy licenses API.
 * Activation sends the key with a hashed hardware fingerprint as the instance name. The returned
 * instance id, expiry, creation date and variant details are stored as JSON in a per-user cache
 * file. ValidateLicense reads that cache on each check and rejects it if the fingerprint differs
 * or the stored expiry has passed; it calls the validate endpoint only when the last attempt is at
 * least seven days old. If that online check fails, it falls back to a fourteen-day grace period
 * counted from the last successful check. Results go into static properties (IsLicensed,
 * StatusMessage, dates, names) that callers read after ActivateLicense or ValidateLicense; the day
 * counters are recomputed from them on every read.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProcUI.Licensing
{
    /// <summary>
    /// All state lives in static members, so every call to ActivateLicense, ValidateLicense or the
    /// async helpers overwrites the same process-wide properties.
    /// </summary>
    public static class LemonSqueezyLicense
    {
        // Product and Variant IDs from Lemon Squeezy
        private const string PRODUCT_ID = "237936";
        /// <summary>
        /// Both IDs are kept as strings. Activation parses them with int.Parse into the cached
        /// StoreId and ProductId, and online validation compares them with the response's integer
        /// meta store_id and product_id after ToString.
        /// </summary>
        private const string VARIANT_ID = "679676";
        /// <summary>
        /// The online check runs only when the cache's LastAttempt is at least this old; a newer
        /// cache is accepted with no network access.
        /// </summary>
        private static readonly TimeSpan VALIDATION_INTERVAL = TimeSpan.FromDays(7); // Weekly re-validation
        /// <summary>
        /// Measured from LastSuccessfulValidation, not LastAttempt, and compared with &lt;=, so a
        /// failed online check exactly 14 days after the last success still passes.
        /// </summary>
        private static readonly TimeSpan GRACE_PERIOD = TimeSpan.FromDays(14); // Grace period for connectivity issues
        /// <summary>
        /// The endpoint paths below are joined to this base by plain string concatenation, so the
        /// joining slash must stay on the path side only.
        /// </summary>
        private const string API_BASE_URL = "https://api.lemonsqueezy.com/v1";
        private const string ACTIVATE_ENDPOINT = "/licenses/activate";
        private const string VALIDATE_ENDPOINT = "/licenses/validate";
        
        // ✅ Store checkout URL
        public const string STORE_URL = "https://store.example/checkout/buy/00000000-0000-0000-0000-000000000000";
        
        /// <summary>
        /// ApplicationData is the roaming per-user folder, so each Windows account has its own
        /// cache; SaveLocalLicenseCache creates the folder on demand.
        /// </summary>
        private static readonly string LICENSE_FOLDER = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CALDARIX",
            ".sysconfig"
        );
        /// <summary>
        /// A single JSON file holding the serialized LicenseData. Its presence is what
        /// ValidateLicense treats as activated, and DeleteLicenseFile removes it.
        /// </summary>
        private static readonly string LICENSE_FILE_PATH = Path.Combine(LICENSE_FOLDER, "system.cache");

        // Interner Zustand
        public static bool IsLicensed { get; private set; } = false;
        /// <summary>
        /// Text result of the latest operation. Failed cache reads, deletes and online checks also
        /// write it, and ValidateLicense may overwrite a message already set by the online check.
        /// </summary>
        public static string StatusMessage { get; private set; }
        /// <summary>
        /// Null means no expiry, and every derived counter below treats null as a lifetime license.
        /// Values taken from the API are converted with ToUniversalTime to match the
        /// DateTime.UtcNow comparisons.
        /// </summary>
        public static DateTime? ExpiresAt { get; private set; } = null;
        /// <summary>
        /// Comes from cached or API data. It is decided by the word trial in the variant name or,
        /// failing that, by a span of 30 days or less between creation and expiry.
        /// </summary>
        public static bool IsTrialLicense { get; private set; } = false;
        
        // ✅ Berechne restliche Tage (für UI)
        public static int DaysRemaining
        {
            get
            {
                if (!ExpiresAt.HasValue)
                    return -1; // Lifetime
                
                // The cast truncates toward zero, so 2.9 days left reads as 2 and any remainder
                // under one day reads as 0.
                var remaining = (int)(ExpiresAt.Value - DateTime.UtcNow).TotalDays;
                // After expiry the difference is negative; clamping keeps the displayed count at 0
                // instead.
                return remaining < 0 ? 0 : remaining;
            }
        }
        
        // ✅ Prüfe ob Lizenz abgelaufen ist
        public static bool IsExpired
        {
            get
            {
                if (!ExpiresAt.HasValue)
                    return false; // Lifetime = nie ablaufend
                
                // The comparison is strict, so at the exact expiry instant the license still
                // counts as not expired.
                return DateTime.UtcNow > ExpiresAt.Value;
            }
        }
        /// <summary>
        /// Creation time of the license key, set at activation and refreshed by online validation;
        /// it feeds DaysUsed and TotalLicenseDays.
        /// </summary>
        public static DateTime? CreatedAt { get; private set; } = null;
        /// <summary>
        /// Display names from the API's meta section; VariantName also drives trial detection when
        /// it is non-empty.
        /// </summary>
        public static string VariantName { get; private set; } = null;
        public static string ProductName { get; private set; } = null;
        
        // ✅ Berechnete Tage (Erstellt - Jetzt)
        public static int DaysUsed
        {
            get
            {
                if (!CreatedAt.HasValue)
                    return 0;
                
                // Example: created 10.6 days ago gives 10. A creation time in the future gives a
                // negative value, which is clamped to 0.
                var used = (int)(DateTime.UtcNow - CreatedAt.Value).TotalDays;
                return used < 0 ? 0 : used;
            }
        }
        
        // ✅ Gesamte Lizenz-Tage (Enddatum - Erstellt)
        public static int TotalLicenseDays
        {
            get
            {
                if (!ExpiresAt.HasValue || !CreatedAt.HasValue)
                    return -1; // Lifetime
                
                // Example: creation 30.5 days before expiry gives 30. Unlike the other counters
                // this is not clamped, so an expiry before creation yields a negative count.
                return (int)(ExpiresAt.Value - CreatedAt.Value).TotalDays;
            }
        }

        /// <summary>
        /// Generate hardware-locked ID based on 3 hardware components
        /// </summary>
        public static string GenerateHardwareId()
        {
            // Failures are rewrapped with their message. GetWmiValue swallows its own errors, so
            // this catch mainly covers encoding and hashing.
            try
            {
                // The three values are concatenated in a fixed order with no separator. Changing
                // the order or adding a field changes every machine's ID, and existing caches then
                // fail the hardware mismatch check.
                var hardwareInfo = new StringBuilder();
                
                // 1. Board ID
                string boardId = GetWmiValue("Win32_BaseBoard", "SerialNumber");
                // A missing component appends GetWmiValue's fallback text, so an ID can still be
                // computed on machines that report no serial.
                hardwareInfo.Append(boardId);
                
                // 2. BIOS Serial
                string biosSerial = GetWmiValue("Win32_BIOS", "SerialNumber");
                hardwareInfo.Append(biosSerial);
                
                // 3. Volume Serial of C:\
                string volumeSerial = GetWmiValue("Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber");
                // The WHERE clause travels inside the class argument, so the query becomes SELECT
                // VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'. Reformatting or
                // replacing the C: volume changes the ID.
                hardwareInfo.Append(volumeSerial);
                
                // Hash it
                using (SHA256 sha256 = SHA256.Create())
                {
                    // SHA-256 gives 32 bytes, and their Base64 form is 44 characters long.
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardwareInfo.ToString()));
                    // Only the first 32 Base64 characters are kept, so the ID always has 32
                    // characters.
                    return Convert.ToBase64String(hash).Substring(0, 32);
                }
            }
            catch (Exception ex)
            {
                // Callers catch this: ValidateLicense and ActivateLicense turn it into a false
                // result, and GetDiagnosticInfo prints its message.
                throw new Exception("Failed to generate Hardware ID: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Helper method to retrieve WMI values
        /// </summary>
        private static string GetWmiValue(string wmiClass, string propertyName)
        {
            try
            {
                // The query is built by concatenating the two arguments, which are only the
                // constants passed from GenerateHardwareId.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + wmiClass))
                {
                    // Returns from the first instance whose property is non-null; any further
                    // boards or BIOS entries are ignored.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var value = obj[propertyName];
                        if (value != null)
                        {
                            // Trimmed so surrounding whitespace in the reported value does not
                            // feed into the hash.
                            return value.ToString().Trim();
                        }
                    }
                }
            }
            catch { }
            
            // Reached on any WMI error, when no instance matches, or when every value is null.
            return "UNKNOWN";
        }

        /// <summary>
        /// Returns null both when no file exists and when reading or JSON parsing fails. Only the
        /// failure case sets StatusMessage, so that message is the only way to tell them apart.
        /// </summary>
        private static LicenseData GetLocalLicenseCache()
        {
            try
            {
                if (!File.Exists(LICENSE_FILE_PATH))
                {
                    return null;
                }

                string json = File.ReadAllText(LICENSE_FILE_PATH);
                // Deserialize also returns null for a file containing the JSON literal null, which
                // ValidateLicense then handles like a missing cache.
                return JsonSerializer.Deserialize<LicenseData>(json);
            }
            catch (Exception ex)
            {
                // Report error but don't crash
                StatusMessage = "Cache read error: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Unlike the read path this throws. ValidateLicense and ActivateLicense catch it and turn
        /// a failed write into a false result with an error StatusMessage.
        /// </summary>
        private static void SaveLocalLicenseCache(LicenseData data)
        {
            try
            {
                // Creates the whole folder tree if it is absent and does nothing if it exists, so
                // the first save needs no separate setup.
                Directory.CreateDirectory(LICENSE_FOLDER);
                string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file, so the cache holds exactly one license at a time.
                File.WriteAllText(LICENSE_FILE_PATH, json);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to save license cache: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Delete the license file - forces fresh activation
        /// </summary>
        public static void DeleteLicenseFile()
        {
            // Only the file is removed. IsLicensed and the other properties keep their values
            // until the next ValidateLicense call.
            try
            {
                if (File.Exists(LICENSE_FILE_PATH))
                {
                    File.Delete(LICENSE_FILE_PATH);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Failed to delete license: " + ex.Message;
            }
        }

        /// <summary>
        /// Checks run in this order: cache, hardware, expiry, then an optional online refresh. The
        /// first failing step sets StatusMessage, sets IsLicensed to false and returns. The
        /// returned value always equals what is stored in IsLicensed.
        /// </summary>
        public static bool ValidateLicense()
        {
            try
            {
                // 1. Holen der gespeicherten Lizenzdaten
                LicenseData localData = GetLocalLicenseCache();
                if (localData == null)
                {
                    StatusMessage = "No license cache found. Please activate.";
                    IsLicensed = false;
                    return false;
                }

                // 2. Hardware ID prüfen
                string currentHardwareId = GenerateHardwareId();
                // Compared as plain strings. A cache copied from another machine, or a changed C:
                // volume serial, fails here before any expiry or network check.
                if (localData.HardwareId != currentHardwareId)
                {
                    StatusMessage = "Hardware mismatch detected!";
                    IsLicensed = false;
                    return false;
                }

                // ✅ 3. Lizenzdaten direkt aus LocalLicenseCache anzeigen (kein API-Call nötig)
                ExpiresAt = localData.ExpiresAt;
                IsTrialLicense = localData.IsTrialLicense;
                CreatedAt = localData.CreatedAt;
                VariantName = localData.VariantName;
                ProductName = localData.ProductName;

                // ✅ 4. Prüfe ob Lizenz abgelaufen ist
                if (IsExpired)
                {
                    if (IsTrialLicense)
                    {
                        // Example: a 30-day trial created 31 days ago shows 31/30.
                        StatusMessage = $"Trial expired! ({DaysUsed}/{TotalLicenseDays} days used) - Please renew.";
                    }
                    else
                    {
                        StatusMessage = $"License expired. Please renew.";
                    }
                    IsLicensed = false;
                    return false;
                }

                // ✅ 5. Prüfe ob Re-Validierung nötig ist
                DateTime now = DateTime.UtcNow;
                // LastAttempt, not LastSuccessfulValidation, decides when to go online. Because it
                // is updated before every attempt, a failed check is retried at most once per
                // interval rather than on every start.
                TimeSpan timeSinceLastAttempt = now - localData.LastAttempt;

                // ✅ ONLINE MODE: >= 7 Tage - Re-Validierung
                if (timeSinceLastAttempt >= VALIDATION_INTERVAL)
                {
                    localData.LastAttempt = now;
                    // LastAttempt is saved before the request, so an attempt that fails or never
                    // returns is still recorded.
                    SaveLocalLicenseCache(localData);

                    // Blocks the calling thread until the async check finishes. Task.Run runs it
                    // on the thread pool, away from the caller's synchronization context. The
                    // async method catches its own errors, so it normally just returns false.
                    bool onlineValid = Task.Run(async () => await ValidateWithLemonSqueezyAsync(localData)).Result;

                    if (onlineValid)
                    {
                        localData.LastSuccessfulValidation = now;
                        // The online check may have changed localData's expiry, creation date,
                        // names and trial flag, so this second save persists them with the new
                        // success time.
                        SaveLocalLicenseCache(localData);
                        
                        // ✅ Status-Message mit Trial-Tagen und restlichen Tagen
                        if (IsTrialLicense)
                        {
                            // Day counts here use any dates refreshed by the online check just
                            // made.
                            StatusMessage = $"Valid License - Trial ({DaysUsed}/{TotalLicenseDays} days used, {DaysRemaining} remaining)";
                        }
                        else if (ExpiresAt.HasValue)
                        {
                            StatusMessage = $"Valid License - {DaysRemaining} days remaining";
                        }
                        else
                        {
                            StatusMessage = "Valid License - Lifetime";
                        }
                        
                        IsLicensed = true;
                        return true;
                    }
                    else
                    {
                        // Online-Verifizierung fehlgeschlagen - prüfe Grace Period
                        TimeSpan timeSinceLastValidation = now - localData.LastSuccessfulValidation;
                        // Any false result lands here: no network, a non-success status, an
                        // inactive key or a product mismatch. Example: last success 10.5 days ago
                        // passes; at 14.2 days the grace period is exceeded.
                        if (timeSinceLastValidation <= GRACE_PERIOD)
                        {
                            // Example: 10.5 days since success leaves 3.5 days, truncated to 3 in
                            // the message.
                            int graceDaysRemaining = (int)(GRACE_PERIOD - timeSinceLastValidation).TotalDays;
                            StatusMessage = $"Offline Mode - License valid for {graceDaysRemaining} more days";
                            IsLicensed = true;
                            return true;
                        }
                        else
                        {
                            StatusMessage = "License expired (offline grace period exceeded)";
                            IsLicensed = false;
                            return false;
                        }
                    }
                }

                // ✅ NORMAL MODE: < 7 Tage - direkt akzeptieren
                if (IsTrialLicense)
                {
                    // Within the interval the cached data alone decides, so a key changed on the
                    // server is only noticed at the next online check.
                    StatusMessage = $"Valid License - Trial ({DaysUsed}/{TotalLicenseDays} days used, {DaysRemaining} remaining)";
                }
                else if (ExpiresAt.HasValue)
                {
                    StatusMessage = $"Valid License - {DaysRemaining} days remaining";
                }
                else
                {
                    StatusMessage = "Valid License - Lifetime";
                }
                
                IsLicensed = true;
                return true;
            }
            catch (Exception ex)
            {
                // Catches hardware-ID errors, cache-save failures and any exception escaping the
                // blocking wait. Each of these leaves the user unlicensed, with no grace period
                // applied.
                StatusMessage = "Validation error: " + ex.Message;
                IsLicensed = false;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the response has valid set to true, the key status (if present)
        /// is active, and the meta store and product IDs (if both present) match the constants. On
        /// the way it writes refreshed fields into both the passed LicenseData and the static
        /// properties; the caller saves them only on success.
        /// </summary>
        private static async Task<bool> ValidateWithLemonSqueezyAsync(LicenseData licenseData)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // Ten-second limit. A timeout surfaces as TaskCanceledException and is treated
                    // as offline below.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    // Lemon Squeezy Validate Endpoint
                    var url = API_BASE_URL + VALIDATE_ENDPOINT;
                    // Both values are percent-encoded for the form body. Uri.EscapeDataString
                    // throws on a null key or instance id, and that exception lands in the general
                    // catch.
                    var formContent = new StringContent(
                        $"license_key={Uri.EscapeDataString(licenseData.LicenseKey)}&instance_id={Uri.EscapeDataString(licenseData.InstanceId)}",
                        Encoding.UTF8,
                        "application/x-www-form-urlencoded"
                    );

                    var response = await httpClient.PostAsync(url, formContent);

                    // A non-2xx reply counts like an offline failure, so the caller applies the
                    // grace period.
                    if (!response.IsSuccessStatusCode)
                        return false;

                    var responseContent = await response.Content.ReadAsStringAsync();
                    using (JsonDocument doc = JsonDocument.Parse(responseContent))
                    {
                        var root = doc.RootElement;

                        // Check for "valid" status
                        if (root.TryGetProperty("valid", out var validElement))
                        {
                            // GetBoolean throws if valid is not a JSON boolean; the general catch
                            // then sets StatusMessage and returns false.
                            bool isValid = validElement.GetBoolean();
                            if (!isValid)
                                return false;

                            // ✅ Aktualisiere Lizenzdaten mit neuesten Werten von Lemon Squeezy
                            if (root.TryGetProperty("license_key", out var licenseKeyObj))
                            {
                                // Prüfe Lizenzstatus
                                if (licenseKeyObj.TryGetProperty("status", out var statusProp))
                                {
                                    string status = statusProp.GetString();
                                    // Any status other than active rejects the key and records
                                    // that status in StatusMessage.
                                    if (status != "active")
                                    {
                                        StatusMessage = "License is " + status + ".";
                                        return false;
                                    }
                                }

                                // Aktualisiere Ablaufdatum
                                if (licenseKeyObj.TryGetProperty("expires_at", out var expiresAtProp))
                                {
                                    string expiresAtStr = expiresAtProp.GetString();
                                    // An empty string, a JSON null (GetString returns null) or an
                                    // unparseable value all clear the expiry, turning the license
                                    // into a lifetime one.
                                    if (!string.IsNullOrEmpty(expiresAtStr) && DateTime.TryParse(expiresAtStr, out DateTime expiresAt))
                                    {
                                        // Converted with ToUniversalTime so later comparisons
                                        // against DateTime.UtcNow line up.
                                        licenseData.ExpiresAt = expiresAt.ToUniversalTime();
                                        ExpiresAt = licenseData.ExpiresAt;
                                    }
                                    else
                                    {
                                        // expires_at = null → Lifetime license
                                        licenseData.ExpiresAt = null;
                                        ExpiresAt = null;
                                    }
                                }

                                // Aktualisiere Erstelldatum (falls verfügbar)
                                if (licenseKeyObj.TryGetProperty("created_at", out var createdAtProp))
                                {
                                    string createdAtStr = createdAtProp.GetString();
                                    // Unlike expires_at, a missing or unparseable created_at
                                    // leaves the earlier value unchanged.
                                    if (!string.IsNullOrEmpty(createdAtStr) && DateTime.TryParse(createdAtStr, out DateTime createdAt))
                                    {
                                        licenseData.CreatedAt = createdAt.ToUniversalTime();
                                        CreatedAt = licenseData.CreatedAt;
                                    }
                                }
                            }

                            // Check meta section for product/variant info
                            if (root.TryGetProperty("meta", out var metaProp))
                            {
                                // Get variant name to determine if it's trial or paid
                                if (metaProp.TryGetProperty("variant_name", out var variantNameProp))
                                {
                                    // Read only if present, so a response without meta keeps the
                                    // cached names.
                                    licenseData.VariantName = variantNameProp.GetString();
                                    VariantName = licenseData.VariantName;
                                }

                                // Get product name for display
                                if (metaProp.TryGetProperty("product_name", out var productNameProp))
                                {
                                    licenseData.ProductName = productNameProp.GetString();
                                    ProductName = licenseData.ProductName;
                                }
                            }

                            // ✅ Detect trial vs paid basierend auf variant_name
                            if (!string.IsNullOrEmpty(licenseData.VariantName))
                            {
                                // Case-insensitive substring test, so any variant name containing
                                // trial counts. The name may come from this response or still from
                                // the cache.
                                licenseData.IsTrialLicense = licenseData.VariantName.ToLower().Contains("trial");
                            }
                            else if (licenseData.ExpiresAt.HasValue && licenseData.CreatedAt.HasValue)
                            {
                                // Fallback: Wenn Lizenz in 30 Tagen abläuft → wahrscheinlich Trial
                                int daysUntilExpiry = (int)(licenseData.ExpiresAt.Value - licenseData.CreatedAt.Value).TotalDays;
                                // Example: 30 days between creation and expiry counts as trial, 31
                                // does not. If neither rule applies, the cached IsTrialLicense
                                // value is kept.
                                licenseData.IsTrialLicense = daysUntilExpiry <= 30;
                            }
                            // Published even when unchanged, so the static flag matches what the
                            // caller saves.
                            IsTrialLicense = licenseData.IsTrialLicense;

                            // Validiere Store/Product
                            if (root.TryGetProperty("meta", out var metaCheckProp))
                            {
                                if (metaCheckProp.TryGetProperty("store_id", out var storeIdProp) && 
                                    metaCheckProp.TryGetProperty("product_id", out var productIdProp))
                                {
                                    // GetInt32 throws if either ID is not a JSON number that fits
                                    // an int; the general catch then returns false.
                                    int actualStoreId = storeIdProp.GetInt32();
                                    int actualProductId = productIdProp.GetInt32();

                                    // Check if store and product match
                                    if (actualStoreId.ToString() != PRODUCT_ID || actualProductId.ToString() != VARIANT_ID)
                                    {
                                        // Product mismatch - this license is from a different product
                                        StatusMessage = "License product mismatch - please use correct license";
                                        // Fields and static properties were already updated above,
                                        // so after this early return the refreshed values stay in
                                        // memory but are not saved by the caller.
                                        return false;
                                    }
                                }
                            }

                            return true;
                        }
                        else
                        {
                            // A response with no valid field at all counts as a failed check.
                            return false;
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Gab Timeout - Offline
                return false;
            }
            catch (HttpRequestException)
            {
                // Gab Verbindungsfehler - Offline
                return false;
            }
            catch (Exception ex)
            {
                // Sets StatusMessage for parsing and other unexpected errors, but ValidateLicense
                // then replaces it with its grace-period message.
                StatusMessage = "Validation error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Activate a new license with Lemon Squeezy
        /// </summary>
        public static bool ActivateLicense(string licenseKey, string customerEmail = null)
        {
            try
            {
                // Hardware ID generieren
                var hardwareId = GenerateHardwareId();

                // Activate Anfrage an Server senden
                var activationResult = Task.Run(async () => await ActivateWithLemonSqueezyAsync(licenseKey, hardwareId)).Result;

                // Success means the response had activated set to true; the HTTP status code
                // itself is never checked.
                if (activationResult.Success)
                {
                    // Lizenzdaten lokal speichern
                    var licenseData = new LicenseData
                    {
                        LicenseKey = licenseKey,
                        InstanceId = activationResult.InstanceId,
                        HardwareId = hardwareId,
                        CustomerEmail = customerEmail ?? activationResult.CustomerEmail,
                        LastSuccessfulValidation = DateTime.UtcNow,
                        LastAttempt = DateTime.UtcNow,
                        StoreId = int.Parse(PRODUCT_ID),
                        ProductId = int.Parse(VARIANT_ID),
                        ExpiresAt = activationResult.ExpiresAt,
                        IsTrialLicense = activationResult.IsTrialLicense,
                        CreatedAt = activationResult.CreatedAt,
                        VariantName = activationResult.VariantName,
                        ProductName = activationResult.ProductName
                    };

                    // The cache is saved before any static property is set, so a failed write
                    // throws into the catch below and leaves the user unlicensed. Both timestamps
                    // start at now, so the next online check is due seven days after activation.
                    SaveLocalLicenseCache(licenseData);
                    ExpiresAt = activationResult.ExpiresAt;
                    IsTrialLicense = activationResult.IsTrialLicense;
                    CreatedAt = activationResult.CreatedAt;
                    VariantName = activationResult.VariantName;
                    ProductName = activationResult.ProductName;
                    if (activationResult.IsTrialLicense && activationResult.ExpiresAt.HasValue)
                    {
                        int daysRemaining = (int)(activationResult.ExpiresAt.Value - DateTime.UtcNow).TotalDays;
                        // TotalLicenseDays reads the static ExpiresAt and CreatedAt set just
                        // above, so it is -1 when the response had no created_at.
                        int totalDays = TotalLicenseDays;
                        StatusMessage = $"Activation Successful! Trial ({totalDays} days used, {daysRemaining} remaining)";
                    }
                    else if (activationResult.ExpiresAt.HasValue)
                    {
                        // Truncated toward zero like DaysRemaining, but without its clamp at 0.
                        int daysRemaining = (int)(activationResult.ExpiresAt.Value - DateTime.UtcNow).TotalDays;
                        StatusMessage = $"Activation Successful! {daysRemaining} days remaining.";
                    }
                    else
                    {
                        StatusMessage = "Activation Successful! Lifetime license.";
                    }
                    IsLicensed = true;
                    return true;
                }
                else
                {
                    // The API's error text is shown when present; a null text falls back to the
                    // generic message.
                    StatusMessage = activationResult.ErrorMessage ?? "Activation failed";
                    IsLicensed = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Activation error: " + ex.Message;
                IsLicensed = false;
                return false;
            }
        }

        /// <summary>
        /// Async activation with Lemon Squeezy API
        /// </summary>
        private static async Task<ActivationResult> ActivateWithLemonSqueezyAsync(string licenseKey, string hardwareId)
        {
            // Every failure is returned as an unsuccessful ActivationResult instead of being
            // thrown, so ActivateLicense only needs to read Success and ErrorMessage.
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // Thirty seconds, three times the validation timeout; a timeout ends in the
                    // catch as a failed result carrying the cancellation message.
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    // Lemon Squeezy Activate Endpoint
                    var url = API_BASE_URL + ACTIVATE_ENDPOINT;
                    // The hardware ID is sent as the instance name. The instance id the server
                    // returns is what later validations send.
                    var formContent = new StringContent(
                        $"license_key={Uri.EscapeDataString(licenseKey)}&instance_name={Uri.EscapeDataString(hardwareId)}",
                        Encoding.UTF8,
                        "application/x-www-form-urlencoded"
                    );

                    var response = await httpClient.PostAsync(url, formContent);
                    // The body is read whatever the HTTP status, so error replies are parsed for
                    // activated and error too. A non-JSON body makes Parse throw into the catch.
                    var responseContent = await response.Content.ReadAsStringAsync();

                    using (JsonDocument doc = JsonDocument.Parse(responseContent))
                    {
                        var root = doc.RootElement;

                        // Check "activated" field
                        if (root.TryGetProperty("activated", out var activatedProp))
                        {
                            // When activated is false, the error field, if present, becomes the
                            // message shown to the user.
                            if (!activatedProp.GetBoolean())
                            {
                                // Check "error" field for error message
                                string errorMsg = "Activation failed";
                                if (root.TryGetProperty("error", out var errorProp))
                                {
                                    errorMsg = errorProp.GetString();
                                }

                                return new ActivationResult
                                {
                                    Success = false,
                                    ErrorMessage = errorMsg
                                };
                            }

                            string instanceId = null;
                            // If instance.id is missing, InstanceId is cached as null.
                            if (root.TryGetProperty("instance", out var instanceElement))
                            {
                                if (instanceElement.TryGetProperty("id", out var instanceIdProp))
                                {
                                    instanceId = instanceIdProp.GetString();
                                }
                            }

                            string customerEmail = null;
                            // meta is looked up here for the email and again below for the names;
                            // both lookups read the same element.
                            if (root.TryGetProperty("meta", out var metaElement))
                            {
                                if (metaElement.TryGetProperty("customer_email", out var customerEmailProp))
                                {
                                    customerEmail = customerEmailProp.GetString();
                                }
                            }

                            // These stay null when fields are absent or unparseable. A missing
                            // expiry then means lifetime, and a missing creation date disables the
                            // 30-day fallback.
                            DateTime? expiresAt = null;
                            DateTime? createdAt = null;
                            bool isTrialLicense = false;

                            // ✅ Extrahiere expires_at und created_at
                            if (root.TryGetProperty("license_key", out var licenseKeyObj))
                            {
                                if (licenseKeyObj.TryGetProperty("expires_at", out var expiresAtProp))
                                {
                                    var expiresAtStr = expiresAtProp.GetString();
                                    if (!string.IsNullOrEmpty(expiresAtStr) && DateTime.TryParse(expiresAtStr, out var parsedExpiresAt))
                                    {
                                        expiresAt = parsedExpiresAt.ToUniversalTime();
                                    }
                                }

                                if (licenseKeyObj.TryGetProperty("created_at", out var createdAtProp))
                                {
                                    var createdAtStr = createdAtProp.GetString();
                                    if (!string.IsNullOrEmpty(createdAtStr) && DateTime.TryParse(createdAtStr, out var parsedCreatedAt))
                                    {
                                        createdAt = parsedCreatedAt.ToUniversalTime();
                                    }
                                }
                            }

                            string variantName = null;
                            string productName = null;
                            if (root.TryGetProperty("meta", out var metaObj))
                            {
                                if (metaObj.TryGetProperty("variant_name", out var variantNameProp))
                                {
                                    variantName = variantNameProp.GetString();
                                }

                                if (metaObj.TryGetProperty("product_name", out var productNameProp))
                                {
                                    productName = productNameProp.GetString();
                                }
                            }

                            // ✅ Detect trial vs paid
                            if (!string.IsNullOrEmpty(variantName))
                            {
                                // Same rule as in online validation, but with no cached value to
                                // fall back on: if neither test applies the license stays
                                // non-trial.
                                isTrialLicense = variantName.ToLower().Contains("trial");
                            }
                            else if (expiresAt.HasValue && createdAt.HasValue)
                            {
                                // Fallback: Wenn Lizenz in ~30 Tagen abläuft → wahrscheinlich Trial
                                var daysUntilExpiry = (int)(expiresAt.Value - createdAt.Value).TotalDays;
                                isTrialLicense = daysUntilExpiry <= 30;
                            }

                            return new ActivationResult
                            {
                                Success = true,
                                InstanceId = instanceId,
                                CustomerEmail = customerEmail,
                                ExpiresAt = expiresAt,
                                IsTrialLicense = isTrialLicense,
                                CreatedAt = createdAt,
                                VariantName = variantName,
                                ProductName = productName
                            };
                        }

                        // Reached when the JSON has no activated field at all.
                        return new ActivationResult
                        {
                            Success = false,
                            ErrorMessage = "Invalid API response."
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and JSON exception messages become the ErrorMessage that
                // ActivateLicense copies into StatusMessage.
                return new ActivationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }
        /// <summary>
        /// Get diagnostic information for debugging
        /// </summary>
        public static string GetDiagnosticInfo()
        {
            try
            {
                var info = new StringBuilder();
                info.AppendLine("=== LemonSqueezy License Diagnostics ===");
                // Uses local time, unlike the UTC values used by the license logic.
                info.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                info.AppendLine();

                // Hardware ID
                info.AppendLine("--- Hardware ID ---");
                // The inner try keeps a hardware-ID failure from cutting off the rest of the
                // report.
                try
                {
                    string hardwareId = GenerateHardwareId();
                    info.AppendLine($"Hardware ID: {hardwareId}");
                }
                catch (Exception ex)
                {
                    info.AppendLine($"Hardware ID Error: {ex.Message}");
                }
                info.AppendLine();

                // License Status
                info.AppendLine("--- License Status ---");
                info.AppendLine($"Is Licensed: {IsLicensed}");
                info.AppendLine($"Status: {StatusMessage}");
                info.AppendLine($"License File Exists: {File.Exists(LICENSE_FILE_PATH)}");
                info.AppendLine();

                // Cached License Data
                info.AppendLine("--- Cached License Data ---");
                // A cache read error here can overwrite StatusMessage, but only after the status
                // line above has been written.
                var cachedData = GetLocalLicenseCache();
                if (cachedData != null)
                {
                    info.AppendLine($"Customer Email: {cachedData.CustomerEmail}");
                    // Cached timestamps are printed as stored, without time-zone conversion.
                    info.AppendLine($"Last Successful Validation: {cachedData.LastSuccessfulValidation:yyyy-MM-dd HH:mm:ss}");
                    info.AppendLine($"Last Attempt: {cachedData.LastAttempt:yyyy-MM-dd HH:mm:ss}");
                    info.AppendLine($"Store ID: {cachedData.StoreId}");
                    info.AppendLine($"Product ID: {cachedData.ProductId}");
                }
                else
                {
                    info.AppendLine("No license data cached");
                }

                return info.ToString();
            }
            catch (Exception ex)
            {
                return $"Diagnostic Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Get the path to the license file for debugging
        /// </summary>
        public static string GetLicenseFilePath()
        {
            return LICENSE_FILE_PATH;
        }

        /// <summary>
        /// Carries results from ActivateWithLemonSqueezyAsync to ActivateLicense. A failed result
        /// sets only ErrorMessage; a successful one sets the other fields and leaves ErrorMessage
        /// null.
        /// </summary>
        private class ActivationResult
        {
            public bool Success { get; set; }
            public string InstanceId { get; set; }
            public string CustomerEmail { get; set; }
            public string ErrorMessage { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public bool IsTrialLicense { get; set; }
            public DateTime? CreatedAt { get; set; }
            public string VariantName { get; set; }
            public string ProductName { get; set; }
        }
    }
}
