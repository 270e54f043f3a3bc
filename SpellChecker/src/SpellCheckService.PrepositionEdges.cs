/*
 * Ranks candidate links from prepositions to their objects and builds coordination and modifier
 * edges for one clause of a SyntaxGraph, along with boundary tests that these searches share.
 * Every scan walks node indices in the graph, stays inside the clause's Start and End, and stops
 * at hard boundary nodes. The shared _prepositionQuestions map, keyed by normalized text, tells
 * the scans which words are prepositions. FindBestModifierCandidate searches left and then right
 * of a modifier, jumping over parentheticals, "kaip"/"pasak" appositions and prepositional phrases
 * through the TrySkip helpers, which return a resume index or -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Ranks a word as the object of a preposition, based on the questions the preposition
        /// answers, the distance between both words and what lies between them.
        /// </summary>
        private EdgeCandidate ScorePrepositionObjectCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode prep, SyntaxNode target, string[] questions)
        {
            // Any missing input yields no candidate rather than an exception.
            if (graph == null || clause == null || prep == null || target == null || questions == null)
                return null;

            // Only prepositions that answer "kada" may take a temporal adverb or a clause with a
            // finite verb as their complement.
            bool temporalPreposition = PrepositionAcceptsTemporalComplement(questions);
            // Each reading lookup keeps the first matching analysis, and the same priority order
            // is reused later to pick TargetAnalysis.
            var nounAnalysis = target.Analyses.FirstOrDefault(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions));
            var substantivizedAnalysis = target.Analyses.FirstOrDefault(a => CanAnswerAnyQuestion(a, questions) && IsSubstantivizedDeterminerUse(a, target, graph));
            var adjectiveAnalysis = target.Analyses.FirstOrDefault(a => IsAdjective(a) && CanAnswerAnyQuestion(a, questions) && HasMatchingAntecedentNounInClause(a, target, graph));
            var kasAnalysis = target.Analyses.FirstOrDefault(a => IsKasPronounForm(a) && CanAnswerAnyQuestion(a, questions));
            bool temporalAdverb = temporalPreposition && IsTemporalAdverbialToken(target);
            bool clausalComplement = temporalPreposition && target.Analyses.Any(IsFiniteVerb);

            // If no reading of the target can serve as the object, there is no edge to rank.
            if (nounAnalysis == null && substantivizedAnalysis == null && adjectiveAnalysis == null && kasAnalysis == null && !temporalAdverb && !clausalComplement)
                return null;

            // Distance is measured in graph node positions from the preposition to the target.
            int distance = target.Index - prep.Index;
            int score = 0;
            int baseScore = 0;
            // The base is the best single reading, not a sum: a target with both a noun reading
            // and an adjective reading gets 100, not 190.
            if (nounAnalysis != null) baseScore = Math.Max(baseScore, 100);
            if (substantivizedAnalysis != null) baseScore = Math.Max(baseScore, 95);
            if (adjectiveAnalysis != null) baseScore = Math.Max(baseScore, 90);
            if (kasAnalysis != null) baseScore = Math.Max(baseScore, 95);
            if (temporalAdverb) baseScore = Math.Max(baseScore, 95);
            if (clausalComplement) baseScore = Math.Max(baseScore, 80);
            score += baseScore;

            // This swing of 90 points separates a target whose intervening span is a clean
            // complement from one that crosses a clause-like break.
            if (CanSpanPrepositionComplement(graph, clause, prep.Index, target.Index, questions))
                score += 30;
            else
                score -= 60;

            // The distance penalty is capped at 12. A noun three nodes away with a clean span
            // scores 100 + 30 - 3 = 127, or 142 if it is genitive (Linksnis 2) or answers "ko" or
            // "kokių".
            score -= Math.Min(distance, 12);

            if (nounAnalysis != null && (nounAnalysis.Linksnis == 2 || HasQuestion(nounAnalysis, "ko") || HasQuestion(nounAnalysis, "kokių")))
                score += 15;

            // An adjective that agrees with a noun just after it is likely that noun's modifier
            // rather than the object itself.
            if (adjectiveAnalysis != null && LooksLikePrematureAdjectivalComplement(graph, clause, prep.Index, target.Index, adjectiveAnalysis))
                score -= 75;

            // This heavier penalty covers any modifier-like target that is followed by a noun able
            // to answer the preposition's questions.
            if (LooksLikePrematurePrepositionComplement(graph, clause, prep.Index, target.Index, questions))
                score -= 90;

            // TargetAnalysis prefers noun, then substantivized, adjective, "kas" form, then the
            // first analysis. Reason checks the temporal adverb case before the clausal one.
            return new EdgeCandidate
            {
                Type = SyntaxEdgeType.PrepositionObject,
                Source = prep,
                Target = target,
                SourceAnalysis = prep.Analyses.FirstOrDefault(),
                TargetAnalysis = nounAnalysis ?? substantivizedAnalysis ?? adjectiveAnalysis ?? kasAnalysis ?? target.Analyses.FirstOrDefault(),
                Score = score,
                Reason = temporalAdverb ? "temporal preposition complement"
                    : clausalComplement ? "clausal temporal preposition complement"
                    : "ranked preposition complement"
            };
        }

        private static bool PrepositionAcceptsTemporalComplement(string[] questions)
        {
            if (questions == null) return false;
            // The comparison ignores case, so "Kada" also marks the preposition as temporal.
            return questions.Any(q => string.Equals(q, "kada", StringComparison.OrdinalIgnoreCase));
        }

        private SyntaxNode FindPreviousFinitePredicateLike(SyntaxGraph graph, ClauseInfo clause, int index)
        {
            if (graph == null || clause == null) return null;

            // Walks left from the word before index down to the clause start, and returns the
            // nearest word with a finite-verb reading unless a hard boundary comes first.
            for (int i = index - 1; i >= clause.Start && i >= 0; i--)
            {
                var node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (node.IsWord && node.Analyses.Any(IsFiniteVerb)) return node;
            }
            return null;
        }

        private bool HasPredicateSeparatorBetween(SyntaxGraph graph, int leftIndex, int rightIndex)
        {
            if (graph == null) return false;

            // Only nodes strictly between the two positions are examined, whichever argument is
            // larger. Adjacent indices give an empty range and a false result.
            int from = Math.Min(leftIndex, rightIndex) + 1;
            int to = Math.Max(leftIndex, rightIndex) - 1;
            bool participleSeen = false;
            var leftNode = graph.GetNode(leftIndex);
            // A left node is ambiguous when it has both a finite-verb reading and some other
            // reading.
            bool leftIsAmbiguousVerb = leftNode != null && leftNode.IsWord && leftNode.Analyses != null
                && leftNode.Analyses.Any(IsFiniteVerb)
                && leftNode.Analyses.Any(a => !IsFiniteVerb(a));

            for (int i = from; i <= to && i < graph.Nodes.Count; i++)
            {
                var node = graph.GetNode(i);
                if (node == null) continue;

                // participleSeen is overwritten at each word, so it reflects only the most recent
                // word with analyses, not any earlier one.
                if (node.IsWord && node.Analyses != null)
                    participleSeen = node.Analyses.Any(IsPadalyvisLike);

                if (node.Token != null && node.Token.IsComma)
                {
                    // A comma separates predicates unless a participle-like word came just before
                    // it and the left node is ambiguous. In that case the comma is passed over and
                    // the scan continues.
                    if (!(participleSeen && leftIsAmbiguousVerb)) return true;
                    continue;
                }

                // Any coordinating node counts as a separator immediately.
                if (IsCoordinatingNode(node)) return true;

                string text = node.NormalizedText ?? "";
                // Subordinator words, nodes whose analyses all carry id 52376, and the listed
                // "kuris" forms also separate. All() is true for an empty analysis list, so such a
                // node counts too.
                if (IsSubordinatingClauseConjunctionText(text)
                    || (node.Analyses != null && node.Analyses.All(x => x.Id == 52376))
                    || text == "kuris" || text == "kuri" || text == "kurie" || text == "kurios")
                    return true;
            }
            return false;
        }

        private static bool IsSubordinatingClauseConjunctionText(string text)
        {
            // The comparison is exact and case-sensitive, so callers must pass normalized text.
            return text == "kad" || text == "jog" || text == "kai" || text == "kol" || text == "nes" || text == "jei" || text == "nors" || text == "kodėl";
        }

        private static bool IsKaipPredicative(WordMetadata analysis)
        {
            if (analysis == null) return false;
            // A reading counts if "kaip" appears among its questions or in its Klausimas field.
            return HasQuestion(analysis, "kaip") || string.Equals(analysis.Klausimas, "kaip", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasKaipPredicativeAnalysis(SyntaxNode node)
        {
            if (node == null || node.Analyses == null) return false;
            return node.Analyses.Any(IsKaipPredicative);
        }

        private static bool IsTemporalAdverbialToken(SyntaxNode node)
        {
            if (node == null) return false;

            string text = node.NormalizedText ?? "";
            // A fixed word list is checked first. Otherwise any analysis answering "kada"
            // qualifies.
            if (text == "šiol" || text == "dabar" || text == "tada" || text == "tuomet" || text == "tol" || text == "vakar" || text == "šiandien" || text == "rytoj")
                return true;

            return node.Analyses.Any(a => HasQuestion(a, "kada") || string.Equals(a.Klausimas, "kada", StringComparison.OrdinalIgnoreCase));
        }

        private bool CanSpanPrepositionComplement(SyntaxGraph graph, ClauseInfo clause, int prepIndex, int targetIndex, string[] questions)
        {
            if (graph == null || clause == null) return false;

            bool temporalPreposition = PrepositionAcceptsTemporalComplement(questions);
            // Checks every node strictly between the preposition and the target. An adjacent
            // target leaves the loop empty, and the result is true.
            for (int i = prepIndex + 1; i < targetIndex && i < graph.Nodes.Count; i++)
            {
                var node = graph.Nodes[i];
                if (node == null) return false;
                if (IsHardBoundaryNode(node)) return false;
                if (!node.IsWord) continue;

                string text = node.NormalizedText ?? "";
                // The contrast words "o", "bet" and "tačiau" break the span.
                if (text == "o" || text == "bet" || text == "tačiau" || text == ":" || text == ";")
                    return false;

                // Another preposition is allowed only when its embedded phrase can be skipped and
                // ends at or before the target. Setting i to afterPhrase - 1 lets the loop's
                // increment resume exactly at afterPhrase.
                if (_prepositionQuestions.ContainsKey(text))
                {
                    int afterPhrase;
                    if (TrySkipEmbeddedPrepositionalPhraseInsideNominalComplement(graph, clause, i, targetIndex - 1, out afterPhrase) && afterPhrase <= targetIndex)
                    {
                        i = afterPhrase - 1;
                        continue;
                    }
                    return false;
                }

                // A finite verb in between ends the scan. The span still counts only for a "kada"
                // preposition, because a clausal complement is acceptable there.
                if (node.Analyses.Any(IsFiniteVerb))
                    return temporalPreposition;
            }
            return true;
        }

        private bool LooksLikePrematurePrepositionComplement(SyntaxGraph graph, ClauseInfo clause, int prepIndex, int targetIndex, string[] questions)
        {
            if (graph == null || clause == null || questions == null) return false;

            var target = graph.GetNode(targetIndex);
            if (target == null) return false;

            // A genitive noun counts as a possible modifier only when the preposition answers
            // "ko".
            bool takesGenitive = questions.Any(q => string.Equals(q, "ko", StringComparison.OrdinalIgnoreCase));
            bool modifierLike = target.Analyses.Any(IsAdjective)
                || target.Analyses.Any(IsNumeralLike)
                || target.Analyses.Any(IsTasPronounForm)
                || target.Analyses.Any(IsDeterminerLikeByLexemeId)
                || (takesGenitive && target.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 2));
            if (!modifierLike) return false;

            // Looks at most five nodes past the target, within the clause, for the noun that the
            // target may be modifying.
            for (int i = targetIndex + 1; i <= clause.End && i < graph.Nodes.Count && i <= targetIndex + 5; i++)
            {
                var node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;

                if (!node.IsWord)
                {
                    // A comma ends the look-ahead, while other punctuation is stepped over.
                    if (node.Token != null && node.Token.IsComma) break;
                    continue;
                }

                string text = node.NormalizedText ?? "";
                // A further preposition, or a word whose only readings are verbal without any noun
                // reading, ends the noun phrase.
                if (_prepositionQuestions.ContainsKey(text) || (node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsNounLike)))
                    break;

                // Finding a noun that could answer the preposition means the target sits inside a
                // longer object phrase.
                if (node.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                    return true;

                // The scan continues only through adjectives, numerals, nouns and soft modifier
                // adverbs.
                if (!node.Analyses.Any(IsAdjective) && !node.Analyses.Any(IsNumeralLike) && !node.Analyses.Any(IsNounLike) && !IsSoftModifierAdverbNode(node))
                    break;
            }
            return false;
        }

        private bool LooksLikePrematureAdjectivalComplement(SyntaxGraph graph, ClauseInfo clause, int prepIndex, int targetIndex, WordMetadata targetAnalysis)
        {
            if (graph == null || clause == null || targetAnalysis == null) return false;
            if (!IsAdjective(targetAnalysis)) return false;

            // Only the next three nodes are checked, and a hard boundary stops the scan early.
            for (int i = targetIndex + 1; i <= clause.End && i < graph.Nodes.Count && i <= targetIndex + 3; i++)
            {
                var node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;

                if (node.IsWord && node.Analyses.Where(IsNounLike).Any(noun => AdjectiveMatchesNoun(targetAnalysis, noun, true, true)))
                    return true;
            }
            return false;
        }

        private void BuildCoordinationEdges(SyntaxGraph graph, ClauseInfo clause)
        {
            // Each coordinator links the nearest content nodes on either side with a fixed score
            // of 3, using their first analyses. A coordinator at a clause edge is dropped when
            // either side is missing.
            foreach (var coordinator in clause.Nodes.Where(IsCoordinatingNode))
            {
                var left = FindNearestContentNode(graph, clause, coordinator.Index, -1);
                var right = FindNearestContentNode(graph, clause, coordinator.Index, 1);
                if (left != null && right != null && CanCoordinate(left, right))
                {
                    graph.AddEdge(SyntaxEdgeType.Coordination, left, right, left.Analyses.FirstOrDefault(), right.Analyses.FirstOrDefault(), 3, "coordinated phrase");
                }
            }
        }

        private void BuildModifierEdges(SyntaxGraph graph, ClauseInfo clause)
        {
            // Each word with adjective or numeral readings, or each numeric node, receives at most
            // one edge: the best-scoring head found for it.
            foreach (var node in clause.Nodes)
            {
                if (node == null || !node.IsWord) continue;

                var modifierAnalyses = node.Analyses.Where(a => IsAdjective(a) || IsNumeralLike(a)).ToList();
                bool numericSource = IsNumericNode(node);
                if (modifierAnalyses.Count == 0 && !numericSource) continue;

                var candidate = FindBestModifierCandidate(graph, clause, node, modifierAnalyses, numericSource);
                if (candidate != null)
                {
                    graph.AddEdge(candidate.Type, candidate.Source, candidate.Target, candidate.SourceAnalysis, candidate.TargetAnalysis, candidate.Score, candidate.Reason);
                }
            }
        }

        /// <summary>
        /// Looks left and then right of a modifier for the noun it most likely belongs to.
        /// </summary>
        private EdgeCandidate FindBestModifierCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, List<WordMetadata> modifierAnalyses, bool numericSource)
        {
            if (graph == null || clause == null || modifierNode == null) return null;

            // A head found through the preposed copula pattern wins outright, and the ordinary
            // search is skipped.
            var preposedHead = FindPreposedCopulaModifierHead(graph, clause, modifierNode, modifierAnalyses, numericSource);
            if (preposedHead != null) return preposedHead;

            EdgeCandidate best = null;
            // Verbal adjective-like modifiers search farther. At index 5 such a modifier gets
            // leftLimit max(0, 5 - 30) = 0 and rightLimit 40, or the last node if the graph is
            // shorter.
            bool verbalSource = !numericSource && modifierAnalyses != null && modifierAnalyses.Any(IsVerbalAdjectiveLike);
            int leftReach = verbalSource ? 30 : 10;
            int rightReach = verbalSource ? 35 : 10;
            int leftLimit = Math.Max(0, modifierNode.Index - leftReach);
            int rightLimit = Math.Min(graph.Nodes.Count - 1, modifierNode.Index + rightReach);
            // Once a contrast word is passed, prepositions are no longer skipped in the leftward
            // scan.
            bool crossedContrast = false;

            for (int i = modifierNode.Index - 1; i >= leftLimit; i--)
            {
                var node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(graph, node)) break;

                // Name-joining dashes and left degree quantifier words are stepped over without
                // scoring.
                if (!node.IsWord && IsBilateralNameConnectorDashText(node.NormalizedText ?? node.Text)) continue;
                if (node.IsWord && IsLeftDegreeQuantifierText(node.NormalizedText ?? "")) continue;

                if (!CanPassThroughForNominalSearch(graph, node))
                {
                    if (!node.IsWord && (node.NormalizedText ?? node.Text) == ")")
                    {
                        // A closing parenthesis jumps to its opening one. The loop's decrement
                        // then continues just before it.
                        int openIndex = TrySkipParentheticalToLeft(graph, clause, node);
                        if (openIndex >= 0 && openIndex < i)
                        {
                            i = openIndex;
                            continue;
                        }
                    }

                    // A preposition that is not directly left of the modifier is skipped while no
                    // contrast has been crossed.
                    if (!crossedContrast && node.IsWord && node.Index != modifierNode.Index - 1 && _prepositionQuestions.ContainsKey(node.NormalizedText ?? ""))
                        continue;

                    // Any blocking node other than a finite verb ends the leftward search.
                    if (!node.IsWord || !node.Analyses.Any(IsFiniteVerb)) break;

                    int subordinatorIndex = FindEnclosingSubordinatorToLeft(graph, clause, node.Index);
                    if (subordinatorIndex >= 0)
                    {
                        // The search jumps to the enclosing subordinator, and the decrement then
                        // resumes just before it.
                        i = subordinatorIndex;
                    }
                    else
                    {
                        var subject = FindBestSubjectCandidate(graph, clause, node);
                        var subjectNode = subject != null ? subject.Target : null;
                        // The search stops when the verb has no subject or when its subject does
                        // not precede it.
                        if (subjectNode == null || subjectNode.Index >= node.Index) break;
                        // Setting i to the subject's index + 1 means the decrement lands on the
                        // subject itself, so the subject is scored next.
                        i = subjectNode.Index + 1;
                    }
                    continue;
                }

                if (!node.IsWord) continue;

                string text = node.NormalizedText ?? "";
                var before = graph.GetNode(node.Index - 1);
                var after = graph.GetNode(node.Index + 1);
                // A word counts as beside a comma when either neighbouring node is a comma token.
                bool besideComma = (before != null && !before.IsWord && before.Token != null && before.Token.IsComma)
                    || (after != null && !after.IsWord && after.Token != null && after.Token.IsComma);
                // "tačiau" and "bet" always mark a contrast. A coordinator or "ir" marks one only
                // next to a comma.
                if (text == "tačiau" || text == "bet" || ((IsCoordinatingNode(node) || text == "ir") && besideComma))
                    crossedContrast = true;

                // Every noun-like node except a "pats" intensifier is scored with a positive
                // distance. Because only a strictly higher score replaces best, ties keep the
                // candidate found first, which is the nearer one on the left.
                if (node.Analyses.Any(a => IsNounLike(a) && !IsPatsIntensifierPronoun(a)))
                {
                    var candidate = ScoreModifierCandidate(modifierNode, node, modifierAnalyses, numericSource, -1, modifierNode.Index - i, graph);
                    if (candidate != null && (best == null || candidate.Score > best.Score))
                        best = candidate;
                }
            }

            for (int i = modifierNode.Index + 1; i <= rightLimit; i++)
            {
                var node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(graph, node)) break;

                if (!node.IsWord && IsBilateralNameConnectorDashText(node.NormalizedText ?? node.Text)) continue;

                if (!CanPassThroughForNominalSearch(graph, node))
                {
                    // Blocking nodes are skipped in a fixed order: a "kaip" apposition, then a
                    // prepositional phrase, then a parenthetical. If none of these moves the index
                    // forward, the rightward search stops.
                    int afterKaip = TrySkipKaipAppositionToRightForModifierSearch(graph, clause, modifierNode, node);
                    if (afterKaip > i)
                    {
                        i = afterKaip - 1;
                        continue;
                    }

                    int afterPrepositionalPhrase = TrySkipPrepositionalPhraseToRightForModifierSearch(graph, clause, modifierNode, node);
                    if (afterPrepositionalPhrase > i)
                    {
                        i = afterPrepositionalPhrase - 1;
                        continue;
                    }

                    int afterParenthetical = TrySkipParentheticalToRight(graph, clause, node);
                    if (afterParenthetical <= i) break;
                    i = afterParenthetical - 1;
                    continue;
                }

                // Only noun-like words are scored on the right, and other nodes are passed over.
                if (!node.IsWord || !node.Analyses.Any(a => IsNounLike(a) && !IsPatsIntensifierPronoun(a))) continue;

                var previous = graph.GetNode(i - 1);
                bool afterCoordinator = previous != null
                    && (IsCoordinatingNode(previous)
                        || string.Equals(previous.NormalizedText, "bet", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(previous.NormalizedText, "o", StringComparison.OrdinalIgnoreCase));
                // A word after a coordinator, "bet" or "o" whose only noun-like readings are
                // determiner-like or "tas" forms is skipped, since it may open a new conjunct.
                bool bareDeterminerAfterCoordinator = afterCoordinator
                    && node.Analyses.Any(IsDeterminerLikeByLexemeId)
                    && !node.Analyses.Any(a => IsNounLike(a) && !IsPatsIntensifierPronoun(a) && !IsDeterminerLikeByLexemeId(a) && !IsTasPronounForm(a));
                if (bareDeterminerAfterCoordinator) continue;

                // Right-hand candidates must strictly beat the best left-hand score, so an equal
                // score keeps the left head.
                var candidate = ScoreModifierCandidate(modifierNode, node, modifierAnalyses, numericSource, 1, i - modifierNode.Index, graph);
                if (candidate != null && (best == null || candidate.Score > best.Score))
                    best = candidate;
            }

            if (best != null) return best;

            // Only when neither direction yields a head does the search fall back to a
            // subject-like head for a postposed participle.
            return FindSubjectLikeHeadForPostposedParticiple(graph, clause, modifierNode, modifierAnalyses, numericSource);
        }

        private int TrySkipKaipAppositionToRightForModifierSearch(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, SyntaxNode kaipNode)
        {
            // Returns the index just after an apposition that starts with "kaip" or "pasak", or -1
            // when none can be skipped.
            if (graph == null || clause == null || modifierNode == null || kaipNode == null) return -1;
            if (!kaipNode.IsWord) return -1;

            string kaipText = kaipNode.NormalizedText ?? "";
            if (!string.Equals(kaipText, "kaip", StringComparison.OrdinalIgnoreCase) && !string.Equals(kaipText, "pasak", StringComparison.OrdinalIgnoreCase))
                return -1;
            // The apposition must lie to the right of the modifier.
            if (kaipNode.Index <= modifierNode.Index) return -1;

            int lastPhraseIndex = -1;
            // The apposition may span at most ten nodes past its opening word, within the clause.
            for (int i = kaipNode.Index + 1; i <= clause.End && i < graph.Nodes.Count && i <= kaipNode.Index + 10; i++)
            {
                var node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;

                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma)
                        return lastPhraseIndex <= kaipNode.Index ? -1 : i + 1;
                    continue;
                }

                string text = node.NormalizedText ?? "";
                // Nominal phrase particles are passed over but do not count as phrase words.
                if (IsNominalPhraseParticle(text)) continue;

                if (_prepositionQuestions.ContainsKey(text))
                {
                    // A nested prepositional phrase is skipped whole. If it cannot be skipped, the
                    // apposition ends there.
                    int afterPrepositionalPhrase = TrySkipPrepositionalPhraseToRightForModifierSearch(graph, clause, modifierNode, node);
                    if (afterPrepositionalPhrase <= i) break;
                    i = afterPrepositionalPhrase - 1;
                    continue;
                }

                // The apposition ends at a word that is only verbal, or at a word with no nominal,
                // adjectival, numeral or verbal-adjective reading that is not a soft modifier
                // adverb.
                if ((node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsNounLike) && !node.Analyses.Any(IsVerbalAdjectiveLike))
                    || (!node.Analyses.Any(IsNounLike) && !node.Analyses.Any(IsAdjective) && !node.Analyses.Any(IsNumeralLike) && !node.Analyses.Any(IsVerbalAdjectiveLike) && !IsSoftModifierAdverbNode(node)))
                    break;

                lastPhraseIndex = i;
            }

            // Without a closing comma, the resume point is just after the last phrase word. With
            // no phrase words, the result is -1.
            if (lastPhraseIndex <= kaipNode.Index) return -1;
            return lastPhraseIndex + 1;
        }

        private int TrySkipParentheticalToRight(SyntaxGraph graph, ClauseInfo clause, SyntaxNode openParenNode)
        {
            if (graph == null || clause == null || openParenNode == null) return -1;
            // Only a non-word "(" node can start a skip.
            if (openParenNode.IsWord || (openParenNode.NormalizedText ?? openParenNode.Text) != "(") return -1;

            for (int i = openParenNode.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                var node = graph.GetNode(i);
                if (node == null) return -1;

                // The first ")" found ends the skip, and its index + 1 is returned.
                if (!node.IsWord && (node.NormalizedText ?? node.Text) == ")")
                    return i + 1;

                // A word with only finite-verb readings means this is not a simple parenthetical,
                // so -1 is returned. Reaching the clause end without a ")" also gives -1.
                if (node.IsWord && node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsNounLike) && !node.Analyses.Any(IsVerbalAdjectiveLike))
                    return -1;
            }
            return -1;
        }

        private int TrySkipParentheticalToLeft(SyntaxGraph graph, ClauseInfo clause, SyntaxNode closeParenNode)
        {
            if (graph == null || clause == null || closeParenNode == null) return -1;
            // Mirrors TrySkipParentheticalToRight but returns the index of "(" itself. The
            // caller's loop decrement then moves past it.
            if (closeParenNode.IsWord || (closeParenNode.NormalizedText ?? closeParenNode.Text) != ")") return -1;

            for (int i = closeParenNode.Index - 1; i >= clause.Start && i >= 0; i--)
            {
                var node = graph.GetNode(i);
                if (node == null) return -1;

                if (!node.IsWord && (node.NormalizedText ?? node.Text) == "(")
                    return i;

                if (node.IsWord && node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsNounLike) && !node.Analyses.Any(IsVerbalAdjectiveLike))
                    return -1;
            }
            return -1;
        }
    }
}
