using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    public sealed class CachedIssue
    {
        public int Start { get; set; }
        public int End { get; set; }
        public List<string> Suggestions { get; set; } = new List<string>();
        public string Word { get; set; }
    }

    /// <summary>
    /// On-disk cache of sentence -> issues mappings, persisted per AI profile.
    ///
    /// Storage: <c>%APPDATA%\LT-Spelling-1\cache\{profile}.json</c>, one file per
    /// profile (e.g. provider + model combination), so each model has its own file and
    /// switching models never serves another model's verdicts.
    ///
    /// - Exact (ordinal) match on the sentence text.
    /// - Stored as a flat {sentence: entry} JSON dictionary.
    /// - Reload-on-change: before saving, entries written to the file by another process
    ///   since it was last read are merged in, so concurrent processes don't stomp each
    ///   other.
    /// - Direct write with retries.
    /// - 4 MB estimated size ceiling per profile, enforced by LRU eviction.
    /// </summary>
    public static class SentenceCache
    {
        /// <summary>
        /// Maximum estimated size of the JSON file per profile, in bytes. When exceeded,
        /// the least recently used entries are pruned.
        /// </summary>
        private const long MaxFileBytes = 4L * 1024 * 1024;

        /// <summary>Hard cap on entry count, on top of the byte cap. Safety net.</summary>
        private const int MaxEntriesHardCap = 12000;

        private sealed class Entry
        {
            public long LastUsedTicks { get; set; }
            public List<CachedIssue> Issues { get; set; } = new List<CachedIssue>();
        }

        private sealed class ProfileState
        {
            public readonly ConcurrentDictionary<string, Entry> Entries =
                new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
            public readonly object SaveLock = new object();
            public volatile bool Dirty;
            public volatile bool SaveScheduled;
            public bool Loaded;
            public DateTime LastLoadedFileUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Keys are compared case-insensitively, matching how Windows treats the file names built
        /// from them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ProfileState> Profiles =
            new ConcurrentDictionary<string, ProfileState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 8-hex fingerprint-suffixed profile name per base name (LocalProfileName),
        /// memoized for the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LocalProfiles =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Override the cache directory at tests / process startup time.</summary>
        public static string DirectoryOverride { get; set; }

        /// <summary>
        /// Cache "profile" name for the bundled local engine.
        ///
        /// The base name is suffixed with a hash of the assembly version, the assembly file
        /// and the bundled dictionary files, so a different build never reads another
        /// build's cache. Memoized per process. Stale files for the same base name are
        /// deleted once per process per name.
        /// </summary>
        public static string LocalProfileName(string baseName)
        {
            // The tag is an FNV-1a 32-bit hash of the version, assembly size and time, and the
            // size and time of each data file, so any rebuild or data change yields a new profile
            // name.
            return LocalProfiles.GetOrAdd(baseName, name =>
            {
                // If anything below throws, the tag stays "0", and the name still gets a suffix of
                // fixed form.
                string tag = "0";
                try
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append(typeof(SentenceCache).Assembly.GetName().Version);
                    var asm = new System.IO.FileInfo(typeof(SentenceCache).Assembly.Location);
                    sb.Append('|').Append(asm.Exists ? (asm.Length + ":" + asm.LastWriteTimeUtc.Ticks) : "-");
                    string dataDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    foreach (var n in new[] { "dict.bin", "lt_freq.bin" })
                    {
                        var fi = new System.IO.FileInfo(System.IO.Path.Combine(dataDir, n));
                        sb.Append('|').Append(fi.Exists ? (fi.Length + ":" + fi.LastWriteTimeUtc.Ticks) : "-");
                    }
                    // FNV offset basis and prime; unsigned arithmetic wraps silently, so overflow
                    // is part of the hash.
                    uint h = 2166136261;
                    string s = sb.ToString();
                    for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619;
                    tag = h.ToString("x8");
                }
                catch { }
                string profileName = name + "_" + tag;
                try
                {
                    string cacheDir = CacheDirectory;
                    if (System.IO.Directory.Exists(cacheDir))
                    {
                        // The glob also matches other base names that merely start with this one;
                        // the equality and length checks keep those files from being deleted.
                        foreach (var f in System.IO.Directory.GetFiles(cacheDir, name + "*.json"))
                        {
                            string stem = System.IO.Path.GetFileNameWithoutExtension(f);
                            // Deletes the unsuffixed file and any same-length suffixed sibling
                            // except the current one, so only files shaped like name_xxxxxxxx are
                            // removed.
                            if (string.Equals(stem, name, StringComparison.OrdinalIgnoreCase)
                                || (stem.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(stem, profileName, StringComparison.OrdinalIgnoreCase)
                                    && stem.Length == profileName.Length))
                                System.IO.File.Delete(f);
                        }
                    }
                }
                catch { /* stale prefixed files are harmless */ }
                // GetOrAdd may run this factory more than once under a race, so the cleanup can
                // repeat; deleting an absent file is harmless.
                return profileName;
            });
        }

        private static string CacheDirectory =>
            !string.IsNullOrEmpty(DirectoryOverride)
                ? DirectoryOverride
                : System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LT-Spelling-1", "cache");

        private static string SanitizeProfileName(string profile)
        {
            // Characters invalid in file names become underscores. Null and "" share one state in
            // Profiles, so both map to the same file.
            string safe = string.IsNullOrEmpty(profile) ? "default" : profile;
            // Distinct profiles can sanitize to the same file name, for example "a/b" and "a:b"
            // both map to "a_b".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            return safe;
        }

        private static string PathFor(string profile) =>
            System.IO.Path.Combine(CacheDirectory, SanitizeProfileName(profile) + ".json");

        // ---------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------

        /// <summary>
        /// Returns true and populates <paramref name="issues"/> if the cache contains this
        /// (profile, sentence) pair. Updates the entry's LRU timestamp on hit.
        /// </summary>
        public static bool TryGet(string profile, string sentenceText, out List<CachedIssue> issues)
        {
            issues = null;
            if (string.IsNullOrEmpty(sentenceText)) return false;
            var state = GetOrLoadProfile(profile);
            // Matching is ordinal and exact, so case or whitespace differences count as separate
            // sentences.
            if (!state.Entries.TryGetValue(sentenceText, out var entry)) return false;
            // The entry is shared with any other reader; the timestamp update is unsynchronized,
            // and a lost update only skews eviction order.
            entry.LastUsedTicks = DateTime.UtcNow.Ticks;
            // The returned list is the cached instance itself, and changes to it alter the cache.
            issues = entry.Issues;
            return true;
        }

        /// <summary>
        /// Stores (sentence, issues) for the given profile. Persisted asynchronously, so this
        /// is cheap on the caller thread.
        /// </summary>
        public static void Store(string profile, string sentenceText, List<CachedIssue> issues)
        {
            // Empty sentences are never cached, so TryGet returns false for them too.
            if (string.IsNullOrEmpty(sentenceText)) return;
            var state = GetOrLoadProfile(profile);
            // Zero-issue results are cached too: a clean sentence has a stable "no issues" verdict.
            state.Entries[sentenceText] = new Entry
            {
                Issues = issues ?? new List<CachedIssue>(),
                LastUsedTicks = DateTime.UtcNow.Ticks
            };
            // Dirty is set before scheduling, so a save already running may miss this entry; Dirty
            // stays true and a later save picks it up.
            state.Dirty = true;
            ScheduleSave(profile, state);
        }

        /// <summary>
        /// Synchronously flushes any pending changes for the given profile.
        /// </summary>
        public static void Flush(string profile)
        {
            // A null profile maps to "", the same key GetOrLoadProfile uses.
            if (!Profiles.TryGetValue(profile ?? "", out var state)) return;
            if (state.Dirty) SaveNow(profile, state);
        }

        /// <summary>
        /// Flushes pending changes for every known profile, so entries written before the
        /// debounce delay elapsed aren't lost.
        /// </summary>
        public static void FlushAll()
        {
            foreach (var kv in Profiles)
            {
                if (kv.Value.Dirty) SaveNow(kv.Key, kv.Value);
            }
        }

        // ---------------------------------------------------------------
        // Persistence
        // ---------------------------------------------------------------

        private static ProfileState GetOrLoadProfile(string profile)
        {
            string key = profile ?? "";
            var state = Profiles.GetOrAdd(key, _ => new ProfileState());
            // Double-checked: Loaded is not volatile, but the lock makes the second check exact
            // before a load can happen twice.
            if (!state.Loaded)
            {
                // First load: read any existing cache file and seed entries. Run inside the
                // profile-level lock so concurrent first-time readers don't double-load.
                lock (state.SaveLock)
                {
                    if (!state.Loaded)
                    {
                        LoadFromDisk(key, state);
                        state.Loaded = true;
                    }
                }
            }
            return state;
        }

        private static void LoadFromDisk(string profile, ProfileState state)
        {
            try
            {
                var path = PathFor(profile);
                if (!File.Exists(path)) return;
                var dict = DeserializeFile(path);
                if (dict == null) return;
                foreach (var kv in dict)
                    state.Entries[kv.Key] = kv.Value;
                state.LastLoadedFileUtc = File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                // Missing/corrupt cache: continue without prior state.
            }
        }

        private static Dictionary<string, Entry> DeserializeFile(string path)
        {
            try
            {
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json)) return null;
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Flat dictionary {sentence: Entry}.
                return ser.Deserialize<Dictionary<string, Entry>>(json);
            }
            catch
            {
                return null;
            }
        }

        private static void ScheduleSave(string profile, ProfileState state)
        {
            // Only schedule a save if one isn't already pending; all Stores made before
            // the worker runs are written in one go.
            if (state.SaveScheduled) return;
            lock (state.SaveLock)
            {
                if (state.SaveScheduled) return;
                state.SaveScheduled = true;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Small debounce so a burst of Store() calls coalesces into one file write.
                    Thread.Sleep(2000);
                    SaveNow(profile, state);
                }
                catch { /* cache failure must never break a scan */ }
            });
        }

        private static void SaveNow(string profile, ProfileState state)
        {
            lock (state.SaveLock)
            {
                // Cleared first so a Store arriving during this write schedules a new save instead
                // of being dropped.
                state.SaveScheduled = false;
                if (!state.Dirty) return;
                // Cleared before the snapshot, so a Store arriving during this write leaves it set
                // for the save it schedules.
                state.Dirty = false;
                try
                {
                    string path = PathFor(profile);
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // Merge in any entries written to disk by another process since we
                    // last looked. A disk entry replaces ours only if it was used more
                    // recently.
                    if (File.Exists(path) && File.GetLastWriteTimeUtc(path) > state.LastLoadedFileUtc)
                    {
                        var disk = DeserializeFile(path);
                        if (disk != null)
                        {
                            foreach (var kv in disk)
                            {
                                // Ties keep the in-memory entry, since only a strictly newer disk
                                // timestamp replaces it.
                                if (!state.Entries.TryGetValue(kv.Key, out var mine)
                                    || kv.Value.LastUsedTicks > mine.LastUsedTicks)
                                {
                                    state.Entries[kv.Key] = kv.Value;
                                }
                            }
                        }
                    }

                    // Pruning follows the merge, so entries pulled in from disk count toward the
                    // caps.
                    PruneIfTooLarge(state);

                    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // Snapshot to a plain dictionary for serialization.
                    var snapshot = state.Entries.ToDictionary(kv => kv.Key, kv => kv.Value);
                    string json = ser.Serialize(snapshot);

                    WriteWithRetry(path, json);
                    // The time recorded is our own write's, so the next save does not re-merge our
                    // own output.
                    state.LastLoadedFileUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UtcNow;
                }
                catch
                {
                    // Persistence failure should be silent; we keep the in-memory cache.
                    state.Dirty = true; // try again on next save
                }
            }
        }

        private static void WriteWithRetry(string path, string content)
        {
            // Direct write, retried with increasing delays when the file is locked.
            Exception lastEx = null;
            // Five attempts with waits of 150, 300, 450, 600 and 750 ms, about 2.25 s in total
            // before giving up.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    File.WriteAllText(path, content, System.Text.Encoding.UTF8);
                    return;
                }
                catch (IOException ex)         { lastEx = ex; Thread.Sleep(150 * (attempt + 1)); }
                catch (UnauthorizedAccessException ex) { lastEx = ex; Thread.Sleep(150 * (attempt + 1)); }
            }
            // All retries exhausted: surface the failure so SaveNow's outer catch can
            // re-mark the profile dirty.
            if (lastEx != null) throw lastEx;
        }

        private static void PruneIfTooLarge(ProfileState state)
        {
            if (state.Entries.Count <= MaxEntriesHardCap
                && state.Entries.Sum(kv => (long)(kv.Key.Length + 64) * 2 + kv.Value.Issues.Count * 48L)
                   <= MaxFileBytes)
            {
                return;
            }
            // Drops to 70% of the smaller of count and cap. With 12,500 entries the target is
            // 8,400, so the 4,100 least recently used are removed.
            int target = (int)(Math.Min(MaxEntriesHardCap, state.Entries.Count) * 0.7);
            var toDrop = state.Entries
                .OrderBy(kv => kv.Value.LastUsedTicks)
                .Select(kv => kv.Key)
                .Take(Math.Max(0, state.Entries.Count - target))
                .ToList();
            // TryRemove ignores keys already removed by another thread.
            foreach (var k in toDrop) state.Entries.TryRemove(k, out _);
        }
    }
}
