using System;
using System.IO;
using Microsoft.Win32;
using SpellChecker.Licensing;
using Xunit;

namespace SpellChecker.Tests
{
    /// <summary>Tests that touch TrialStore's or UiText's statics run one at a time.</summary>
    [CollectionDefinition("Stores", DisableParallelization = true)]
    public class StoresCollection { }

    /// <summary>Points TrialStore and UiText at a fresh temporary folder and registry key.</summary>
    public abstract class StoreTestBase : IDisposable
    {
        protected readonly string Dir = Path.GetDirectoryName(TestData.TempPath("x"));
        protected readonly string Key = @"Software\LT-Spelling-1-Tests\" + Guid.NewGuid().ToString("N");
        protected DateTime Now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        protected StoreTestBase()
        {
            PointTrialStoreAt(Dir, Key, () => Now);
            UiText.RegistryPathOverride = Key;
            UiText.Reload();
        }

        /// <summary>Points TrialStore's files, registry key and clock at a test's own places.</summary>
        internal static void PointTrialStoreAt(string dir, string key, Func<DateTime> now)
        {
            TrialStore.PathOverride = Path.Combine(dir, "roaming.dat");
            TrialStore.LocalPathOverride = Path.Combine(dir, "local.dat");
            TrialStore.RegistryKeyOverride = key + @"\Trial";
            TrialStore.UtcNowOverride = now;
        }

        public void Dispose()
        {
            TrialStore.UtcNowOverride = null;
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            Directory.Delete(Dir, true);
        }
    }
}
