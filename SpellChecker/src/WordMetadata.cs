/*
 * Holds one analyzed word form: its parts, numeric grammar codes, a set of question strings it
 * answers, and helpers that read categories from the Fnr code. CanonicalWord is rebuilt from
 * Priesd, Saknis and Gal on every read and compared with OriginalWord. Laikas, IsLiepiamoji,
 * IsTariamoji and IsPadalyvis each test Fnr against fixed ranges and do not call one another.
 */
using System;
using System.Collections.Generic;

namespace SpellChecker
{
    public class WordMetadata
    {
        public string OriginalWord { get; set; }
        /// <summary>
        /// Concatenation treats a null part as empty, so missing parts do not throw.
        /// </summary>
        public string CanonicalWord => Priesd + Saknis + Gal;
        /// <summary>
        /// Ordinal comparison, so a difference in letter case alone makes this false.
        /// </summary>
        public bool IsExactMatch => string.Equals(OriginalWord, CanonicalWord, StringComparison.Ordinal);

        public bool IsCaseAcceptable => CaseHelper.IsCaseAcceptable(OriginalWord, CanonicalWord);

        public string Priesd { get; set; }
        public int PrNr { get; set; }
        public string Saknis { get; set; }
        public int FId { get; set; }
        public int Id { get; set; }
        public int? S1 { get; set; }
        public int? S2 { get; set; }
        public int? S3 { get; set; }
        public string Gal { get; set; }
        public int Fid { get; set; }
        public int Fnr { get; set; }
        public string Zodis { get; set; }
        public string Klausimas { get; set; }
        public bool AtsakoIKlausima(string klausimas)
        {
            // Matching ignores case while Klausimai keeps its default OrdinalIgnoreCase set; null
            // or empty input returns false.
            return !string.IsNullOrEmpty(klausimas) && Klausimai.Contains(klausimas);
        }
        public WordMetadata Clone()
        {
            // MemberwiseClone is shallow: the clone shares the same Klausimai set, so adding to
            // one adds to the other.
            return (WordMetadata)MemberwiseClone();
        }

        public HashSet<string> Klausimai { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public int Sangr { get; set; }

        public int KlNr { get; set; }

        public int Gim { get; set; }

        public int Dgs { get; set; }

        public int Linksnis { get; set; }

        public int Asmenuote { get; set; }

        public int Valdo { get; set; }

        public int YV1 { get; set; }

        public int YV2 { get; set; }

        public int Sudaro { get; set; }

        public int Grupe { get; set; }

        public int? BoPrNr { get; set; }

        public int? BoSaknisId { get; set; }
        public string Laikas()
        {
            // Any Fnr of 3 or less, including 0 and negatives, gives "bendr."; Fnr 20 falls in
            // 19-21 and gives "esam.".
            if (Fnr <= 3) return "bendr.";
            if (Fnr >= 4 && Fnr <= 6 ||
                Fnr >= 19 && Fnr <= 21 ||
                Fnr >= 34 && Fnr <= 36 ||
                Fnr >= 56 && Fnr <= 58 ||
                Fnr >= 71 && Fnr <= 73) return "esam.";
            if (Fnr >= 7 && Fnr <= 9 ||
                Fnr >= 22 && Fnr <= 24 ||
                Fnr >= 37 && Fnr <= 39 ||
                Fnr >= 59 && Fnr <= 61 ||
                Fnr >= 74 && Fnr <= 76) return "būt.k.";
            if (Fnr >= 10 && Fnr <= 12 ||
                Fnr >= 25 && Fnr <= 27 ||
                Fnr >= 40 && Fnr <= 42 ||
                Fnr >= 62 && Fnr <= 64 ||
                Fnr >= 77 && Fnr <= 79) return "būt.d.";
            if (Fnr >= 13 && Fnr <= 15 ||
                Fnr >= 28 && Fnr <= 30 ||
                Fnr >= 43 && Fnr <= 44 ||
                Fnr >= 65 && Fnr <= 67 ||
                Fnr >= 80 && Fnr <= 82) return "būs.";
            // Values in the ranges tested by IsLiepiamoji, IsTariamoji and IsPadalyvis lie outside
            // every range here, so they give "", e.g. Fnr 50.
            return "";
        }

        public bool IsLiepiamoji()
        {
            if (Fnr >= 48 && Fnr <= 55) return true;
            return false;
        }

        public bool IsTariamoji()
        {
            if (Fnr >= 16 && Fnr <= 18 ||
                Fnr >= 31 && Fnr <= 33 ||
                Fnr >= 45 && Fnr <= 47 ||
                Fnr >= 69 && Fnr <= 70 ||
                Fnr >= 83 && Fnr <= 85) return true;
            return false;
        }

        public bool IsPadalyvis()
        {
            if (Fnr >= 86 && Fnr <= 89) return true;
            return false;
        }
    }
}
