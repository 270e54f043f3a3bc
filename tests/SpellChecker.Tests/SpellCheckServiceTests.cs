/*
 * Checks SpellCheckService end to end over the sample data: plain word checks, sentence-start
 * capitals, agreement with nearby words, case filtering after prepositions, lexeme IDs, numbers
 * and acronyms, quoted text and cached suggestions. NewService builds a fresh service for each use
 * from the dictionary and the frequency list, and CheckInSentence supplies the surrounding
 * sentence as a WordContext so the context rules take part.
 */
using System;
using System.IO;
using System.Linq;
using SpellChecker;
using SpellChecker.TextAnalysis;
using Xunit;

namespace SpellChecker.Tests
{
    /// <summary>
    /// Runs the engine over the sample dictionary and word list shipped in Data/.
    /// </summary>
    public class SpellCheckServiceTests
    {
        private static SpellCheckService NewService()
        {
            // The path is built from the base directory, so the Data folder has to be copied next
            // to the test assembly.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            DictionaryRuntime runtime = DictionaryRuntime.Build(DictionaryBinaryReader.Load(Path.Combine(dir, "dict.bin")));
            // The words are loaded checked against the runtime before the suggestion index is
            // built from them.
            var words = WordFreqTextLoader.LoadFromTextFileValidated(Path.Combine(dir, "lt_freq.txt"), 1, runtime);
            return new SpellCheckService(new SuggestionIndex(words), runtime);
        }

        private static SpellCheckResponse CheckInSentence(SpellCheckService service, string sentence, int start, int end)
        {
            // The context is computed for the span start..end, giving the sentence text, its
            // tokens and which token is the target.
            SentenceContextInfo info = SentenceTokenizer.ExtractSentenceContext(sentence, start, end);
            var context = new WordContext { SentenceText = info.SentenceText, Tokens = info.Tokens, TargetTokenIndex = info.TargetTokenIndex };
            // The word passed in is that same span cut from the sentence; start == 0 marks it as
            // first in the sentence.
            return service.CheckWord(sentence.Substring(start, end - start), 5, start == 0, false, false, context);
        }

        [Fact]
        public void CheckWord_KnownWord_MisspellingAndEmptyInput()
        {
            SpellCheckService service = NewService();

            Assert.Equal(SpellCheckStatus.ExactLexiconMatch, service.CheckWord("namas", 5, false, false, false).Status);
            // Whitespace-only input is reported as EmptyInput rather than checked.
            Assert.Equal(SpellCheckStatus.EmptyInput, service.CheckWord("  ", 5, false, false, false).Status);

            SpellCheckResponse misspelt = service.CheckWord("nammas", 5, false, false, false);
            Assert.Equal(SpellCheckStatus.SuggestionsFound, misspelt.Status);
            // One inserted letter gives a distance of 1 to the known form.
            Assert.Equal("namas", misspelt.Suggestions[0].Word);
            Assert.Equal(1, misspelt.Suggestions[0].Distance);
        }

        [Fact]
        public void CheckWord_LowercaseFirstWordOfSentence_GetsCapitalised()
        {
            // The third argument marks the word as first in its sentence, so even a correct
            // lowercase word yields one capitalised suggestion.
            SpellCheckResponse response = NewService().CheckWord("aš", 5, true, false, false);

            Assert.Equal(SpellCheckStatus.SuggestionsFound, response.Status);
            Assert.Equal(new[] { "Aš" }, response.Suggestions.Select(s => s.Word));
        }

        [Fact]
        public void CheckWord_CorrectSentence_AcceptsEveryWord()
        {
            SpellCheckService service = NewService();
            const string sentence = "Ji skaito gerą knygą su geru namu.";

            foreach (ContextToken token in SentenceTokenizer.ExtractContextTokens(sentence).Where(t => t.IsWord))
            {
                Assert.Equal(SpellCheckStatus.ExactLexiconMatch, CheckInSentence(service, sentence, token.Start, token.End).Status);
            }
        }

