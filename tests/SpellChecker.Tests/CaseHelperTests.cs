/*
 * Pins CaseHelper's case rules on sample words: which spellings of a canonical form are accepted,
 * how a suggestion is recased to follow the user's typing, and how mixed case and normalization
 * are told apart.
 */
using Xunit;

namespace SpellChecker.Tests
{
    public class CaseHelperTests
    {
        /// <summary>
        /// A capital on the first letter only is accepted over a lowercase canonical form, but
        /// lowering a capitalised form, or writing it in capitals or in mixed case, is not.
        /// </summary>
        [Theory]
        [InlineData("Vilnius", "Vilnius", true)]
        [InlineData("Namas", "namas", true)]
        [InlineData("vilnius", "Vilnius", false)]
        [InlineData("VILNIUS", "Vilnius", false)]
        [InlineData("VILniUS", "Vilnius", false)]
        public void CaseIsAcceptable(string original, string canonical, bool expected)
        {
            Assert.Equal(expected, CaseHelper.IsCaseAcceptable(original, canonical));
        }

        [Theory]
        [InlineData("ŠIAULIAI", "ŠIAULIAI")]
        [InlineData("Šiauliai", "Šiauliai")]
        [InlineData("šiauliai", "šiauliai")]
        public void SuggestionTakesTheOriginalsCase(string original, string expected)
        {
            // One mixed-case suggestion comes back in each casing of the original: all capitals,
            // first capital, all lowercase.
            Assert.Equal(expected, CaseHelper.ApplyCaseSuggestion("šIAULiai", original));
        }

        [Fact]
        public void LowerCaseSuggestionKeepsProperNounCapital()
        {
            // A lowercase original does not lower a suggestion that is capitalised in its
            // canonical form.
            Assert.Equal("Vilnius", CaseHelper.ApplyCaseSuggestion("Vilnius", "vilnius"));
        }

        [Fact]
        public void MixedCaseAndNormalize()
        {
            Assert.True(CaseHelper.IsMixedCase("VILniUS"));
            Assert.False(CaseHelper.IsMixedCase("Vilnius"));
            Assert.False(CaseHelper.IsMixedCase("VILNIUS"));
            Assert.False(CaseHelper.IsExactCaseMatch("vilnius", "Vilnius"));
            // Normalize lowercases Lithuanian letters with diacritics as well.
            Assert.Equal("žąsis", CaseHelper.Normalize("ŽĄSIS"));
        }
    }
}
