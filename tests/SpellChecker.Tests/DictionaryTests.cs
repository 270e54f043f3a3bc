/*
 * Checks the binary dictionary round trip, the lookup tables DictionaryRuntime.Build derives from
 * TestData's entries, and the reader's refusal of an unknown format version.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace SpellChecker.Tests
{
    public class DictionaryTests
    {
        [Fact]
        public void WrittenDictionaryReadsBackTheSameEntries()
        {
            var data = TestData.Dictionary();
            string path = TestData.TempPath("dict.bin");

            DictionaryBinaryWriter.Save(path, data);
            var loaded = DictionaryBinaryReader.Load(path);

            var json = new JavaScriptSerializer();
            // Serializing both object graphs to JSON compares every field at once; the two asserts
            // after it pin that a null Linksnis stays null and an empty Pastaba stays empty rather
            // than becoming null.
            Assert.Equal(json.Serialize(data), json.Serialize(loaded));
            Assert.Null(loaded.VerbRequirements[1].Linksnis);
            Assert.Equal("", loaded.VerbRequirements[1].Pastaba);
        }

        [Fact]
        public void BuildIndexesTheEntries()
        {
            var rt = DictionaryRuntime.Build(TestData.Dictionary());

            // The normalized index is lowercase, so root Kaun is found there as kaun, while
            // RootsByText keeps the spelling as entered.
            Assert.Equal(2, rt.RootsByNormalizedText["kaun"][0].Id);
            Assert.False(rt.RootsByText.ContainsKey("kaun"));
            Assert.Equal("ą", rt.EndingsByFIdFnr[10][104].Gal);
            Assert.Equal(2, rt.EndingsAllByFId[10].Count);
            Assert.Equal(20, rt.PrefixesByText["ne"][0].PrNr);
            // Composite set keys join fields with '|': here PrNr|SaknisId, then
            // Zodis|PrNr|SaknisId|Fnr for the zero-weight Dazniai row, then Fnr|SaknisId|FId for
            // questions.
            Assert.Contains("20|1", rt.BendratysOnlySet);
            Assert.Equal(new[] { "namą|105|1|104" }, rt.DaznisZeroSet);
            Assert.Equal("kuris", rt.KlausimaiByFnr["101|0|10"][0].Klausimas);
            Assert.Equal(2, rt.VerbRequirementsByVerb[7].Count);
        }

        [Fact]
        public void ReaderRefusesUnknownVersion()
        {
            string path = TestData.TempPath("dict.bin");
            // Only a leading Int32 of 3 is written; the reader has to raise
            // InvalidOperationException for that version rather than fail on the data that is not
            // there.
            File.WriteAllBytes(path, BitConverter.GetBytes(3));

            Assert.Throws<InvalidOperationException>(() => DictionaryBinaryReader.Load(path));
        }
    }
}
