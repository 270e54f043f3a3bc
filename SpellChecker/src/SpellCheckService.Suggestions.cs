/*
 * Narrows the readings of words in a sentence and builds context-aware spelling suggestions from a
 * syntax graph. A sentence comes in as a list with one inner list of WordMetadata readings per
 * token, and the Reduce methods and ProcessSauksm remove readings from those inner lists in place.
 * BuildContextualSuggestions looks up the syntax graph for the target token and runs a set of
 * independent checks on each reading. Each check that fires asks _synthesizer for forms that would
 * fit the context, and the gathered forms are ranked by edit distance to the input. The static
 * helpers classify tokens and readings, and _prepositionQuestions maps a preposition's text to the
 * questions its object must answer.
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
        /// Takes the token's Text, or NormalizedText when Text is null, and reports whether it is
        /// an all-caps acronym, all digits, or an alphanumeric code. A null node or a node without
        /// a token gives false.
        /// </summary>
        private static bool IsNominalCodeLikeNode(SyntaxNode node)
        {
            if (node == null || node.Token == null)
            {
                return false;
            }

            string text = node.Token.Text ?? node.NormalizedText ?? "";
            return IsAllCapsAcronym(text) || IsAllDigitsText(text) || IsAlphanumericCodeText(text);
        }

        /// <summary>
        /// True as soon as one question in the sequence is among the reading's questions. An empty
        /// sequence, a null reading or null questions give false.
        /// </summary>
        private static bool CanAnswerAnyQuestion(WordMetadata analysis, IEnumerable<string> questions)
        {
            if (analysis == null || questions == null)
            {
                return false;
            }

            foreach (string question in questions)
            {
                if (HasQuestion(analysis, question))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares against each entry of Klausimai ordinally and ignoring case, so "KAS" matches
        /// "kas". A blank question or a null Klausimai list never matches.
        /// </summary>
        private static bool HasQuestion(WordMetadata analysis, string question)
        {
            if (analysis == null || string.IsNullOrWhiteSpace(question))
            {
                return false;
            }

            return analysis.Klausimai != null
                && analysis.Klausimai.Any(x => string.Equals(x, question, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks Text first and uses NormalizedText only when Text is null. A token with neither
        /// counts as non-numeric.
        /// </summary>
        private static bool IsNumericToken(ContextToken token)
        {
            if (token == null)
            {
                return false;
            }

            return IsNumericString(token.Text ?? token.NormalizedText ?? "");
        }

        /// <summary>
        /// Accepts digits joined by single '.', ',' or '-' separators, each with a digit on both
        /// sides. For example "3.14", "1,5" and "1.2.3" pass, while "-5", "12-", "1..5" and "1a"
        /// fail.
        /// </summary>
        private static bool IsNumericString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Trimming first keeps leading or trailing spaces from failing the first- and
            // last-position checks.
            text = text.Trim();

            bool hasDigit = false;
            bool lastWasSeparator = false;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                if (char.IsDigit(ch))
                {
                    hasDigit = true;
                    lastWasSeparator = false;
                    continue;
                }

                if (ch == '.' || ch == ',' || ch == '-')
                {
                    // A separator at either end would have no digit on one side, and this check
                    // also keeps the i - 1 and i + 1 lookups below inside the string.
                    if (i == 0 || i == text.Length - 1)
                    {
                        return false;
                    }

                    if (lastWasSeparator)
                    {
                        return false;
                    }

                    if (!char.IsDigit(text[i - 1]) || !char.IsDigit(text[i + 1]))
                    {
                        return false;
                    }

                    lastWasSeparator = true;
                    continue;
                }

                // Any character that is not a digit or one of the three separators rejects the
                // whole string.
                return false;
            }

            // A string made only of separators cannot reach here, because each separator needs
            // digit neighbours, but the flag still requires at least one digit.
            return hasDigit;
        }

        /// <summary>
        /// Letters must all be upper case, and only '-' and '.' may sit between them. Any digit
        /// returns true at once. For example "NATO" and "E.U." pass, "Nato" fails, and "A-1" passes
        /// when the loop reaches the '1'.
        /// </summary>
        private static bool IsAllCapsAcronym(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            bool hasLetter = false;
            bool allUpper = true;

            foreach (char ch in text)
            {
                if (char.IsDigit(ch))
                {
                    return true;
                }

                if (char.IsLetter(ch))
                {
                    hasLetter = true;
                    if (!char.IsUpper(ch))
                    {
                        allUpper = false;
                    }
                    continue;
                }

                // Any other symbol, such as a space or an apostrophe, rules the text out before
                // the letters are judged.
                if (ch != '-' && ch != '.')
                {
                    return false;
                }
            }

            // Without a letter, a string of only '-' and '.' is not counted as an acronym.
            return hasLetter && allUpper;
        }

        /// <summary>
        /// For each token except the last, removes readings with Gim 2, Linksnis 1, Dgs 2 and an
        /// Fnr in the noun band when the next token has a reading with Fid in 601..799 or an Fnr in
        /// the extra noun range. The loop stops one short of the end because every check reads
        /// sentenceAnalyses[i + 1].
        /// </summary>
        public void ReduceSentenceFormsMotDgs(List<List<WordMetadata>> sentenceAnalyses)
        {
            if (sentenceAnalyses == null)
            {
                return;
            }

            for (int i = 0; i < sentenceAnalyses.Count - 1; i++)
            {
                // A token with a single reading is left alone, so the pass never removes the only
                // reading a token has at the start.
                if (sentenceAnalyses[i] == null || sentenceAnalyses[i].Count <= 1)
                {
                    continue;
                }

                // Walking backwards lets RemoveAt run without shifting readings that have not been
                // checked yet.
                for (int j = sentenceAnalyses[i].Count - 1; j >= 0; j--)
                {
                    WordMetadata form = sentenceAnalyses[i][j];
                    bool isFeminineNominativePlural = form.Gim == 2 && form.Linksnis == 1 && form.Dgs == 2;
                    bool isNounBand = form.Fnr >= FnrRanges.NounBandMin && form.Fnr < FnrRanges.NounBandMaxExclusive;

                    if (!isFeminineNominativePlural || !isNounBand)
                    {
                        continue;
                    }

                    if (sentenceAnalyses[i + 1] == null)
                    {
                        continue;
                    }

                    bool nextSupportsGenitiveSingular = false;
                    if (sentenceAnalyses[i + 1].Any(next => next.Fid >= 601 && next.Fid < 800))
                    {
                        nextSupportsGenitiveSingular = true;
                    }
                    else if (sentenceAnalyses[i + 1].Any(next => next.Fnr >= FnrRanges.NounExtraMin && next.Fnr <= FnrRanges.NounExtraMax))
                    {
                        nextSupportsGenitiveSingular = true;
                    }

                    if (nextSupportsGenitiveSingular)
                    {
                        sentenceAnalyses[i].RemoveAt(j);
                    }
                }
            }
        }

        /// <summary>
        /// Takes each token with exactly one reading whose CanonicalWord is a known preposition and
        /// narrows the tokens after it to readings that answer one of that preposition's questions.
        /// Scanning stops at a comma or semicolon, or after the first token whose kept readings
        /// include a noun-like one.
        /// </summary>
        public void ReduceSentenceAfterPreposition(List<List<WordMetadata>> sentenceAnalyses)
        {
            if (sentenceAnalyses == null)
            {
                return;
            }

            for (int i = 0; i < sentenceAnalyses.Count - 1; i++)
            {
                // Only an unambiguous preposition drives the filtering, and the lookup also
                // supplies the questions its object must answer.
                if (sentenceAnalyses[i] == null
                    || sentenceAnalyses[i].Count != 1
                    || !_prepositionQuestions.TryGetValue(
                        sentenceAnalyses[i][0].CanonicalWord,
                        out string[] governingQuestions))
                {
                    continue;
                }

                for (int j = i + 1; j < sentenceAnalyses.Count; j++)
                {
                    if (sentenceAnalyses[j] == null || sentenceAnalyses[j].Count == 0)
                    {
                        continue;
                    }

                    // A comma or semicolon ends the phrase the preposition can govern, so tokens
                    // after it are never filtered.
                    if (sentenceAnalyses[j][0].CanonicalWord == "," || sentenceAnalyses[j][0].CanonicalWord == ";")
                    {
                        break;
                    }
                    List<WordMetadata> filteredAnalyses = sentenceAnalyses[j]
                        .Where(a => CanAnswerAnyQuestion(a, governingQuestions))
                        .ToList();

                    // When no reading answers a governing question, the token keeps all its
                    // readings instead of being emptied.
                    if (filteredAnalyses.Count > 0)
                    {
                        sentenceAnalyses[j] = filteredAnalyses;
                    }

                    // An adjective that answers the question is kept but does not end the scan, so
                    // for preposition, adjective, noun the adjective and the noun are both
                    // narrowed. A token with no matching reading gives an empty list and scanning
                    // goes on.
                    if (filteredAnalyses.Any(IsNounLike))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// If any reading in the sentence answers "kas" with Dgs 2 and Gim 1, nothing changes.
        /// Otherwise every reading with Fnr 449 is removed from every token.
        /// </summary>
        public void ReduceSentenceFormsNeedingMasculinePluralSubject(List<List<WordMetadata>> sentenceAnalyses)
        {
            if (sentenceAnalyses == null)
            {
                return;
            }

            bool hasMasculinePluralSubject = sentenceAnalyses
                .Where(forms => forms != null)
                .SelectMany(forms => forms)
                .Any(form => HasQuestion(form, "kas") && form.Dgs == 2 && form.Gim == 1);

            if (hasMasculinePluralSubject)
            {
                return;
            }

            foreach (List<WordMetadata> forms in sentenceAnalyses)
            {
                if (forms == null)
                {
                    continue;
                }

                // Unlike ProcessSauksm there is no count guard here, so a token whose readings all
                // have Fnr 449 ends with an empty list.
                for (int i = forms.Count - 1; i >= 0; i--)
                {
                    if (forms[i].Fnr == 449)
                    {
                        forms.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// When no reading in the sentence is imperative by IsLiepiamoji, readings with Linksnis 7
        /// are removed from every token that has more than one reading.
        /// </summary>
        public void ProcessSauksm(List<List<WordMetadata>> sentenceAnalyses)
        {
            if (sentenceAnalyses == null)
            {
                return;
            }

            bool hasImperative = sentenceAnalyses
                .Where(forms => forms != null)
                .SelectMany(forms => forms)
                .Any(form => form.IsLiepiamoji());

            if (hasImperative)
            {
                return;
            }

            foreach (List<WordMetadata> forms in sentenceAnalyses)
            {
                // Tokens with a single reading are skipped, so a lone Linksnis 7 reading stays.
                if (forms == null || forms.Count <= 1)
                {
                    continue;
                }

                for (int i = forms.Count - 1; i >= 0; i--)
                {
                    if (forms[i].Linksnis == 7)
                    {
                        forms.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the readings whose Priesd + Saknis + Gal spells the input exactly, comparing
        /// ordinally and so with case. It also stamps OriginalWord with the input on every non-null
        /// reading, including the ones it drops.
        /// </summary>
        private static List<WordMetadata> FilterExactCaseAnalyses(string input, List<WordMetadata> analyses, bool isFirstInSentence)
        {
            List<WordMetadata> exact = new List<WordMetadata>();

            if (string.IsNullOrEmpty(input) || analyses == null || analyses.Count == 0)
            {
                return exact;
            }

            string inputLower = input.ToLowerInvariant();
            // A sentence-initial word may be capitalised only because of its position, so "Namas"
            // at the start may match the reading "namas", but not elsewhere in the sentence.
            bool allowFirstWordCaseFallback = isFirstInSentence;

            for (int i = 0; i < analyses.Count; i++)
            {
                WordMetadata m = analyses[i];
                if (m == null)
                {
                    continue;
                }

                m.OriginalWord = input;
                // Null parts count as empty, so a reading with no Priesd still joins to just the
                // stem and ending.
                string full = (m.Priesd ?? "") + (m.Saknis ?? "") + (m.Gal ?? "");

                if (string.Equals(full, input, StringComparison.Ordinal))
                {
                    exact.Add(m);
                    continue;
                }

                // Readings with Dgs 1 whose Fnr falls in one of these three ranges also get the
                // lower-case match wherever the word stands.
                bool adverbNumeralFallback = ((m.Fnr >= 1182 && m.Fnr <= 1207)
                    || (m.Fnr >= 1104 && m.Fnr <= 1123)
                    || (m.Fnr >= 1078 && m.Fnr <= 1097))
                    && m.Dgs == 1;

                if ((allowFirstWordCaseFallback || adverbNumeralFallback) &&
                    string.Equals(full, inputLower, StringComparison.Ordinal))
                {
                    exact.Add(m);
                }
            }

            return exact;
        }

        /// <summary>
        /// Empties only the suggestion cache and leaves the sentence and input caches as they are.
        /// </summary>
        public void ClearSuggestionCache()
        {
            _suggestionCache.Clear();
        }

        /// <summary>
        /// Empties only the sentence analysis cache, so graphs are rebuilt on their next request.
        /// </summary>
        public void ClearSentenceAnalysisCache()
        {
            _sentenceAnalysisCache.Clear();
        }

        /// <summary>
        /// Empties only the cache of per-input analyses.
        /// </summary>
        public void ClearInputAnalysesCache()
        {
            _inputAnalysesCache.Clear();
        }

        /// <summary>
        /// Gathers forms from every reading of the input by running the word-class checks below
        /// against the target node of the sentence graph. When none fire, it falls back to other
        /// forms of the same lexemes that exist in the index. Results exclude the input itself when
        /// other forms exist, are ordered by edit distance to it, and are capped at maxSuggestions
        /// when that is positive. A missing graph or target node gives an empty list.
        /// </summary>
        private List<SuggestionResult> BuildContextualSuggestions(
            string input,
            List<WordMetadata> analyses,
            WordContext context,
            int maxSuggestions)
        {
            List<SuggestionResult> results = new List<SuggestionResult>();

            if (analyses == null || analyses.Count == 0 || context == null || context.Tokens == null)
            {
                return results;
            }

            SentenceAnalysis sentenceAnalysis = GetOrAddSentenceAnalysis(context);
            SyntaxGraph graph = sentenceAnalysis != null ? sentenceAnalysis.SyntaxGraph : null;
            SyntaxNode targetNode = graph != null ? graph.GetNode(context.TargetTokenIndex) : null;

            if (graph == null || targetNode == null)
            {
                return results;
            }

            // Comparing without case removes duplicates that differ only in capitals, because
            // several checks and readings can produce the same form.
            HashSet<string> suggestions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (WordMetadata analysis in analyses)
            {
                if (analysis == null)
                {
                    continue;
                }

                if (IsPrepositionWord(analysis))
                {
                    // Each preposition-object edge only gates this branch, so every edge yields
                    // the same forms and the set absorbs the repeats.
                    foreach (SyntaxEdge edge in graph.Outgoing(targetNode.Index)
                        .Where(e => e.Type == SyntaxEdgeType.PrepositionObject))
                    {
                        string[] prepositionQuestions = _prepositionQuestions[analysis.CanonicalWord];
                        foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, prepositionQuestions))
                        {
                            suggestions.Add(suggestion);
                        }
                    }
                }

                if (IsAdjective(analysis))
                {
                    bool hasSpecificSuggestions = false;

                    if (IsAdjectiveWithWrongCaseAfterPreposition(analysis, targetNode, graph, out SyntaxNode wrongCaseAdjective))
                    {
                        // The preposition is taken to sit right before the adjective, and its
                        // normalized text must be a known preposition for any form to come out.
                        SyntaxNode prepositionNode = graph.GetNode(targetNode.Index - 1);
                        if (prepositionNode != null
                            && _prepositionQuestions.TryGetValue(
                                prepositionNode.NormalizedText ?? "",
                                out string[] prepositionQuestions))
                        {
                            // The out node from the check is the one whose noun readings are
                            // filtered by the preposition's questions. Each noun that passes gets
                            // adjective forms agreeing with it.
                            var nounsAfterPreposition = wrongCaseAdjective.Analyses
                                .Where(a => IsNounLike(a) && CanAnswerAnyQuestion(a, prepositionQuestions));

                            foreach (WordMetadata noun in nounsAfterPreposition)
                            {
                                foreach (string adjSuggestion in _synthesizer.SynthesizeMatchingAdj(analysis, noun))
                                {
                                    suggestions.Add(adjSuggestion);
                                    hasSpecificSuggestions = true;
                                }
                            }
                        }
                    }

                    // Modifier and predicate-complement edges from the adjective point to the
                    // words it should agree with.
                    var modifiedNodes = graph.Outgoing(targetNode.Index)
                        .Where(e => e.Type == SyntaxEdgeType.Modifier
                            || e.Type == SyntaxEdgeType.PredicateComplement)
                        .ToList();

                    foreach (SyntaxEdge edge in modifiedNodes)
                    {
                        if (edge.TargetAnalysis != null)
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeMatchingAdj(analysis, edge.TargetAnalysis))
                            {
                                suggestions.Add(suggestion);
                                hasSpecificSuggestions = true;
                            }
                        }
                    }

                    // A reading with Linksnis 2 and Dgs 1 that is neither verbal nor numeral-like
                    // also gets definite forms, whatever else fired.
                    if (analysis.Linksnis == 2
                        && analysis.Dgs == 1
                        && !IsVerbalAdjectiveLike(analysis)
                        && !IsNumeralLike(analysis))
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeDefiniteForm(analysis))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    if (!hasSpecificSuggestions && ParticipleDisagreesWithPrecedingNominativeHead(analysis, targetNode, graph))
                    {
                        // If the previous node is not a word, such as a punctuation mark, the node
                        // before it is tried as the head instead.
                        SyntaxNode predictedHead = graph.GetNode(targetNode.Index - 1);
                        if (predictedHead != null && !predictedHead.IsWord)
                        {
                            predictedHead = graph.GetNode(targetNode.Index - 2);
                        }

                        if (predictedHead != null && predictedHead.IsWord)
                        {
                            // Only noun readings with the same Linksnis as the participle are used
                            // as agreement targets.
                            var nominativeNouns = predictedHead.Analyses
                                .Where(a => IsNounLike(a) && a.Linksnis == analysis.Linksnis);

                            foreach (WordMetadata noun in nominativeNouns)
                            {
                                foreach (string participleSuggestion in _synthesizer.SynthesizeMatchingAdj(analysis, noun))
                                {
                                    suggestions.Add(participleSuggestion);
                                    hasSpecificSuggestions = true;
                                }
                            }
                        }
                    }

                    if (!hasSpecificSuggestions)
                    {
                        WordMetadata suggestionHead = FindSuggestionHeadForModifier(targetNode, graph, analysis);
                        if (suggestionHead != null)
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeMatchingAdj(analysis, suggestionHead))
                            {
                                suggestions.Add(suggestion);
                            }
                        }

                        // Scans at most 8 nodes to the right and collects at most 3 coordinated
                        // nouns. For a target at index 4, nodes 5 through 12 are checked unless
                        // the scan ends early.
                        int coordinatedNounsChecked = 0;
                        int maxNodesToSearch = 8;
                        int maxCoordinatedNouns = 3;

                        // This scan runs even when a head was found above, so nouns coordinated
                        // after the adjective add their own forms.
                        for (int i = targetNode.Index + 1; 
                            i <= targetNode.Index + maxNodesToSearch 
                            && coordinatedNounsChecked < maxCoordinatedNouns; 
                            i++)
                        {
                            SyntaxNode nextNode = graph.GetNode(i);

                            if (nextNode == null)
                            {
                                break;
                            }

                            // Non-word nodes such as punctuation are passed over without ending
                            // the scan.
                            if (nextNode.IsWord)
                            {
                                var nextNominativeNouns = nextNode.Analyses
                                    .Where(a => IsNounLike(a) && a.Linksnis == 1)
                                    .ToList();

                                // A noun with no Linksnis 1 reading ends the coordination, so
                                // nouns past it are not collected.
                                if (nextNominativeNouns.Count == 0 
                                    && nextNode.Analyses.Any(IsNounLike))
                                {
                                    break;
                                }

                                // The continue skips the adjacency test, so a noun with a Linksnis
                                // 1 reading never ends the scan itself.
                                if (nextNominativeNouns.Count > 0)
                                {
                                    coordinatedNounsChecked++;

                                    foreach (WordMetadata n in nextNominativeNouns)
                                    {
                                        foreach (string suggestion in _synthesizer.SynthesizeMatchingAdj(analysis, n))
                                        {
                                            suggestions.Add(suggestion);
                                        }
                                    }

                                    continue;
                                }

                                // Another adjective or a coordinating word keeps the chain open,
                                // and any other word ends it.
                                bool isAdjacentSyntax = nextNode.Analyses.Any(IsAdjective)
                                    || IsCoordinatingNode(nextNode);

                                if (!isAdjacentSyntax)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // A numeral with Linksnis 1 and Dgs 2 followed by a word whose every noun reading
                // has Linksnis 4 gets numeral forms that agree with that word's first noun
                // reading.
                if (IsNumeralLike(analysis) && analysis.Linksnis == 1 && analysis.Dgs == 2)
                {
                    SyntaxNode followingNode = graph.GetNode(targetNode.Index + 1);
                    if (followingNode != null && followingNode.IsWord)
                    {
                        WordMetadata[] followingNouns = followingNode.Analyses
                            .Where(IsNounLike)
                            .ToArray();

                        if (followingNouns.Length > 0 && followingNouns.All(a => a.Linksnis == 4))
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeMatchingNumeral(analysis, followingNouns[0]))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }
                }

                List<WordMetadata> numeralFollowingNouns;
                // The check fills the list with the noun readings the numeral disagrees with, and
                // each one yields matching numeral forms.
                if (IsNumeralDisagreeingWithFollowingNoun(analysis, targetNode, graph, out numeralFollowingNouns))
                {
                    foreach (WordMetadata following in numeralFollowingNouns)
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeMatchingNumeral(analysis, following))
                        {
                            suggestions.Add(suggestion);
                        }
                    }
                }

                if (IsVerb(analysis))
                {
                    // Each subject edge gives verb forms that agree with that subject's reading.
                    foreach (SyntaxEdge subjectEdge in graph.Outgoing(targetNode.Index)
                        .Where(e => e.Type == SyntaxEdgeType.Subject))
                    {
                        if (subjectEdge.TargetAnalysis != null)
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeMatchingVerb(analysis, subjectEdge.TargetAnalysis))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }

                    // With no subject at all, only readings with Asmenuote 3 get forms from
                    // SynthesizeNoMatchingVerb.
                    if (!graph.Outgoing(targetNode.Index).Any(e => e.Type == SyntaxEdgeType.Subject))
                    {
                        if (analysis.Asmenuote == 3)
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeNoMatchingVerb(analysis))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }
                }

                if (IsAdverbLike(analysis))
                {
                    // The target analysis of each adverbial edge around the adverb is treated as
                    // the verb it depends on.
                    foreach (SyntaxEdge adverbialEdge in graph.Around(targetNode.Index)
                        .Where(e => e.Type == SyntaxEdgeType.Adverbial))
                    {
                        WordMetadata verb = adverbialEdge.TargetAnalysis;
                        if (verb != null)
                        {
                            foreach (string suggestion in _synthesizer.SynthesizePrieveiksmioAdj(analysis, verb))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }
                }

                if (IsNounLike(analysis))
                {
                    // An explicit preposition-object edge wins, and the search to the left through
                    // FindNearestGoverningPrepositionToLeft is only the fallback.
                    List<SyntaxEdge> prepositionObjectEdges = graph.Incoming(targetNode.Index)
                        .Where(e => e.Type == SyntaxEdgeType.PrepositionObject)
                        .ToList();

                    SyntaxNode governingPrepositionNode = prepositionObjectEdges.Count > 0
                        ? prepositionObjectEdges[0].Source
                        : FindNearestGoverningPrepositionToLeft(targetNode, graph);

                    if (governingPrepositionNode != null)
                    {
                        // A preposition missing from the question map contributes nothing, so an
                        // unknown word there is silently ignored.
                        if (_prepositionQuestions.TryGetValue(
                            governingPrepositionNode.NormalizedText ?? "",
                            out string[] prepositionQuestions))
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, prepositionQuestions))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }

                    if (analysis.Linksnis == 4)
                    {
                        List<SyntaxEdge> objectIncoming = graph.Incoming(targetNode.Index)
                            .Where(e => e.Type == SyntaxEdgeType.Object)
                            .ToList();

                        // Only the first incoming object edge is checked, and its source must be a
                        // negated verb for the "ko" forms to be added.
                        if (objectIncoming.Count > 0 && objectIncoming[0].SourceAnalysis != null && IsNegatedVerb(objectIncoming[0].SourceAnalysis))
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, new string[] { "ko" }))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }

                    if (IsSingularRelativeAfterPluralDemonstrative(analysis, targetNode, graph))
                    {
                        // A built reading with the pronoun's own Gim and Linksnis and Dgs 2 stands
                        // in for the plural antecedent the forms must agree with.
                        WordMetadata antecedent = new WordMetadata { Gim = analysis.Gim, Dgs = 2, Linksnis = analysis.Linksnis };
                        foreach (string suggestion in _synthesizer.SynthesizeMatchingPronounGenderNumber(analysis, antecedent))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    // A nominative relative pronoun needs a finite verb nearby, while any other
                    // case needs a leading comma and no agreeing noun to its left. In either case
                    // the antecedent must disagree, and the out reading must be non-null to guide
                    // the forms.
                    if (IsRelativePronoun(analysis)
                        && ((IsStrictNominativeAnalysis(analysis) && HasFiniteVerbNearby(targetNode, graph))
                        || (!IsStrictNominativeAnalysis(analysis) && IsCommaIntroducedRelativePronoun(analysis, targetNode, graph)
                        && !AnyNounToLeftAgrees(analysis, targetNode, graph)))
                        && !MatchesAntecedentGenderNumber(analysis, targetNode, graph, out WordMetadata relativeSuggestion)
                        && relativeSuggestion != null)
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeMatchingPronounGenderNumber(analysis, relativeSuggestion))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    // Keeps only object edges from a verb to the left whose target reading has the
                    // same morphology as this reading, so the edge belongs to this reading and not
                    // to another reading of the same token.
                    List<SyntaxEdge> verbObjectEdges = graph.Incoming(targetNode.Index)
                        .Where(e => e.Type == SyntaxEdgeType.Object
                            && e.Source != null
                            && e.Source.Index < targetNode.Index
                            && e.SourceAnalysis != null
                            && e.TargetAnalysis != null
                            && SameMorphAnalysis(analysis, e.TargetAnalysis))
                        .ToList();

                    if (verbObjectEdges.Count > 0)
                    {
                        WordMetadata verbForObject = verbObjectEdges[0].SourceAnalysis;
                        if (IsDirectArgumentOfVerb(verbObjectEdges[0].Source, targetNode, graph)
                            && ViolatesVerbRequirements(analysis, verbForObject)
                            && !IsNonArgumentOfVerbByContext(analysis, targetNode, graph))
                        {
                            // Each case the verb requires is turned into its question, and cases
                            // with no question are skipped.
                            foreach (int reqCase in GetRequiredObjectCases(verbForObject))
                            {
                                string question = QuestionForCase(reqCase);

                                if (question != null)
                                {
                                    foreach (string suggestion in _synthesizer.SynthesizeByQuestion(
                                        analysis,
                                        new string[] { question }))
                                    {
                                        suggestions.Add(suggestion);
                                    }
                                }
                            }
                        }
                    }

                    if (IsSingularNounAfterPluralNumeral(analysis, targetNode, graph))
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeNounNumber(analysis, analysis.Linksnis, 2))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    string[] prepositionQuestionsExact;
                    if (IsNounWrongCaseDirectlyAfterPreposition(analysis, targetNode, graph, out prepositionQuestionsExact))
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, prepositionQuestionsExact))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    string[] prepositionNumeralQuestions;
                    if (IsNounWrongCaseAfterPrepositionAndNumeral(analysis, targetNode, graph, out prepositionNumeralQuestions))
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, prepositionNumeralQuestions))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    if (IsNounNotGenitivePluralAfterLargeNumeral(analysis, targetNode, graph))
                    {
                        foreach (string suggestion in _synthesizer.SynthesizeNounNumber(analysis, 2, 2))
                        {
                            suggestions.Add(suggestion);
                        }
                    }

                    // The first out value is discarded, and only the extra cases are used, each
                    // turned into its question for the synthesizer.
                    if (analysis.Linksnis == 1
                        && TryGetExtraNominativeArgument(targetNode, graph, out WordMetadata _, out List<int> extraCases))
                    {
                        foreach (int requiredCase in extraCases)
                        {
                            string requiredQuestion = QuestionForCase(requiredCase);
                            if (requiredQuestion == null)
                            {
                                continue;
                            }

                            foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, new string[] { requiredQuestion }))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }

                    // A Linksnis 5 reading in a clause without any verb form, followed by a word
                    // with a noun reading in Linksnis 1, gets "ko" forms.
                    if (analysis.Linksnis == 5
                        && !HasAnyVerbFormInClause(targetNode.Clause, graph))
                    {
                        SyntaxNode followingNode = graph.GetNode(targetNode.Index + 1);
                        if (followingNode != null && followingNode.IsWord
                            && followingNode.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1))
                        {
                            foreach (string suggestion in _synthesizer.SynthesizeByQuestion(analysis, new string[] { "ko" }))
                            {
                                suggestions.Add(suggestion);
                            }
                        }
                    }
                }
            }

            // The fallback skips prepositions and verbs and keeps only synthesized forms that the
            // suggestion index contains as exact words.
            if (suggestions.Count == 0)
            {
                foreach (var analysis in analyses)
                {
                    if (analysis == null
                        || IsPrepositionWord(analysis)
                        || IsVerb(analysis))
                    {
                        continue;
                    }

                    foreach (string candidate in _synthesizer.SynthesizeSameLexemeForms(analysis))
                    {
                        if (_suggestionIndex.ContainsExactWord(candidate))
                        {
                            suggestions.Add(candidate);
                        }
                    }
                }
            }

            IEnumerable<string> filteredSuggestions = suggestions;
            // The input is dropped only when something else remains, so a set holding only the
            // input still returns it.
            if (suggestions.Any(w => !string.Equals(w, input, StringComparison.OrdinalIgnoreCase)))
            {
                filteredSuggestions = suggestions.Where(w => !string.Equals(w, input, StringComparison.OrdinalIgnoreCase));
            }
            // Forms closer to the input by LevenshteinDistanceMax2 come first.
            IOrderedEnumerable<string> ordered = filteredSuggestions.OrderBy(w => SuggestionIndex.LevenshteinDistanceMax2(input, w));

            foreach (string word in ordered)
            {
                results.Add(new SuggestionResult
                {
                    Word = word,
                    MorphologyMatch = true
                });

                // A maxSuggestions of zero or less means no cap.
                if (maxSuggestions > 0 && results.Count >= maxSuggestions)
                {
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// Looks for a head to the right first and returns it if found, even when a head on the
        /// left is closer. A node without a clause gives null.
        /// </summary>
        private WordMetadata FindSuggestionHeadForModifier(
            SyntaxNode modifierNode,
            SyntaxGraph graph,
            WordMetadata modifierAnalysis)
        {
            if (modifierNode == null || graph == null || modifierAnalysis == null)
            {
                return null;
            }

            ClauseInfo clause = modifierNode.Clause;

            if (clause == null)
            {
                return null;
            }

            WordMetadata nearest = FindSuggestionHeadForModifierInDirection(modifierNode, graph, clause, modifierAnalysis, 1);
            if (nearest != null)
            {
                return nearest;
            }

            return FindSuggestionHeadForModifierInDirection(modifierNode, graph, clause, modifierAnalysis, -1);
        }

        /// <summary>
        /// Walks from the modifier in the given direction, +1 or -1, inside the clause and returns
        /// the first suitable noun reading. For direction -1 it may instead return the subject of a
        /// leftward buti verb. It returns null when a boundary, preposition or finite verb comes
        /// first.
        /// </summary>
        private WordMetadata FindSuggestionHeadForModifierInDirection(
            SyntaxNode modifierNode,
            SyntaxGraph graph,
            ClauseInfo clause,
            WordMetadata modifierAnalysis,
            int direction)
        {
            if (modifierNode == null || graph == null || clause == null || modifierAnalysis == null)
            {
                return null;
            }

            // Rightward search reaches at most 18 nodes or the clause end, and leftward at most 14
            // nodes or the clause start. For an index of 10 in a clause spanning 0..40, the right
            // limit is 28 and the left limit is 0.
            int boundary = direction > 0
                ? Math.Min(clause.End, modifierNode.Index + 18)
                : Math.Max(clause.Start, modifierNode.Index - 14);

            for (int i = modifierNode.Index + direction;
                 direction > 0 ? i <= boundary : i >= boundary;
                 i += direction)
            {
                SyntaxNode node = graph.GetNode(i);

                // A missing node or a hard boundary ends the search in this direction.
                if (node == null || IsHardBoundaryNode(node))
                {
                    break;
                }

                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma)
                    {
                        // To the right, a comma may open a kaip apposition that can be skipped.
                        // Setting i to j - 1 makes the loop's increment land on j. To the left, or
                        // when nothing is skipped, a comma ends the search.
                        int j = TrySkipKaipAppositionToRight(graph, clause, i);

                        if (direction > 0 && j > i)
                        {
                            i = j - 1;
                            continue;
                        }

                        break;
                    }

                    // Other non-word nodes are passed over.
                    continue;
                }

                // A preposition starts a new phrase, so nouns past it are never taken as the head.
                if (_prepositionQuestions.ContainsKey(node.NormalizedText))
                {
                    break;
                }

                if (node.Analyses.Any(IsFiniteVerb))
                {
                    // To the left, a buti verb with a subject edge to some other node passes that
                    // subject's reading back as the head. Any other finite verb ends the search.
                    if (direction < 0 && node.Analyses.Any(IsButiVerb))
                    {
                        SyntaxEdge subjectEdge = graph.Outgoing(node.Index)
                            .FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);

                        if (subjectEdge != null && subjectEdge.Target != modifierNode && subjectEdge.TargetAnalysis != null)
                        {
                            return subjectEdge.TargetAnalysis;
                        }
                    }

                    break;
                }

                // When the picker finds no noun reading that fits, the search goes on to the next
                // node instead of stopping.
                if (node.Analyses.Any(IsNounLike))
                {
                    WordMetadata nounCandidate = PickSuggestionNounAnalysisForModifier(
                        modifierAnalysis,
                        node.Analyses.Where(IsNounLike).ToList(),
                        direction);

                    if (nounCandidate != null)
                    {
                        return nounCandidate;
                    }
                }
            }

            return null;
        }
    }
}
