/*
 * Decides whether a single word is acceptable and what to suggest if it is not, and analyses whole
 * sentences token by token. CheckWord runs a fixed sequence of tests on the trimmed word, and the
 * first test that applies sets the status and returns. The tests are numeric and acronym
 * shortcuts, exact lexicon lookups, morphological analyses with a capitalized fallback, and
 * context filtering, followed by suggestions from context, from the suggestion index and from
 * splitting glued words. AnalyseSentence gathers analyses for every token, narrows them through
 * several sentence-level passes and a rule-based disambiguation loop, and then builds a syntax
 * graph from what remains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Answers the exact-word lookups that decide lexicon matches, capitalized variants and
        /// which glued-word splits score higher.
        /// </summary>
        private readonly SuggestionIndex _suggestionIndex;
        /// <summary>
        /// Passed straight to WordAnalyzer.AnalyzeSingleWord in GetLexemeIds, which returns an
        /// empty set instead of analysing when this is null.
        /// </summary>
        private readonly DictionaryRuntime _runtime;
        /// <summary>
        /// Built once from the same runtime in the constructor, so it always works against the
        /// dictionary this service checks with.
        /// </summary>
        private readonly MorphologySynthesizer _synthesizer;

        /// <summary>
        /// These caches hold Lazy values keyed with ordinal comparison, so two keys that differ
        /// only in letter case are separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<SentenceAnalysis>> _sentenceAnalysisCache = new ConcurrentDictionary<string, Lazy<SentenceAnalysis>>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, Lazy<SuggestionResponse>> _suggestionCache = new ConcurrentDictionary<string, Lazy<SuggestionResponse>>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, Lazy<List<WordMetadata>>> _inputAnalysesCache = new ConcurrentDictionary<string, Lazy<List<WordMetadata>>>(StringComparer.Ordinal);

        public SpellCheckService(SuggestionIndex suggestionIndex, DictionaryRuntime runtime)
        {
            _suggestionIndex = suggestionIndex;
            _runtime = runtime;
            _synthesizer = new MorphologySynthesizer(runtime);
        }

        /// <summary>
        /// Every return path hands back the same response object, which still carries the original
        /// untrimmed input and the caller's flags. Only the first branch that applies sets Status,
        /// so moving a branch changes which words are accepted and which get suggestions.
        /// </summary>
        public SpellCheckResponse CheckWord(string input, int maxSuggestions, bool isFirstInSentence, bool softCapital, bool isWithinQuote, WordContext context = null)
        {
            SpellCheckResponse response = new SpellCheckResponse
            {
                Input = input,
                IsFirstInSentence = isFirstInSentence,
                SoftCapital = softCapital,
                IsWithinQuote = isWithinQuote
            };
            response.WordContext = context;

            if (string.IsNullOrWhiteSpace(input))
            {
                response.Status = SpellCheckStatus.EmptyInput;
                return response;
            }

            // From here on the trimmed text is used, while response.Input keeps the untrimmed text
            // because it was assigned before this point.
            input = input.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                response.Status = SpellCheckStatus.EmptyInput;
                return response;
            }

            // Digit ordinals, numbers and all-caps acronyms are accepted as morphology matches
            // without any lexicon or analysis lookup.
            if (IsDigitOrdinalForm(input) || IsNumericString(input) || IsAllCapsAcronym(input))
            {
                response.HasMorphologyMatch = true;
                response.Status = SpellCheckStatus.MorphologyMatch;
                return response;
            }

            bool startsWithUpper = char.IsUpper(input[0]);
            // Marks a sentence-initial word written in lowercase. Branches that would otherwise
            // accept such a word instead suggest its capitalized form, so "namas" at the start of
            // a sentence yields the suggestion "Namas".
            bool forceFirstInSentenceLowercaseProbe = isFirstInSentence && !startsWithUpper;

            bool hasExactLexiconMatch = false;
            // A sentence-initial or soft-capital word may carry a capital only because of its
            // position, so its lowercase form is tried as well. For example, "Namas" in that
            // position matches an indexed "namas".
            if (_suggestionIndex.ContainsExactWord(input))
            {
                hasExactLexiconMatch = true;
            }
            else if (isFirstInSentence || softCapital)
            {
                string lowerInput = input.ToLowerInvariant();
                if (_suggestionIndex.ContainsExactWord(lowerInput))
                {
                    hasExactLexiconMatch = true;
                }
            }

            // The result may be null, so every use below checks for null or runs after the
            // normalisation further down.
            List<WordMetadata> analyses = GetInputAnalyses(input, isFirstInSentence, softCapital);

            // If the word starts with a lowercase letter and we got no analyses, try its capitalized version.
            if (!startsWithUpper)
            {
                // The capitalized retry runs only when the lowercase word has no analyses at all.
                if (analyses == null || analyses.Count == 0)
                {
                    string capitalizedWord = char.ToUpper(input[0]) + input.Substring(1);
                    List<WordMetadata> capitalAnalyses = GetInputAnalyses(capitalizedWord, isFirstInSentence, softCapital);
                    if (capitalAnalyses != null)
                    {
                        // Analyses with a negative Id are dropped before the check, so they never
                        // trigger the fallback.
                        capitalAnalyses = capitalAnalyses.Where(a => a != null && a.Id >= 0).ToList();
                    }

                    if (capitalAnalyses != null && capitalAnalyses.Count > 0)
                    {
                        // The capitalized analyses replace the empty result only when at least one
                        // of them has Dgs equal to 2. Otherwise the word continues with no
                        // analyses.
                        bool shouldFallback = capitalAnalyses.Any(a => a != null && a.Dgs == 2);

                        if (shouldFallback)
                        {
                            for (int i = 0; i < capitalAnalyses.Count; i++)
                            {
                                capitalAnalyses[i].OriginalWord = input; // Keep the small letter in output
                            }
                            analyses = capitalAnalyses;
                        }
                    }
                }
            }

            // Normalising null to an empty list lets the later Count, Any and All calls run
            // without null checks.
            if (analyses == null)
            {
                analyses = new List<WordMetadata>();
            }

            // Inside quotes no suggestions are built. The word gets exact, morphology or no match
            // in that order of preference, judged on the unfiltered analyses.
            if (isWithinQuote)
            {
                response.HasExactLexiconMatch = hasExactLexiconMatch;
                response.HasMorphologyMatch = analyses.Any();
                response.Status = response.HasExactLexiconMatch ? SpellCheckStatus.ExactLexiconMatch : response.HasMorphologyMatch ? SpellCheckStatus.MorphologyMatch : SpellCheckStatus.NoMatch;
                return response;
            }

            // Catches a capitalized word in mid-sentence whose analyses are all valid and whose
            // ending is a listed inhabitant ending, and suggests its lowercase form. A null
            // context counts as having a capitalized neighbour, so this rule never fires without
            // context.
            if (startsWithUpper && !isFirstInSentence && !softCapital && analyses.Count > 0 &&
                analyses.All(a => a != null && a.Id >= 0) && IsInhabitantDerivedNounForm(input) &&
                !HasCapitalizedWordNeighbor(context))
            {
                response.Suggestions = new List<SuggestionResult>
                {
                    new SuggestionResult
                    {
                        Word = input.ToLowerInvariant(),
                        MorphologyMatch = true
                    }
                };
                response.Status = SpellCheckStatus.SuggestionsFound;
                return response;
            }

            // ApplyContextFilter narrows the analyses using the surrounding tokens. Any survivor
            // means the word is accepted, apart from the probe and proper-noun cases handled next.
            List<WordMetadata> contextFiltered = ApplyContextFilter(input, analyses, context);
            if (contextFiltered.Count > 0)
            {
                if (forceFirstInSentenceLowercaseProbe)
                {
                    string capitalizedSuggestion = char.ToUpper(input[0]) + input.Substring(1);
                    response.Suggestions = new List<SuggestionResult>
                    {
                        new SuggestionResult { Word = capitalizedSuggestion }
                    };
                    response.Status = SpellCheckStatus.SuggestionsFound;
                    return response;
                }
                response.HasMorphologyMatch = true;
                response.MorphologyAnalyses = contextFiltered;
                // Catches a lowercase word that is not indexed although its capitalized form is.
                // For instance, "vilnius" with only "Vilnius" in the index is reported with the
                // suggestion "Vilnius" instead of as a match.
                if (!hasExactLexiconMatch && !startsWithUpper && !isFirstInSentence && !softCapital && IsUnattestedLowercaseProperNoun(input))
                {
                    response.HasMorphologyMatch = false;
                    response.Suggestions = new List<SuggestionResult>
                    {
                        new SuggestionResult
                        {
                            Word = char.ToUpper(input[0]) + input.Substring(1),
                            MorphologyMatch = true
                        }
                    };
                    response.Status = SpellCheckStatus.SuggestionsFound;
                    return response;
                }

                // An exact lexicon match outranks a morphology-only match in the reported status.
                if (hasExactLexiconMatch)
                {
                    response.HasExactLexiconMatch = true;
                    response.Status = SpellCheckStatus.ExactLexiconMatch;
                }
                else
                {
                    response.Status = SpellCheckStatus.MorphologyMatch;
                }
                return response;
            }

            // Accepts an indexed word that morphology cannot analyse at all. When analyses existed
            // but the context filter removed them all, this branch is skipped even for an indexed
            // word.
            if (hasExactLexiconMatch && analyses.Count == 0)
            {
                if (forceFirstInSentenceLowercaseProbe)
                {
                    string capitalizedSuggestion = char.ToUpper(input[0]) + input.Substring(1);
                    response.Suggestions = new List<SuggestionResult>
                    {
                        new SuggestionResult { Word = capitalizedSuggestion }
                    };
                    response.Status = SpellCheckStatus.SuggestionsFound;
                    return response;
                }
                response.HasExactLexiconMatch = true;
                response.Status = SpellCheckStatus.ExactLexiconMatch;
                return response;
            }

            // For a word that can be a preposition, a single contextual suggestion is tried first.
            // If none is found, the word is accepted. If one is found, the code falls through and
            // the contextual suggestions are rebuilt below with the full limit.
            if (analyses.Count > 0 && analyses.Any(IsPrepositionWord))
            {
                List<SuggestionResult> contextualPrepositionSuggestions = BuildContextualSuggestions(input, analyses, context, 1);
                if (contextualPrepositionSuggestions.Count == 0)
                {
                    if (forceFirstInSentenceLowercaseProbe)
                    {
                        response.Suggestions = new List<SuggestionResult>
                        {
                            new SuggestionResult { Word = char.ToUpper(input[0]) + input.Substring(1) }
                        };
                        response.Status = SpellCheckStatus.SuggestionsFound;
                        return response;
                    }
                    response.HasMorphologyMatch = true;
                    response.Status = SpellCheckStatus.MorphologyMatch;
                    return response;
                }
            }

            // A limit of zero ends here with an empty list and the SuggestionsFound status, before
            // any split or suggestion work is done.
            if (maxSuggestions == 0)
            {
                response.Suggestions = new List<SuggestionResult>();
                response.Status = SpellCheckStatus.SuggestionsFound;
                return response;
            }

            // A word without any match may be two words whose blank was omitted.
            List<SuggestionResult> glueSplits = analyses.Count == 0 && !hasExactLexiconMatch ? TrySplitGluedWord(input) : null;

            // Context-based suggestions take priority over raw index suggestions. Glued-word
            // splits are merged into whichever of the two is used.
            List<SuggestionResult> contextualSuggestions = BuildContextualSuggestions(input, analyses, context, maxSuggestions);
            if (contextualSuggestions.Count > 0)
            {
                // At sentence start the first letter of each suggestion is raised, so "namas"
                // becomes "Namas".
                if (isFirstInSentence)
                {
                    for (int i = 0; i < contextualSuggestions.Count; i++)
                    {
                        string w = contextualSuggestions[i].Word;
                        if (!string.IsNullOrEmpty(w))
                        {
                            contextualSuggestions[i].Word = char.ToUpper(w[0]) + w.Substring(1);
                        }
                    }
                }
                response.Suggestions = PrependSplitSuggestions(glueSplits, contextualSuggestions, maxSuggestions);
                response.Status = SpellCheckStatus.SuggestionsFound;
                return response;
            }

            // Raw suggestions from the index are the next fallback. Any sentence-start
            // capitalization below changes the returned suggestion objects in place.
            SuggestionResponse rawSuggestionResponse = GetOrAddSuggestionResponse(input, maxSuggestions);
            if (rawSuggestionResponse != null && rawSuggestionResponse.Suggestions != null && rawSuggestionResponse.Suggestions.Count > 0)
            {
                if (isFirstInSentence)
                {
                    for (int i = 0; i < rawSuggestionResponse.Suggestions.Count; i++)
                    {
                        string w = rawSuggestionResponse.Suggestions[i].Word;
                        if (!string.IsNullOrEmpty(w))
                        {
                            rawSuggestionResponse.Suggestions[i].Word = char.ToUpper(w[0]) + w.Substring(1);
                        }
                    }
                }
                response.Suggestions = PrependSplitSuggestions(glueSplits, rawSuggestionResponse.Suggestions, maxSuggestions);
                response.Status = SpellCheckStatus.SuggestionsFound;
                return response;
            }

            // When nothing else was found, splits are returned alone. With no other suggestions
            // the merge takes up to maxSuggestions of them, and TrySplitGluedWord never yields
            // more than three.
            if (glueSplits != null && glueSplits.Count > 0)
            {
                response.Suggestions = PrependSplitSuggestions(glueSplits, null, maxSuggestions);
                response.Status = SpellCheckStatus.SuggestionsFound;
                return response;
            }

            response.Status = SpellCheckStatus.NoMatch;
            return response;
        }

        /// <summary>
        /// Requires at least four characters, none of them a non-letter or an uppercase letter. It
        /// returns true only when the index lacks the word as written but holds it with a capital
        /// first letter.
        /// </summary>
        private bool IsUnattestedLowercaseProperNoun(string input)
        {
            if (string.IsNullOrEmpty(input) || input.Length < 4)
            {
                return false;
            }

            for (int i = 0; i < input.Length; i++)
            {
                if (!char.IsLetter(input[i]) || char.IsUpper(input[i]))
                {
                    return false;
                }
            }

            string capitalized = char.ToUpperInvariant(input[0]) + input.Substring(1);
            return !_suggestionIndex.ContainsExactWord(input) && _suggestionIndex.ContainsExactWord(capitalized);
        }

        /// <summary>
        /// Whether a word part is a real word on its own: a known single-letter word, a morphology-resolvable
        /// word, or an exact lexicon entry of three or more letters. Other single letters are rejected outright.
        /// </summary>
        private bool IsValidWordPart(string part)
        {
            // Single letters are decided only by SingleLetterWords, never by analysis or lexicon
            // lookup.
            if (part.Length == 1)
            {
                return SingleLetterWords.Contains(part);
            }
            // Both flags are false, so the part is analysed exactly as written with no
            // sentence-start or soft-capital handling.
            List<WordMetadata> analyses = GetInputAnalyses(part, false, false);
            if (analyses != null && analyses.Any(a => a != null && a.Id >= 0))
            {
                return true;
            }
            // A two-letter part needs a valid analysis, because lexicon presence alone counts only
            // from three letters up.
            return part.Length >= 3 && _suggestionIndex.ContainsExactWord(part);
        }

        /// <summary>
        /// Restores a blank that the writer omitted between two words. Each part must be a real word on its own.
        /// Only letters are accepted, and only the first letter may be a capital. At most three splits are returned.
        /// </summary>
        private List<SuggestionResult> TrySplitGluedWord(string input)
        {
            // Inputs shorter than five or longer than forty characters are not split. With five as
            // the minimum, both parts can have two or more letters.
            if (string.IsNullOrEmpty(input) || input.Length < 5 || input.Length > 40)
            {
                return null;
            }
            // Any non-letter, or a capital after the first position, rules out a split entirely.
            for (int i = 0; i < input.Length; i++)
            {
                if (!char.IsLetter(input[i]))
                {
                    return null;
                }
                if (i > 0 && char.IsUpper(input[i]))
                {
                    return null;
                }
            }

            string lower = input.ToLowerInvariant();
            bool firstIsUpper = char.IsUpper(input[0]);
            var candidates = new List<KeyValuePair<double, string>>();
            // Every cut position is tried on the lowercased text, so both parts start out
            // lowercase.
            for (int cut = 1; cut < lower.Length; cut++)
            {
                string firstPart = lower.Substring(0, cut);
                string secondPart = lower.Substring(cut);
                // These length checks are cheap filters applied before the analysis lookups in
                // IsValidWordPart.
                if (firstPart.Length < 2 && !SingleLetterWords.Contains(firstPart))
                {
                    continue;
                }
                if (secondPart.Length < 2 && !SingleLetterWords.Contains(secondPart))
                {
                    continue;
                }
                // The second part is tested only in lowercase, since it sits inside the word after
                // the omitted blank.
                if (!IsValidWordPart(secondPart))
                {
                    continue;
                }
                string capitalizedFirst = char.ToUpperInvariant(firstPart[0]) + firstPart.Substring(1);
                string rewrittenFirst;
                // A valid lowercase first part keeps the input's leading capital. Otherwise a
                // first part of three or more letters is accepted in capitalized form if it is
                // valid that way and either the input began with a capital or the index holds that
                // exact capitalized form.
                if (IsValidWordPart(firstPart))
                {
                    rewrittenFirst = firstIsUpper ? capitalizedFirst : firstPart;
                }
                else if (firstPart.Length >= 3 && IsValidWordPart(capitalizedFirst) && (firstIsUpper || _suggestionIndex.ContainsExactWord(capitalizedFirst)))
                {
                    // The first part is known only capitalized, so it is rendered capitalized.
                    rewrittenFirst = capitalizedFirst;
                }
                else
                {
                    continue;
                }
                // The score is the length of the shorter part plus 0.5 for each part found in the
                // index. For an eight-letter input, a 3+5 cut with both parts indexed scores 4.0,
                // the same as a 4+4 cut with neither part indexed.
                double score = Math.Min(firstPart.Length, secondPart.Length);
                if (_suggestionIndex.ContainsExactWord(firstPart) || _suggestionIndex.ContainsExactWord(capitalizedFirst))
                {
                    score += 0.5;
                }
                if (_suggestionIndex.ContainsExactWord(secondPart))
                {
                    score += 0.5;
                }
                candidates.Add(new KeyValuePair<double, string>(score, rewrittenFirst + " " + secondPart));
            }

            if (candidates.Count == 0)
            {
                return null;
            }
            // OrderByDescending is stable, so on equal scores the cut with the shorter first part
            // comes first. Only the top three are kept.
            return candidates
                .OrderByDescending(c => c.Key)
                .Take(3)
                .Select(c => new SuggestionResult
                {
                    Word = c.Value,
                    MorphologyMatch = true,
                    Score = c.Key
                })
                .ToList();
        }

        /// <summary>
        /// Merges gluing splits with the other suggestions. Only morphology-matched other suggestions are kept,
        /// and they are cut to leave room for a split, so the whole list does not exceed the requested count.
        /// </summary>
        private static List<SuggestionResult> PrependSplitSuggestions(List<SuggestionResult> splits, List<SuggestionResult> others, int maxSuggestions)
        {
            // Without splits, the other suggestions come back untouched, including those without a
            // morphology match and any duplicates.
            if (splits == null || splits.Count == 0)
            {
                return others ?? new List<SuggestionResult>();
            }
            List<SuggestionResult> result = new List<SuggestionResult>();
            if (others != null)
            {
                foreach (SuggestionResult o in others)
                {
                    // Others are kept only if they are morphology matches, and duplicates are
                    // removed ignoring case. Splits are not compared against them.
                    if (o != null && o.MorphologyMatch && !result.Any(m => string.Equals(m.Word, o.Word, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(o);
                    }
                }
            }
            // With a limit of 5 and six kept others, the others are cut to four and take becomes
            // 1, giving five in total. With a limit of 5 and two others, take is 3, so up to three
            // splits follow. Splits always go after the others.
            if (maxSuggestions > 0)
            {
                if (result.Count > maxSuggestions - 1)
                {
                    result = result.GetRange(0, Math.Max(0, maxSuggestions - 1));
                }
                int take = Math.Max(1, maxSuggestions - result.Count);
                foreach (SuggestionResult s in splits.Take(take))
                {
                    result.Add(s);
                }
            }
            else
            {
                // A negative limit means no cap, so every split is appended.
                result.AddRange(splits);
            }
            return result;
        }

        /// <summary>
        /// Collects the distinct lexeme ids of the word as written and of its lowercase form.
        /// Analyses come straight from WordAnalyzer.AnalyzeSingleWord, and entries with a negative
        /// Id are skipped.
        /// </summary>
        public HashSet<int> GetLexemeIds(string word)
        {
            HashSet<int> lexemeIds = new HashSet<int>();

            if (string.IsNullOrWhiteSpace(word) || _runtime == null)
            {
                return lexemeIds;
            }

            List<string> variants = new List<string> { word };
            string lowerWord = word.ToLowerInvariant();
            // The lowercase variant is added only when it differs, which avoids analysing the same
            // text twice.
            if (!string.Equals(lowerWord, word, StringComparison.Ordinal))
            {
                variants.Add(lowerWord);
            }

            foreach (string variant in variants)
            {
                List<WordMetadata> analyses = WordAnalyzer.AnalyzeSingleWord(variant, _runtime);
                if (analyses != null)
                {
                    foreach (WordMetadata metadata in analyses)
                    {
                        if (metadata != null && metadata.Id >= 0)
                        {
                            lexemeIds.Add(metadata.Id);
                        }
                    }
                }
            }

            return lexemeIds;
        }

        /// <summary>
        /// Needs at least seven characters and a listed ending, compared ordinally on the
        /// lowercased text, with at least two characters before it. A six-letter ending therefore
        /// requires eight or more characters.
        /// </summary>
        private static bool IsInhabitantDerivedNounForm(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            if (input.Length < 7)
            {
                return false;
            }

            string lower = input.ToLowerInvariant();
            for (int i = 0; i < _inhabitantNounEndings.Length; i++)
            {
                if (lower.EndsWith(_inhabitantNounEndings[i], StringComparison.Ordinal) &&
                    lower.Length > _inhabitantNounEndings[i].Length + 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at the tokens immediately before and after the target. A non-word or empty
        /// neighbour counts as not capitalized, and no token further away is examined.
        /// </summary>
        private static bool HasCapitalizedWordNeighbor(WordContext context)
        {
            if (context == null || context.Tokens == null)
            {
                // Missing context is treated as having a capitalized neighbour, which keeps the
                // caller's lowercase suggestion from firing.
                return true;
            }

            int index = context.TargetTokenIndex;
            for (int delta = -1; delta <= 1; delta += 2)
            {
                int neighborIndex = index + delta;
                if (neighborIndex < 0 || neighborIndex >= context.Tokens.Count)
                {
                    continue;
                }

                ContextToken token = context.Tokens[neighborIndex];
                if (token == null || !token.IsWord || string.IsNullOrEmpty(token.Text))
                {
                    continue;
                }

                if (char.IsUpper(token.Text[0]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Assigns each token its position as Index, then collects one analysis list per slot, so
        /// the list stays aligned with tokens even for null entries.
        /// </summary>
        public SentenceAnalysis AnalyseSentence(List<ContextToken> tokens)
        {
            SentenceAnalysis analysis = new SentenceAnalysis();
            if (tokens == null)
            {
                return analysis;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                ContextToken token = tokens[i];
                if (token != null)
                {
                    token.Index = i;
                }
                List<WordMetadata> tokenAnalyses = GetTokenAnalyses(token);
                analysis.SentenceAnalyses.Add(tokenAnalyses);
            }

            // These passes return nothing and share the same list, so each one sees the narrowing
            // done by the earlier ones. Disambiguation runs after them, and the syntax graph is
            // built last from the final analyses.
            ReduceSentenceFormsMotDgs(analysis.SentenceAnalyses);
            ReduceSentenceAfterPreposition(analysis.SentenceAnalyses);
            ReduceSentenceFormsNeedingMasculinePluralSubject(analysis.SentenceAnalyses);
            ProcessSauksm(analysis.SentenceAnalyses);
            DisambiguateSentenceAnalyses(tokens, analysis.SentenceAnalyses);
            analysis.SyntaxGraph = BuildSyntaxGraph(tokens, analysis);
            return analysis;
        }

        private void DisambiguateSentenceAnalyses(List<ContextToken> tokens, List<List<WordMetadata>> sentenceAnalyses)
        {
            if (tokens == null || sentenceAnalyses == null)
            {
                return;
            }

            // Only positions present in both lists are processed, which guards against a length
            // mismatch.
            int count = Math.Min(tokens.Count, sentenceAnalyses.Count);
            if (count == 0)
            {
                return;
            }

            // The info array holds per-token flags that the rules read. A successful selection
            // refreshes that token's flags, so tokens to the right see their already-narrowed
            // neighbours.
            FastDisambiguationTokenInfo[] info = BuildFastDisambiguationInfo(tokens, sentenceAnalyses, count);
            for (int i = 0; i < count; i++)
            {
                FastDisambiguationTokenInfo item = info[i];
                // Only word tokens with more than one analysis and a recognised kind of ambiguity
                // are examined.
                if (item == null || !item.IsWord || item.Analyses == null || item.Analyses.Count <= 1 || !HasFastDisambiguationTarget(item))
                {
                    continue;
                }

                List<WordMetadata> selected;
                // Rules are tried in a fixed order. A rule that finds a selection which does not
                // actually narrow the token leaves the next rule free to try.
                if (TrySelectPrepositionObjectAnalysisFast(info, i, out selected) &&
                    ApplyFastDisambiguationSelection(tokens, sentenceAnalyses, info, i, selected))
                {
                    continue;
                }

                if (TrySelectFixedTemporalAnalysisFast(info, i, out selected) &&
                    ApplyFastDisambiguationSelection(tokens, sentenceAnalyses, info, i, selected))
                {
                    continue;
                }

                if (TryPreferStandaloneAdverbOverUnattachedAdjectiveFast(info, i, out selected) &&
                    ApplyFastDisambiguationSelection(tokens, sentenceAnalyses, info, i, selected))
                {
                    continue;
                }

                if (TrySuppressPredicativeKaipWithoutCarrierFast(info, i, out selected) &&
                    ApplyFastDisambiguationSelection(tokens, sentenceAnalyses, info, i, selected))
                {
                    continue;
                }

                if (TrySelectFiniteHomonymAnalysisFast(info, i, out selected) &&
                    ApplyFastDisambiguationSelection(tokens, sentenceAnalyses, info, i, selected))
                {
                    continue;
                }

                if (TrySelectPreposedModifierAnalysisFast(info, i, out selected))
                {
                    ApplyFastDisambiguationSelection(tokens, sentenceAnalyses, info, i, selected);
                }
            }
        }

        /// <summary>
        /// Summarises each token's analyses as flags. Numerals count as adjectives, and a token
        /// whose text is a key of _prepositionQuestions is marked as a preposition even when no
        /// analysis says so.
        /// </summary>
        private FastDisambiguationTokenInfo[] BuildFastDisambiguationInfo(List<ContextToken> tokens, List<List<WordMetadata>> sentenceAnalyses, int count)
        {
            FastDisambiguationTokenInfo[] result = new FastDisambiguationTokenInfo[count];
            for (int i = 0; i < count; i++)
            {
                ContextToken token = tokens[i];
                // A null analysis list becomes an empty one in the info only, while the entry in
                // sentenceAnalyses itself is left as it was.
                List<WordMetadata> analyses = sentenceAnalyses[i] ?? new List<WordMetadata>();
                string text = NormalizeTokenText(token);
                FastDisambiguationTokenInfo item = new FastDisambiguationTokenInfo
                {
                    Text = text,
                    IsWord = token != null && token.IsWord,
                    IsComma = token != null && token.IsComma,
                    IsBoundary = token != null && IsHardBoundaryToken(token),
                    Analyses = analyses,
                    HasFinite = false,
                    HasNoun = false,
                    HasAdjective = false,
                    HasAdverb = false,
                    HasPreposition = _prepositionQuestions.ContainsKey(text),
                    HasVerbalAdjective = false
                };

                for (int j = 0; j < analyses.Count; j++)
                {
                    WordMetadata a = analyses[j];
                    if (a == null)
                    {
                        continue;
                    }
                    if (IsFiniteVerb(a))
                    {
                        item.HasFinite = true;
                    }
                    if (IsNounLike(a))
                    {
                        item.HasNoun = true;
                    }
                    if (IsAdjective(a) || IsNumeralLike(a))
                    {
                        item.HasAdjective = true;
                    }
                    if (IsAdverbLike(a))
                    {
                        item.HasAdverb = true;
                    }
                    if (IsPrepositionWord(a))
                    {
                        item.HasPreposition = true;
                    }
                    if (IsVerbalAdjectiveLike(a))
                    {
                        item.HasVerbalAdjective = true;
                    }
                }

                result[i] = item;
            }
            return result;
        }

        /// <summary>
        /// Treats a token as a target when it mixes a finite verb with a nominal or adverb reading,
        /// or an adjective with an adverb. It also counts an adjective whose readings differ in
        /// their Linksnis, Gim and Dgs combination, or a noun whose readings differ in Linksnis.
        /// </summary>
        private static bool HasFastDisambiguationTarget(FastDisambiguationTokenInfo item)
        {
            if (item == null || item.Analyses == null || item.Analyses.Count <= 1)
            {
                return false;
            }

            if (item.HasFinite && (item.HasNoun || item.HasAdjective || item.HasAdverb))
            {
                return true;
            }
            if (item.HasAdjective && item.HasAdverb)
            {
                return true;
            }
            if (item.HasAdjective && item.Analyses.Select(a => new { a.Linksnis, a.Gim, a.Dgs }).Distinct().Count() > 1)
            {
                return true;
            }
            if (item.HasNoun && item.Analyses.Select(a => a.Linksnis).Distinct().Count() > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only a strict, non-empty narrowing. For example, four current analyses with two
        /// selected is applied, while four selected is rejected. The result is written to the
        /// sentence list, the token and the info, and the info flags are recomputed.
        /// </summary>
        private bool ApplyFastDisambiguationSelection(List<ContextToken> tokens, List<List<WordMetadata>> sentenceAnalyses, FastDisambiguationTokenInfo[] info, int index, List<WordMetadata> selected)
        {
            if (selected == null || selected.Count == 0)
            {
                return false;
            }
            List<WordMetadata> current = sentenceAnalyses[index];
            if (current == null || selected.Count >= current.Count)
            {
                return false;
            }
            sentenceAnalyses[index] = selected;
            if (tokens[index] != null)
            {
                tokens[index].Analyses = selected;
            }
            if (info[index] != null)
            {
                info[index].Analyses = selected;
                info[index].HasFinite = selected.Any(IsFiniteVerb);
                info[index].HasNoun = selected.Any(IsNounLike);
                info[index].HasAdjective = selected.Any(a => IsAdjective(a) || IsNumeralLike(a));
                info[index].HasAdverb = selected.Any(IsAdverbLike);
                info[index].HasPreposition = _prepositionQuestions.ContainsKey(info[index].Text) || selected.Any(IsPrepositionWord);
                info[index].HasVerbalAdjective = selected.Any(IsVerbalAdjectiveLike);
            }
            return true;
        }

        /// <summary>
        /// Keeps the noun readings of a token that answer a question of the nearest preposition to
        /// its left. The rule backs off when the token looks like a modifier of a later object, or
        /// when a finite-verb token already has a matching object between itself and the
        /// preposition.
        /// </summary>
        private bool TrySelectPrepositionObjectAnalysisFast(FastDisambiguationTokenInfo[] info, int index, out List<WordMetadata> selected)
        {
            selected = null;
            FastDisambiguationTokenInfo item = info[index];
            if (item == null || !item.HasNoun)
            {
                return false;
            }

            int prepIndex = FindNearestPrepositionToLeftFast(info, index);
            if (prepIndex < 0)
            {
                return false;
            }

            string[] questions;
            if (!_prepositionQuestions.TryGetValue(info[prepIndex].Text ?? "", out questions))
            {
                return false;
            }
            if (LooksLikePrematurePrepositionModifierFast(info, index, questions))
            {
                return false;
            }
            if (item.HasFinite && HasCompletedPrepositionObjectBetweenFast(info, prepIndex, index, questions))
            {
                return false;
            }

            List<WordMetadata> answering = item.Analyses.Where(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)).ToList();
            if (answering.Count == 0)
            {
                return false;
            }

            selected = answering;
            // Non-noun readings are discarded together with the noun readings that do not answer,
            // and success requires that something was removed.
            return selected.Count < item.Analyses.Count;
        }

        private bool HasCompletedPrepositionObjectBetweenFast(FastDisambiguationTokenInfo[] info, int prepIndex, int index, string[] questions)
        {
            // Only tokens strictly between the preposition and the target are checked.
            for (int i = prepIndex + 1; i < index && i < info.Length; i++)
            {
                FastDisambiguationTokenInfo middle = info[i];
                if (middle == null || !middle.IsWord || middle.Analyses == null)
                {
                    continue;
                }
                if (middle.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the token has adjective or verbal-adjective readings and one of the
        /// next five tokens has a noun reading that answers the preposition's question and agrees
        /// with it at a score of 55 or more. In that case the object lies further right.
        /// </summary>
        private bool LooksLikePrematurePrepositionModifierFast(FastDisambiguationTokenInfo[] info, int index, string[] prepositionQuestions)
        {
            if (info == null || index < 0 || index >= info.Length || prepositionQuestions == null)
            {
                return false;
            }

            FastDisambiguationTokenInfo modifierInfo = info[index];
            if (modifierInfo == null || modifierInfo.Analyses == null)
            {
                return false;
            }

            List<WordMetadata> modifierAnalyses = modifierInfo.Analyses.Where(a => IsAdjective(a) || IsVerbalAdjectiveLike(a)).ToList();
            if (modifierAnalyses.Count == 0)
            {
                return false;
            }

            // The scan covers at most five tokens to the right and stops early at a boundary, a
            // comma, another preposition, or material that cannot be passed through.
            int end = Math.Min(info.Length - 1, index + 5);
            for (int i = index + 1; i <= end; i++)
            {
                FastDisambiguationTokenInfo part = info[i];
                if (part == null || part.IsBoundary)
                {
                    break;
                }
                if (!part.IsWord)
                {
                    if (part.IsComma)
                    {
                        break;
                    }
                    continue;
                }
                if (_prepositionQuestions.ContainsKey(part.Text ?? ""))
                {
                    break;
                }

                // Agreement is checked before the pass-through test, so the token that ends the
                // scan can still count as the agreeing noun.
                foreach (WordMetadata partAnalysis in part.Analyses.Where(IsNounLike))
                {
                    if (!CanAnswerAnyQuestion(partAnalysis, prepositionQuestions))
                    {
                        continue;
                    }
                    foreach (WordMetadata modifierAnalysis in modifierAnalyses)
                    {
                        if (ScoreModifierAgreement(modifierAnalysis, partAnalysis) >= 55)
                        {
                            return true;
                        }
                    }
                }

                if (!CanPassThroughNominalMaterialFast(part))
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches at most six tokens to the left, so for index 10 it checks positions 9 down to
        /// 4. A preposition is recognised only by its text being a key of _prepositionQuestions,
        /// and -1 means none was found.
        /// </summary>
        private int FindNearestPrepositionToLeftFast(FastDisambiguationTokenInfo[] info, int index)
        {
            int min = Math.Max(0, index - 6);
            bool seenNoun = false;
            for (int i = index - 1; i >= min; i--)
            {
                FastDisambiguationTokenInfo item = info[i];
                if (item == null || item.IsBoundary)
                {
                    break;
                }
                if (!item.IsWord)
                {
                    if (item.IsComma)
                    {
                        break;
                    }
                    continue;
                }
                if (_prepositionQuestions.ContainsKey(item.Text ?? ""))
                {
                    return i;
                }
                // A verbal-adjective token without a noun reading ends the search once a noun has
                // already been passed on the way left.
                if (seenNoun && item.HasVerbalAdjective && !item.HasNoun)
                {
                    break;
                }
                if (item.HasNoun)
                {
                    seenNoun = true;
                }
                if (!CanPassThroughNominalMaterialFast(item))
                {
                    break;
                }
            }
            return -1;
        }

        /// <summary>
        /// Applies only to the exact text "metu" directly after one of the listed words or after a
        /// word with a genitive nominal reading. It keeps the non-finite noun readings with
        /// Linksnis 5 or the question "kuo", and succeeds only when that narrows the token.
        /// </summary>
        private bool TrySelectFixedTemporalAnalysisFast(FastDisambiguationTokenInfo[] info, int index, out List<WordMetadata> selected)
        {
            selected = null;
            FastDisambiguationTokenInfo item = info[index];
            if (item == null || item.Text != "metu")
            {
                return false;
            }

            int prev = PreviousWordIndexFast(info, index);
            if (prev < 0)
            {
                return false;
            }
            string prevText = info[prev].Text ?? "";
            if (!(prevText == "tuo" || prevText == "šiuo" || prevText == "anuo" || prevText == "kitu" || prevText == "kurio" ||
                info[prev].Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a))))
            {
                return false;
            }

            selected = item.Analyses.Where(a => !IsFiniteVerb(a) && IsNounLike(a) && (a.Linksnis == 5 || HasQuestion(a, "kuo"))).ToList();
            return selected.Count > 0 && selected.Count < item.Analyses.Count;
        }
    }
}
