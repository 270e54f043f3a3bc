/*
 * Builds inflected word suggestions for a word's lexeme by looking up the ending table for the
 * source's FId in the DictionaryRuntime and concatenating Priesd, Saknis and an ending's Gal. Most
 * public methods keep only entries in a fixed FNr range whose grammatical fields match a second
 * analysis. There are two lookups: EndingsByFIdFnr maps FId to a dictionary keyed by FNr, scanned
 * in key order through EnumerateRange, and EndingsAllByFId holds row lists that may carry several
 * rows per FNr. Results pass through OrderSuggestions, which drops empties and duplicates and
 * ranks them by edit distance to the source's OriginalWord. The runtime is the only shared state
 * and is only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public sealed class MorphologySynthesizer
    {
        /// <summary>
        /// Source of both ending tables; it may be null, and then every lookup below fails and the
        /// methods return empty lists.
        /// </summary>
        private readonly DictionaryRuntime _runtime;
        private readonly Dictionary<int, int> _asmBases = new Dictionary<int, int>
        {
            { 1, 4 },
            { 2, 19 },
            { 3, 34 },
            { 4, 57 },
            { 5, 72 }
        };

        public MorphologySynthesizer(DictionaryRuntime runtime)
        {
            _runtime = runtime;
        }

        /// <summary>
        /// Returns forms whose entry Klausimas is one of the requested strings, and scans the whole
        /// ending dictionary whatever the FNr. A null source, a null or empty question list, or a
        /// missing ending table yields an empty list.
        /// </summary>
        public List<string> SynthesizeByQuestion(WordMetadata source, params string[] klausimai)
        {
            if (source == null || klausimai == null || klausimai.Length == 0)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(source.FId, out dict))
            {
                return new List<string>();
            }

            // The set is case-insensitive, so requests that differ from the stored Klausimas only
            // in casing still match, and duplicate requests collapse.
            var wanted = new HashSet<string>(klausimai, StringComparer.OrdinalIgnoreCase);
            var forms = new List<string>();

            foreach (var kvp in dict)
            {
                var entry = kvp.Value;
                // Entries with a null or empty Klausimas can never match and are skipped.
                if (entry == null || string.IsNullOrEmpty(entry.Klausimas) || !wanted.Contains(entry.Klausimas))
                {
                    continue;
                }

                forms.Add(BuildWord(source, entry.Gal));
            }

            // Dictionary enumeration order does not matter here because OrderSuggestions re-sorts
            // the list.
            return OrderSuggestions(forms, source.OriginalWord);
        }

        /// <summary>
        /// Inflects the adjective to agree with the noun: an entry qualifies only when its Gim, Dgs
        /// and Linksnis all equal the noun's exactly, with no zero wildcard of the kind
        /// MatchesAdjToNoun allows.
        /// </summary>
        public List<string> SynthesizeMatchingAdj(WordMetadata adjectiveSource, WordMetadata nounTarget)
        {
            if (adjectiveSource == null || nounTarget == null)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(adjectiveSource.FId, out dict))
            {
                return new List<string>();
            }

            var forms = new List<string>();
            // The 1000–1207 range is gathered before 98–550; this order matters only to Distinct,
            // which keeps the first of two forms that differ only in case.
            AddMatchingSuggestions(forms, adjectiveSource, nounTarget, dict, 1000, 1207, false);
            AddMatchingSuggestions(forms, adjectiveSource, nounTarget, dict, 98, 550, false);
            return OrderSuggestions(forms, adjectiveSource.OriginalWord);
        }

        /// <summary>
        /// Uses the same agreement filter as SynthesizeMatchingAdj, except that Linksnis is kept
        /// from the source while Gim and Dgs are taken from the antecedent.
        /// </summary>
        public List<string> SynthesizeMatchingPronounGenderNumber(WordMetadata source, WordMetadata antecedent)
        {
            if (source == null || antecedent == null)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(source.FId, out dict))
            {
                return new List<string>();
            }

            var forms = new List<string>();
            AddMatchingPronounSuggestions(forms, source, antecedent, dict, 1000, 1207);
            AddMatchingPronounSuggestions(forms, source, antecedent, dict, 98, 550);
            return OrderSuggestions(forms, source.OriginalWord);
        }

        /// <summary>
        /// Appends matches without removing duplicates; OrderSuggestions removes repeats later.
        /// </summary>
        private static void AddMatchingPronounSuggestions(
            List<string> target,
            WordMetadata source,
            WordMetadata antecedent,
            Dictionary<int, GaluneEntry> dict,
            int from,
            int to)
        {
            foreach (var entry in EnumerateRange(dict, from, to))
            {
                if (entry.Gim == antecedent.Gim && entry.Dgs == antecedent.Dgs && entry.Linksnis == source.Linksnis)
                {
                    target.Add(BuildWord(source, entry.Gal));
                }
            }
        }

        /// <summary>
        /// Looks only at FNr 800–999 and keeps entries whose Linksnis and Dgs equal the requested
        /// values. Gim is not checked, so several entries can yield forms, and identical ones are
        /// merged later.
        /// </summary>
        public List<string> SynthesizeNounNumber(WordMetadata source, int linksnis, int dgs)
        {
            if (source == null)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(source.FId, out dict))
            {
                return new List<string>();
            }

            var forms = new List<string>();
            foreach (var entry in EnumerateRange(dict, 800, 999))
            {
                if (entry.Linksnis == linksnis && entry.Dgs == dgs)
                {
                    forms.Add(BuildWord(source, entry.Gal));
                }
            }

            return OrderSuggestions(forms, source.OriginalWord);
        }

        /// <summary>
        /// Collects matching forms in two passes: from the FNr-keyed table, which holds one entry
        /// per FNr, and from the full row list, which can hold extra rows for the same FNr in
        /// 1300–1311. Both passes require Gim, Dgs and Linksnis to equal the noun's.
        /// </summary>
        public List<string> SynthesizeMatchingNumeral(WordMetadata numeralSource, WordMetadata nounTarget)
        {
            if (numeralSource == null || nounTarget == null)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(numeralSource.FId, out dict))
            {
                return new List<string>();
            }

            var forms = new List<string>();
            AddMatchingSuggestions(forms, numeralSource, nounTarget, dict, 1300, 1311, false);

            List<GaluneEntry> fullRows;
            // The full row list is optional; when it is absent, only the first pass contributes.
            if (_runtime.EndingsAllByFId != null && _runtime.EndingsAllByFId.TryGetValue(numeralSource.FId, out fullRows))
            {
                foreach (var entry in fullRows)
                {
                    if (entry.FNr < 1300 || entry.FNr > 1311)
                    {
                        continue;
                    }
                    if (entry.Gim != nounTarget.Gim || entry.Dgs != nounTarget.Dgs || entry.Linksnis != nounTarget.Linksnis)
                    {
                        continue;
                    }
                    var w = BuildWord(numeralSource, entry.Gal);
                    // Skips exact duplicates of forms already found; forms that differ only in
                    // case are merged later by OrderSuggestions.
                    if (!forms.Contains(w))
                    {
                        forms.Add(w);
                    }
                }
            }

            return OrderSuggestions(forms, numeralSource.OriginalWord);
        }

        /// <summary>
        /// Reads the full row list rather than the FNr-keyed table, so every row in FNr 1000–1207
        /// is considered. Rows must share the source's Linksnis and Dgs, and its Gim too unless the
        /// source's Gim is 0.
        /// </summary>
        public List<string> SynthesizeDefiniteForm(WordMetadata source)
        {
            if (source == null || _runtime == null || _runtime.EndingsAllByFId == null || !_runtime.EndingsAllByFId.TryGetValue(source.FId, out var rows))
            {
                return new List<string>();
            }

            var forms = new List<string>();
            foreach (var entry in rows)
            {
                if (entry.FNr < 1000 || entry.FNr > 1207)
                {
                    continue;
                }
                if (entry.Linksnis != source.Linksnis || entry.Dgs != source.Dgs)
                {
                    continue;
                }
                if (source.Gim != 0 && entry.Gim != source.Gim)
                {
                    continue;
                }

                // A null Gal becomes empty, which matches none of the suffixes, so the row is
                // dropped.
                var gal = entry.Gal ?? "";
                // Only endings with one of these nine suffixes are kept; for example an ending
                // "ajam" passes, while one ending in "am" alone does not.
                if (gal.EndsWith("ojo", StringComparison.Ordinal) ||
                    gal.EndsWith("osios", StringComparison.Ordinal) ||
                    gal.EndsWith("ųjų", StringComparison.Ordinal) ||
                    gal.EndsWith("ąjį", StringComparison.Ordinal) ||
                    gal.EndsWith("ąją", StringComparison.Ordinal) ||
                    gal.EndsWith("ojoje", StringComparison.Ordinal) ||
                    gal.EndsWith("ajam", StringComparison.Ordinal) ||
                    gal.EndsWith("uoju", StringComparison.Ordinal) ||
                    gal.EndsWith("aisiais", StringComparison.Ordinal))
                {
                    // Endings that also contain "esn", "iaus" or "ėl" anywhere are rejected even
                    // when their suffix qualifies.
                    if (gal.Contains("esn") || gal.Contains("iaus") || gal.Contains("ėl"))
                    {
                        continue;
                    }
                    var w = BuildWord(source, gal);
                    if (!forms.Contains(w))
                    {
                        forms.Add(w);
                    }
                }
            }

            return OrderSuggestions(forms, source.OriginalWord);
        }

        /// <summary>
        /// Lists other forms of the source's lexeme within the FNr range that holds the source's
        /// own Fnr, limited to the source's Dgs and leaving out the original word itself.
        /// </summary>
        public List<string> SynthesizeSameLexemeForms(WordMetadata source)
        {
            if (source == null || _runtime == null || _runtime.EndingsAllByFId == null || !_runtime.EndingsAllByFId.TryGetValue(source.FId, out var rows))
            {
                return new List<string>();
            }

            int from;
            int to;
            // Example: Fnr 850 selects 800–999 and Fnr 1305 selects 1300–1311, while a Fnr outside
            // all four ranges, such as 600, returns an empty list.
            if (source.Fnr >= 800 && source.Fnr <= 999)
            {
                from = 800;
                to = 999;
            }
            else if (source.Fnr >= 98 && source.Fnr <= 550)
            {
                from = 98;
                to = 550;
            }
            else if (source.Fnr >= 1000 && source.Fnr <= 1207)
            {
                from = 1000;
                to = 1207;
            }
            else if (source.Fnr >= 1300 && source.Fnr <= 1311)
            {
                from = 1300;
                to = 1311;
            }
            else
            {
                return new List<string>();
            }

            // Gim is ignored only in the 800–999 range; elsewhere it must match whenever the
            // source's Gim is non-zero.
            bool ignoreGender = from == 800;
            var forms = new List<string>();
            foreach (var entry in rows)
            {
                // Rows with a Linksnis below 1 are excluded, as are rows with a different Dgs.
                if (entry.FNr < from || entry.FNr > to || entry.Linksnis < 1 || entry.Dgs != source.Dgs)
                {
                    continue;
                }
                if (!ignoreGender && source.Gim != 0 && entry.Gim != source.Gim)
                {
                    continue;
                }

                var w = BuildWord(source, entry.Gal);
                // The comparison with OriginalWord is case-insensitive, so a capitalized input
                // does not get its own lowercase form back.
                if (!string.Equals(w, source.OriginalWord, StringComparison.OrdinalIgnoreCase) && !forms.Contains(w))
                {
                    forms.Add(w);
                }
            }

            return OrderSuggestions(forms, source.OriginalWord);
        }

        /// <summary>
        /// The verb analysis is only null-checked; every entry in FNr 98–394 with Linksnis 1 is
        /// offered.
        /// </summary>
        public List<string> SynthesizeMatchingAdjForVerb(WordMetadata adjectiveSource, WordMetadata verbTarget)
        {
            if (adjectiveSource == null || verbTarget == null)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(adjectiveSource.FId, out dict))
            {
                return new List<string>();
            }

            var forms = new List<string>();
            foreach (var entry in EnumerateRange(dict, 98, 394))
            {
                if (entry.Linksnis != 1)
                {
                    continue;
                }
                forms.Add(BuildWord(adjectiveSource, entry.Gal));
            }

            return OrderSuggestions(forms, adjectiveSource.OriginalWord);
        }

        /// <summary>
        /// Applies only when the verb's Asmenuote is 3. It offers entries in FNr 1–85 with any
        /// other Asmenuote that share the verb's Sangr and both its IsLiepiamoji and IsTariamoji
        /// flags.
        /// </summary>
        public List<string> SynthesizeNoMatchingVerb(WordMetadata verbSource)
        {
            if (verbSource == null || verbSource.Asmenuote != 3)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(verbSource.FId, out dict))
            {
                return new List<string>();
            }

            var laikas = verbSource.Laikas();
            var isLiepiamoji = verbSource.IsLiepiamoji();
            var isTariamoji = verbSource.IsTariamoji();
            var forms = new List<string>();

            foreach (var entry in EnumerateRange(dict, 1, 85))
            {
                if (entry.Asmenuote == 3)
                {
                    continue;
                }
                if (entry.Sangr != verbSource.Sangr || entry.IsLiepiamoji() != isLiepiamoji || entry.IsTariamoji() != isTariamoji)
                {
                    continue;
                }
                // FNr 1 and 2 skip the Laikas check and are kept whatever their Laikas.
                if (entry.FNr >= 3 && entry.Laikas() != laikas)
                {
                    continue;
                }

                forms.Add(BuildWord(verbSource, entry.Gal));
            }

            return OrderSuggestions(forms, verbSource.OriginalWord);
        }

        /// <summary>
        /// Re-inflects the verb to the subject's Asmenuote, and returns nothing when the two
        /// already agree or when either value lies outside 1–5.
        /// </summary>
        public List<string> SynthesizeMatchingVerb(WordMetadata verbSource, WordMetadata subject)
        {
            if (verbSource == null || subject == null)
            {
                return new List<string>();
            }
            if (verbSource.Asmenuote == subject.Asmenuote)
            {
                return new List<string>();
            }
            if (verbSource.Asmenuote < 1 || verbSource.Asmenuote > 5 || subject.Asmenuote < 1 || subject.Asmenuote > 5)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(verbSource.FId, out dict))
            {
                return new List<string>();
            }

            var laikas = verbSource.Laikas();
            var isLiepiamoji = verbSource.IsLiepiamoji();
            var isTariamoji = verbSource.IsTariamoji();
            var forms = new List<string>();

            // The scan starts at FNr 3, unlike SynthesizeNoMatchingVerb, which starts at 1.
            foreach (var entry in EnumerateRange(dict, 3, 85))
            {
                if (entry.Asmenuote != subject.Asmenuote || entry.Sangr != verbSource.Sangr)
                {
                    continue;
                }

                // When the subject's Asmenuote is 1 and the source IsLiepiamoji, Laikas and
                // IsLiepiamoji are not compared, but IsTariamoji still must match; this flag does
                // not depend on the entry.
                bool imperativeException = subject.Asmenuote == 1 && isLiepiamoji;
                if (!imperativeException && entry.Laikas() != laikas)
                {
                    continue;
                }

                if (!imperativeException && entry.IsLiepiamoji() != isLiepiamoji)
                {
                    continue;
                }

                if (entry.IsTariamoji() != isTariamoji)
                {
                    continue;
                }

                forms.Add(BuildWord(verbSource, entry.Gal));
            }

            return OrderSuggestions(forms, verbSource.OriginalWord);
        }

        /// <summary>
        /// Works only when the noun analysis has Linksnis 1, and picks entries in FNr 1000–1027
        /// that also have Linksnis 1 and the noun's Gim and Dgs.
        /// </summary>
        public List<string> SynthesizePrieveiksmioAdj(WordMetadata prieveiksmSource, WordMetadata nounAnalysis)
        {
            if (prieveiksmSource == null || nounAnalysis == null || nounAnalysis.Linksnis != 1)
            {
                return new List<string>();
            }

            Dictionary<int, GaluneEntry> dict;
            if (!TryGetEndingsByFid(prieveiksmSource.FId, out dict))
            {
                return new List<string>();
            }

            var forms = new List<string>();

            foreach (var entry in EnumerateRange(dict, 1000, 1027))
            {
                if (entry.Linksnis != 1 || entry.Gim != nounAnalysis.Gim || entry.Dgs != nounAnalysis.Dgs)
                {
                    continue;
                }

                forms.Add(BuildWord(prieveiksmSource, entry.Gal));
            }

            return OrderSuggestions(forms, prieveiksmSource.OriginalWord);
        }

        /// <summary>
        /// Returns false when the runtime or its table is null, the FId is absent, or the stored
        /// dictionary is null; dict is then null.
        /// </summary>
        private bool TryGetEndingsByFid(int fId, out Dictionary<int, GaluneEntry> dict)
        {
            dict = null;
            return _runtime != null && _runtime.EndingsByFIdFnr != null && _runtime.EndingsByFIdFnr.TryGetValue(fId, out dict) && dict != null;
        }

        /// <summary>
        /// Probes every integer key from "from" to "to" inclusive, so entries come out in ascending
        /// FNr order, and skips missing keys and null values. Evaluation is lazy.
        /// </summary>
        private static IEnumerable<GaluneEntry> EnumerateRange(Dictionary<int, GaluneEntry> dict, int from, int to)
        {
            for (int i = from; i <= to; i++)
            {
                if (dict.TryGetValue(i, out var entry) && entry != null)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Example: Priesd "", Saknis "nam" and ending "ui" give "namui"; no separator is inserted.
        /// </summary>
        private static string BuildWord(WordMetadata source, string galune)
        {
            return source.Priesd + source.Saknis + galune;
        }

        /// <summary>
        /// Drops null or empty strings and keeps the first of any case-insensitive duplicates. It
        /// then sorts by SuggestionIndex.LevenshteinDistanceMax2 from the original word and breaks
        /// ties by ordinal string order, so the output order is deterministic.
        /// </summary>
        private static List<string> OrderSuggestions(List<string> values, string originalWord)
        {
            if (values == null || values.Count == 0)
            {
                return new List<string>();
            }

            return values
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => SuggestionIndex.LevenshteinDistanceMax2(originalWord, v))
                .ThenBy(v => v, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Adds forms whose Gim, Dgs and Linksnis equal the target's; when requireLinksnisOne is
        /// set, entries with a Linksnis other than 1 are skipped first.
        /// </summary>
        private static void AddMatchingSuggestions(
            List<string> target,
            WordMetadata source,
            WordMetadata nounTarget,
            Dictionary<int, GaluneEntry> dict,
            int from,
            int to,
            bool requireLinksnisOne)
        {
            foreach (var entry in EnumerateRange(dict, from, to))
            {
                if (requireLinksnisOne && entry.Linksnis != 1)
                {
                    continue;
                }

                if (entry.Gim == nounTarget.Gim && entry.Dgs == nounTarget.Dgs && entry.Linksnis == nounTarget.Linksnis)
                {
                    target.Add(BuildWord(source, entry.Gal));
                }
            }
        }

        private static bool SameLemma(WordMetadata a, WordMetadata b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            return a.PrNr == b.PrNr && a.Id == b.Id && a.Fid == b.Fid;
        }

        private static bool MatchesSourceForReplacement(WordMetadata source, WordMetadata candidate)
        {
            if (source == null || candidate == null)
            {
                return false;
            }

            if (!SameLemma(source, candidate))
            {
                return false;
            }

            if (source.Gim != 0 && candidate.Gim != 0 && source.Gim != candidate.Gim && source.Gim != 3 && candidate.Gim != 3)
            {
                return false;
            }

            if (source.Dgs != 0 && candidate.Dgs != 0 && source.Dgs != candidate.Dgs)
            {
                return false;
            }

            if (source.Asmenuote != 0 && candidate.Asmenuote != 0 && source.Asmenuote != candidate.Asmenuote)
            {
                return false;
            }

            return true;
        }

        private static bool AnswersAnyQuestion(WordMetadata form, HashSet<string> klausimai)
        {
            if (form == null || klausimai == null || klausimai.Count == 0)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(form.Klausimas) && klausimai.Contains(form.Klausimas))
            {
                return true;
            }
            if (form.Klausimai == null || form.Klausimai.Count == 0)
            {
                return false;
            }
            foreach (var k in form.Klausimai)
            {
                if (klausimai.Contains(k))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An agreement test in which 0 on either side acts as a wildcard for each field, and Gim 3
        /// on either side matches any Gim. Example: an adjective with Gim 1, Dgs 2, Linksnis 4
        /// against a noun with Gim 3, Dgs 0, Linksnis 4 returns true.
        /// </summary>
        internal static bool MatchesAdjToNoun(WordMetadata adjective, WordMetadata noun)
        {
            if (adjective == null || noun == null)
            {
                return false;
            }
            bool dgs = adjective.Dgs == 0 || noun.Dgs == 0 || adjective.Dgs == noun.Dgs;
            bool linksnis = adjective.Linksnis == 0 || noun.Linksnis == 0 || adjective.Linksnis == noun.Linksnis;
            bool gim = adjective.Gim == 0 || noun.Gim == 0 || adjective.Gim == noun.Gim || adjective.Gim == 3 || noun.Gim == 3;
            return dgs && linksnis && gim;
        }

        /// <summary>
        /// Maps the subject to a number: the listed words, compared case-insensitively, give 1, 2,
        /// 4 or 5. Otherwise a positive Asmenuote is returned as it is, a non-positive one falls
        /// back to 3, and a null subject gives 0. Example: OriginalWord "MES" returns 4.
        /// </summary>
        internal static int ResolveSubjectPerson(WordMetadata subject)
        {
            if (subject == null)
            {
                return 0;
            }

            // CanonicalWord is consulted only when OriginalWord is null, not when it is empty.
            var subjectWord = subject.OriginalWord ?? subject.CanonicalWord ?? "";
            if (string.Equals(subjectWord, "aš", StringComparison.OrdinalIgnoreCase) || string.Equals(subjectWord, "as", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            if (string.Equals(subjectWord, "tu", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            if (string.Equals(subjectWord, "mes", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }
            if (string.Equals(subjectWord, "jūs", StringComparison.OrdinalIgnoreCase) || string.Equals(subjectWord, "jus", StringComparison.OrdinalIgnoreCase))
            {
                return 5;
            }

            if (subject.Asmenuote <= 0)
            {
                return 3;
            }

            return subject.Asmenuote;
        }

        private static bool IsVerb(WordMetadata a)
        {
            return a != null && a.FId > 0 && a.FId <= 200;
        }
    }
}
