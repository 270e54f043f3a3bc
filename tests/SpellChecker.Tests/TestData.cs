/*
 * Supplies one small in-memory dictionary shared by the dictionary, analyzer and word-list tests,
 * plus unique temporary paths for the files they write. Each call to Dictionary builds new lists,
 * so a test may change what it gets without touching other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SpellChecker.Tests
{
    /// <summary>A small dictionary: roots "nam", "Kaun"; endings "as", "ą"; prefix "ne".</summary>
    internal static class TestData
    {
        /// <summary>
        /// Other tests look these values up by number, such as FId 10, the FNr codes and the IDs,
        /// so changing any of them changes what those tests expect.
        /// </summary>
        public static DictionaryData Dictionary()
        {
            // Root 2 is capitalised to exercise the normalized index, the prefix with empty text
            // and PrNr 105 is the one the Dazniai rows use for words with no prefix, and the
            // second verb requirement leaves Linksnis null and Pastaba empty for the round-trip
            // checks.
            return new DictionaryData
            {
                Saknys = new List<SaknisEntry>
                {
                    new SaknisEntry { Saknis = "nam", FId = 10, Id = 1, S1 = 3 },
                    new SaknisEntry { Saknis = "Kaun", FId = 10, Id = 2, S2 = 0, Pasitikejimas = 90 }
                },
                Prefixes = new List<PrefixEntry>
                {
                    new PrefixEntry { Pr = "", PrNr = 105 },
                    new PrefixEntry { Pr = "ne", PrNr = 20 }
                },
                Galunes = new List<GaluneEntry>
                {
                    new GaluneEntry { Gal = "as", FId = 10, FNr = 101, Klausimas = "kas", Linksnis = 1, Gim = 1, Dgs = 1, Id = 1 },
                    new GaluneEntry { Gal = "ą", FId = 10, FNr = 104, Zodis = "", Linksnis = 4, Gim = 1, Dgs = 1, Id = 2, Antrinis = 5 }
                },
                // "namą" has weight 0, so the analyzer refuses it.
                Dazniai = new List<DaznisEntry>
                {
                    new DaznisEntry { Id = 1, Zodis = "namą", PrNr = 105, SaknisId = 1, Fnr = 104, Svoris = 0 },
                    new DaznisEntry { Id = 2, Zodis = "namas", PrNr = 105, SaknisId = 1, Fnr = 101, Svoris = 9 }
                },
                BendratysOnly = new List<BendratysOnlyEntry> { new BendratysOnlyEntry { PrNr = 20, SaknisId = 1 } },
                Klausimai = new List<KlausimasEntry> { new KlausimasEntry { Fnr = 101, SaknisId = 0, FId = 10, Klausimas = "kuris" } },
                VerbRequirements = new List<VerbRequirementEntry>
                {
                    new VerbRequirementEntry { Id = 1, VeiksmId = 7, PriesdId = 105, Tipas = 2, Linksnis = 3, Prielinksnis = "į", Eile = 1, Privalomas = true, Pasitikejimas = 80 },
                    new VerbRequirementEntry { Id = 2, VeiksmId = 7, PriesdId = 20, Sangr = 1, Tipas = 1, Pastaba = "" }
                }
            };
        }

        public static string TempPath(string name)
        {
            // Each call makes a new folder, so tests never share files; StoreTestBase passes a
            // throwaway name only to obtain such a folder, which it deletes afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "ltsp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
