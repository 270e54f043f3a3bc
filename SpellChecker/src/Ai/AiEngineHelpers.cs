/*
 * Shared request logic for the AI grammar providers: a retry wrapper around a single send, a pack
 * checker that turns paragraphs into chat requests and maps the returned issues back to each
 * paragraph, and the build and parse steps of the batch verification exchange. RunCheckPack joins
 * paragraphs with newlines and records where each one starts, so that parsed issue positions can
 * be shifted back to positions inside that paragraph. AddRewriteIssue then adds at most one
 * whole-sentence suggestion per paragraph. BuildVerifyRequestText tags each item with its Id, and
 * ParseVerifyResults uses that Id to match the returned JSON rows to the items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    internal static class AiEngineHelpers
    {
        // 429, 408, 5xx and network failures (0) mean an honest attempt hit a transient limit, so they are worth
        // one more wait and a retry, up to six attempts. A bad key (401/403/400) is surfaced immediately. On 429
        // the server's Retry-After is used; otherwise the wait per attempt doubles.
        public static string RequestWithRetry(Func<string> sendOnce, CancellationToken cancellationToken)
        {
            AiException last = null;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Cancellation is checked before every attempt, including the attempts that follow
                // a noted wait. AiRuntime.BeforeRequest runs before every send with the same
                // token.
                cancellationToken.ThrowIfCancellationRequested();
                AiRuntime.BeforeRequest(cancellationToken);
                try
                {
                    string result = sendOnce();
                    AiRuntime.NoteSuccess();
                    return result;
                }
                catch (AiException ex)
                {
                    last = ex;
                    // Errors flagged as fatal for the session are rethrown before any status
                    // check, so even a fatal 429 is not retried.
                    if (ex.IsFatalForSession)
                    {
                        throw;
                    }
                    bool rateLimited = ex.StatusCode == 429;
                    // Status 0 stands for a network failure. Every other status below 500, apart
                    // from 408 and 429, is rethrown at once.
                    bool transient = rateLimited || ex.StatusCode >= 500 || ex.StatusCode == 408 || ex.StatusCode == 0;
                    // Attempt 5 is the sixth try, so its transient failure is rethrown unchanged
                    // instead of noting another wait.
                    if (!transient || attempt == 5)
                    {
                        throw;
                    }
                    if (rateLimited)
                    {
                        AiRuntime.NoteRateLimited(ex.RetryAfter, attempt);
                    }
                    else
                    {
                        // Other transient failures get 1 << attempt seconds, which is 1, 2, 4, 8
                        // and 16 for attempts 0 to 4. That wait is handed to
                        // AiRuntime.NoteRateLimited together with the attempt number.
                        AiRuntime.NoteRateLimited(TimeSpan.FromSeconds(1 << attempt), attempt);
                    }
                }
            }
            throw last ?? new AiException(0, UiText.T("Nežinoma AI klaida.", "Unknown AI error."), false);
        }

        /// <summary>
        /// Keys of the returned map are the pack's paragraphs as given, compared ordinally.
        /// Identical paragraphs therefore share one entry, and that entry collects the issues found
        /// in each copy. A one-paragraph pack is sent chunk by chunk, while a larger pack goes out
        /// as a single request.
        /// </summary>
        public static Dictionary<string, AiParagraphResult> RunCheckPack(IList<string> pack, Func<string, string, string> requestChat, CancellationToken cancellationToken)
        {
            Dictionary<string, AiParagraphResult> map = new Dictionary<string, AiParagraphResult>(StringComparer.Ordinal);

            if (pack.Count == 1)
            {
                string paragraph = pack[0];
                AiParagraphResult single = new AiParagraphResult { Text = paragraph };
                map[paragraph] = single;
                // SplitIntoChunks yields pairs of the chunk's offset within the paragraph and the
                // chunk's text. The offset is added to each issue so positions refer to the whole
                // paragraph; for example, an issue at 5..9 in a chunk starting at 2000 becomes
                // 2005..2009.
                List<KeyValuePair<int, string>> chunks = OpenAiGrammarClient.SplitIntoChunks(paragraph, OpenAiGrammarClient.MaxChunkLength);
                foreach (KeyValuePair<int, string> chunk in chunks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string content = requestChat(OpenAiGrammarClient.EffectiveSystemPrompt(), chunk.Value);
                    foreach (AiIssue local in OpenAiGrammarClient.ParseIssues(content, chunk.Value))
                    {
                        local.Start += chunk.Key;
                        local.End += chunk.Key;
                        single.Issues.Add(local);
                    }
                    // Rewrites are taken only when the paragraph fit in a single chunk, because
                    // AddRewriteIssue matches them against the whole paragraph text.
                    if (chunks.Count == 1 && AiSettingsStore.SentenceRewrite)
                    {
                        AddRewriteIssue(single, paragraph, OpenAiGrammarClient.ParseRewrites(content));
                    }
                }
                return map;
            }

            List<int> offsets = new List<int>();
            List<string> trimmed = new List<string>();
            StringBuilder combined = new StringBuilder();
            foreach (string paragraph in pack)
            {
                // Trailing CR/LF is dropped and each paragraph is followed by exactly one '\n', so
                // the offset recorded before the append is where that paragraph starts in the
                // combined text. For example, paragraphs "Ab\r" and "Cd" give the combined text
                // "Ab\nCd\n" with offsets 0 and 3.
                string t = paragraph.TrimEnd('\r', '\n');
                offsets.Add(combined.Length);
                trimmed.Add(t);
                combined.Append(t).Append('\n');
                map[paragraph] = new AiParagraphResult { Text = paragraph };
            }

            // One request covers the whole pack, and ParseIssues receives the same combined text
            // that was sent.
            string packContent = requestChat(OpenAiGrammarClient.EffectiveSystemPrompt(), combined.ToString());
            foreach (AiIssue local in OpenAiGrammarClient.ParseIssues(packContent, combined.ToString()))
            {
                // Each issue goes to the first paragraph whose trimmed span holds it entirely,
                // then is shifted to paragraph-relative positions. With the offsets 0 and 3 above,
                // an issue at 3..5 becomes 0..2 in the second paragraph. An issue that crosses a
                // '\n' separator fits no paragraph and is dropped.
                for (int i = 0; i < pack.Count; i++)
                {
                    int start = offsets[i];
                    if (local.Start >= start && local.End <= start + trimmed[i].Length)
                    {
                        local.Start -= start;
                        local.End -= start;
                        map[pack[i]].Issues.Add(local);
                        break;
                    }
                }
            }
            if (AiSettingsStore.SentenceRewrite)
            {
                // Rewrites are parsed once and every paragraph is offered the full list.
                // AddRewriteIssue picks the rewrite whose source sentence matches that paragraph.
                List<KeyValuePair<string, string>> rewrites = OpenAiGrammarClient.ParseRewrites(packContent);
                for (int i = 0; i < pack.Count; i++)
                {
                    AddRewriteIssue(map[pack[i]], trimmed[i], rewrites);
                }
            }
            return map;
        }

        // A clean rewrite (the text is a sentence, the rewrite matches it and passes the acceptance rules) is kept
        // as a synthetic whole-sentence suggestion; at most one per paragraph.
        private static void AddRewriteIssue(AiParagraphResult result, string text, List<KeyValuePair<string, string>> rewrites)
        {
            if (rewrites == null || rewrites.Count == 0 || string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            string sentence = text.Trim();
            if (!AiSuggestionRules.IsSentenceIssue(sentence))
            {
                return;
            }
            // leading counts the leading whitespace, so the synthetic issue spans the trimmed
            // sentence inside the original text. For example, "  Hello there." gives leading 2 and
            // a sentence length of 12, so the issue runs from Start 2 to End 14.
            int leading = text.Length - text.TrimStart().Length;
            string normalized = AiSuggestionRules.NormalizeSentence(sentence);
            foreach (KeyValuePair<string, string> rewrite in rewrites)
            {
                // Both sides are compared after NormalizeSentence, using ordinal comparison. The
                // first matching rewrite settles the outcome, and a rejected one ends the method
                // without trying later entries.
                if (string.Equals(AiSuggestionRules.NormalizeSentence(rewrite.Key), normalized, StringComparison.Ordinal))
                {
                    // Word-level fixes already in result.Issues are applied to the text first.
                    // IsAcceptableRewrite receives that fixed version alongside the original text
                    // and the proposed rewrite.
                    string withWordFixes = AiSuggestionRules.ApplyWordFixes(text, result.Issues);
                    if (!AiSuggestionRules.IsAcceptableRewrite(text, rewrite.Value, withWordFixes))
                    {
                        return;
                    }
                    result.Issues.Add(new AiIssue
                    {
                        Word = sentence,
                        Start = leading,
                        End = leading + sentence.Length,
                        Suggestions = new List<string> { rewrite.Value.Trim() }
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Each item becomes an Id-tagged block: a sentence line starting with the Id in brackets,
        /// an indented word line and, when present, an indented line with at most six local
        /// suggestions. ParseVerifyResults uses the same Id to find the item again.
        /// </summary>
        public static string BuildVerifyRequestText(IList<VerifyItem> items)
        {
            StringBuilder sb = new StringBuilder();
            foreach (VerifyItem item in items)
            {
                sb.Append('[').Append(item.Id).Append("] Sakinys: ").Append(item.Sentence).Append('\n');
                sb.Append("    Žodis: ").Append(item.Word).Append('\n');
                if (item.LocalSuggestions != null && item.LocalSuggestions.Count > 0)
                {
                    sb.Append("    Lokalūs siūlymai: ").Append(string.Join(", ", item.LocalSuggestions.Take(6))).Append('\n');
                }
            }
            return sb.ToString();
        }

        public static Dictionary<int, VerifyVerdict> ParseVerifyResults(string content, IList<VerifyItem> items)
        {
            Dictionary<int, VerifyVerdict> verdicts = new Dictionary<int, VerifyVerdict>();
            // Only the span from the first '{' to the last '}' is parsed, so any text around the
            // JSON object is ignored. Missing braces or a parse failure give an empty map.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                return verdicts;
            }
            object parsedObject;
            try
            {
                parsedObject = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(content.Substring(start, end - start + 1));
            }
            catch
            {
                return verdicts;
            }

            Dictionary<string, object> data = parsedObject as Dictionary<string, object>;
            // The top-level JSON object must hold a "results" list; any other shape yields an
            // empty map.
            IEnumerable listObj = data != null && data.ContainsKey("results") ? data["results"] as IEnumerable : null;
            if (listObj == null)
            {
                return verdicts;
            }
            foreach (object item in listObj)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null || !row.ContainsKey("id"))
                {
                    continue;
                }
                int id;
                // The id goes through Convert.ToString, so both a JSON number and a numeric string
                // are accepted. Rows whose id is missing, non-numeric or not among the items are
                // skipped, and a repeated id overwrites the earlier verdict.
                if (!int.TryParse(Convert.ToString(row["id"]), out id))
                {
                    continue;
                }
                VerifyItem match = items.FirstOrDefault(delegate (VerifyItem candidate) { return candidate.Id == id; });
                if (match == null)
                {
                    continue;
                }

                // JavaScriptSerializer turns JSON true into a bool whose string form is "True", so
                // this case-insensitive compare accepts both a boolean and the string "true". Any
                // other value counts as no error.
                bool isError = row.ContainsKey("error") && string.Equals(Convert.ToString(row["error"]), "true", StringComparison.OrdinalIgnoreCase);
                VerifyVerdict verdict = new VerifyVerdict { IsError = isError };
                if (isError)
                {
                    List<string> suggestions = new List<string>();
                    IEnumerable suggestionsObj = row.ContainsKey("suggestions") ? row["suggestions"] as IEnumerable : null;
                    if (suggestionsObj != null)
                    {
                        foreach (object suggestion in suggestionsObj)
                        {
                            // Null or blank suggestions are dropped after trimming.
                            string suggestionText = (Convert.ToString(suggestion) ?? "").Trim();
                            if (suggestionText.Length > 0)
                            {
                                suggestions.Add(suggestionText);
                            }
                        }
                    }
                    // The item's sentence marks the word with « and ». The markers are removed,
                    // the index of « becomes the word's start in the plain sentence, and the end
                    // is that start plus the word length. For example, "A «bc» d" gives the plain
                    // sentence "A bc d" with start 2 and end 4.
                    string plainSentence = match.Sentence.Replace("«", "").Replace("»", "");
                    int highlightStart = match.Sentence.IndexOf('«');
                    if (highlightStart >= 0)
                    {
                        List<string> cleaned, attached;
                        AiSuggestionRules.Clean(plainSentence, highlightStart, highlightStart + match.Word.Length, match.Word, suggestions, out cleaned, out attached);
                        // Only the cleaned list is kept, capped at three. Without a marker, the
                        // raw suggestions are capped at three instead.
                        verdict.Suggestions = cleaned.Take(3).ToList();
                    }
                    else
                    {
                        verdict.Suggestions = suggestions.Take(3).ToList();
                    }
                    // No validated concrete suggestion survived cleaning; in that case keep the local result
                    // rather than blanking the option.
                    if (verdict.Suggestions.Count == 0)
                    {
                        verdict.IsError = false;
                    }
                }
                verdicts[id] = verdict;
            }
            return verdicts;
        }
    }
}
