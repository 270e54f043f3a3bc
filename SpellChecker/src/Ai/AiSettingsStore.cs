/*
 * Keeps each AI provider's API key, model name, server address and parallel request limit in a
 * JSON file under the user's application data folder, and keeps mode flags in the current user's
 * registry. EnsureLoaded lazily fills static dictionaries guarded by one lock, and every public
 * getter calls it first. Save and Clear change the dictionaries and rewrite the whole file while
 * holding that lock. Keys are encrypted with Windows DPAPI for the current user, using different
 * entropy per provider, and stored as Base64. An older single-provider file is migrated once when
 * the current file is absent. Saving the first credential or clearing the last one also updates
 * the stored mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SpellChecker.Ai
{
    /// <summary>
    /// Persists OpenAI, Claude, Gemini, and LM Studio API keys per provider (DPAPI-protected when possible).
    /// Storage: %AppData%\LT-Spelling-1\ai.json
    /// </summary>
    public static class AiSettingsStore
    {
        /// <summary>
        /// Extra entropy passed to DPAPI with each key. Because it differs per provider, a
        /// protected blob only unprotects under the provider slot it was written for. Changing any
        /// of these strings makes existing saved keys undecryptable, and the load then drops them
        /// without error.
        /// </summary>
        private static readonly Dictionary<AiProvider, byte[]> Entropy =
            new Dictionary<AiProvider, byte[]>
            {
                { AiProvider.OpenAi, Encoding.UTF8.GetBytes("LT-Spelling-1.OpenAI.ApiKey.v1") },
                { AiProvider.Claude, Encoding.UTF8.GetBytes("LT-Spelling-1.Claude.ApiKey.v1") },
                { AiProvider.Gemini, Encoding.UTF8.GetBytes("LT-Spelling-1.Gemini.ApiKey.v1") },
                { AiProvider.LmStudio, Encoding.UTF8.GetBytes("LT-Spelling-1.LmStudio.ApiKey.v1") }
            };

        /// <summary>
        /// Guards every static dictionary and field below; Monitor locks are reentrant, so a thread
        /// holding it can still call methods that lock it again.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// True once a load has started and not failed; Reload and the catch block in EnsureLoaded
        /// set it back to false.
        /// </summary>
        private static bool _loaded;
        private static AiProvider _currentProvider = AiProvider.OpenAi;
        /// <summary>
        /// Holds decrypted keys. Save and Clear may store null entries instead of removing them, so
        /// every lookup also checks for an empty value.
        /// </summary>
        private static readonly Dictionary<AiProvider, string> ApiKeys = new Dictionary<AiProvider, string>();
        private static readonly Dictionary<AiProvider, string> Models = new Dictionary<AiProvider, string>();
        private static readonly Dictionary<AiProvider, string> BaseUrls = new Dictionary<AiProvider, string>();
        /// <summary>
        /// Save clamps values to 1..MaxLmStudioConcurrency, but the load copies any value of at
        /// least 1 as it is, so GetConcurrency clamps again.
        /// </summary>
        private static readonly Dictionary<AiProvider, int> Concurrencies = new Dictionary<AiProvider, int>();

        /// <summary>
        /// Shape of one provider's block in the JSON file. ApiKeyProtected holds the Base64 DPAPI
        /// blob, and a missing model, address or limit is written as null or zero and skipped on
        /// load.
        /// </summary>
        private sealed class ProviderSettings
        {
            public string ApiKeyProtected { get; set; }
            public string Model { get; set; }
            public string BaseUrl { get; set; }
            public int Concurrency { get; set; }
        }

        private sealed class StoredSettings
        {
            /// <summary>
            /// Stored as the enum's int value; EnsureLoaded falls back to OpenAi when the number is
            /// not a defined member.
            /// </summary>
            public int LastProvider { get; set; }
            public ProviderSettings OpenAi { get; set; }
            public ProviderSettings Claude { get; set; }
            public ProviderSettings Gemini { get; set; }
            public ProviderSettings LmStudio { get; set; }

            // Legacy flat format (OpenAI only)
            public string ApiKeyProtected { get; set; }
            /// <summary>
            /// Read only when migrating the legacy file; WriteUnderLock never fills these two
            /// top-level fields.
            /// </summary>
            public string Model { get; set; }
        }

        /// <summary>
        /// When non-empty, replaces the default file location and also disables the legacy
        /// migration in EnsureLoaded.
        /// </summary>
        public static string PathOverride { get; set; }

        /// <summary>
        /// Returns the stored limit clamped to MaxLmStudioConcurrency, or 1 when none is stored or
        /// it is below 1. For example, a stored 20 yields 16 and a missing entry yields 1. The
        /// clamp applies to every provider, not only LmStudio.
        /// </summary>
        public static int GetConcurrency(AiProvider provider)
        {
            EnsureLoaded();
            lock (Gate)
            {
                if (Concurrencies.TryGetValue(provider, out var c) && c >= 1)
                {
                    return Math.Min(c, MaxLmStudioConcurrency);
                }
            }
            return 1;
        }

        public const int MaxLmStudioConcurrency = 16;

        public static string SettingsPath
        {
            get
            {
                if (!string.IsNullOrEmpty(PathOverride))
                {
                    return PathOverride;
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LT-Spelling-1", "ai.json");
            }
        }

        /// <summary>
        /// Older single-provider file in the same folder; EnsureLoaded reads it only when
        /// PathOverride is unset and the current file does not exist.
        /// </summary>
        private static string LegacySettingsPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LT-Spelling-1", "openai.json");
            }
        }

        public static AiProvider CurrentProvider
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    return _currentProvider;
                }
            }
        }

        /// <summary>
        /// For LmStudio, a non-blank base address counts as the credential because no key is
        /// required; the other providers need a non-empty stored key.
        /// </summary>
        public static bool HasApiKeyFor(AiProvider provider)
        {
            EnsureLoaded();
            lock (Gate)
            {
                if (provider == AiProvider.LmStudio)
                {
                    return BaseUrls.TryGetValue(provider, out var url) && !string.IsNullOrWhiteSpace(url);
                }
                return ApiKeys.TryGetValue(provider, out var key) && !string.IsNullOrEmpty(key);
            }
        }

        public static string GetBaseUrl(AiProvider provider)
        {
            EnsureLoaded();
            lock (Gate)
            {
                return BaseUrls.TryGetValue(provider, out var url) ? url : null;
            }
        }

        public static bool HasApiKey
        {
            get { return HasApiKeyFor(CurrentProvider); }
        }

        public const string LmStudioPlaceholderKey = "lm-studio";

        /// <summary>
        /// When only a base address is set for LmStudio, returns LmStudioPlaceholderKey so callers
        /// get a non-empty key for a configured local server. Otherwise returns whatever was found,
        /// which may be null or empty.
        /// </summary>
        public static string GetApiKey(AiProvider provider)
        {
            EnsureLoaded();
            lock (Gate)
            {
                if (ApiKeys.TryGetValue(provider, out var key) && !string.IsNullOrEmpty(key))
                {
                    return key;
                }
                if (provider == AiProvider.LmStudio && BaseUrls.TryGetValue(provider, out var url)
                    && !string.IsNullOrWhiteSpace(url))
                {
                    return LmStudioPlaceholderKey;
                }
                return key;
            }
        }

        public static string GetApiKey()
        {
            return GetApiKey(CurrentProvider);
        }

        /// <summary>
        /// A blank or missing stored model falls back to the catalog default. For LmStudio, the
        /// chosen name also passes through LmStudioGrammarClient.ResolveModel before it is
        /// returned.
        /// </summary>
        public static string GetModel(AiProvider provider)
        {
            EnsureLoaded();
            lock (Gate)
            {
                string stored;
                var model = Models.TryGetValue(provider, out stored) && !string.IsNullOrWhiteSpace(stored)
                    ? stored
                    : AiModelCatalog.DefaultModel(provider);
                return provider == AiProvider.LmStudio
                    ? LmStudioGrammarClient.ResolveModel(model)
                    : model;
            }
        }

        public static string Model { get { return GetModel(CurrentProvider); } }

        private const string RegistryKeyPath = "Software\\LT-Spelling-1\\Ai";
        private const string RegistryModeValue = "Mode";
        private const string RegistrySentenceRewriteValue = "SentenceRewrite";
        private const string RegistryAnyLanguageValue = "AnyLanguage";

        // Optional HKCU key override.
        public static string RegistryKeyOverride { get; set; }

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the mode, sentence-rewrite and any-language
        /// values.
        /// </summary>
        private static string RegistryPath
        {
            get
            {
                if (!string.IsNullOrEmpty(RegistryKeyOverride)) return RegistryKeyOverride;
                return RegistryKeyPath;
            }
        }

        /// <summary>
        /// Reads the Mode DWORD. A missing key, a non-DWORD value, a number outside AiMode, or any
        /// registry exception all fall through to the credential-based default below.
        /// </summary>
        public static AiMode StoredMode
        {
            get
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                    {
                        var v = key == null ? null : key.GetValue(RegistryModeValue);
                        if (v is int && Enum.IsDefined(typeof(AiMode), (int)v)) return (AiMode)(int)v;
                    }
                }
                catch { }
                // Default tracks credentials: "use AI" while a key is present,
                // "spell check only" on a fresh install. An explicit registry
                // value above always wins, so a deliberate Off survives a key save.
                return HasApiKey ? AiMode.Hybrid : AiMode.Off;
            }
        }

        /// <summary>
        /// No credential for the current provider forces Off whatever the registry says. Otherwise
        /// the any-language flag forces AiOnly, and only then do the stored or default modes apply.
        /// </summary>
        public static AiMode EffectiveMode
        {
            get
            {
                if (!HasApiKey) return AiMode.Off;
                return AnyLanguage ? AiMode.AiOnly : StoredMode;
            }
        }

        /// <summary>
        /// Stores the mode as a DWORD; registry errors are swallowed, so a failed write leaves the
        /// previous value in place without notice.
        /// </summary>
        public static void SetMode(AiMode mode)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null) key.SetValue(RegistryModeValue, (int)mode, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        // Optional override that avoids reading HKCU.
        public static bool? SentenceRewriteOverride { get; set; }

        /// <summary>
        /// A set override bypasses the registry entirely. Otherwise any nonzero DWORD means on, and
        /// a missing key, another value type or an exception means off.
        /// </summary>
        public static bool SentenceRewrite
        {
            get
            {
                if (SentenceRewriteOverride.HasValue) return SentenceRewriteOverride.Value;
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                    {
                        var v = key == null ? null : key.GetValue(RegistrySentenceRewriteValue);
                        return v is int && ((int)v) != 0;
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Writes 1 or 0 as a DWORD and swallows registry errors.
        /// </summary>
        public static void SetSentenceRewrite(bool enabled)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null) key.SetValue(RegistrySentenceRewriteValue,
                        enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        public static bool? AnyLanguageOverride { get; set; }

        /// <summary>
        /// Same lookup rules as SentenceRewrite; when true, EffectiveMode returns AiOnly for any
        /// provider that has a credential.
        /// </summary>
        public static bool AnyLanguage
        {
            get
            {
                if (AnyLanguageOverride.HasValue) return AnyLanguageOverride.Value;
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                    {
                        var v = key == null ? null : key.GetValue(RegistryAnyLanguageValue);
                        return v is int && ((int)v) != 0;
                    }
                }
                catch { return false; }
            }
        }

        public static void SetAnyLanguage(bool enabled)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null) key.SetValue(RegistryAnyLanguageValue,
                        enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows an ellipsis and the last four characters, so "sk-abcd1234" becomes "…1234". Keys
        /// of four characters or fewer appear whole after the ellipsis. The LmStudio placeholder
        /// returns empty because it is not a stored key.
        /// </summary>
        public static string GetMaskedKey(AiProvider provider)
        {
            var key = GetApiKey(provider);
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            if (provider == AiProvider.LmStudio && key == LmStudioPlaceholderKey)
            {
                return "";
            }
            var suffix = key.Length > 4 ? key.Substring(key.Length - 4) : key;
            return "…" + suffix;
        }

        public static string GetMaskedKey()
        {
            return GetMaskedKey(CurrentProvider);
        }

        /// <summary>
        /// These overloads pass a null baseUrl and a concurrency of 0, and both leave the stored
        /// values unchanged.
        /// </summary>
        public static void Save(AiProvider provider, string apiKey, string model)
        {
            Save(provider, apiKey, model, null);
        }

        public static void Save(AiProvider provider, string apiKey, string model, string baseUrl)
        {
            Save(provider, apiKey, model, baseUrl, 0);
        }

        /// <summary>
        /// Updates one provider, makes it current, then rewrites the whole file under the lock. A
        /// blank apiKey keeps any existing key, and records a null entry only when there was none.
        /// A blank model resets to the catalog default. The baseUrl and concurrency apply only to
        /// LmStudio and only when given; for example, 40 is stored as 16 and 0 keeps the old limit.
        /// </summary>
        public static void Save(AiProvider provider, string apiKey, string model, string baseUrl, int concurrency)
        {
            EnsureLoaded();
            bool hadKeyBefore;
            lock (Gate)
            {
                // Sampled before any change, so the check after the lock can tell whether this
                // save supplied the first credential of any provider.
                hadKeyBefore = HasAnyKeyUnderLock();
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    ApiKeys[provider] = apiKey.Trim();
                }
                else if (!ApiKeys.TryGetValue(provider, out string existing) || existing == null)
                {
                    ApiKeys[provider] = null;
                }
                Models[provider] = string.IsNullOrWhiteSpace(model)
                    ? AiModelCatalog.DefaultModel(provider)
                    : model.Trim();
                if (provider == AiProvider.LmStudio && !string.IsNullOrWhiteSpace(baseUrl))
                {
                    BaseUrls[provider] = baseUrl.Trim();
                }
                if (provider == AiProvider.LmStudio && concurrency >= 1)
                {
                    Concurrencies[provider] = Math.Min(concurrency, MaxLmStudioConcurrency);
                }
                _currentProvider = provider;
                // Nothing here catches errors, so a DPAPI or file error reaches the caller after
                // the dictionaries have changed. The file then keeps its previous content while
                // memory holds the new values until Reload.
                WriteUnderLock();
            }
            // First key ever saved flips a fresh install from "spell check only"
            // to "use AI".
            if (!hadKeyBefore && HasApiKeyFor(provider))
            {
                SetMode(AiMode.Hybrid);
            }
        }

        /// <summary>
        /// Clears one provider's key. For LmStudio it also removes the address and limit, because
        /// the address alone counts as that provider's credential. The model and the current
        /// provider stay unchanged.
        /// </summary>
        public static void Clear(AiProvider provider)
        {
            EnsureLoaded();
            lock (Gate)
            {
                ApiKeys[provider] = null;
                if (provider == AiProvider.LmStudio)
                {
                    BaseUrls.Remove(provider);
                    Concurrencies.Remove(provider);
                }
                WriteUnderLock();
            }
            // Removing the last key drops back to the "spell check only" default.
            if (!HasApiKeyFor(AiProvider.OpenAi) && !HasApiKeyFor(AiProvider.Claude)
                && !HasApiKeyFor(AiProvider.Gemini) && !HasApiKeyFor(AiProvider.LmStudio))
            {
                SetMode(AiMode.Off);
            }
        }

        /// <summary>
        /// Caller must hold Gate. Counts a non-blank base address as a credential, matching how
        /// HasApiKeyFor treats LmStudio.
        /// </summary>
        private static bool HasAnyKeyUnderLock()
        {
            foreach (var value in ApiKeys.Values)
            {
                if (!string.IsNullOrEmpty(value)) return true;
            }
            foreach (var value in BaseUrls.Values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return true;
            }
            return false;
        }

        /// <summary>
        /// Discards the in-memory state and re-reads the file, picking up changes written by
        /// another process.
        /// </summary>
        public static void Reload()
        {
            lock (Gate)
            {
                _loaded = false;
            }
            EnsureLoaded();
        }

        /// <summary>
        /// Empties all dictionaries before reading, so a reload never mixes old and new entries.
        /// The current file wins. The legacy file is read only when that file is missing and no
        /// PathOverride is set.
        /// </summary>
        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_loaded)
                {
                    return;
                }
                // Set before reading; the catch block below is the only place that sets it back to
                // false.
                _loaded = true;
                _currentProvider = AiProvider.OpenAi;
                ApiKeys.Clear();
                Models.Clear();
                BaseUrls.Clear();
                Concurrencies.Clear();

                try
                {
                    var path = SettingsPath;
                    if (File.Exists(path))
                    {
                        var json = File.ReadAllText(path, Encoding.UTF8);
                        var serializer = new JavaScriptSerializer();
                        var stored = serializer.Deserialize<StoredSettings>(json);
                        if (stored != null)
                        {
                            // Any number outside the enum falls back to OpenAi rather than failing
                            // the load.
                            _currentProvider = Enum.IsDefined(typeof(AiProvider), stored.LastProvider)
                                ? (AiProvider)stored.LastProvider
                                : AiProvider.OpenAi;
                            LoadProviderUnderLock(AiProvider.OpenAi, stored.OpenAi);
                            LoadProviderUnderLock(AiProvider.Claude, stored.Claude);
                            LoadProviderUnderLock(AiProvider.Gemini, stored.Gemini);
                            LoadProviderUnderLock(AiProvider.LmStudio, stored.LmStudio);
                        }
                    }
                    else if (string.IsNullOrEmpty(PathOverride) && File.Exists(LegacySettingsPath))
                    {
                        var json = File.ReadAllText(LegacySettingsPath, Encoding.UTF8);
                        var serializer = new JavaScriptSerializer();
                        var stored = serializer.Deserialize<StoredSettings>(json);
                        if (stored != null)
                        {
                            _currentProvider = AiProvider.OpenAi;
                            LoadProviderUnderLock(
                                AiProvider.OpenAi,
                                new ProviderSettings
                                {
                                    ApiKeyProtected = stored.ApiKeyProtected,
                                    Model = stored.Model
                                });
                            WriteUnderLock();
                        }
                    }
                }
                catch
                {
                    // Only the decrypted keys are dropped on failure. Models, addresses and limits
                    // that loaded before the error stay in memory, and the provider falls back to
                    // OpenAi only if the failure came before LastProvider was read. The load is not
                    // marked done, so the next call reads the file again before anything rewrites it.
                    ApiKeys.Clear();
                    _loaded = false;
                }
            }
        }

        /// <summary>
        /// Caller must hold Gate. Copies a non-blank model and address and a limit of at least 1,
        /// then decrypts the key. A bad Base64 string, or a blob that does not unprotect for this
        /// user and provider entropy, leaves the provider without a key while its other fields stay
        /// loaded.
        /// </summary>
        private static void LoadProviderUnderLock(AiProvider provider, ProviderSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(settings.Model))
            {
                Models[provider] = settings.Model;
            }
            if (!string.IsNullOrWhiteSpace(settings.BaseUrl))
            {
                BaseUrls[provider] = settings.BaseUrl;
            }
            if (settings.Concurrency >= 1)
            {
                Concurrencies[provider] = settings.Concurrency;
            }
            if (string.IsNullOrEmpty(settings.ApiKeyProtected))
            {
                return;
            }
            try
            {
                var cipher = Convert.FromBase64String(settings.ApiKeyProtected);
                var plain = ProtectedData.Unprotect(
                    cipher, Entropy[provider], DataProtectionScope.CurrentUser);
                ApiKeys[provider] = Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // ignore corrupt entry
            }
        }

        /// <summary>
        /// Caller must hold Gate. Builds the whole file from the dictionaries, encrypting each key
        /// along the way, and overwrites SettingsPath in one write, creating the folder if needed.
        /// All four provider blocks are written even when empty.
        /// </summary>
        private static void WriteUnderLock()
        {
            var stored = new StoredSettings
            {
                LastProvider = (int)_currentProvider,
                OpenAi = ProtectUnderLock(AiProvider.OpenAi),
                Claude = ProtectUnderLock(AiProvider.Claude),
                Gemini = ProtectUnderLock(AiProvider.Gemini),
                LmStudio = ProtectUnderLock(AiProvider.LmStudio)
            };
            var path = SettingsPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var serializer = new JavaScriptSerializer();
            File.WriteAllText(path, serializer.Serialize(stored), Encoding.UTF8);
        }

        /// <summary>
        /// Caller must hold Gate. Missing entries become a null model and address and a zero limit,
        /// which LoadProviderUnderLock ignores. A null or empty key leaves ApiKeyProtected null, so
        /// a cleared key is dropped from the file.
        /// </summary>
        private static ProviderSettings ProtectUnderLock(AiProvider provider)
        {
            Models.TryGetValue(provider, out var model);
            BaseUrls.TryGetValue(provider, out var baseUrl);
            Concurrencies.TryGetValue(provider, out var concurrency);
            var settings = new ProviderSettings
            {
                Model = model,
                BaseUrl = baseUrl,
                Concurrency = concurrency
            };
            if (ApiKeys.TryGetValue(provider, out var key) && !string.IsNullOrEmpty(key))
            {
                var plain = Encoding.UTF8.GetBytes(key);
                var cipher = ProtectedData.Protect(
                    plain, Entropy[provider], DataProtectionScope.CurrentUser);
                settings.ApiKeyProtected = Convert.ToBase64String(cipher);
            }
            return settings;
        }
    }
}
