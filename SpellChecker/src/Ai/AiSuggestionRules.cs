/*
 * Checks and applies suggestions that an AI checker returns for a paragraph. ApplyWordFixes
 * splices single-word suggestions into the text. IsAcceptableRewrite compares a whole-sentence
 * rewrite with both the original and the word-fixed text to decide whether the rewrite stays close
 * enough to keep. Clean, PreferLetterSimilar and ApplyLexiconFilter prune and reorder each issue's
 * suggestion list, using Split to separate a suggestion's edge punctuation from its core,
 * Levenshtein to measure closeness, and a caller-supplied lexeme lookup. The methods share only
 * static read-only sets and a compiled regex, so no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpellChecker.Ai
{
    public static class AiSuggestionRules
    {
        /// <summary>
        /// Suggestion meaning the issue's span should be removed; IsDelete matches it after
        /// trimming and ignoring case.
        /// </summary>
        public const string DeleteMarker = "[išmesti]";

        public static bool IsDelete(string suggestion)
        {
            return suggestion != null && string.Equals(suggestion.Trim(),
                DeleteMarker, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSentenceIssue(string wrongText)
        {
            if (string.IsNullOrWhiteSpace(wrongText)) return false;
            // Three or more whitespace-separated tokens make a sentence issue, e.g. "ir jis eina"
            // gives 3 and true; ApplyWordFixes skips these.
            return wrongText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length >= 3;
        }

        static string NormalizeSpaces(string s)
        {
            return Regex.Replace((s ?? "").Trim(), @"\s+", " ");
        }

        static List<string> Words(string s)
        {
            return Regex.Matches(s ?? "", @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToList();
        }

        static string Stem(string w)
        {
            // Drops a "nebe" or "ne" prefix only when at least four characters remain, then keeps
            // at most four characters: "neeina" becomes "eina", and "namas" becomes "nama".
            if (w.StartsWith("nebe", StringComparison.Ordinal) && w.Length - 4 >= 4) w = w.Substring(4);
            else if (w.StartsWith("ne", StringComparison.Ordinal) && w.Length - 2 >= 4) w = w.Substring(2);
            return w.Length > 4 ? w.Substring(0, 4) : w;
        }

        static List<string> WordStems(string s)
        {
            return Words(s).Select(Stem).ToList();
        }

        /// <summary>
        /// Words that never count as new content words when IsAcceptableRewrite checks a rewrite.
        /// </summary>
        static readonly HashSet<string> FunctionWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ir","bei","nei","ar","arba","bet","o","tačiau","kad","jog","nes","kai","jei","jeigu","nors",
            "kadangi","todėl","tai","taip","pat","ne","nebe","tik","net","dar","jau","gi","juk",
            "kaip","negu","lyg","tarsi","už","su","be","į","iš","apie","per","prie","nuo","iki",
            "po","pas","dėl","tarp","pagal","link","virš","ant","ties","jis","ji","jie","jos","jo",
            "jį","ją","jų","jam","jai","jiems","joms","juos","jas","tas","ta","to","tą","tie","tos",
            "tų","kas","ką","kam","kur","niekas","nieko","niekam","niekur","kažkas","kažką"
        };

        public static string ApplyWordFixes(string text, System.Collections.Generic.IEnumerable<AiIssue> issues)
        {
            var t = text ?? "";
            // Issues are applied from the highest Start down, so each splice leaves the offsets of
            // issues not yet applied valid. Only the first suggestion is used.
            foreach (var i in issues.Where(i => i.Suggestions != null && i.Suggestions.Count > 0
                                             && !IsSentenceIssue(i.Word))
                                   .OrderByDescending(i => i.Start))
            {
                // Empty or out-of-range spans are skipped instead of making Substring or Remove
                // throw.
                if (i.Start < 0 || i.End > t.Length || i.Start >= i.End) continue;

                if (IsDelete(i.Suggestions[0]))
                {
                    var end = i.End;
                    // A delete also removes one following space, so deleting "b" in "a b c" gives
                    // "a c" rather than "a  c".
                    if (end < t.Length && t[end] == ' ') end++;
                    t = t.Remove(i.Start, end - i.Start);
                    continue;
                }

                t = t.Substring(0, i.Start) + i.Suggestions[0] + t.Substring(i.End);
            }
            return t;
        }

        /// <summary>
        /// Whitespace and punctuation that Split treats as a token's edge; rewrite tokens are also
        /// trimmed of these before comparison.
        /// </summary>
        static readonly char[] EdgeChars = " \t\r\n,.;:!?…„“\"'()[]{}–—".ToCharArray();

        /// <summary>
        /// Returns true only if the rewrite differs from both the original and the word-fixed text
        /// and then passes each guard in turn: length, preserved special tokens, few new words, no
        /// near-respellings, and enough shared stems.
        /// </summary>
        public static bool IsAcceptableRewrite(string original, string rewrite, string withWordFixes)
        {
            var orig = NormalizeSpaces(original);
            var rew = NormalizeSpaces(rewrite);
            if (rew.Length == 0 || string.Equals(orig, rew, StringComparison.Ordinal)) return false;
            if (string.Equals(NormalizeSpaces(withWordFixes), rew, StringComparison.Ordinal)) return false;

            // For a 100-character original, the rewrite must be between 60 and 170 characters
            // long.
            if (rew.Length > orig.Length * 1.5 + 20 || rew.Length < orig.Length * 0.6) return false;

            var rewriteTokens = Regex.Matches(rew, @"\S+").Cast<Match>()
                .Select(m => m.Value.Trim(EdgeChars)).ToList();
            var fixedText = NormalizeSpaces(withWordFixes);
            // A word-fixed token that joins letters or digits with a hyphen, apostrophe or slash,
            // is all capitals (optionally followed by digits), or contains any digit must reappear
            // unchanged, edge-trimmed, in the rewrite.
            foreach (Match m in Regex.Matches(fixedText, @"\S+"))
            {
                var t = m.Value.Trim(EdgeChars);
                bool suspicious =
                    Regex.IsMatch(t, @"[\p{L}\p{N}][-’'/][\p{L}\p{N}]") ||
                    Regex.IsMatch(t, @"^\p{Lu}{2,}\d*$") ||
                    Regex.IsMatch(t, @"\d");
                if (suspicious && !rewriteTokens.Contains(t)) return false;
            }

            var origStems = WordStems(orig);
            var rewStems = WordStems(rew);
            if (origStems.Count == 0 || rewStems.Count == 0) return false;

            // Stems from the word-fixed text are allowed as well, so words brought in by accepted
            // word fixes are not counted as new.
            var allowedStems = new HashSet<string>(origStems);
            foreach (var s in WordStems(NormalizeSpaces(withWordFixes))) allowedStems.Add(s);
            var newWords = Words(rew).Where(w => !FunctionWords.Contains(w)
                                              && !allowedStems.Contains(Stem(w))).ToList();
            // With 20 original stems the limit is max(1, 20/8) = 2 new words, so 2 pass and 3
            // fail.
            if (newWords.Count > Math.Max(1, origStems.Count / 8)) return false;

            var originalWords = Words(orig).Concat(Words(withWordFixes)).ToList();
            // A new word within two edits of an original or word-fixed word looks like a
            // respelling rather than a rephrasing, so the rewrite is rejected.
            if (newWords.Any(w => originalWords.Any(x => Levenshtein(w, x) <= 2))) return false;

            // Multiset intersection: each original stem consumes at most one equal rewrite stem.
            // With 10 original stems, 9 rewrite stems and 7 shared, 7 >= 6 and the rewrite is
            // accepted.
            var pool = new List<string>(rewStems);
            int shared = 0;
            foreach (var st in origStems) if (pool.Remove(st)) shared++;
            return shared >= 0.6 * Math.Max(origStems.Count, rewStems.Count);
        }

        internal static string NormalizeSentence(string s)
        {
            return NormalizeSpaces(s);
        }

        /// <summary>
        /// Splits off leading and trailing EdgeChars runs, leaving inner punctuation in the core,
        /// e.g. "(žodis)," gives "(", "žodis" and "),". If every character is an edge character,
        /// everything lands in lead and core and trail are empty.
        /// </summary>
        internal static void Split(string s, out string lead, out string core, out string trail)
        {
            s = (s ?? "").Trim();
            int a = 0;
            while (a < s.Length && Array.IndexOf(EdgeChars, s[a]) >= 0) a++;
            int b = s.Length;
            while (b > a && Array.IndexOf(EdgeChars, s[b - 1]) >= 0) b--;
            lead = s.Substring(0, a).Trim();
            core = s.Substring(a, b - a).Trim();
            trail = s.Substring(b).Trim();
        }

        internal static string CoreOf(string s)
        {
            string lead, core, trail;
            Split(s, out lead, out core, out trail);
            return core;
        }

        /// <summary>
        /// Case-insensitive edit distance kept in two rolling rows, so it uses memory proportional
        /// to b. After each swap prev holds the last finished row, which is why prev[b.Length] is
        /// the answer, and also b.Length when a is empty.
        /// </summary>
        internal static int Levenshtein(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                var tmp = prev;
                prev = cur;
                cur = tmp;
            }
            return prev[b.Length];
        }

        /// <summary>
        /// Words before which Clean may propose a comma.
        /// </summary>
        static readonly HashSet<string> CommaTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kad", "jog", "nes", "bet", "tačiau", "o", "kai", "jei", "jeigu", "nors", "kadangi",
            "kol", "tarsi", "lyg", "negu", "idant", "todėl", "vadinasi", "arba"
        };

        /// <summary>
        /// Words after which Clean never proposes a comma.
        /// </summary>
        static readonly HashSet<string> NoCommaAfter = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kad", "jog", "nes", "kai", "jei", "jeigu", "nors", "kadangi", "kol", "tarsi", "lyg",
            "negu", "nei", "ir", "ar", "o", "bet", "arba", "tačiau", "bei", "ne", "tik", "jau",
            "dar", "kaip", "to", "todėl", "kuris", "kuri", "kurie", "kurios", "kurio", "kurių",
            "kuriam", "kuriai", "kuriems", "kuriomis"
        };

        static bool IsCommaTrigger(string word)
        {
            if (string.IsNullOrEmpty(word)) return false;
            // && binds tighter than ||, so a word is a trigger if it is in the set, or if it
            // starts with "kur" and ends with one of the listed endings, e.g. "kurie".
            return CommaTriggers.Contains(word)
                || word.StartsWith("kur", StringComparison.OrdinalIgnoreCase)
                && (word.EndsWith("is", StringComparison.OrdinalIgnoreCase)
                 || word.EndsWith("i", StringComparison.OrdinalIgnoreCase)
                 || word.EndsWith("ie", StringComparison.OrdinalIgnoreCase)
                 || word.EndsWith("ios", StringComparison.OrdinalIgnoreCase)
                 || word.EndsWith("ių", StringComparison.OrdinalIgnoreCase)
                 || word.EndsWith("io", StringComparison.OrdinalIgnoreCase));
        }

        static string FirstWordOf(string text)
        {
            // Returns an empty string when the text starts with a digit or punctuation, so
            // CommaAfterAllowed then returns false.
            var m = Regex.Match(text ?? "", @"^\s*([\p{L}]+)");
            return m.Success ? m.Groups[1].Value : "";
        }

        static bool CommaAfterAllowed(string word, string afterTrimmed)
        {
            if (NoCommaAfter.Contains(word)) return false;
            return IsCommaTrigger(FirstWordOf(afterTrimmed));
        }

        /// <summary>
        /// Builds a deduplicated list of replacement variants in plain, and puts a comma to insert
        /// before the word in leadingPunctuation. The text on each side is checked so an existing
        /// comma is never doubled. start and end must lie within text, or Substring throws.
        /// </summary>
        internal static void Clean(string text, int start, int end, string word,
            IEnumerable<string> rawSuggestions, out List<string> plain, out List<string> leadingPunctuation)
        {
            plain = new List<string>();
            leadingPunctuation = new List<string>();
            var before = text.Substring(0, start);
            var after = text.Substring(end).TrimStart(' ', '\t');
            var beforeTrimmed = before.TrimEnd(' ', '\t');

            foreach (var raw in rawSuggestions)
            {
                if (IsDelete(raw))
                {
                    // Repeated delete suggestions collapse into one normalized marker.
                    if (!plain.Contains(DeleteMarker)) plain.Add(DeleteMarker);
                    continue;
                }

                string lead, core, trail;
                Split(raw, out lead, out core, out trail);
                if (core.Length == 0) continue;

                // A core equal to the word differs only in punctuation. A trailing comma becomes
                // "word," when allowed; a leading comma is recorded only if no comma precedes and
                // the word itself is a trigger. Anything else is dropped.
                if (string.Equals(core, word, StringComparison.Ordinal))
                {
                    if (trail.Length > 0)
                    {
                        if (trail[0] == ',' && !after.StartsWith(",", StringComparison.Ordinal) &&
                            CommaAfterAllowed(word, after))
                        {
                            var candidate = word + ",";
                            if (!plain.Contains(candidate)) plain.Add(candidate);
                        }
                    }
                    else if (lead.Length > 0 && lead[0] == ',' &&
                             !beforeTrimmed.EndsWith(",", StringComparison.Ordinal) && IsCommaTrigger(word))
                    {
                        if (!leadingPunctuation.Contains(",")) leadingPunctuation.Add(",");
                    }
                    continue;
                }

                var parts = core.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A two-word core containing the word once counts as a split and is kept. Other
                // multi-word cores must join to within two edits of the word: "kaž kas" for
                // "kažkas" joins at distance 0.
                bool isMerge = parts.Length == 2 &&
                    (string.Equals(parts[0], word, StringComparison.Ordinal) ||
                     string.Equals(parts[1], word, StringComparison.Ordinal)) &&
                    !string.Equals(parts[0], parts[1], StringComparison.Ordinal);
                if (parts.Length > 1 && !isMerge && Levenshtein(string.Concat(parts), word) > 2) continue;

                var plainVariant = core;
                // A trailing comma on a changed word is kept only when the next word triggers a
                // comma and no comma already follows.
                if (trail.Length > 0 && trail[0] == ',' && !after.StartsWith(",", StringComparison.Ordinal) &&
                    CommaAfterAllowed(core, after)) plainVariant = core + ",";
                if (!plain.Contains(plainVariant)) plain.Add(plainVariant);
            }
        }

        internal static bool TryGetPreviousWord(string text, int start, out int prevStart, out string prevWord)
        {
            prevStart = -1;
            prevWord = null;
            // Matches the word directly before start, separated only by spaces or tabs: in "labas
            // rytas" with start 6 it gives "labas" at 0. Punctuation or a newline in between makes
            // it fail.
            var m = Regex.Match(text.Substring(0, start), @"([\p{L}\p{N}\-]+)[ \t]+$");
            if (!m.Success) return false;
            prevStart = m.Groups[1].Index;
            prevWord = m.Groups[1].Value;
            return true;
        }

        static readonly HashSet<string> CardinalNumerals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "du", "dvi", "trys", "keturi", "keturios", "penki", "penkios",
            "šeši", "šešios", "septyni", "septynios", "aštuoni", "aštuonios",
            "devyni", "devynios"
        };

        static readonly Regex CollectiveNumeral = new Regex(
            @"^(dvej|trej|ketver|penker|šešer|septyner|aštuoner|devyner)(i|os|ios)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static void PreferLetterSimilar(string word, List<string> suggestions)
        {
            if (suggestions == null || suggestions.Count < 2 || string.IsNullOrEmpty(word)) return;

            // Deletes, empty cores and multi-word cores get int.MaxValue, so they are never
            // promoted.
            Func<string, int> dist = s =>
            {
                if (IsDelete(s)) return int.MaxValue;
                var core = CoreOf(s);
                if (core.Length == 0 || core.IndexOf(' ') >= 0) return int.MaxValue;
                return Levenshtein(core, word);
            };

            // A first suggestion within three edits of the word keeps its place.
            if (dist(suggestions[0]) <= 3) return;

            int best = -1, bestDist = 3;
            for (int i = 1; i < suggestions.Count; i++)
            {
                var d = dist(suggestions[i]);
                // Because the comparison is strict, the earliest of equally close suggestions
                // wins, and only distances of 2 or less qualify.
                if (d <= 2 && d < bestDist) { bestDist = d; best = i; }
            }
            if (best > 0)
            {
                var pick = suggestions[best];
                suggestions.RemoveAt(best);
                suggestions.Insert(0, pick);
            }
        }

        internal static bool IsCollectiveNumeralFix(string word, string suggestion)
        {
            // True only when the word is in the cardinal set and the whole suggestion matches the
            // collective pattern; ApplyLexiconFilter uses this to keep such pairs even when their
            // lexeme ids differ.
            if (!CardinalNumerals.Contains(word ?? "")) return false;
            return CollectiveNumeral.IsMatch(suggestion ?? "");
        }

        public static void ApplyLexiconFilter(AiParagraphResult result,
            System.Func<string, HashSet<int>> lexemeIds)
        {
            if (result == null || lexemeIds == null) return;
            // Nothing is filtered while the AnyLanguage setting is on.
            if (AiSettingsStore.AnyLanguage) return;

            // Walks backwards so RemoveAt never shifts an issue not yet visited.
            for (int k = result.Issues.Count - 1; k >= 0; k--)
            {
                var issue = result.Issues[k];
                var srcIds = lexemeIds(issue.Word);
                bool srcKnown = srcIds != null && srcIds.Count > 0;

                if (issue.Suggestions == null || issue.Suggestions.Count == 0)
                {
                    // An issue without suggestions is dropped when its word is known to the
                    // lexicon, i.e. its id set is non-empty.
                    if (srcKnown) result.Issues.RemoveAt(k);
                    continue;
                }

                var kept = new List<string>();
                foreach (var raw in issue.Suggestions)
                {
                    if (IsDelete(raw)) { kept.Add(DeleteMarker); continue; }

                    string lead, core, trail;
                    Split(raw, out lead, out core, out trail);
                    // Multi-word cores and punctuation-only changes bypass the lexicon check and
                    // are kept as raw text.
                    if (core.IndexOf(' ') >= 0 || string.Equals(core, issue.Word, StringComparison.Ordinal))
                    { kept.Add(raw); continue; }

                    var sugIds = lexemeIds(core);
                    bool sugKnown = sugIds != null && sugIds.Count > 0;
                    bool digitFix = core.Any(char.IsDigit);
                    // A known word may not be replaced by an unknown one unless the replacement
                    // contains a digit. For known source words longer than five characters, a
                    // known replacement is also dropped when it shares no lexeme id with the
                    // source.
                    bool unknownWord = srcKnown && !sugKnown && !digitFix;
                    bool otherLexeme = srcKnown && sugKnown &&
                        issue.Word.Length > 5 && !sugIds.Overlaps(srcIds) &&
                        !IsCollectiveNumeralFix(issue.Word, core);
                    if (unknownWord || otherLexeme) continue;

                    kept.Add(raw);
                }

                // An issue left with no suggestions is removed; otherwise its list is replaced,
                // with delete suggestions normalized to the marker.
                if (kept.Count == 0) result.Issues.RemoveAt(k);
                else issue.Suggestions = kept;
            }
        }
    }
}
