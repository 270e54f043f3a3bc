// Stands in for the shipped dictionary and word list (Data/dict.bin, Data/lt_freq.bin, made from the SQL Server
// tables that Loader reads): when they are missing beside WordHost.exe, a few words are written there, an adjective
// ("gražus", "graži") and two nouns ("namas", "diena"), so that a check finds misspellings and agreement errors.
using SpellChecker;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WordHost
{
    internal static class SampleData
    {
        public static void WriteIfMissing(string dataDir)
        {
            if (File.Exists(Path.Combine(dataDir, "dict.bin"))) return;
            Directory.CreateDirectory(dataDir);
            DictionaryBinaryWriter.Save(Path.Combine(dataDir, "dict.bin"), new DictionaryData
            {
                Saknys = new List<SaknisEntry>
                {
                    new SaknisEntry { Saknis = "graž", FId = 1001, Id = 1 },
                    new SaknisEntry { Saknis = "dien", FId = 900, Id = 2 },
                    new SaknisEntry { Saknis = "nam", FId = 901, Id = 3 }
                },
                Prefixes = new List<PrefixEntry> { new PrefixEntry { Pr = "", PrNr = 105 } },
                // Adjective forms are numbered in 201..514, noun forms in 800..999; Gim 1 is masculine, 2 feminine.
                Galunes = new List<GaluneEntry>
                {
                    new GaluneEntry { Gal = "us", FId = 1001, FNr = 201, Gim = 1, Dgs = 1, Linksnis = 1, Id = 1, Klausimas = "koks" },
                    new GaluneEntry { Gal = "i", FId = 1001, FNr = 202, Gim = 2, Dgs = 1, Linksnis = 1, Id = 2, Klausimas = "kokia" },
                    new GaluneEntry { Gal = "a", FId = 900, FNr = 801, Gim = 2, Dgs = 1, Linksnis = 1, Id = 3, Klausimas = "kas" },
                    new GaluneEntry { Gal = "as", FId = 901, FNr = 802, Gim = 1, Dgs = 1, Linksnis = 1, Id = 4, Klausimas = "kas" }
                },
                Dazniai = new List<DaznisEntry>(),
                BendratysOnly = new List<BendratysOnlyEntry>(),
                Klausimai = new List<KlausimasEntry>(),
                VerbRequirements = new List<VerbRequirementEntry>()
            });
            var words = new[] { "gražus", "graži", "diena", "namas" }
                .Select((w, i) => new WordFreqEntry { Id = i + 1, Word = w, Frequency = 100, Length = w.Length }).ToList();
            WordFreqBinaryWriter.Save(Path.Combine(dataDir, "lt_freq.bin"), words);
        }
    }
}
