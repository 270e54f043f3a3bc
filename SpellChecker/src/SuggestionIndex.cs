/*
 * Builds an in-memory lexicon from word-frequency entries and answers lookups and spelling
 * suggestions against it. The constructor fills two maps: a frequency map keyed by ordinal word,
 * and length buckets. Suggest normalizes the trimmed input with CaseHelper.Normalize and records
 * whether the raw and normalized forms exist. It then scans only the buckets within two characters
 * of the normalized length, scores each word with the bounded edit distance, and sorts the
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    /// <summary>
    /// HasExactMatch tests the untrimmed input, while HasNormalizedMatch tests the trimmed,
    /// normalized form; for blank input both stay false and Suggestions stays empty.
    /// </summary>
    public class SuggestionResponse
    {
        public string Input { get; set; }
        public bool HasExactMatch { get; set; }
        public bool HasNormalizedMatch { get; set; }
        public List<SuggestionResult> Suggestions { get; set; } = new List<SuggestionResult>();
    }

    /// <summary>
    /// The lexicon of the word-frequency list: exact lookups and spelling suggestions within edit
    /// distance 2, nearest first, then most frequent.
    /// </summary>
    public class SuggestionIndex
    {
        private readonly Dictionary<string, int> _frequencies = new Dictionary<string, int>(StringComparer.Ordinal);
        // Words grouped by length, so a suggestion scans only lengths within two of the input.
        private readonly Dictionary<int, List<string>> _byLength = new Dictionary<int, List<string>>();

        public SuggestionIndex(IEnumerable<WordFreqEntry> entries)
        {
            foreach (WordFreqEntry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Word))
                {
                    continue;
                }

                // A repeated word adds its frequency to the stored total (5 then 3 gives 8) and is
                // not added to a bucket again, so each bucket lists distinct words.
                if (_frequencies.TryGetValue(entry.Word, out int freq))
                {
                    _frequencies[entry.Word] = freq + entry.Frequency;
                    continue;
                }

                _frequencies[entry.Word] = entry.Frequency;
                if (!_byLength.TryGetValue(entry.Word.Length, out List<string> words))
                {
                    words = new List<string>();
                    _byLength[entry.Word.Length] = words;
                }
                words.Add(entry.Word);
            }
        }

        public bool ContainsExactWord(string word)
        {
            return !string.IsNullOrEmpty(word) && _frequencies.ContainsKey(word);
        }

        /// <summary>
        /// Candidates are compared with the lowercased input, so a word differing only in case
        /// comes first at distance 0; the input itself is never suggested. A maxSuggestions of
        /// zero or less means no limit.
        /// </summary>
        public SuggestionResponse Suggest(string input, int maxSuggestions)
        {
            var response = new SuggestionResponse { Input = input };
            if (string.IsNullOrWhiteSpace(input))
            {
                return response;
            }

            string normalized = CaseHelper.Normalize(input.Trim());
            // Surrounding whitespace makes this false even when the trimmed word is stored.
            response.HasExactMatch = ContainsExactWord(input);
            response.HasNormalizedMatch = ContainsExactWord(normalized);

            var candidates = new List<SuggestionResult>();
            // Lengths below one have no bucket, because empty words are skipped at load; an input
            // of length 1 scans lengths -1 to 3, and only 1 to 3 can hit.
            for (int length = normalized.Length - 2; length <= normalized.Length + 2; length++)
            {
                if (!_byLength.TryGetValue(length, out List<string> words))
                {
                    continue;
                }

                foreach (string word in words)
                {
                    int distance = LevenshteinDistanceMax2(normalized, word);
                    // The exclusion compares against the raw input, not the normalized text, so a
                    // stored word that differs only in case still appears.
                    if (distance > 2 || string.Equals(word, input, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Score is frequency divided by one plus distance (frequency 100 at distance 1
                    // gives 50). It is filled in but takes no part in the ordering.
                    candidates.Add(new SuggestionResult
                    {
                        Word = word,
                        Frequency = _frequencies[word],
                        Distance = distance,
                        Score = _frequencies[word] / (double)(1 + distance)
                    });
                }
            }

            // The final ordinal tie-break on the word makes the order fully deterministic.
            IEnumerable<SuggestionResult> ordered = candidates
                .OrderBy(c => c.Distance)
                .ThenByDescending(c => c.Frequency)
                .ThenBy(c => c.Word, StringComparer.Ordinal);
            response.Suggestions = (maxSuggestions > 0 ? ordered.Take(maxSuggestions) : ordered).ToList();
            return response;
        }

        /// <summary>
        /// Ordinal edit distance (insert, delete, substitute), or 3 for anything beyond 2.
        /// </summary>
        public static int LevenshteinDistanceMax2(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            if (Math.Abs(a.Length - b.Length) > 2)
            {
                return 3;
            }

            // Two rolling rows replace a full matrix; the first row holds the cost of building
            // each prefix of b from an empty a.
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                int rowMin = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Takes the cheapest of deletion, insertion and substitution; "cat" against
                    // "cut" ends at 1.
                    current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
                    rowMin = Math.Min(rowMin, current[j]);
                }

                // Every later row is at least this row's minimum, so the bound is already passed.
                if (rowMin > 2)
                {
                    return 3;
                }

                // After the last swap, previous holds the final row. When a is empty the loop
                // never runs, and the result is b.Length, which the length check keeps at 2 or
                // less.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return Math.Min(previous[b.Length], 3);
        }
    }
}
