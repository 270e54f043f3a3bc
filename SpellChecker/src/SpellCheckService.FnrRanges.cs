/*
 * Defines integer bounds for numbered ranges the spell-check service classifies against, plus two
 * plain data classes for suggestion candidates and scored suggestions. The bounds sit in a private
 * nested static class, so only SpellCheckService code can read them. Several ranges overlap or
 * share endpoints, so one value can fall in more than one band.
 */
using System.Web.Script.Serialization;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        private static class FnrRanges
        {
            public const int InfinitiveMin = 1;
            public const int InfinitiveMax = 3;

            public const int FiniteVerbMin = 4;
            public const int FiniteVerbMax = 85;

            public const int PadalyvisMin = 86;
            public const int PadalyvisMax = 96;

            /// <summary>
            /// VerbFamilyMax equals PadalyvisMax, so 1 through 96 covers the infinitive, finite
            /// verb and Padalyvis bands with no gaps, while 97 lies in no range here.
            /// </summary>
            public const int VerbFamilyMax = 96;
            public const int VerbalAdjectiveMin = 98;
            public const int VerbalAdjectiveMax = 550;

            /// <summary>
            /// Both bands nest inside VerbalAdjectiveMin..Max, so 240 falls in all three, and
            /// AdjectiveCore 201..514 overlaps them too.
            /// </summary>
            public const int VerbalAdjectiveAsNounMin = 98;
            public const int VerbalAdjectiveAsNounMax = 394;
            public const int SubstantivizedParticipleNounMin = 232;
            public const int SubstantivizedParticipleNounMax = 249;

            public const int AdjectiveCoreMin = 201;
            public const int AdjectiveCoreMax = 514;

            public const int AdjectiveExtendedMin = 1000;
            public const int AdjectiveExtendedMax = 1214;
            /// <summary>
            /// Shares its lower bound with NumeralMin, so 1305 matches both this band and the
            /// numeral band.
            /// </summary>
            public const int AdjectiveFidBandMin = 1300;
            public const int AdjectiveFidBandMax = 1400;
            public const int AdjectiveFidMin1 = 1501;
            public const int AdjectiveFidMax1 = 1506;
            public const int AdjectiveFidValue2 = 1512;
            public const int AdjectiveRareMin = 3001;
            public const int AdjectiveRareMax = 3013;

            public const int AdjectiveSingle = 1617;
            public const int NumeralMin = 1300;
            public const int NumeralMax = 1311;

            public const int NounBandMin = 800;
            /// <summary>
            /// Unlike the other Max constants, this bound is named exclusive, so 999 is the last
            /// value in the band.
            /// </summary>
            public const int NounBandMaxExclusive = 1000;
            public const int NounRareMin = 1700;
            public const int NounRareMax = 1813;
            public const int NounExtraMin = 551;
            public const int NounExtraMax = 594;
            /// <summary>
            /// The adjective band is a prefix of the full band, so 1905 is in TasPronounFull but
            /// not TasPronounAdjective.
            /// </summary>
            public const int TasPronounAdjectiveMin = 1827;
            public const int TasPronounAdjectiveMax = 1900;
            public const int TasPronounFullMin = 1827;
            public const int TasPronounFullMax = 1911;

            public const int TaiUninflected = 1412;
            public const int NounExclusion1 = 1440;
            public const int NounExclusion2 = 1444;
            public const int NounExclusion3 = 1414;

            public const int LargeNumberNounFidHundred = 1509;
            public const int LargeNumberNounFidThousand = 1510;
            public const int LargeNumberNounFidMillion = 1511;
        }
    }
    public class SuggestionResult
    {
        public string Word { get; set; }       // The suggested text
        public int Frequency { get; set; }     // DB Rank/Score
        public int Distance { get; set; }      // Levenshtein Distance
        public int BigramMatches { get; set; }
        public double Score { get; set; }      // Calculated ranking score
        public bool MorphologyMatch { get; set; }
    }

    public class SuggestionWordEntry
    {
        public int Id { get; set; }
        public string Word { get; set; }
        public string Normalized { get; set; }
        public int Frequency { get; set; }
        /// <summary>
        /// MorphologyMatch is a public field, not a property like the other members.
        /// </summary>
        public bool MorphologyMatch;
    }
}
