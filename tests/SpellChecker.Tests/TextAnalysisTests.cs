/*
 * Exercises WordAnalyzer on TestData's dictionary, and SentenceTokenizer and TextSpan on literal
 * Lithuanian text, checking prefix-root-ending splits, sentence bounds and skipped address spans.
 */
using System.Linq;
using SpellChecker.TextAnalysis;
using Xunit;

namespace SpellChecker.Tests
{
    public class TextAnalysisTests
    {
        [Fact]
        public void AnalyzerSplitsPrefixRootAndEnding()
        {
            var rt = DictionaryRuntime.Build(TestData.Dictionary());

            var a = Assert.Single(WordAnalyzer.AnalyzeSingleWord("nenamas", rt));

            // nenamas splits into prefix ne (20), root nam (id 1) and ending as (101), with case
            // and gender 1 taken from that ending's entry.
            Assert.Equal(new object[] { "ne", 20, "nam", 1, "as", 101, 1, 1 },
                new object[] { a.Priesd, a.PrNr, a.Saknis, a.Id, a.Gal, a.Fnr, a.Linksnis, a.Gim });
            // The questions merge the ending's own with the Klausimai row keyed 101|0|10; BoPrNr
            // comes from the BendratysOnly row for prefix 20 and root 1.
            Assert.Equal(new[] { "kas", "kuris" }, a.Klausimai.OrderBy(k => k));
            Assert.Equal(20, a.BoPrNr);
            // namą has a Dazniai weight of 0, so it yields no analysis at all.
            Assert.Empty(WordAnalyzer.AnalyzeSingleWord("namą", rt));
        }

        [Fact]
        public void ParagraphSplitsIntoSentences()
        {
            const string text = "Kaina 3.14 lito. Atėjo dr. Jonas! Ar tikrai?";

            // Pairs hold start and end offsets; neither a decimal point nor an abbreviation's dot
            // ends a sentence.
            var sentences = SentenceTokenizer.SplitParagraphIntoSentences(text)
                .Select(s => text.Substring(s.Key, s.Value - s.Key));

            Assert.Equal(new[] { "Kaina 3.14 lito.", "Atėjo dr. Jonas!", "Ar tikrai?" }, sentences);
        }

        [Fact]
        public void InitialDotDoesNotEndSentence()
        {
            const string text = "Jis ir J. Jonaitis skaito knygą.";
            int word = text.IndexOf("skaito");

            Assert.False(SentenceTokenizer.IsFirstInSentenceOrLine(text, text.IndexOf("Jonaitis")));
            // A lone capital initial with a dot is not a sentence end, and the sentence text
            // leaves out the final period.
            Assert.Equal("Jis ir J. Jonaitis skaito knygą",
                SentenceTokenizer.ExtractSentenceContext(text, word, word + "skaito".Length).SentenceText);
        }

        [Fact]
        public void IgnoredSpansCoverAddresses()
        {
            const string text = "Rašykite info@pastas.lt arba www.vu.lt dabar";

            // An e-mail address and a www address come back as spans, in text order.
            var spans = TextSpan.FindIgnoredSpans(text).Select(s => text.Substring(s.Start, s.End - s.Start));

            Assert.Equal(new[] { "info@pastas.lt", "www.vu.lt" }, spans);
        }
    }
}
