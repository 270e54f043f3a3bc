using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Forms of the relative pronoun "kuris"/"kuri". Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> _kurisForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kuris", "kurio", "kuriam", "kurį", "kuriuo", "kuriame",
            "kurie", "kurių", "kuriems", "kuriuos", "kuriais", "kuriuose",
            "kuri", "kurios", "kuriai", "kurią", "kuria", "kurioje",
            "kurioms", "kurias", "kuriomis", "kuriose"
        };

        /// <summary>
        /// Forms of the pronoun "kas", one for each case. Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> _kasForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kas", "ko", "kam", "ką", "kuo", "kame"
        };

        /// <summary>
        /// Accusative forms of time nouns that can stand without a preposition for a duration
        /// ("dirbo visą dieną", "nematė tris savaites"). Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> _durationAccusativeForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "sekundę", "sekundes", "minutę", "minutes", "valandą", "valandas", "parą", "paras",
            "dieną", "dienas", "naktį", "naktis", "savaitę", "savaites", "mėnesį", "mėnesius",
            "metus", "rytą", "vakarą", "amžių", "amžius"
        };

        private static bool IsVerbalAdjectiveLike(WordMetadata a)
        {
            return a != null && a.Fnr >= FnrRanges.VerbalAdjectiveMin && a.Fnr <= FnrRanges.VerbalAdjectiveMax;
        }

        /// <summary>
        /// Case, number and gender agree when equal; 0 (unknown) agrees with anything, and gender 3
        /// with any gender. requireCase and requireNumber ask for a case and a number known on both
        /// sides, unless allowUnknownSlot lets an unknown one pass. requireNominative asks for a
        /// declined adjective reading (one with a case); requireCaseAcceptable asks that the reading
        /// spell the typed word, capitals aside. allowRelaxedGenderForCode lets any gender agree with
        /// a code-like noun ("A4", "COVID-19"), which has no gender of its own.
        /// </summary>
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
            if (adjective == null || noun == null)
                return false;

            if ((requireNominative && adjective.Linksnis == 0) || (requireCaseAcceptable && !adjective.IsCaseAcceptable))
                return false;

            if (!allowUnknownSlot &&
                ((requireCase && (adjective.Linksnis == 0 || noun.Linksnis == 0)) ||
                 (requireNumber && (adjective.Dgs == 0 || noun.Dgs == 0))))
                return false;

            WordMetadata head = noun;
            if (allowRelaxedGenderForCode && (IsAllCapsAcronym(noun.OriginalWord) || IsAlphanumericCodeText(noun.OriginalWord)))
            {
                head = noun.Clone();
                head.Gim = 0;
            }

            return MorphologySynthesizer.MatchesAdjToNoun(adjective, head);
        }

        /// <summary>
        /// Large numerals ("dešimt", "šimtas", "tūkstantis") govern a genitive plural noun; the
        /// others agree with the noun in case, number and gender like an adjective.
        /// </summary>
        private static bool NumeralCanModifyNoun(WordMetadata numeral, WordMetadata noun)
        {
            if (!IsNumeralLike(numeral) || !IsNounLike(noun))
                return false;

            if (IsLargeNumeralLexeme(numeral))
                return IsGenitiveNominal(noun) && noun.Dgs != 1;

            return AdjectiveMatchesNoun(numeral, noun);
        }

        private static bool MatchesNounAsModifierOrNumeral(WordMetadata modifier, WordMetadata noun)
        {
            return IsNumeralLike(modifier)
                ? NumeralCanModifyNoun(modifier, noun)
                : AdjectiveMatchesNoun(modifier, noun, true, true);
        }

        /// <summary>
        /// A form of "kuris"/"kuri"; verb readings that share a spelling ("kuria", "kuri") are not.
        /// </summary>
        private static bool IsRelativePronoun(WordMetadata a)
        {
            return a != null && !IsVerb(a) && _kurisForms.Contains(a.CanonicalWord);
        }

        private static bool IsKasPronounForm(WordMetadata a)
        {
            return a != null && !IsVerb(a) && _kasForms.Contains(a.CanonicalWord);
        }

        private static bool IsTasPronounForm(WordMetadata a)
        {
            return a != null && a.Fnr >= FnrRanges.TasPronounFullMin && a.Fnr <= FnrRanges.TasPronounFullMax;
        }

        /// <summary>
        /// The verb agrees when its person (1 to 5, "mes" and "jūs" as 4 and 5) is the subject's;
        /// a verb with no person (0) agrees with any subject.
        /// </summary>
        private static bool VerbMatchesSubject(WordMetadata verb, WordMetadata subject)
        {
            if (verb == null || subject == null)
                return false;

            return verb.Asmenuote <= 0 || verb.Asmenuote == MorphologySynthesizer.ResolveSubjectPerson(subject);
        }

        /// <summary>
        /// Null for a case number outside 1 to 6.
        /// </summary>
        private static string QuestionForCase(int linksnis)
        {
            return _linksnisToKlausimas.TryGetValue(linksnis, out string question) ? question : null;
        }

        private static bool IsDurationAccusativeNoun(WordMetadata noun)
        {
            return noun != null && noun.Linksnis == 4 && _durationAccusativeForms.Contains(noun.CanonicalWord);
        }

        /// <summary>
        /// Letters and digits mixed, optionally joined by '-', '/' or '.', as in "A4", "B2B" or
        /// "COVID-19".
        /// </summary>
        private static bool IsAlphanumericCodeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return text.Any(char.IsLetter)
                && text.Any(char.IsDigit)
                && text.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '/' || ch == '.');
        }

        private static bool IsAllDigitsText(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit);
        }
    }
}
