using System;
using System.Collections.Generic;

namespace SpellChecker.Ai
{
    /// <summary>
    /// One issue returned by the model. Start/End are UTF-16 offsets inside the
    /// analysed paragraph.
    /// </summary>
    public sealed class AiIssue
    {
        public string Word { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public List<string> Suggestions { get; set; } = new List<string>();
    }

    /// <summary>
    /// Per-paragraph result: the issues plus an <see cref="Incomplete"/> flag marking a
    /// result that could not be fully fetched.
    /// </summary>
    public sealed class AiParagraphResult
    {
        public string Text { get; set; }
        public bool Incomplete { get; set; }

        public bool TryGetSuggestions(int tokenStart, int tokenEnd, out List<string> suggestions)
        {
            foreach (AiIssue issue in Issues)
            {
                // Sentence-level issues cover longer spans and don't belong to any
                // single-token tooltip.
                if (AiSuggestionRules.IsSentenceIssue(issue.Word))
                {
                    continue;
                }

                // Spans are half-open: the issue matches when it overlaps the token by at least
                // one character, and the first matching issue wins.
                if (issue.Start < tokenEnd && issue.End > tokenStart)
                {
                    suggestions = issue.Suggestions;
                    return true;
                }
            }

            suggestions = null;
            return false;
        }

        public List<AiIssue> Issues { get; set; } = new List<AiIssue>();
    }

    /// <summary>Result of a lightweight key/model connectivity check (no grammar pass).</summary>
    public sealed class AiValidationResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        /// <summary>The model string the provider accepted, or null when unknown.</summary>
        public string ResolvedModel { get; set; }
    }

    /// <summary>Thrown by the clients; StatusCode mirrors the HTTP status (0 = no/failed connection).</summary>
    public sealed class AiException : Exception
    {
        private readonly bool _fatal;

        public AiException(int statusCode, string message, bool fatal = false)
            : base(message)
        {
            StatusCode = statusCode;
            _fatal = fatal;
        }

        public int StatusCode { get; private set; }
        /// <summary>Server-provided back-off hint, when given.</summary>
        public TimeSpan? RetryAfter { get; set; }

        // Auth / not-found / bad-request means the settings are wrong: every later request in the
        // session would fail the same way.
        public bool IsFatalForSession => _fatal || StatusCode == 401 || StatusCode == 403 || StatusCode == 404 || StatusCode == 400;
    }
}
