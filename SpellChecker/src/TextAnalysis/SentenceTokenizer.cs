/*
 * Text-scanning helpers for Lithuanian text: finding sentence bounds around a word, splitting a
 * paragraph into sentences, tokenizing a sentence into word and punctuation tokens, and locating
 * fixed phrase mistakes. Most decisions about a '.' go through the Abbreviations set, via
 * IsKnownAbbreviationCore, and through IsInitial. A dot after a known abbreviation or a single
 * capital is therefore not a sentence end, and a dot between two digits belongs to a number.
 * ExtractSentenceContext combines FindSentenceStart, FindSentenceEnd, ExtractContextTokens and
 * FindTargetTokenIndex. The static fields initialize in textual order: Abbreviations, then
 * KnownPhraseFixEntries built from it, then KnownPhraseFixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpellChecker.TextAnalysis
{
    public static class SentenceTokenizer
    {
        /// <summary>
        /// Covers the straight double quote, the apostrophe and the „ and “ marks.
        /// ExtractContextTokens tests this before IsWordChar, so an apostrophe at the start of a
        /// token toggles the quote state instead of starting a word. Inside a word the apostrophe
        /// stays part of the token through IsTokenChar.
        /// </summary>
        public static bool IsQuote(char c)
        {
            return c == '"' || c == '\'' || c == '„' || c == '“';
        }

        /// <summary>
        /// Each multi-part abbreviation such as "t. y" gets a rule turning the spaceless form
        /// "t.y." into "t. y."; entries without ". " are skipped. Fixed word-form pairs are
        /// appended after these. Rule order does not matter, because FindKnownPhraseSpans sorts all
        /// matches afterwards.
        /// </summary>
        private static List<System.ValueTuple<string, string>> BuildKnownPhraseFixEntries()
        {
            var list = new List<System.ValueTuple<string, string>>();
            foreach (var abbrev in Abbreviations)
            {
                if (string.IsNullOrEmpty(abbrev) || !abbrev.Contains(". "))
                {
                    continue;
                }

                // For example "p. m. e" gives expected "p. m. e." and wrong "p.m.e.".
                string expected = abbrev + ".";
                string wrong = abbrev.Replace(". ", ".") + ".";
                if (!string.Equals(wrong, expected, StringComparison.Ordinal))
                {
                    list.Add(new System.ValueTuple<string, string>(wrong, expected));
                }
            }
            list.Add(new System.ValueTuple<string, string>("iš vis", "išvis"));
            list.Add(new System.ValueTuple<string, string>("visdėlto", "vis dėlto"));
            list.Add(new System.ValueTuple<string, string>("vistiek", "vis tiek"));
            list.Add(new System.ValueTuple<string, string>("beto", "be to"));
            list.Add(new System.ValueTuple<string, string>("iškarto", "iš karto"));
            list.Add(new System.ValueTuple<string, string>("didelis ačiū", "labai ačiū"));
            list.Add(new System.ValueTuple<string, string>("tame tarpe", "tarp jų"));
            list.Add(new System.ValueTuple<string, string>("ko pasekoje", "todėl"));
            list.Add(new System.ValueTuple<string, string>("to pasekoje", "todėl"));
            list.Add(new System.ValueTuple<string, string>("ko pasėkoje", "todėl"));
            list.Add(new System.ValueTuple<string, string>("to pasėkoje", "todėl"));
            list.Add(new System.ValueTuple<string, string>("aplamai", "apskritai"));
            list.Add(new System.ValueTuple<string, string>("kas liečia", "dėl"));
            list.Add(new System.ValueTuple<string, string>("  ", " "));
            return list;
        }

        /// <summary>
        /// Runs every rule over the clamped range and returns non-overlapping matches with offsets
        /// into fullText. An empty text or an empty or reversed range gives an empty list.
        /// </summary>
        public static List<PhraseSpan> FindKnownPhraseSpans(string fullText, int rangeStart, int rangeEnd)
        {
            var spans = new List<PhraseSpan>();
            if (string.IsNullOrEmpty(fullText) || rangeEnd <= rangeStart)
                return spans;

            if (rangeStart < 0) rangeStart = 0;
            if (rangeEnd > fullText.Length) rangeEnd = fullText.Length;
            string segment = fullText.Substring(rangeStart, rangeEnd - rangeStart);

            foreach (var rule in KnownPhraseFixes)
            {
                // Each regex searches only the segment, so m.Index is relative to rangeStart and
                // has to be shifted back.
                foreach (Match m in rule.Item1.Matches(segment))
                {
                    if (m == null || !m.Success || m.Length == 0) continue;
                    spans.Add(new PhraseSpan
                    {
                        Start = rangeStart + m.Index,
                        End = rangeStart + m.Index + m.Length,
                        WrongText = m.Value,
                        Replacement = rule.Item2
                    });
                }
            }

            // Matches are sorted by start, with the longer match first when two share a start,
            // then kept greedily. With matches [5,10), [5,8) and [9,12), only [5,10) survives,
            // because the other two start before its end.
            spans.Sort((a, b) => a.Start == b.Start ? b.End.CompareTo(a.End) : a.Start.CompareTo(b.Start));
            var filtered = new List<PhraseSpan>();
            int lastEnd = -1;
            foreach (var s in spans)
            {
                if (s.Start < lastEnd) continue;
                filtered.Add(s);
                lastEnd = s.End;
            }

            return filtered;
        }

        /// <summary>
        /// Walks back from the word over spaces, tabs and no-break spaces and decides on the first
        /// other character found. A line break, SpecialCharacterMapper.VT, FF or BEL, '!', '?' or
        /// reaching the text start gives true. A '.' gives true only when IsSentenceBoundaryDot
        /// says it ends a sentence. So in "Jis atėjo. Tada" the word "Tada" gets true, while in
        /// "pvz. tada" it gets false.
        /// </summary>
        public static bool IsFirstInSentenceOrLine(string text, int wordStart)
        {
            if (string.IsNullOrEmpty(text)) return true;
            if (wordStart <= 0) return true;

            for (int i = wordStart - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == ' ' || c == '\t' || c == SpecialCharacterMapper.NoBreakSpace) continue;
                if (c == '\r' || c == '\n' || c == SpecialCharacterMapper.VT || c == SpecialCharacterMapper.FF || c == SpecialCharacterMapper.BEL)
                    return true;
                if (c == '.' || c == '!' || c == '?')
                {
                    if (c == '.')
                    {
                        // Checked first, so a word after a numbered marker like "2.1." is not
                        // treated as sentence-initial; IsSoftCapitalized returns true for that
                        // same case.
                        if (IsNumericSectionMarkerBeforeWord(text, wordStart))
                            return false;

                        if (IsSentenceBoundaryDot(text, i))
                            return true;
                        return false;
                    }

                    return true;
                }

                // Any other character, such as a comma, letter or quote mark, means the word is
                // mid-sentence.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the run of word characters and dots just before the dot and looks it up as an
        /// abbreviation or an initial. For "pvz." the run "pvz" is known, so the result is false.
        /// When a space-like character precedes the run, the previous run is joined to it with a
        /// space and checked again. In "t. y." the final dot gives "t." + " " + "y", which
        /// normalizes to "t. y" and is known.
        /// </summary>
        public static bool IsSentenceBoundaryDot(string text, int dotIndex)
        {
            if (string.IsNullOrEmpty(text)) return true;
            if (dotIndex < 0 || dotIndex >= text.Length || text[dotIndex] != '.') return true;
            int start = dotIndex - 1;
            while (start >= 0 && (IsWordChar(text[start]) || text[start] == '.'))
                start--;
            start++;
            // A dot with no word character directly before it, such as one after a space or at the
            // text start, is a boundary.
            if (start >= dotIndex) return true;
            string word = text.Substring(start, dotIndex - start);
            if (IsKnownAbbreviationCore(word) || IsInitial(word))
                return false;

            // Only a single space, tab or no-break space between the two parts is recognized; a
            // part with two spaces before it is not joined.
            if (start > 0 && (text[start - 1] == ' ' || text[start - 1] == '\t' || text[start - 1] == SpecialCharacterMapper.NoBreakSpace))
            {
                int prevEnd = start - 1;
                int prevStart = prevEnd;
                while (prevStart > 0 && (IsWordChar(text[prevStart - 1]) || text[prevStart - 1] == '.'))
                    prevStart--;
                if (prevStart < prevEnd)
                {
                    string compound = text.Substring(prevStart, prevEnd - prevStart) + " " + word;
                    if (IsKnownAbbreviationCore(compound))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips spaces back from the word, requires a dot there, then walks back over digits and
        /// dots. The run must be numbers joined by dots and end in a dot, so "3.2. Tikslai" matches
        /// with marker "3.2." and "a. Tikslai" does not. The run need not begin at a word boundary:
        /// in "x1. A" the marker is "1." and matches.
        /// </summary>
        public static bool IsNumericSectionMarkerBeforeWord(string text, int wordStart)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (wordStart <= 0 || wordStart > text.Length) return false;

            int end = wordStart - 1;
            while (end >= 0 && (text[end] == ' ' || text[end] == '\t' || text[end] == SpecialCharacterMapper.NoBreakSpace))
                end--;
            if (end < 0 || text[end] != '.') return false;

            int dotEnd = end + 1;
            int start = end;
            while (start - 1 >= 0)
            {
                char c = text[start - 1];
                if (!char.IsDigit(c) && c != '.') break;
                start--;
            }

            if (start >= dotEnd) return false;
            string marker = text.Substring(start, dotEnd - start);
            return System.Text.RegularExpressions.Regex.IsMatch(marker, @"^\d+(?:\.\d+)*\.$");
        }

        /// <summary>
        /// Blank tokens give false. Lookups go through NormalizeAbbreviation, so "Pvz", "pvz." and
        /// " PVZ " all match the same entry.
        /// </summary>
        public static bool IsKnownAbbreviation(string text, int wordStart, int wordEnd, string tokenText)
        {
            if (string.IsNullOrWhiteSpace(tokenText))
                return false;

            if (IsKnownAbbreviationCore(tokenText))
                return true;

            if (wordEnd < text.Length && text[wordEnd] == '.')
            {
                if (IsKnownAbbreviationCore(tokenText + "."))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Entries are lowercase and carry no final dot, matching NormalizeAbbreviation's output.
        /// Multi-part entries keep the exact inner ". " spacing, so "t. y" matches but "t.y" does
        /// not. Single letters such as "m" and "p" are included, so a dot right after a standalone
        /// "m" is not taken as a sentence end. The repeated "kt" is simply not added a second time.
        /// </summary>
        private static readonly HashSet<string> Abbreviations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a",
            "a. k",
            "a. a",
            "angl",
            "pr",
            "m",
            "e",
            "a. s",
            "adv",
            "akad",
            "aklg",
            "akt",
            "al",
            "apyg",
            "aps",
            "apskr",
            "asist",
            "asmv",
            "avd",
            "atsak",
            "aut",
            "biol",
            "b. k",
            "bkl",
            "bot",
            "bt",
            "buv",
            "chem",
            "d",
            "dab",
            "dail",
            "dek",
            "dėst",
            "dir",
            "dirig",
            "doc",
            "dr",
            "drp",
            "dš",
            "e. p",
            "el. p",
            "egz",
            "eil",
            "ekon",
            "el",
            "etc",
            "ež",
            "fak",
            "faks",
            "filol",
            "filos",
            "g",
            "gyv",
            "gen",
            "geol",
            "gerb",
            "gim",
            "gyd",
            "gv",
            "įl",
            "įn",
            "insp",
            "inž",
            "pan", // not an official abbreviation, but would be weird to use "p." (specifically span)
            "t. t",
            "istor",
            "k",
            "em",
            "k. a",
            "kand",
            "kat",
            "kg",
            "kirč",
            "kyš",
            "kl",
            "kln",
            "kn",
            "koresp",
            "kpt",
            "kr",
            "kt",
            "kun",
            "l. e. p",
            "liet",
            "ltn",
            "mat",
            "med",
            "mėn",
            "mgr",
            "mgnt",
            "min",
            "mjr",
            "mln",
            "mlrd",
            "mok",
            "mst",
            "mstl",
            "n",
            "nkt",
            "ntk",
            "nr",
            "ojo",
            "ijo",
            "osios",
            "oji",
            "p",
            "p. d",
            "p. m. e",
            "pav",
            "pavad",
            "pirm",
            "pl",
            "plg",
            "plk",
            "pr.kr",
            "proc",
            "prof",
            "prok",
            "prot",
            "pss",
            "pšt",
            "pvz",
            "r",
            "red",
            "rš",
            "raj",
            "rus",
            "s",
            "sąs",
            "sav",
            "saviv",
            "sekr",
            "sek",
            "sen",
            "sk",
            "skg",
            "skyr",
            "skv",
            "sp",
            "spec",
            "sr",
            "st",
            "str",
            "stud",
            "š. m",
            "šnek",
            "šv",
            "t",
            "t. y",
            "t. p",
            "techn",
            "tel",
            "teol",
            "tir",
            "tūkst",
            "up",
            "upl",
            "v",
            "vad",
            "val",
            "ved",
            "vet",
            "vnt",
            "vrš",
            "vyr",
            "vyresn",
            "vs",
            "vt",
            "vtv",
            "vv",
            "zool",
            "žml",
            "žr",
            "ž. ū",
            "šmt",
            "nuotr",
            "kt",
            "v. m. d"
        };

        /// <summary>
        /// Built from Abbreviations, so it must stay declared after that field. Static initializers
        /// run in textual order, and moving this line up would iterate a still-null set during type
        /// initialization.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.ValueTuple<string, string>> KnownPhraseFixEntries =
            BuildKnownPhraseFixEntries();

        /// <summary>
        /// Each wrong form is escaped and wrapped in lookarounds, so it only matches when no letter
        /// or digit touches either side. For example "beto" matches in "beto." but not inside
        /// "betonas". Matching ignores case, and each regex is compiled once when the type
        /// initializes.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.ValueTuple<System.Text.RegularExpressions.Regex, string>> KnownPhraseFixes =
            KnownPhraseFixEntries.Select(e => new System.ValueTuple<System.Text.RegularExpressions.Regex, string>(
                new System.Text.RegularExpressions.Regex(
                    "(?<![\\p{L}\\p{N}])" + System.Text.RegularExpressions.Regex.Escape(e.Item1) + "(?![\\p{L}\\p{N}])",
                    System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                e.Item2)).ToList();

        /// <summary>
        /// Null, blank or dots-only input such as "..." normalizes to an empty string and gives
        /// false.
        /// </summary>
        public static bool IsKnownAbbreviationCore(string value)
        {
            string normalized = NormalizeAbbreviation(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            return Abbreviations.Contains(normalized);
        }

        /// <summary>
        /// Trims, strips every trailing dot, trims again and lowercases with the invariant culture,
        /// so "  T. Y.  " becomes "t. y".
        /// </summary>
        private static string NormalizeAbbreviation(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string normalized = value.Trim();
            while (normalized.EndsWith("."))
                normalized = normalized.Substring(0, normalized.Length - 1);

            return normalized.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// True where a capital letter is acceptable away from a sentence start. That covers the
        /// text start, a numbered marker like "1.2.", and a first non-space character before the
        /// word that is a straight double quote, „, a colon or a closing parenthesis. Empty text
        /// gives false while wordStart 0 gives true.
        /// </summary>
        public static bool IsSoftCapitalized(string text, int wordStart)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (wordStart <= 0) return true;
            if (IsNumericSectionMarkerBeforeWord(text, wordStart)) return true;

            for (int i = wordStart - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c != ' ' && c != '\t' && c != SpecialCharacterMapper.NoBreakSpace)
                {
                    if (c == '"' || c == '„' || c == ':' || c == ')')
                        return true;
                    return false;
                }
            }
            // A word preceded only by whitespace gets false here, unlike a word at index 0.
            return false;
        }

        /// <summary>
        /// True when the given text contains at least one Unicode letter. Used to skip
        /// punctuation-only noise tokens (e.g. a lone "-") extracted from sentence context.
        /// </summary>
        public static bool ContainsLetters(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if (char.IsLetter(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Letters, digits and the straight apostrophe. Hyphens and dots join a token only through
        /// the extra rules in IsTokenChar.
        /// </summary>
        public static bool IsWordChar(char c)
        {
            return char.IsLetter(c) || c == '\'' || char.IsDigit(c);
        }

        /// <summary>
        /// A hyphen stays in the token only when everything before it in the token is digits, it is
        /// not the first character, and a letter follows it before limitEnd. So "5-ojo" is one
        /// token, while "a-b" splits at the hyphen.
        /// </summary>
        private static bool CanIncludeHyphenInToken(string text, int tokenStart, int hyphenIndex, int limitEnd)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            if (hyphenIndex <= tokenStart)
                return false;

            if (hyphenIndex + 1 >= limitEnd)
                return false;

            if (hyphenIndex + 1 < text.Length)
            {
                for (int j = tokenStart; j < hyphenIndex; j++)
                {
                    if (!char.IsDigit(text[j]))
                        return false;
                }
            }
            else
            {
                return false;
            }

            return char.IsLetter(text[hyphenIndex + 1]);
        }

        /// <summary>
        /// Decides whether the character at index extends the token started at tokenStart. Word
        /// characters always do, and a hyphen follows CanIncludeHyphenInToken. A dot does only
        /// between two digits, so "3.14" is one token and "3." ends before the dot.
        /// </summary>
        public static bool IsTokenChar(string text, int tokenStart, int index, int limitEnd)
        {
            if (string.IsNullOrEmpty(text) || index < 0 || index >= text.Length)
                return false;

            char c = text[index];
            if (IsWordChar(c))
                return true;
            if (c == '-')
                return CanIncludeHyphenInToken(text, tokenStart, index, limitEnd);
            if (c == '.' && IsNumericDotInsideToken(text, index, limitEnd))
                return true;
            return false;
        }

        /// <summary>
        /// A single letter or an all-digit token immediately followed by ')' or '.' counts as a
        /// list marker. "a)", "b.", "12)" and "3." match, while "ab)" and "3 )" do not.
        /// </summary>
        public static bool IsEnumerationMarker(string text, int start, int end, string tokenText)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(tokenText))
                return false;

            if (tokenText.Length == 1 && char.IsLetter(tokenText[0]))
            {
                if (end < text.Length && text[end] == ')')
                    return true;
                if (end < text.Length && text[end] == '.')
                    return true;
            }

            bool numericToken = true;
            for (int i = 0; i < tokenText.Length; i++)
            {
                if (!char.IsDigit(tokenText[i]))
                {
                    numericToken = false;
                    break;
                }
            }

            if (numericToken)
            {
                if (end < text.Length && text[end] == ')')
                    return true;
                if (end < text.Length && text[end] == '.')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Clamps the offsets into the text, finds the sentence around the word, tokenizes only
        /// that sentence and shifts the word offsets to sentence-relative ones to pick the target
        /// token. Token offsets in the result are relative to SentenceText. Empty text returns an
        /// info with default fields, and TargetTokenIndex is -1 when no word token covers the word
        /// start.
        /// </summary>
        public static SentenceContextInfo ExtractSentenceContext(string text, int wordStart, int wordEnd)
        {
            var info = new SentenceContextInfo();
            if (string.IsNullOrEmpty(text))
                return info;

            if (wordStart < 0) wordStart = 0;
            if (wordEnd < wordStart) wordEnd = wordStart;
            if (wordStart > text.Length) wordStart = text.Length;
            if (wordEnd > text.Length) wordEnd = text.Length;

            int sentenceStart = FindSentenceStart(text, wordStart);
            int sentenceEnd = FindSentenceEnd(text, wordEnd);

            if (sentenceStart < 0) sentenceStart = 0;
            if (sentenceEnd < sentenceStart) sentenceEnd = sentenceStart;
            if (sentenceEnd > text.Length) sentenceEnd = text.Length;

            // The end index points at the terminator, so the terminator is excluded. For "Labas.
            // Kaip sekasi?" and the word at 7–11, the sentence is "Kaip sekasi" and the target is
            // token 0.
            string sentenceText = text.Substring(sentenceStart, sentenceEnd - sentenceStart);
            var tokens = ExtractContextTokens(sentenceText);

            int targetStart = Math.Max(0, wordStart - sentenceStart);
            int targetEnd = Math.Max(targetStart, wordEnd - sentenceStart);
            int targetIndex = FindTargetTokenIndex(tokens, targetStart, targetEnd);

            info.SentenceText = sentenceText;
            info.Tokens = tokens;
            info.TargetTokenIndex = targetIndex;
            return info;
        }

        /// <summary>
        /// Scans backwards from the word, remembering the leftmost word character seen so far. It
        /// stops at '!', '?', '\r', '\n', SpecialCharacterMapper.VT, FF or BEL, or a '.' that is
        /// neither inside a number nor after an abbreviation or initial. It then returns the first
        /// word character after that terminator, the terminator's own index if there is none, or 0
        /// at the text start.
        /// </summary>
        public static int FindSentenceStart(string text, int wordStart)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            // The character at wordStart itself is examined first. A wordStart past the end starts
            // at the last character, and a negative one skips the loop and gives 0.
            int i = Math.Min(wordStart, text.Length - 1);
            int lastWordPos = -1;

            while (i >= 0)
            {
                char c = text[i];
                if (IsWordChar(c))
                    lastWordPos = i;

                if (c == '.')
                {
                    if (IsDotInsideNumber(text, i))
                    {
                        i--;
                        continue;
                    }

                    int wordEnd = i - 1;
                    bool isAbbreviation = false;
                    // Tries candidates of 1 to 6 characters before the dot. Only a candidate
                    // preceded by a space is checked, so a one-letter candidate is a whole word.
                    for (int wordLen = 0; wordLen < 6; wordLen++)
                    {
                        int wordStartCandidate = wordEnd - wordLen;
                        // Running past the text start ends the search; a candidate at the text
                        // start needs no space before it.
                        if (wordStartCandidate < 0)
                            break;

                        string candidate = text.Substring(wordStartCandidate, i - wordStartCandidate);
                        if (wordStartCandidate > 0 && text[wordStartCandidate - 1] != ' ')
                            continue;

                        if (IsKnownAbbreviationCore(candidate) || IsInitial(candidate))
                        {
                            isAbbreviation = true;
                            break;
                        }
                    }
                    // After an abbreviation or initial the scan continues past the dot, so in
                    // "Jis, pvz. Jonas" the start stays at "Jis". Candidates reach at most six
                    // characters, inner spaces included.
                    if (!isAbbreviation)
                    {
                        if (lastWordPos >= 0)
                            return lastWordPos;
                        return i;
                    }
                }
                else if (c == '!' || c == '?' || c == '\r' || c == '\n' || c == SpecialCharacterMapper.VT || c == SpecialCharacterMapper.FF || c == SpecialCharacterMapper.BEL)
                {
                    if (lastWordPos >= 0)
                        return lastWordPos;
                    return i;
                }

                i--;
            }

            return 0;
        }

        /// <summary>
        /// Scans forward from wordEnd and returns the index of the first '!', '?', line-break-like
        /// character or qualifying '.', or text.Length if none is found. A dot between digits never
        /// qualifies. For any other dot, only the single run of letters and digits directly before
        /// it is looked up, so for a multi-part abbreviation just its last part is checked.
        /// </summary>
        public static int FindSentenceEnd(string text, int wordEnd)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            int i = Math.Max(0, wordEnd);
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '.')
                {
                    if (IsDotInsideNumber(text, i))
                    {
                        i++;
                        continue;
                    }

                    int abbrevStart = i - 1;
                    while (abbrevStart >= 0 && char.IsLetterOrDigit(text[abbrevStart]))
                        abbrevStart--;
                    // The loop stops on the character before the run, so the phrase usually starts
                    // with that character, for example a space that NormalizeAbbreviation trims
                    // away. Only a dot at index 0 makes abbrevStart equal i.
                    abbrevStart = Math.Max(abbrevStart, 0);
                    if (abbrevStart == i)
                    {
                        return i;
                    }
                    else
                    {
                        string phrase = text.Substring(abbrevStart, i - abbrevStart);
                        if (!IsKnownAbbreviationCore(phrase))
                            return i;
                    }
                }
                else if (c == '!' || c == '?' || c == '\r' || c == '\n' || c == SpecialCharacterMapper.VT || c == SpecialCharacterMapper.FF || c == SpecialCharacterMapper.BEL)
                {
                    return i;
                }

                i++;
            }

            return text.Length;
        }

        /// <summary>
        /// Returns [start, end) pairs. Each sentence starts at its first non-whitespace character
        /// and ends just after its terminator, and the last one may end at the paragraph length.
        /// For example "Labas! Kaip?" gives (0,6) and (7,12). Whitespace-only text gives no pairs.
        /// </summary>
        public static List<System.Collections.Generic.KeyValuePair<int, int>> SplitParagraphIntoSentences(string paragraphText)
        {
            var sentences = new List<System.Collections.Generic.KeyValuePair<int, int>>();
            if (string.IsNullOrEmpty(paragraphText))
                return sentences;

            int n = paragraphText.Length;
            int i = 0;
            while (i < n)
            {
                while (i < n && char.IsWhiteSpace(paragraphText[i]))
                    i++;
                if (i >= n)
                    break;

                int sentenceEnd = FindSentenceEnd(paragraphText, i);
                int sentenceStart = i;
                // FindSentenceEnd never returns less than i, so end is at least i+1 and the loop
                // always advances.
                int end = sentenceEnd < n ? sentenceEnd + 1 : n;
                sentences.Add(new System.Collections.Generic.KeyValuePair<int, int>(sentenceStart, end));
                i = end;
            }

            return sentences;
        }

        /// <summary>
        /// A dot is inside a number only with a digit on each side, as in "3.5". A dot at either
        /// end of the text never is.
        /// </summary>
        private static bool IsDotInsideNumber(string text, int dotIndex)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            if (dotIndex <= 0 || dotIndex + 1 >= text.Length)
                return false;

            if (text[dotIndex] != '.')
                return false;

            return char.IsDigit(text[dotIndex - 1]) && char.IsDigit(text[dotIndex + 1]);
        }

        /// <summary>
        /// Turns a sentence into word tokens, runs accepted by IsTokenChar, and one-character
        /// punctuation tokens, skipping whitespace. Each token keeps sentence-relative offsets and
        /// a running Index. Quote characters produce no token but toggle inQuotes, which sets
        /// IsQuoted on the words between them. An unbalanced quote leaves every following word
        /// marked as quoted.
        /// </summary>
        public static List<ContextToken> ExtractContextTokens(string sentenceText)
        {
            var tokens = new List<ContextToken>();
            if (string.IsNullOrEmpty(sentenceText))
                return tokens;

            int index = 0;
            int tokenIndex = 0;
            bool inQuotes = false;

            while (index < sentenceText.Length)
            {
                char c = sentenceText[index];

                if (IsQuote(c))
                {
                    inQuotes = !inQuotes;
                    index++;
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    index++;
                    continue;
                }

                if (IsWordChar(c))
                {
                    int wordStart = index;
                    while (index < sentenceText.Length && IsTokenChar(sentenceText, wordStart, index, sentenceText.Length))
                        index++;
                    int wordEnd = index;
                    string word = sentenceText.Substring(wordStart, wordEnd - wordStart);
                    // The whole token is compared ignoring case, so "Ir" counts as a conjunction
                    // but "irgi" does not.
                    bool isConjunction =
                        string.Equals(word, "ir", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(word, "bei", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(word, "arba", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(word, "o", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(word, "bet", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(word, "–", StringComparison.OrdinalIgnoreCase);
                    tokens.Add(new ContextToken
                    {
                        Text = word,
                        NormalizedText = word.ToLowerInvariant(),
                        Start = wordStart,
                        End = wordEnd,
                        Index = tokenIndex++,
                        IsWord = true,
                        IsPunctuation = false,
                        IsComma = false,
                        IsSentenceBoundary = false,
                        IsQuoted = inQuotes,
                        IsConjunction = isConjunction
                    });
                    continue;
                }

                string punctuation = c.ToString();
                // '.', '!', '?', ';' and ':' start out as boundaries, while ',', '-' and other
                // punctuation never are.
                bool isBoundary = c == '.' || c == '!' || c == '?' || c == ';' || c == ':';

                // Whitespace produces no tokens, so the previous token is the last word even when
                // a space separates it from the dot, as in "pvz .".
                if (c == '.' && tokens.Count > 0)
                {
                    var prevToken = tokens[tokens.Count - 1];
                    if (prevToken != null && prevToken.IsWord)
                    {
                        if (IsKnownAbbreviationCore(prevToken.Text))
                        {
                            isBoundary = false;
                        }
                    }

                    // Handles two-part abbreviations as a word, ".", word sequence. For "t. y."
                    // the tokens "t" and "y" give "t. y", so the final dot is not a boundary
                    // either. The first dot is already non-boundary because "t" is in the set.
                    if (isBoundary && tokens.Count >= 3)
                    {
                        var prev = tokens[tokens.Count - 2];
                        var prevWord = tokens[tokens.Count - 3];
                        if (prevToken != null && prevToken.IsWord && prev != null && !prev.IsWord &&
                            prev.Text == "." && prevWord != null && prevWord.IsWord)
                        {
                            string compound = prevWord.Text + ". " + prevToken.Text;
                            if (IsKnownAbbreviationCore(compound))
                            {
                                isBoundary = false;
                            }
                        }
                    }
                }

                // Every punctuation character becomes its own token, so "..." yields three tokens.
                tokens.Add(new ContextToken
                {
                    Text = punctuation,
                    NormalizedText = punctuation,
                    Start = index,
                    End = index + 1,
                    Index = tokenIndex++,
                    IsWord = false,
                    IsPunctuation = true,
                    IsComma = (c == ','),
                    IsSentenceBoundary = isBoundary,
                    IsConjunction = false
                });
                index++;
            }

            return tokens;
        }

        /// <summary>
        /// First looks for a word token with exactly the target bounds. Failing that, it takes the
        /// first word token containing targetStart, so a target of [2,4) inside a token spanning
        /// [0,6) still resolves. It returns -1 when targetStart falls on whitespace or punctuation.
        /// </summary>
        public static int FindTargetTokenIndex(List<ContextToken> tokens, int targetStart, int targetEnd)
        {
            if (tokens == null || tokens.Count == 0)
                return -1;

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token != null && token.IsWord && token.Start == targetStart && token.End == targetEnd)
                    return i;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token != null && token.IsWord && targetStart >= token.Start && targetStart < token.End)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// The class [Ą-Ž] is a code-point range, so besides capitals it also admits lowercase
        /// letters inside it such as "ą" and "č". Multi-letter text and Latin lowercase letters
        /// never match.
        /// </summary>
        public static bool IsInitial(string input)
        {
            // Matches only one capital Latin letter or one letter in the range Ą–Ž.
            return Regex.IsMatch(input, "^([A-Z]|[Ą-Ž])$");
        }

        /// <summary>
        /// Requires a digit on each side of the dot and the dot itself before limitEnd. This keeps
        /// "2.5" and "1.2.3" as single tokens in IsTokenChar.
        /// </summary>
        private static bool IsNumericDotInsideToken(string text, int index, int limitEnd)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            if (index <= 0 || index + 1 >= text.Length)
                return false;

            if (index >= limitEnd)
                return false;

            if (text[index] != '.')
                return false;

            return char.IsDigit(text[index - 1]) && char.IsDigit(text[index + 1]);
        }
    }
}
