using System;
using Microsoft.Win32;

namespace SpellChecker
{
    /// <summary>
    /// Valdo UI kalbos būseną (LT / EN). Bendra visiems Form klasės langams.
    ///
    /// Atmintis: HKCU:\Software\LT-Spelling-1\UiLanguage = "lt" arba "en".
    /// Pagal nutylėjimą — anglų.
    /// </summary>
    public static class UiText
    {
        private const string RegistryPath = @"Software\LT-Spelling-1";
        private const string ValueName = "UiLanguage";

        private static bool _english;
        private static bool _loaded = false;

        /// <summary>
        /// Jei nustatyta, naudosime šį kelią vietoj produkcinio RegistryPath.
        /// </summary>
        public static string RegistryPathOverride { get; set; }

        /// <summary>
        /// An empty override counts as unset, so setting it to "" falls back to RegistryPath.
        /// </summary>
        private static string Path =>
            string.IsNullOrEmpty(RegistryPathOverride) ? RegistryPath : RegistryPathOverride;

        /// <summary>Praneša visiems UI: kalba pasikeitė, atnaujink tekstus.</summary>
        public static event Action Changed;

        public static bool English
        {
            // Reads the registry at most once until Reload is called; later reads return the
            // cached value.
            get { EnsureLoaded(); return _english; }
        }

        /// <summary>Pasirenka tekstą pagal dabartinę UI kalbą.</summary>
        public static string T(string lithuanian, string english)
        {
            return English ? english : lithuanian;
        }

        public static void SetEnglish(bool english)
        {
            EnsureLoaded();
            // Returns early when nothing changes, so Changed fires and the registry is written
            // only on a real switch.
            if (_english == english) return;
            _english = english;
            // Saves before raising Changed, so handlers that call Reload read back the new value
            // when the write succeeded.
            Save();
            Changed?.Invoke();
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before the registry read so a failure is not retried on every access; the catch
            // leaves English selected.
            _loaded = true;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Path))
                {
                    var raw = key?.GetValue(ValueName) as string;
                    // Pagal nutylėjimą — anglų. Skaitome tik LT (jei vartotojas buvo perjungęs į LT).
                    _english = raw == null || !string.Equals(raw, "lt", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                _english = true;
            }
        }

        private static void Save()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Path))
                    key?.SetValue(ValueName, _english ? "en" : "lt");
            }
            catch
            {
                // Registry neveikia — kalba galios tik šioje sesijoje.
            }
        }

        public static void Reload()
        {
            // Only clears the flag; the next English or SetEnglish call reads the registry again
            // under the current Path.
            _loaded = false;
        }
    }
}
