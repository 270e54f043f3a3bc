/*
 * Keeps three values in three copies: the trial start, the latest time the app was seen and the
 * entered license key. The copies are a current-user registry value and two per-user files, and
 * Persist writes the same DPAPI CurrentUser-protected, Base64-encoded "ticks|ticks|key" string to
 * all of them. On first use, EnsureLoaded reads all three copies, merges the readable ones and
 * writes the merged record back. Later reads use the cached record under the Gate lock until
 * Reload is called. If copies exist but none can be decoded, the integrity block is set, and only
 * TrySetLicenseKey clears it. RecordHeartbeat advances the last-seen time or flags a clock
 * rollback, and either flag makes the trial count as expired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SpellChecker.Licensing
{
    /// <summary>
    /// <para>Tiriamųjų dienų ir rakto saugykla.</para>
    /// <para>Laikoma KELIOSE vietose — CurrentUser registre, Roaming faile ir LocalAppData faile — kiekviena DPAPI-apsaugota (šifruota šitam Windows vartotojui). Pirmą kartą, kai saugyklos nėra (nauja mašina / naujas vartotojas), prasideda pilnas 14-os dienų tiriamasis laikotarpis.</para>
    /// <para>Jei saugykla egzistuoja, bet nė viena neperskaitoma: TIRIAMASIS BLOKUOJAMAS. Naujas raktas tai ištaiso.</para>
    /// </summary>
    public static class TrialStore
    {
        /// <summary>
        /// TrialDaysRemaining subtracts the whole elapsed days from this value.
        /// </summary>
        public const int TrialDays = 14;

        private const string RegistryKeyPath = @"Software\LT-Spelling-1\Trial";
        private const string RegistryValueName = "Data";

        // Fiksuota entropija — bendra visoms trims saugykloms.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LT-Spelling-1.Trial.v1");

        /// <summary>
        /// These replace the roaming file path, the local file path, the registry subkey and the
        /// clock. A null or empty value, or a null clock, means the default is used.
        /// </summary>
        public static string PathOverride { get; set; }
        public static string LocalPathOverride { get; set; }
        public static string RegistryKeyOverride { get; set; }
        public static Func<DateTime> UtcNowOverride { get; set; }

        /// <summary>
        /// Guards the cached state below. _loaded is set under this lock, so one load reads the
        /// stores once even with concurrent callers.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _loaded;
        private static TrialRecord _record;
        /// <summary>
        /// Neither flag is stored. Both are reset on each load and then set again from the reads
        /// and from heartbeats.
        /// </summary>
        private static bool _clockRollbackDetected;
        private static bool _integrityBlocked;

        private static DateTime NowUtc
        {
            get { return UtcNowOverride == null ? DateTime.UtcNow : UtcNowOverride(); }
        }

        private static string RoamingFilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(PathOverride))
                {
                    return PathOverride;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LT-Spelling-1", "trial.dat");
            }
        }

        private static string RegistryPath
        {
            get { return !string.IsNullOrEmpty(RegistryKeyOverride) ? RegistryKeyOverride : RegistryKeyPath; }
        }

        private static string LocalFilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(LocalPathOverride))
                {
                    return LocalPathOverride;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LT-Spelling-1", "trial.dat");
            }
        }

        public static bool ClockRollbackDetected
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    return _clockRollbackDetected;
                }
            }
        }

        public static bool IsIntegrityBlocked
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    return _integrityBlocked;
                }
            }
        }

        public static DateTime FirstRunUtc
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    return _record.FirstRunUtc;
                }
            }
        }

        public static string LicenseKeyText
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    return _record.LicenseKeyText ?? "";
                }
            }
        }

        /// <summary>
        /// The key is verified before anything is stored, so an invalid key leaves the record and
        /// the integrity block untouched. A valid key is trimmed, clears the block and is written
        /// to all three stores.
        /// </summary>
        public static bool TrySetLicenseKey(string licenseKeyText, out LicenseInfo info, out string error)
        {
            if (!LicenseVerifier.TryVerify(licenseKeyText, out info, out error))
            {
                return false;
            }

            EnsureLoaded();
            lock (Gate)
            {
                _record.LicenseKeyText = licenseKeyText.Trim();
                _integrityBlocked = false;
                Persist();
            }
            return true;
        }

        /// <summary>
        /// Re-verifies the stored key on every access rather than caching the outcome.
        /// </summary>
        public static bool IsLicensed
        {
            get
            {
                string text = LicenseKeyText;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }
                LicenseInfo ignored;
                string why;
                return LicenseVerifier.TryVerify(text, out ignored, out why);
            }
        }

        public static bool TryGetLicenseInfo(out LicenseInfo info)
        {
            string why;
            return LicenseVerifier.TryVerify(LicenseKeyText, out info, out why);
        }

        // Paskutinis patikrintas momentas nekrinta, kai laikrodis bandomas atgal.
        public static int TrialDaysElapsed
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    // For example, FirstRunUtc on day 0, LastSeenUtc on day 10 and the clock set
                    // back to day 3 give a horizon of day 10. That is 10 elapsed days, leaving 4
                    // remaining. Partial days are floored, and a negative span counts as 0.
                    DateTime horizon = NowUtc > _record.LastSeenUtc ? NowUtc : _record.LastSeenUtc;
                    double elapsed = (horizon - _record.FirstRunUtc).TotalDays;
                    return elapsed < 0 ? 0 : (int)Math.Floor(elapsed);
                }
            }
        }

        public static int TrialDaysRemaining
        {
            get
            {
                // The result is clamped at zero; for example, 16 elapsed days give 0 rather than
                // -2.
                int remaining = TrialDays - TrialDaysElapsed;
                return remaining > 0 ? remaining : 0;
            }
        }

        /// <summary>
        /// A detected rollback or an integrity block expires the trial even while days remain.
        /// IsUsable still holds as long as a valid key is stored.
        /// </summary>
        public static bool IsTrialExpired { get { return ClockRollbackDetected || IsIntegrityBlocked || TrialDaysRemaining <= 0; } }

        public static bool IsUsable { get { return IsLicensed || !IsTrialExpired; } }

        /// <summary>
        /// A clock earlier than LastSeenUtc sets the rollback flag without moving LastSeenUtc. A
        /// later heartbeat at or after that time clears the flag. The record is persisted in both
        /// cases.
        /// </summary>
        public static void RecordHeartbeat()
        {
            EnsureLoaded();
            lock (Gate)
            {
                DateTime now = NowUtc;
                if (now < _record.LastSeenUtc)
                {
                    _clockRollbackDetected = true;
                }
                else
                {
                    _record.LastSeenUtc = now;
                    _clockRollbackDetected = false;
                }
                Persist();
            }
        }

        /// <summary>
        /// Clearing _loaded makes EnsureLoaded read and merge all three stores again, and it resets
        /// both flags.
        /// </summary>
        public static void Reload()
        {
            lock (Gate)
            {
                _loaded = false;
            }
            EnsureLoaded();
        }

        // ---------------- įkėlimas / išsaugojimas ----------------

        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_loaded)
                {
                    return;
                }
                _loaded = true;
                _clockRollbackDetected = false;
                _integrityBlocked = false;

                // Read order matters only for the key: the registry comes first, then the roaming
                // file, then the local file.
                ReadResult[] reads = new ReadResult[]
                {
                    ReadFromRegistry(),
                    ReadFromFile(RoamingFilePath),
                    ReadFromFile(LocalFilePath)
                };

                bool anyPresent = false;
                List<TrialRecord> parsed = new List<TrialRecord>();
                foreach (ReadResult r in reads)
                {
                    if (r.Present) anyPresent = true;
                    if (r.Record != null) parsed.Add(r.Record);
                }

                // Merging keeps the earliest FirstRunUtc and the latest LastSeenUtc among the
                // readable copies, so a newer start date in one copy does not shorten the elapsed
                // time. For example, first runs on days 2 and 5 with last-seen days 8 and 6 merge
                // to a first run on day 2 and last seen on day 8. The key is the first non-blank
                // one in read order.
                if (parsed.Count > 0)
                {
                    DateTime first = parsed[0].FirstRunUtc;
                    DateTime last = parsed[0].LastSeenUtc;
                    string bestKey = parsed[0].LicenseKeyText;
                    foreach (TrialRecord r in parsed)
                    {
                        if (r.FirstRunUtc < first) first = r.FirstRunUtc;
                        if (r.LastSeenUtc > last) last = r.LastSeenUtc;
                        if (string.IsNullOrWhiteSpace(bestKey) && !string.IsNullOrWhiteSpace(r.LicenseKeyText)) bestKey = r.LicenseKeyText;
                    }
                    _record = new TrialRecord { FirstRunUtc = first, LastSeenUtc = last, LicenseKeyText = bestKey };
                }
                else if (anyPresent)
                {
                    // Saugykla egzistavo, bet nė viena neperskaitoma: tiriamasis blokuojamas,
                    // naujo rakto įvedimas viską atstato.
                    DateTime now = NowUtc;
                    _record = new TrialRecord { FirstRunUtc = now, LastSeenUtc = now, LicenseKeyText = "" };
                    _integrityBlocked = true;
                }
                else
                {
                    // Pirmas paleidimas — pilnas tiriamasis laikotarpis.
                    DateTime now = NowUtc;
                    _record = new TrialRecord { FirstRunUtc = now, LastSeenUtc = now, LicenseKeyText = "" };
                }

                // A blocked record is not written, so the unreadable copies stay as they are until
                // TrySetLicenseKey stores a valid key and persists.
                if (!_integrityBlocked)
                {
                    Persist();
                }
            }
        }

        /// <summary>
        /// Callers hold Gate while calling this. All three stores get the same blob, and each
        /// writer swallows its own errors, so one failing store does not stop the others. The outer
        /// catch covers failures while building or protecting the payload.
        /// </summary>
        private static void Persist()
        {
            try
            {
                // The fields are joined with '|' and the dates are written as DateTime.Ticks,
                // which is the format Deserialize splits.
                string payload = _record.FirstRunUtc.Ticks + "|" + _record.LastSeenUtc.Ticks + "|" + _record.LicenseKeyText;
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), Entropy, DataProtectionScope.CurrentUser);
                string blob = Convert.ToBase64String(encrypted);

                WriteToRegistry(blob);
                WriteToFile(RoamingFilePath, blob);
                WriteToFile(LocalFilePath, blob);
            }
            catch { }
        }


        private static ReadResult ReadFromRegistry()
        {
            try
            {
                // A missing subkey or an empty value counts as absent. A value that fails to
                // decode counts as present with a null record. An exception while reading also
                // counts as absent.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string blob = key == null ? null : key.GetValue(RegistryValueName) as string;
                    if (string.IsNullOrEmpty(blob))
                    {
                        return new ReadResult { Present = false, Record = null };
                    }
                    return new ReadResult { Present = true, Record = Deserialize(blob) };
                }
            }
            catch { return new ReadResult { Present = false, Record = null }; }
        }

        private static void WriteToRegistry(string blob)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null) key.SetValue(RegistryValueName, blob, RegistryValueKind.String);
                }
            }
            catch { }
        }

        // ---------------- failai ----------------

        private static ReadResult ReadFromFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return new ReadResult { Present = false, Record = null };
                }
                string blob = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(blob))
                {
                    return new ReadResult { Present = false, Record = null };
                }
                return new ReadResult { Present = true, Record = Deserialize(blob) };
            }
            catch { return new ReadResult { Present = File.Exists(path), Record = null }; }
        }

        private static void WriteToFile(string path, string blob)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, blob, Encoding.UTF8);
            }
            catch { }
        }

        // ---------------- serializacija ----------------

        private static TrialRecord Deserialize(string blob)
        {
            try
            {
                byte[] encrypted = Convert.FromBase64String(blob);
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split('|');
                // Fewer than two fields or non-numeric ticks return null. A missing third field
                // means no key.
                if (parts.Length < 2) return null;
                long first, last;
                if (!long.TryParse(parts[0], out first) || !long.TryParse(parts[1], out last)) return null;
                return new TrialRecord
                {
                    FirstRunUtc = new DateTime(first, DateTimeKind.Utc),
                    LastSeenUtc = new DateTime(last, DateTimeKind.Utc),
                    LicenseKeyText = parts.Length >= 3 ? parts[2] : ""
                };
            }
            catch { return null; }
        }

        private sealed class TrialRecord
        {
            public DateTime FirstRunUtc;
            public DateTime LastSeenUtc;
            public string LicenseKeyText;
        }

        /// <summary>
        /// Present separates a store that exists from one that is absent. Record is null when the
        /// data could not be decoded.
        /// </summary>
        private struct ReadResult
        {
            public bool Present;
            public TrialRecord Record;
        }
    }
}
