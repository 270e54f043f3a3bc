using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        private static bool IsVerbalAdjectiveLike(WordMetadata a)
        {
            throw new NotImplementedException();
        }

        private static bool AdjectiveMatchesNoun(
            WordMetadata adjective,
            WordMetadata noun,
            bool requireCase = false,
            bool requireNumber = false,
            bool requireNominative = false,
            bool requireCaseAcceptable = false,
            bool allowRelaxedGenderForCode = false,
            bool allowUnknownSlot = false)
        {
            throw new NotImplementedException();
        }

        private static bool AgreesInCaseGenderNumber(WordMetadata a, WordMetadata b)
        {
            throw new NotImplementedException();
        }

        private static bool IsRelativePronoun(WordMetadata a)
        {
            throw new NotImplementedException();
        }

        private static bool VerbMatchesSubject(WordMetadata verb, WordMetadata subject)
        {
            throw new NotImplementedException();
        }

        private static bool IsTasPronounForm(WordMetadata a)
        {
            throw new NotImplementedException();
        }

        private static bool IsKasPronounForm(WordMetadata a)
        {
            throw new NotImplementedException();
        }

        private static bool NumeralCanModifyNoun(WordMetadata numeral, WordMetadata noun)
        {
            throw new NotImplementedException();
        }

        private static bool MatchesNounAsModifierOrNumeral(WordMetadata modifier, WordMetadata noun)
        {
            throw new NotImplementedException();
        }

        private static string QuestionForCase(int linksnis)
        {
            throw new NotImplementedException();
        }

        private static bool IsDurationAccusativeNoun(WordMetadata noun)
        {
            throw new NotImplementedException();
        }

        private static bool IsAlphanumericCodeText(string text)
        {
            throw new NotImplementedException();
        }

        private static bool IsAllDigitsText(string text)
        {
            throw new NotImplementedException();
        }

        private static bool IsSubstantivizedParticipleLike(WordMetadata a)
        {
            throw new NotImplementedException();
        }

        private static HashSet<string> GetCaseQuestionCollection(WordMetadata a)
        {
            throw new NotImplementedException();
        }
    }
}