        /// <summary>
        /// A wrong adjective ending beside a nominative noun, and a singular verb after a plural
        /// pronoun, each get the agreeing form as the top suggestion.
        /// </summary>
        [Theory]
        [InlineData("Jis gera namas.", "gera", "geras")]
        [InlineData("Mes skaitau knygą.", "skaitau", "skaitome")]
        public void CheckWord_AgreementErrorInSentence_SuggestsAgreeingForm(string sentence, string word, string expected)
        {
            int start = sentence.IndexOf(word, StringComparison.Ordinal);
            SpellCheckResponse response = CheckInSentence(NewService(), sentence, start, start + word.Length);

            Assert.Equal(SpellCheckStatus.SuggestionsFound, response.Status);
            Assert.Equal(expected, response.Suggestions[0].Word);
        }

        [Fact]
        public void CheckWord_AdjectiveBeforeCoordinatedNominativeNouns_SuggestsFormForEachNoun()
        {
            // Span 0..4 is the adjective; with two coordinated nouns of different gender it gets
            // one suggestion per noun, in noun order and capitalised at sentence start.
            SpellCheckResponse response = CheckInSentence(NewService(), "Gera namai ir knygos.", 0, 4);

            Assert.Equal(new[] { "Geri", "Geros" }, response.Suggestions.Select(s => s.Word));
        }

        [Fact]
        public void AnalyseSentence_KeepsOnlyTheCaseThePrepositionGoverns()
        {
            var tokens = SentenceTokenizer.ExtractContextTokens("Jis skaito su gera knyga.");
            SpellCheckService.SentenceAnalysis analysis = NewService().AnalyseSentence(tokens);

            // There is one analysis list per token; index 4 is knyga because spaces are not
            // tokens.
            Assert.Equal(tokens.Count, analysis.SentenceAnalyses.Count);
            // "knyga" alone is nominative or instrumental; after "su" only the instrumental stays.
            Assert.All(analysis.SentenceAnalyses[4], a => Assert.Equal(5, a.Linksnis));
        }

        [Fact]
        public void GetLexemeIds_FormsOfOneLexemeShareTheirId()
        {
            SpellCheckService service = NewService();

            Assert.Single(service.GetLexemeIds("Namas"));
            // An inflected form and the capitalised one share the lexeme's single ID; an unknown
            // word has none.
            Assert.Equal(service.GetLexemeIds("Namas"), service.GetLexemeIds("namuose"));
            Assert.Empty(service.GetLexemeIds("nammas"));
        }

        [Theory]
        [InlineData("2024")]
        [InlineData("5-asis")]
        [InlineData("NATO")]
        public void CheckWord_NumbersAndAcronyms_AreAccepted(string input)
        {
            // Digits, a numeral with a hyphenated ending and an all-capital acronym all pass as
            // morphology matches, not lexicon matches.
            Assert.Equal(SpellCheckStatus.MorphologyMatch, NewService().CheckWord(input, 5, false, false, false).Status);
        }

        [Fact]
        public void CheckWord_WithinQuote_GivesStatusWithoutSuggestions()
        {
            // The fifth argument marks the word as quoted: it is still reported as NoMatch, but no
            // suggestions are made.
            SpellCheckResponse response = NewService().CheckWord("nammas", 5, false, false, true);

            Assert.Equal(SpellCheckStatus.NoMatch, response.Status);
            Assert.Empty(response.Suggestions);
        }

        [Fact]
        public void CheckWord_CachedSuggestions_AreCopies()
        {
            SpellCheckService service = NewService();

            // The first call capitalises its suggestions for sentence start; the cached list must
            // not keep that change.
            Assert.Equal("Namas", service.CheckWord("nammas", 5, true, false, false).Suggestions[0].Word);
            // The same word without sentence start is served from the cache and must come back
            // lowercase.
            Assert.Equal("namas", service.CheckWord("nammas", 5, false, false, false).Suggestions[0].Word);
        }
    }
}
