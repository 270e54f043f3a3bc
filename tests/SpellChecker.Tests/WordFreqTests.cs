/*
 * Tests the frequency-list exporters and the suggestion-word writer by writing files and reading
 * them back.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SpellChecker.Tests
{
    public class WordFreqTests
    {
        /// <summary>
        /// Lines split on a space or a tab; namas and Namas are the same word with counts 3 and 2,
        /// and kaunas has only 1.
        /// </summary>
        private const string Text = "namas 3\nNamas\t2\nnamą 5\nnam5 9\nkaunas 1\n";

        [Fact]
        public void ExportMergesDuplicatesAndDropsRareLines()
        {
            string text = TestData.TempPath("freq.txt"), bin = text + ".bin";
            File.WriteAllText(text, Text);

            // With a minimum of 2, kaunas is dropped and the two namas lines merge to 3+2=5; the
            // survivors get IDs from 0 in first-seen order, and Length counts characters, so namą
            // is 4.
            WordFreqExporter.ExportTextToBinary(text, bin, 2);
            var words = WordFreqBinaryReader.Load(bin);

            Assert.Equal(new[] { "0 namas 5 5", "1 namą 5 4", "2 nam5 9 4" },
                words.Select(w => w.Id + " " + w.Word + " " + w.Frequency + " " + w.Length));
        }

        [Fact]
        public void ValidatedExportKeepsOnlyAnalyzedWords()
        {
            string text = TestData.TempPath("freq.txt"), bin = text + ".bin";
            File.WriteAllText(text, Text);
            var rt = DictionaryRuntime.Build(TestData.Dictionary());

            // Validation leaves only namas: namą has weight 0 and nam5 cannot be analysed against
            // TestData.
            WordFreqExporter.ExportTextToBinaryValidated(text, bin, 2, rt);

            var word = Assert.Single(WordFreqBinaryReader.Load(bin));
            Assert.Equal("namas", word.Word);
            Assert.Equal(5, word.Frequency);
        }

        [Fact]
        public void SuggestionWordsAreWrittenInTheCommentedOrder()
        {
            string path = TestData.TempPath("sugg.bin");
            SuggestionWordBinaryWriter.Save(path, new System.Collections.Generic.List<SuggestionWordEntry>
            {
                new SuggestionWordEntry { Id = 7, Word = "Namas", Normalized = null, Frequency = 42, MorphologyMatch = true }
            });

            using (var br = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                // Two Int32 values, each 1 here, come before the entry; then come Id, Word,
                // Normalized (null written as an empty string), Frequency and MorphologyMatch, and
                // the stream ends.
                Assert.Equal(1, br.ReadInt32());
                Assert.Equal(1, br.ReadInt32());
                Assert.Equal(7, br.ReadInt32());
                Assert.Equal("Namas", br.ReadString());
                Assert.Equal("", br.ReadString());
                Assert.Equal(42, br.ReadInt32());
                Assert.True(br.ReadBoolean());
                Assert.Equal(br.BaseStream.Length, br.BaseStream.Position);
            }
        }
    }
}
