/*
 * Holds the spell checker's word tables, its small helper types and a few helpers. The cached path
 * builds a key from the input and the suggestion limit, lets `_suggestionCache` compute each key's
 * result once through a `Lazy`, and hands every caller a fresh copy of that result. The static
 * dictionaries and sets are read-only lookups for Lithuanian cases, prepositions, pronouns,
 * prefixes and word ids. `SentenceAnalysis` keeps one list of analyses per token, so code can take
 * the tokens to the left or right of a given index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Picks the noun analysis a modifier should attach to, in three tiers. With a positive
        /// `direction` and a verbal-adjective-like modifier, a nominative noun (`Linksnis` 1 or
        /// question "kas") wins first. Otherwise the first noun-like analysis that agrees with the
        /// modifier is taken, and failing that, the first noun-like one of any form. The result is
        /// null when no analysis is noun-like or an argument is null or empty.
        /// </summary>
        private WordMetadata PickSuggestionNounAnalysisForModifier(WordMetadata modifierAnalysis, List<WordMetadata> nounAnalyses, int direction)
        {
            if (modifierAnalysis == null || nounAnalyses == null || nounAnalyses.Count == 0)
            {
                return null;
            }

            if (direction > 0 && IsVerbalAdjectiveLike(modifierAnalysis))
            {
                var nominative = nounAnalyses.FirstOrDefault(a => IsNounLike(a) && (a.Linksnis == 1 || HasQuestion(a, "kas")));
                if (nominative != null)
                {
                    return nominative;
                }
            }

            var agreeing = nounAnalyses.FirstOrDefault(a => IsNounLike(a) && AdjectiveMatchesNoun(modifierAnalysis, a, true, true));
            if (agreeing != null)
            {
                return agreeing;
            }

            return nounAnalyses.FirstOrDefault(IsNounLike);
        }

        private SuggestionResponse GetOrAddSuggestionResponse(string input, int maxSuggestions)
        {
            // Both parts go into the key, so the same word asked with limits 5 and 10 is cached
            // twice. The key "abc|5" stands for input "abc" with a limit of 5.
            string key = $"{input}|{maxSuggestions}";

            // `GetOrAdd` may run its factory more than once under a race, but only one `Lazy` is
            // stored. With `ExecutionAndPublication`, `Suggest` runs at most once per key. A
            // `Lazy` in this mode also keeps an exception thrown by `Suggest` and throws it again
            // on each later `Value` for that key.
            Lazy<SuggestionResponse> lazy = _suggestionCache.GetOrAdd(key, k => new Lazy<SuggestionResponse>(
                () => _suggestionIndex.Suggest(input, maxSuggestions),
                LazyThreadSafetyMode.ExecutionAndPublication
            ));

            // Always return a clone so callers cannot mutate cached objects.
            return CloneSuggestionResponse(lazy.Value);
        }

        /// <summary>
        /// Copies each `SuggestionResult` field by field, so the cached instance and its list are
        /// never handed out. A null source gives a new default `SuggestionResponse`. Null entries
        /// are dropped, so the copy can be shorter than the source.
        /// </summary>
        private static SuggestionResponse CloneSuggestionResponse(SuggestionResponse source)
        {
            var clone = new SuggestionResponse();
            if (source == null)
            {
                return clone;
            }

            clone.Input = source.Input;
            clone.HasExactMatch = source.HasExactMatch;
            clone.HasNormalizedMatch = source.HasNormalizedMatch;
            clone.Suggestions = new List<SuggestionResult>();

            if (source.Suggestions != null)
            {
                for (int i = 0; i < source.Suggestions.Count; i++)
                {
                    SuggestionResult item = source.Suggestions[i];
                    if (item == null)
                    {
                        continue;
                    }

                    clone.Suggestions.Add(new SuggestionResult
                    {
                        Word = item.Word,
                        Frequency = item.Frequency,
                        Distance = item.Distance,
                        BigramMatches = item.BigramMatches,
                        Score = item.Score,
                        MorphologyMatch = item.MorphologyMatch
                    });
                }
            }

            return clone;
        }

        /// <summary>
        /// Matches a number written with digits, a dash and an ordinal ending. For "5-asis" the
        /// dash is at 1, "5" is all digits and "asis" is in the ending list, so the result is true.
        /// "-asis" (dash at 0) and "12-" (dash last) fail. Only the first dash splits the text, so
        /// "5-a-sis" tests the ending "a-sis" and fails.
        /// </summary>
        private static bool IsDigitOrdinalForm(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Surrounding whitespace is trimmed before the dash is located, so " 3-ioji " is
            // judged as "3-ioji".
            input = input.Trim();

            int dash = input.IndexOf('-');
            if (dash <= 0 || dash >= input.Length - 1)
            {
                return false;
            }

            for (int i = 0; i < dash; i++)
            {
                if (!char.IsDigit(input[i]))
                {
                    return false;
                }
            }

            string ending = input.Substring(dash + 1);
            return IsOrdinalDigitEnding(ending);
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Only the listed endings count, so "ASIS" or an
        /// ending with trailing letters returns false.
        /// </summary>
        private static bool IsOrdinalDigitEnding(string ending)
        {
            if (string.IsNullOrWhiteSpace(ending))
            {
                return false;
            }

            switch (ending)
            {
                case "asis":
                case "ojo":
                case "ajam":
                case "ąjį":
                case "uoju":
                case "ajame":
                case "ieji":
                case "ųjų":
                case "iesiem":
                case "iesiems":
                case "uosius":
                case "aisiais":
                case "uosiuos":
                case "uosiuose":
                case "oji":
                case "osios":
                case "ajai":
                case "ąją":
                case "ąja":
                case "ojoj":
                case "ojoje":
                case "osioms":
                case "osiom":
                case "ąsias":
                case "osiomis":
                case "osiose":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Appends a timestamped line to a file in the temp folder. Every exception is swallowed,
        /// so a failed write never reaches the caller.
        /// </summary>
        private static void DebugLog(string message)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SpellChecker-debug.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Maps case numbers 1 to 6 to their question words. 1 gives "kas", which matches the
        /// nominative test in `PickSuggestionNounAnalysisForModifier`. Any other number has no
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, string> _linksnisToKlausimas = new Dictionary<int, string>
        {
            { 1, "kas" }, { 2, "ko" }, { 3, "kam" }, { 4, "ką" }, { 5, "kuo" }, { 6, "kur" },
        };

        /// <summary>
        /// Lists, for each preposition, the question words its complement may answer. Keys compare
        /// case-insensitively, so "Ant" finds the "ant" entry. Some prepositions, such as "po" and
        /// "už", accept more than one case's questions.
        /// </summary>
        private static readonly Dictionary<string, string[]> _prepositionQuestions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "ant", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "po", new[] { "ko", "kokio", "kokios", "kokių", "kuo", "kokiu", "kokia", "kokiais", "kokiomis", "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "virš", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "prie", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "už", new[] { "ko", "kokio", "kokios", "kokių", "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "tarp", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "šalia", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "į", new[] { "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "iš", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "per", new[] { "ką", "kokį", "kokią", "kokius", "kokias", "kiek", "kaip" } },
            { "pro", new[] { "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "prieš", new[] { "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "apie", new[] { "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "be", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "nuo", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "iki", new[] { "ko", "kokio", "kokios", "kokių", "kada" } },
            { "su", new[] { "kuo", "kokiu", "kokia", "kokiais", "kokiomis" } },
            { "dėl", new[] { "ko", "kokio", "kokios", "kokių" } },
            { "pas", new[] { "ką", "kokį", "kokią", "kokius", "kokias" } },
            { "ties", new[] { "kuo", "kokiu", "kokia", "kokiais", "kokiomis" } },
            { "pasak", new[] { "ko", "kokio", "kokios", "kokių" } },
        };

        /// <summary>
        /// The singular persons are 1 to 3, while "mes" gives 4 and "jūs" gives 5. Every
        /// third-person form, singular or plural, shares 3.
        /// </summary>
        private static readonly Dictionary<string, int> _pronounPersons = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "aš", 1 }, { "tu", 2 }, { "jis", 3 }, { "ji", 3 }, { "jie", 3 }, { "jos", 3 }, { "mes", 4 }, { "jūs", 5 }
        };

        private static readonly HashSet<string> _nonPredicatePossessivePronounTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mano"
        };

        /// <summary>
        /// Built without a comparer, so unlike most tables here its lookups are case-sensitive.
        /// </summary>
        private static readonly HashSet<string> SingleLetterWords = new HashSet<string>
        {
            // lietuvių kalbos vienaraidės prielinksnis/jungtukas
            "į", "o"
        };

        // Vietos gyventojų įvardžiavimai (lietuvių kal. – „aukštaitiečiai" pavyzdys)
        private static readonly string[] _inhabitantNounEndings =
        {
            "iečiai", "iečių", "iečiams", "iečius", "iečiais", "iečiuose", "iečio", "iečiui", "iečiu",
            "ietis", "ietį", "ietyje",
            "ietė", "ietės", "ietei", "ietę", "ietėje", "ietėms", "ietėmis", "ietes", "ietėse"
        };

        // Substantivų šaknys, žyminčios priežasties / pasekmės / tikslo / paaiškinimo santykį
        private static readonly string[] _relationalNounStems =
        {
            "priežas", "pasekm", "rezultat", "tiksl", "motyv", "įrodym", "požym",
            "esm", "prasm", "reikšm", "poveik", "pobūd", "svarb", "šaltin", "kilm",
            "pagrind", "sprendim", "padarin"
        };

        /// <summary>
        /// Holds plural forms of "tas" and "šis". It uses the default comparer, so a capitalised
        /// "Tie" is not found.
        /// </summary>
        private static readonly HashSet<string> _pluralDemonstrativeForms = new HashSet<string>
        {
            "tie", "tų", "tiems", "tuos", "tais", "tuose",
            "šie", "šių", "šiems", "šiuos", "šiais", "šiuose"
        };

        /// <summary>
        /// A fixed set of integer word ids, tested by membership only. The id 109046 also appears
        /// in `_genitiveObjectVerbIds`.
        /// </summary>
        private static readonly HashSet<int> _genitiveSubjectVerbIds = new HashSet<int>
        {
            41658,
            8251,
            83853,
            17358,
            58938,
            109046,
            41656,
            55163,
            1,
            77006,
            116942,
            83852,
            97886,
            31457
        };

        private static readonly HashSet<int> _genitiveObjectVerbIds = new HashSet<int>
        {
            47116,
            109046
        };

        /// <summary>
        /// Case-insensitive. "dauguma" is also in `_collectiveNotionalPluralSubjects`, so a word
        /// can be in both sets.
        /// </summary>
        private static readonly HashSet<string> _quantifierSubjectWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "daug", "nedaug", "gausu", "mažai", "nemažai", "tiek", "kiek", "keletas", "keliolika",
            "dauguma", "mažuma", "gausybė", "proc", "procentas", "procentų", "procento",
            "dalis", "dalies"
        };

        private static readonly HashSet<string> _collectiveNotionalPluralSubjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "daugelis", "dauguma", "mažuma"
        };

        /// <summary>
        /// Maps verb prefixes to distinct numbers from 91 to 105 by exact, case-insensitive key.
        /// "ap", "api", "at" and "ati" are separate entries, so a caller must pick the right prefix
        /// string before lookup.
        /// </summary>
        private static readonly Dictionary<string, int> _lexicalPrefixNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "", 105 },
            { "pra", 92 },
            { "pri", 93 },
            { "už", 94 },
            { "su", 95 },
            { "per", 96 },
            { "par", 97 },
            { "pa", 98 },
            { "nu", 99 },
            { "api", 100 },
            { "ap", 101 },
            { "at", 102 },
            { "iš", 103 },
            { "į", 104 },
            { "ati", 91 },
        };

        private static readonly HashSet<int> _durationAccusativeNounIds = new HashSet<int>
        {
            60344,
            90753,
            59901,
            112374,
            19666,
            1015494,
            91755,
            3018,
            91908,
            63713,
        };

        /// <summary>
        /// The case forms of "kas" (kas, ko, kam, ką, kuo, kame), compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> _kasPronounForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kas", "ko", "kam", "ką", "kuo", "kame"
        };

        /// <summary>
        /// Adds up the outcome of context rules: how many rules applied, their combined score, and
        /// whether one of them ruled the reading out entirely.
        /// </summary>
        private sealed class ContextRuleResult
        {
            public int AppliedRules { get; set; }
            public int Score { get; set; }
            public bool HardFail { get; set; }
        }
        /// <summary>
        /// A proposed syntax edge between two nodes. It records the analyses chosen for each end, a
        /// score, and a text reason for the edge.
        /// </summary>
        private sealed class EdgeCandidate
        {
            public SyntaxEdgeType Type { get; set; }
            public SyntaxNode Source { get; set; }
            public SyntaxNode Target { get; set; }
            public WordMetadata SourceAnalysis { get; set; }
            public WordMetadata TargetAnalysis { get; set; }
            public int Score { get; set; }
            public string Reason { get; set; }
        }
        /// <summary>
        /// `SentenceAnalyses` holds one list of candidate analyses for each token, in sentence
        /// order.
        /// </summary>
        public class SentenceAnalysis
        {
            internal SyntaxGraph SyntaxGraph { get; set; }
            public List<List<WordMetadata>> SentenceAnalyses = new List<List<WordMetadata>>();
            public Dictionary<int, bool> Used = new Dictionary<int, bool>();

            /// <summary>
            /// Returns the token lists before `targetIndex`, capped at the list length. With 5
            /// tokens and index 2 it returns tokens 0 and 1, and with index 9 it returns all 5. The
            /// inner lists are the same objects, not copies. A negative index makes the capacity
            /// negative, and the `List` constructor throws.
            /// </summary>
            public List<List<WordMetadata>> GetLeftAnalyses(int targetIndex)
            {
                if (targetIndex > SentenceAnalyses.Count)
                {
                    targetIndex = SentenceAnalyses.Count;
                }

                var list = new List<List<WordMetadata>>(targetIndex);
                for (int i = 0; i < targetIndex; i++)
                {
                    list.Add(SentenceAnalyses[i]);
                }
                return list;
            }

            public List<List<WordMetadata>> GetRightAnalyses(int targetIndex)
            {
                // With 5 tokens and index 2, count is 2 and tokens 3 and 4 are returned. An index
                // at or past the end clamps the count to 0 and gives an empty list. An index of -1
                // returns every token.
                int count = SentenceAnalyses.Count - (targetIndex + 1);
                if (count < 0)
                {
                    count = 0;
                }

                var list = new List<List<WordMetadata>>(count);
                for (int i = targetIndex + 1; i < SentenceAnalyses.Count; i++)
                {
                    list.Add(SentenceAnalyses[i]);
                }
                return list;
            }
        }
        /// <summary>
        /// Pairs one analysis with the score it earned and the reason for that score, so candidates
        /// can be compared.
        /// </summary>
        private sealed class AnalysisRank
        {
            public WordMetadata Analysis { get; set; }
            public int Score { get; set; }
            public string Reason { get; set; }
        }
        /// <summary>
        /// Holds one token for fast disambiguation: its text, its kind (word, comma, boundary), its
        /// analyses, and flags for the parts of speech those analyses contain.
        /// </summary>
        private sealed class FastDisambiguationTokenInfo
        {
            public string Text { get; set; }
            public bool IsWord { get; set; }
            public bool IsComma { get; set; }
            public bool IsBoundary { get; set; }
            public List<WordMetadata> Analyses { get; set; }

            public bool HasFinite { get; set; }
            public bool HasNoun { get; set; }
            public bool HasAdjective { get; set; }
            public bool HasAdverb { get; set; }
            public bool HasPreposition { get; set; }
            public bool HasVerbalAdjective { get; set; }
        }

        /// <summary>
        /// A candidate subject: the token index, the analysis taken for it and its score.
        /// </summary>
        private sealed class SyntaxLikeSubject
        {
            public int Index { get; set; }
            public WordMetadata Analysis { get; set; }
            public int Score { get; set; }
        }
    }


}
