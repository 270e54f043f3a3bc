/*
 * Plain mutable row classes filled by Loader, one class per table, along with types describing a
 * tokenized sentence around a target word. GaluneEntry adds predicates that classify its FNr value
 * by fixed numeric ranges. WordContext holds a token list and the index of one target token, and
 * TargetToken resolves that index safely. ContextToken carries flags and a list of WordMetadata
 * analyses for each token.
 */
using System;
using System.Collections.Generic;

namespace SpellChecker
{
    public sealed class SaknisEntry
    {
        /// <summary>
        /// Defaults to an empty string, whereas SaknisNormalized has no default and stays null
        /// after loading.
        /// </summary>
        public string Saknis { get; set; } = "";
        public string SaknisNormalized { get; set; }
        public int FId { get; set; }
        public int Id { get; set; }
        public int? S1 { get; set; }
        public int? S2 { get; set; }
        public int? S3 { get; set; }
        public int? Pasitikejimas { get; set; }
    }

    public sealed class PrefixEntry
    {
        public string Pr { get; set; } = "";
        public int PrNr { get; set; }
    }

    public sealed class GaluneEntry
    {
        public string Gal { get; set; } = "";
        public int FId { get; set; }
        public int FNr { get; set; }
        public string Zodis { get; set; }
        public string Klausimas { get; set; }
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
        public int Id { get; set; }
        public int? Antrinis { get; set; }

        // Helper method to get laikas (tense) from fnr
        public string Laikas()
        {
            // The checks run in order and the first match wins. FNr values of 3 or less, including
            // 0 and negatives, return here. For example, FNr 20 falls in 19–21 and yields "esam.",
            // while FNr 16 matches no range and yields the empty string.
            if (FNr <= 3) return "bendr.";
            if ((FNr >= 4 && FNr <= 6) || (FNr >= 19 && FNr <= 21) ||
                (FNr >= 34 && FNr <= 36) || (FNr >= 56 && FNr <= 58) ||
                (FNr >= 71 && FNr <= 73)) return "esam.";
            if ((FNr >= 7 && FNr <= 9) || (FNr >= 22 && FNr <= 24) ||
                (FNr >= 37 && FNr <= 39) || (FNr >= 59 && FNr <= 61) ||
                (FNr >= 74 && FNr <= 76)) return "būt.k.";
            if ((FNr >= 10 && FNr <= 12) || (FNr >= 25 && FNr <= 27) ||
                (FNr >= 40 && FNr <= 42) || (FNr >= 62 && FNr <= 64) ||
                (FNr >= 77 && FNr <= 79)) return "būt.d.";
            if ((FNr >= 13 && FNr <= 15) || (FNr >= 28 && FNr <= 30) ||
                (FNr >= 43 && FNr <= 44) || (FNr >= 65 && FNr <= 67) ||
                (FNr >= 80 && FNr <= 82)) return "būs.";
            return "";
        }

        /// <summary>
        /// True only for FNr values from 48 to 55. Laikas returns the empty string for these
        /// values.
        /// </summary>
        public bool IsLiepiamoji() => FNr >= 48 && FNr <= 55;
        /// <summary>
        /// Covers five separate ranges. For example, FNr 16 to 18 count here but have no Laikas
        /// label.
        /// </summary>
        public bool IsTariamoji() => (FNr >= 16 && FNr <= 18) || (FNr >= 31 && FNr <= 33) ||
                                    (FNr >= 45 && FNr <= 47) || (FNr >= 69 && FNr <= 70) ||
                                    (FNr >= 83 && FNr <= 85);
        /// <summary>
        /// True only for FNr values from 86 to 89, which Laikas also leaves unlabelled.
        /// </summary>
        public bool IsPadalyvis() => FNr >= 86 && FNr <= 89;
    }

    // DTO for daznis table
    public class DaznisEntry
    {
        public int Id { get; set; }
        public string  Zodis { get; set; }
        public int PrNr { get; set; }
        public int SaknisId { get; set; }
        public int Fnr { get; set; }
        public int Svoris { get; set; }
    }

    // DTO for BendratysOnly table
    public class BendratysOnlyEntry
    {
        public int PrNr { get; set; }
        public int SaknisId { get; set; }
    }

    // DTO for verb requirement table: veiksm_reikalavimai.
    public class VerbRequirementEntry
    {
        public const int NoPrefixPrNr = 105;

        public int  Id { get; set; }
        public int VeiksmId { get; set; }
        public int PriesdId { get; set; }
        public int Sangr { get; set; }
        public int Tipas { get; set; }
        public int? Linksnis { get; set; }
        public string Prielinksnis { get; set; }
        public int Eile { get; set; }
        public bool Privalomas { get; set; }
        public int Pasitikejimas { get; set; }
        public string  Pastaba { get; set; }

        public VerbRequirementKind Kind
        {
            // A plain cast with no validation: a Tipas value with no matching VerbRequirementKind
            // member still produces an enum value instead of throwing.
            get { return (VerbRequirementKind)Tipas; }
        }

    }

    public class WordFreqEntry
    {
        public int Id { get; set; }
        public string Word { get; set; }
        public int Frequency { get; set; }
        public int Length  { get; set; }
    }
    public sealed class WordContext
    {
        public string SentenceText { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so Tokens is not null unless it is set to null.
        /// </summary>
        public List<ContextToken> Tokens { get; set; } = new List<ContextToken>();
        /// <summary>
        /// The default of -1 means no target, and TargetToken then returns null.
        /// </summary>
        public int TargetTokenIndex { get; set; } = -1;

        /// <summary>
        /// Returns null rather than throwing when the index is negative or at or beyond
        /// Tokens.Count, for example index 5 with 5 tokens.
        /// </summary>
        public ContextToken TargetToken =>
            TargetTokenIndex >= 0 && TargetTokenIndex < Tokens.Count
                ? Tokens[TargetTokenIndex]
                : null;
    }

    public sealed class ContextToken
    {
        public string Text { get; set; } = "";
        public string NormalizedText { get; set; } = "";
        public int Start { get; set; }
        public int End { get; set; }
        public int Index { get; set; }

        public bool IsWord { get; set; }
        public bool IsPunctuation { get; set; }
        public bool IsComma { get; set; }
        public bool IsSentenceBoundary { get; set; }
        public bool IsConjunction { get; set; }
        public bool IsQuoted { get; set; }

        /// <summary>
        /// Starts empty, so callers can add analyses without a null check.
        /// </summary>
        public List<WordMetadata> Analyses { get; set; } = new List<WordMetadata>();
    }

    public class KlausimasEntry
    {
        public int Fnr { get; set; }
        public int SaknisId { get; set; }
        public int FId { get; set; }
        public string Klausimas { get; set; }
    }

}
