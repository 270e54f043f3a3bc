/*
 * Finds the character ranges of URLs and e-mail addresses in a text so that later checking can
 * skip them. FindIgnoredSpans runs the two regexes over the text, AddRegexMatches turns every
 * nonempty match into a half-open span, and MergeSpans sorts those spans and joins overlapping or
 * touching ones. The file also declares two small data carriers: sentence context with its tokens,
 * and a span that carries a wrong text and its replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpellChecker.TextAnalysis
{
    /// <summary>
    /// Half-open character range: Start is the first index and End is one past the last, as set
    /// from Match.Index + Match.Length.
    /// </summary>
    public class TextSpan
    {
        public int Start { get; set; }
        public int End { get; set; }

        private static readonly Regex UrlRegex = new Regex(
        @"(?ix)
            \b
            (?:
                (?:https?|ftp)://
                |
                www\.
                |
                (?:[a-z0-9\-]+\.)+[a-z]{2,}   # (domenai)
            )
            [^\s<>()\[\]{}""']*",
                RegexOptions.Compiled);
        private static readonly Regex EmailRegex = new Regex(
        @"(?ix)
            \b
            [a-z0-9._%+\-]+
            @
            [a-z0-9.\-]+
            \.[a-z]{2,}
            \b",
        RegexOptions.Compiled);

        public static List<TextSpan> FindIgnoredSpans(string text)
        {
            var result = new List<TextSpan>();

            if (string.IsNullOrEmpty(text))
                return result;

            // URL + e-pašto adresai

            AddRegexMatches(result, UrlRegex, text);
            // The URL regex can also match the domain part after an @, giving a span inside the
            // e-mail span; the merge step folds that inner span into the wider one.
            AddRegexMatches(result, EmailRegex, text);

            // Callers get spans sorted by Start with no overlaps and no shared boundaries; empty
            // or null text gives an empty list.
            return MergeSpans(result);
        }

        private static void AddRegexMatches(List<TextSpan> spans, Regex regex, string text)
        {
            if (spans == null || regex == null || string.IsNullOrEmpty(text))
                return;

            var matches = regex.Matches(text);
            foreach (Match m in matches)
            {
                // Zero-length matches are skipped because they would give empty spans.
                if (m == null || !m.Success || m.Length <= 0)
                    continue;

                spans.Add(new TextSpan
                {
                    Start = m.Index,
                    End = m.Index + m.Length
                });
            }
        }

        private static List<TextSpan> MergeSpans(List<TextSpan> spans)
        {
            var result = new List<TextSpan>();
            if (spans == null || spans.Count == 0)
                return result;

            // Drops null spans and spans with End not after Start, then orders by Start and End so
            // one forward pass can merge.
            var sorted = spans
                .Where(s => s != null && s.End > s.Start)
                .OrderBy(s => s.Start)
                .ThenBy(s => s.End)
                .ToList();

            if (sorted.Count == 0)
                return result;

            // The first span is copied rather than reused, so widening End never changes a
            // caller's object.
            var current = new TextSpan
            {
                Start = sorted[0].Start,
                End = sorted[0].End
            };

            for (int i = 1; i < sorted.Count; i++)
            {
                // A span starting at or before current.End joins it: [0,10) and [10,15) become
                // [0,15), while [0,10) and [3,8) stay [0,10) because End only grows.
                var s = sorted[i];

                // persidengia ar liečiasi be tarpo > jungiam
                if (s.Start <= current.End)
                {
                    if (s.End > current.End)
                        current.End = s.End;
                }
                else
                {
                    // A gap was found, so the finished span is stored and a new one starts from s.
                    result.Add(current);
                    current = new TextSpan
                    {
                        Start = s.Start,
                        End = s.End
                    };
                }
            }

            // The last open span is stored here, since the loop only stores a span when it meets a
            // gap.
            result.Add(current);
            return result;
        }
    }
    public sealed class SentenceContextInfo
    {
        public string SentenceText { get; set; } = "";
        /// <summary>
        /// Defaults to -1, which is not a valid index into Tokens.
        /// </summary>
        public int TargetTokenIndex { get; set; } = -1;
        public List<ContextToken> Tokens { get; set; } = new List<ContextToken>();
    }
    /// <summary>
    /// Inherits Start and End from TextSpan; passed through MergeSpans it would come back as plain
    /// TextSpan copies without WrongText and Replacement.
    /// </summary>
    public sealed class PhraseSpan : TextSpan
    {
        public string WrongText { get; set; }
        public string Replacement { get; set; }
    }
}
