/*
 * Keeps a per-user identifier in the current user's registry hive. Current reads the stored value
 * under Path. When that value is missing, blank or unreadable, it creates a new GUID, tries to
 * store it and returns it even if the write fails. A non-empty RegistryPathOverride sends both the
 * read and the write to a different subkey.
 */
using System;
using Microsoft.Win32;

namespace SpellChecker.Licensing
{
    /// <summary>
    /// Stabilus naudotojo (į licenciją įrašomo įrenginio) identifikatorius, saugomas
    /// dabartinio naudotojo registre.
    /// </summary>
    internal static class DeviceId
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER, used only when RegistryPathOverride is null or empty.
        /// </summary>
        private const string RegistryPath = @"Software\LT-Spelling-1";
        private const string ValueName = "DeviceId";

        /// <summary>Testams: nukreipti identifikatoriaus saugyklą į atskirą kelią.</summary>
        public static string RegistryPathOverride { get; set; }

        private static string Path
        {
            get { return string.IsNullOrEmpty(RegistryPathOverride) ? RegistryPath : RegistryPathOverride; }
        }

        /// <summary>
        /// Each call goes back to the registry and nothing is cached. Repeated calls return the
        /// same id only once a value has actually been saved.
        /// </summary>
        public static string Current
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Path))
                    {
                        // OpenSubKey gives null when the subkey does not exist. A value that is
                        // not a string becomes null through the as-cast, so both cases lead to a
                        // new id.
                        string existing = key == null ? null : key.GetValue(ValueName) as string;
                        if (!string.IsNullOrWhiteSpace(existing))
                        {
                            return existing;
                        }
                    }
                }
                catch
                {
                    // ignoruojame – kurti naują
                }

                // The "N" format gives 32 hexadecimal digits with no hyphens or braces.
                string created = Guid.NewGuid().ToString("N");
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Path))
                    {
                        if (key != null)
                        {
                            key.SetValue(ValueName, created);
                        }
                    }
                }
                catch
                {
                    // ignoruojame
                }
                // The new id is returned even when saving it failed, so a later call may produce a
                // different one.
                return created;
            }
        }
    }
}
