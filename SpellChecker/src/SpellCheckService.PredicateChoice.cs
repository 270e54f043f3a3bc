/*
 * Decides which finite-verb readings in a clause act as predicates and links each preposition to
 * one object inside a SyntaxGraph. Candidates are split into groups at predicate separators or
 * after a nearby relative pronoun. Each candidate is scored per finite reading, using the best
 * subject-like neighbour within six tokens to the left or eight to the right, clamped to the
 * clause. Pruning runs on clause.FiniteVerbs, so that list must already be filled. It removes
 * finite readings from unchosen nodes that have a strong non-predicate reading, rewriting both the
 * node and its token. Preposition edges come from a forward scan that stops at boundaries and some
 * conjunctions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        // Ar konkrete fragmento vieta gali tapti subjektu.
        private bool HasPotentialSubjectCandidateNear(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            // Any null input means no candidate.
            if (graph == null || clause == null || verb == null) return false;

            // The window is clamped to the clause. For example, a verb at 10 in clause 3..30 gives
            // 4..18; if the clause started at 7, left would be 7.
            int left = Math.Max(clause.Start, verb.Index - 6);
            int right = Math.Min(clause.End, verb.Index + 8);

            // The extra bound keeps i inside the graph's node list even when clause.End goes past
            // it.
            for (int i = left; i <= right && i < graph.Nodes.Count; i++)
            {
                if (i == verb.Index) continue;
                SyntaxNode node = graph.GetNode(i);
                // Hard boundaries and non-words are skipped rather than ending the scan, so words
                // on either side of a boundary inside the window still count.
                if (node == null || IsHardBoundaryNode(node) || !node.IsWord) continue;
                // Prepositions and words already read as preposition objects cannot serve as the
                // subject.
                if (_prepositionQuestions.ContainsKey(node.NormalizedText ?? "")) continue;
                if (IsPrepositionObjectNode(graph, node)) continue;
                if (node.Analyses == null) continue;

                // Returns true on the first pair where any potential-subject reading agrees with
                // any finite reading of the verb. verb.Analyses is used without a null check.
                foreach (WordMetadata subject in node.Analyses.Where(IsPotentialSubject))
                {
                    foreach (WordMetadata finiteVerb in verb.Analyses.Where(IsFiniteVerb))
                    {
                        if (VerbMatchesSubject(finiteVerb, subject))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Cuts the ordered candidate list into consecutive runs, keeping order; every candidate
        /// lands in exactly one run, and an empty input gives an empty list.
        /// </summary>
        private List<List<SyntaxNode>> SplitFinitePredicateCandidatesIntoGroups(
            SyntaxGraph graph,
            List<SyntaxNode> candidates)
        {
            List<List<SyntaxNode>> groups = new List<List<SyntaxNode>>();
            List<SyntaxNode> current = new List<SyntaxNode>();
            SyntaxNode previous = null;

            foreach (SyntaxNode candidate in candidates)
            {
                if (previous != null)
                {
                    // The relative-pronoun test looks before the previous candidate, not the
                    // current one. For candidates A, B with a relative pronoun just before A, the
                    // result is [A], [B].
                    bool separateClauseCandidates = HasPredicateSeparatorBetween(graph, previous.Index, candidate.Index) ||
                                                    IsPrecededByUnclosedRelativePronoun(previous, graph);
                    if (separateClauseCandidates)
                    {
                        if (current.Count > 0) groups.Add(current);
                        current = new List<SyntaxNode>();
                    }
                }

                current.Add(candidate);
                previous = candidate;
            }

            // Flushes the last run, which is non-empty whenever the input was.
            if (current.Count > 0) groups.Add(current);
            return groups;
        }

        /// <summary>
        /// Looks back at most four tokens. It stops at a hard boundary, a comma or any word with a
        /// finite reading, so the pronoun must be closer than any intervening verb or comma. A
        /// candidate at 9 checks 8 down to 5.
        /// </summary>
        private bool IsPrecededByUnclosedRelativePronoun(SyntaxNode candidate, SyntaxGraph graph)
        {
            if (candidate == null || graph == null) return false;

            int left = Math.Max(0, candidate.Index - 4);
            for (int i = candidate.Index - 1; i >= left; i--)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma) break;
                    continue;
                }

                // The finite test comes first, so a word with both a finite and a relative-pronoun
                // reading ends the scan with false.
                if (node.Analyses.Any(IsFiniteVerb)) break;
                if (node.Analyses.Any(IsRelativePronoun)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the best score over the candidate's finite readings: int.MinValue for null input
        /// or no finite reading, and a fixed -200 for an embedded nominal or temporal phrase, with
        /// no further scoring.
        /// </summary>
        private int ScoreFinitePredicateCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode candidate)
        {
            if (graph == null || clause == null || candidate == null) return int.MinValue;
            if (!candidate.Analyses.Any(IsFiniteVerb)) return int.MinValue;
            if (LooksLikeEmbeddedNominalOrTemporalPhrase(graph, clause, candidate)) return -200;

            int best = int.MinValue;

            foreach (WordMetadata verb in candidate.Analyses.Where(IsFiniteVerb))
            {
                // Worked example: base 20, no strong non-predicate reading +35, agreeing subject
                // +95, distance 2 costs 6, pronoun subject +25, total 169.
                int score = 20;

                if (!HasStrongNonPredicateReading(candidate)) score += 35;
                else score -= 25;

                // A temporal token also counts as a strong non-predicate reading, so it loses 25
                // and 80 together.
                if (IsTemporalAdverbialToken(candidate)) score -= 80;

                // The subject is searched per verb reading, because agreement is checked against
                // that reading.
                SyntaxNode subject = FindBestSubjectLikeNeighborForVerbAnalysis(
                    graph, clause, candidate,
                    verb);

                if (subject != null)
                {
                    // Whether genitive subject readings may be picked depends on this verb
                    // reading; the same test is repeated below for the +65 case.
                    var subjectAnalysis = PickBestSubjectAnalysisForVerb(
                        subject.Analyses, verb, AllowsGenitiveSubjectVerbNode(candidate, verb));
                    if (subjectAnalysis != null)
                    {
                        if (VerbMatchesSubject(verb, subjectAnalysis)) score += 95;
                        else if (AllowsGenitiveSubjectVerbNode(candidate, verb) &&
                                 IsGenitiveSubjectCandidate(subjectAnalysis)) score += 65;
                        else score -= 60;

                        // The distance penalty is capped at 8 tokens, so it never exceeds 24.
                        int distance = Math.Abs(candidate.Index - subject.Index);
                        score -= Math.Min(distance, 8) * 3;
                        if (IsPronounSubjectNode(subject)) score += 25;
                    }
                }
                else
                {
                    // With no subject in the window, an allowed implicit subject earns +35;
                    // otherwise the reading loses 25.
                    if (AllowsImplicitSubject(verb, candidate, graph))
                    {
                        score += 35;
                    }
                    else
                    {
                        score -= 25;
                    }
                }

                // Applied after subject scoring, so even a well-matched reading on a
                // preposition-object node drops by 100.
                if (IsPrepositionObjectNode(graph, candidate)) score -= 100;

                if (score > best) best = score;
            }

            return best;
        }

        /// <summary>
        /// True if any reading is noun-like, adjective, numeral-like, adverb-like or infinitive, or
        /// the token is temporal; null analyses give false.
        /// </summary>
        private bool HasStrongNonPredicateReading(SyntaxNode node)
        {
            if (node == null || node.Analyses == null) return false;

            return node.Analyses.Any(IsNounLike)
                || node.Analyses.Any(IsAdjective)
                || node.Analyses.Any(IsNumeralLike)
                || node.Analyses.Any(IsAdverbLike)
                || node.Analyses.Any(IsInfinitive)
                || IsTemporalAdverbialToken(node);
        }

        /// <summary>
        /// Picks the highest ScoreSubjectForPredicateChoice result, scanning leftwards from the
        /// verb first and then rightwards, each side nearest first. Because the comparison is
        /// strict, ties keep the node found earlier, which favours the left side and closer nodes.
        /// </summary>
        private SyntaxNode FindBestSubjectLikeNeighborForVerbAnalysis(
            SyntaxGraph graph,
            ClauseInfo clause,
            SyntaxNode verbNode,
            WordMetadata verbAnalysis)
        {
            if (graph == null || clause == null || verbNode == null || verbAnalysis == null) return null;

            SyntaxNode best = null;
            int bestScore = int.MinValue;
            bool allowGenitiveSubject = AllowsGenitiveSubjectVerbNode(verbNode, verbAnalysis);

            int left = Math.Max(clause.Start, verbNode.Index - 6);
            int right = Math.Min(clause.End, verbNode.Index + 8);

            // The left scan ends at a hard boundary or any preposition text, so nothing beyond a
            // preposition is considered.
            for (int i = verbNode.Index - 1; i >= left; i--)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord) continue;
                if (_prepositionQuestions.ContainsKey(node.NormalizedText)) break;

                // A word with no potential-subject reading, and no allowed genitive one, is
                // skipped without ending the scan.
                if (!node.Analyses.Any(IsPotentialSubject) &&
                    !(allowGenitiveSubject && node.Analyses.Any(IsGenitiveSubjectCandidate)))
                {
                    if (IsSoftModifierAdverbNode(node)) continue;
                    continue;
                }

                var subjectAnalysis = PickBestSubjectAnalysisForVerb(
                    node.Analyses, verbAnalysis, allowGenitiveSubject);
                if (subjectAnalysis == null) continue;

                // Direction -1 marks the left side; distance is the positive token gap.
                int score = ScoreSubjectForPredicateChoice(verbAnalysis, subjectAnalysis, -1, verbNode.Index - i, node);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = node;
                }
            }

            // The right scan also stops at another finite verb, unless that word may be read as a
            // nominal before a subject.
            for (int i = verbNode.Index + 1; i <= right; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord) continue;
                if (_prepositionQuestions.ContainsKey(node.NormalizedText)) break;
                if (node.Analyses.Any(IsFiniteVerb) &&
                    !CanTreatFiniteHomonymAsNominalBeforeSubject(graph, clause, node)) break;

                if (!node.Analyses.Any(IsPotentialSubject) &&
                    !(allowGenitiveSubject && node.Analyses.Any(IsGenitiveSubjectCandidate)))
                {
                    if (node.Analyses.Any(IsNounLike) ||
                        node.Analyses.Any(IsAdjective) ||
                        node.Analyses.Any(IsNumeralLike) ||
                        IsSoftModifierAdverbNode(node)) continue;
                    continue;
                }

                var subjectAnalysis = PickBestSubjectAnalysisForVerb(
                    node.Analyses, verbAnalysis, allowGenitiveSubject);
                if (subjectAnalysis == null) continue;

                int score = ScoreSubjectForPredicateChoice(verbAnalysis, subjectAnalysis, 1, i - verbNode.Index, node);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = node;
                }
            }

            return best;
        }

        /// <summary>
        /// Agreement gives +80, otherwise a genitive candidate +30, otherwise -50. Linksnis 1 or
        /// question "kas" adds 25, the left side +12 and the right -4, with -3 per token capped at
        /// 8 and +20 for a pronoun. An agreeing Linksnis 1 pronoun one token left scores 134; the
        /// same on the right scores 118.
        /// </summary>
        private int ScoreSubjectForPredicateChoice(WordMetadata verb, WordMetadata subject, int direction, int distance, SyntaxNode subjectNode)
        {
            if (verb == null || subject == null) return int.MinValue;

            int score = 0;
            if (VerbMatchesSubject(verb, subject)) score += 80;
            else if (IsGenitiveSubjectCandidate(subject)) score += 30;
            else score -= 50;

            if (subject.Linksnis == 1 || HasQuestion(subject, "kas")) score += 25;
            if (direction < 0) score += 12;
            else score -= 4;

            score -= Math.Min(distance, 8) * 3;

            if (IsPronounSubjectNode(subjectNode)) score += 20;

            return score;
        }

        /// <summary>
        /// Exact match against nine fixed normalized texts; null text becomes empty and fails.
        /// </summary>
        private static bool IsPronounSubjectNode(SyntaxNode node)
        {
            if (node == null || !node.IsWord) return false;
            string text = node.NormalizedText ?? "";
            return text == "aš" || text == "tu" || text == "jis" || text == "ji" ||
                   text == "jie" || text == "jos" || text == "mes" || text == "jūs" || text == "tai";
        }

        /// <summary>
        /// Edits analyses in place. Nodes already chosen in clause.FiniteVerbs keep their finite
        /// readings.
        /// </summary>
        private void PruneFiniteHomonymAnalysesAfterPredicateChoice(SyntaxGraph graph, ClauseInfo clause)
        {
            if (graph == null || clause == null || clause.FiniteVerbs == null || clause.FiniteVerbs.Count == 0) return;

            HashSet<int> chosenIndexes = new HashSet<int>(clause.FiniteVerbs.Select(v => v.Index));
            foreach (SyntaxNode node in clause.Nodes)
            {
                // Nodes with one reading or fewer are left alone, so no node loses its only
                // reading.
                if (node == null || node.Analyses == null || node.Analyses.Count <= 1) continue;
                if (!node.Analyses.Any(IsFiniteVerb)) continue;
                if (chosenIndexes.Contains(node.Index)) continue;
                if (!HasStrongNonPredicateReading(node)) continue;

                var kept = node.Analyses.Where(a => !IsFiniteVerb(a)).ToList();
                // This guard keeps a node from being left with an empty analysis list.
                if (kept.Count > 0)
                {
                    node.Analyses = kept;
                    // The token is updated too, so code reading token analyses sees the same
                    // pruned list.
                    if (node.Token != null) node.Token.Analyses = kept;
                }
            }
        }

        /// <summary>
        /// Accepts a candidate with a finite reading that is not an embedded phrase, if no earlier
        /// finite predicate-like node exists in the clause or a predicate separator lies between
        /// the two.
        /// </summary>
        private bool IsAcceptedFinitePredicate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode candidate)
        {
            if (graph == null || clause == null || candidate == null) return false;
            if (!candidate.Analyses.Any(IsFiniteVerb)) return false;
            if (LooksLikeEmbeddedNominalOrTemporalPhrase(graph, clause, candidate)) return false;

            SyntaxNode previous = FindPreviousFinitePredicateLike(graph, clause, candidate.Index);
            if (previous == null) return true;

            if (HasPredicateSeparatorBetween(graph, previous.Index, candidate.Index)) return true;

            return false;
        }

        /// <summary>
        /// Returns true in three cases. The first is the text "metu" right after a word with a
        /// genitive noun reading. The second is any noun-like, adverb-like or temporal candidate in
        /// that same position. The third is a candidate that reads as a preposition object.
        /// </summary>
        private bool LooksLikeEmbeddedNominalOrTemporalPhrase(SyntaxGraph graph, ClauseInfo clause, SyntaxNode candidate)
        {
            if (graph == null || clause == null || candidate == null) return false;

            string text = candidate.NormalizedText ?? "";
            if (text == "metu")
            {
                SyntaxNode previous = graph.GetNode(candidate.Index - 1);
                if (previous != null && previous.IsWord &&
                    previous.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                {
                    return true;
                }
            }

            if (candidate.Analyses.Any(IsNounLike) || candidate.Analyses.Any(IsAdverbLike) || IsTemporalAdverbialToken(candidate))
            {
                SyntaxNode previous = graph.GetNode(candidate.Index - 1);
                if (previous != null && previous.IsWord &&
                    previous.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                {
                    return true;
                }
            }

            if (IsPrepositionObjectNode(graph, candidate)) return true;

            return false;
        }

        /// <summary>
        /// True only if a finite verb without an adverb reading is found scanning left from the
        /// comma toward start and another scanning right toward end. Each scan halts at a sentence
        /// boundary, another comma or a hard boundary.
        /// </summary>
        private bool HasFiniteVerbOnBothSides(SyntaxGraph graph, int start, int commaIndex, int end)
        {
            if (graph == null) return false;

            bool finiteBefore = false;
            bool finiteAfter = false;

            for (int i = commaIndex - 1; i >= start && i < graph.Nodes.Count; i--)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || (node.Token != null && node.Token.IsSentenceBoundary) ||
                    (node.Token != null && node.Token.IsComma) || IsHardBoundaryNode(node)) break;
                if (node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsAdverbLike))
                {
                    // The words between the verb and the comma are tested for an IsPadalyvisLike
                    // reading. The flag keeps the result for the last word tested; when it is set,
                    // the scan moves on to earlier words.
                    bool hasPostposedGenitiveBefore = false;
                    for (int j = i + 1; j < commaIndex && j < graph.Nodes.Count; j++)
                    {
                        SyntaxNode between = graph.GetNode(j);
                        if (between == null || IsHardBoundaryNode(between)) break;
                        if (!between.IsWord) continue;
                        hasPostposedGenitiveBefore = between.Analyses.Any(IsPadalyvisLike);
                    }

                    if (!hasPostposedGenitiveBefore)
                    {
                        // A verb right after an earlier comma is not counted, and the next step
                        // reaches that comma and stops, so the left side fails.
                        SyntaxNode beforePrev = graph.GetNode(i - 1);
                        if (beforePrev == null || beforePrev.Token == null || !beforePrev.Token.IsComma)
                        {
                            finiteBefore = true;
                            break;
                        }
                    }
                }
            }

            // The right-hand scan is only needed once the left side succeeded.
            if (!finiteBefore) return false;

            for (int i = commaIndex + 1; i <= end && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || (node.Token != null && node.Token.IsSentenceBoundary) ||
                    (node.Token != null && node.Token.IsComma) || IsHardBoundaryNode(node)) break;
                if (node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsAdverbLike))
                {
                    finiteAfter = true;
                    break;
                }
            }

            return finiteAfter;
        }

        /// <summary>
        /// Each node whose normalized text is a preposition key gets at most one object edge.
        /// </summary>
        private void BuildPrepositionEdges(SyntaxGraph graph, ClauseInfo clause)
        {
            foreach (SyntaxNode node in clause.Nodes)
            {
                string normalized = node.NormalizedText;
                string[] questions;
                if (!_prepositionQuestions.TryGetValue(normalized, out questions)) continue;

                EdgeCandidate objectEdge = FindBestPrepositionObjectCandidate(graph, clause, node, questions);
                if (objectEdge != null)
                {
                    graph.AddEdge(objectEdge.Type, objectEdge.Source, objectEdge.Target, objectEdge.SourceAnalysis, objectEdge.TargetAnalysis, objectEdge.Score, objectEdge.Reason);
                }
            }
        }

        /// <summary>
        /// Walks right from the preposition to the clause end, collecting scored candidates. It
        /// returns the highest positive score, with ties going to the target nearest the
        /// preposition, or null.
        /// </summary>
        private EdgeCandidate FindBestPrepositionObjectCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode prep, string[] questions)
        {
            if (graph == null || clause == null || prep == null || questions == null || questions.Length == 0) return null;

            List<EdgeCandidate> candidates = new List<EdgeCandidate>();
            bool temporalComplementAllowed = PrepositionAcceptsTemporalComplement(questions);
            bool hasEmbeddedPrepositionalComplement = false;

            for (int i = prep.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma) continue;
                    continue;
                }

                string norm = node.NormalizedText ?? "";
                // "bet" is stepped over only when the next word has an analysis with Id 48151 or a
                // kas-pronoun form; otherwise it ends the complement.
                if (norm == "bet")
                {
                    SyntaxNode nextNode = graph.GetNode(i + 1);
                    if (nextNode != null && nextNode.IsWord &&
                        (nextNode.Analyses.Any(a => a.Id == 48151) || nextNode.Analyses.Any(IsKasPronounForm)))
                    {
                        continue;
                    }
                    else break;
                }
                else if (norm == "o" || norm == "tačiau" || norm == ":" || norm == ";")
                {
                    // These texts always end the complement.
                    break;
                }
                else if (_prepositionQuestions.ContainsKey(norm))
                {
                    // A second preposition ends the scan unless it is the first embedded phrase
                    // that can be skipped. Setting i to skipEnd - 1 makes the loop resume at
                    // skipEnd; for example, skipEnd 12 gives i = 11, then 12.
                    int skipEnd;
                    if (hasEmbeddedPrepositionalComplement ||
                        !TrySkipEmbeddedPrepositionalPhraseInsideNominalComplement(graph, clause, i, clause.End, out skipEnd))
                        break;
                    hasEmbeddedPrepositionalComplement = true;
                    i = skipEnd - 1;
                    continue;
                }

                // A finite reading either passes as a nominal homonym or ends the scan. When
                // temporal complements are allowed, it may add one scored edge first.
                if (node.Analyses.Any(IsFiniteVerb))
                {
                    if (CanTreatFiniteHomonymAsNominalInsidePrepositionComplement(graph, clause, prep, node, questions))
                    {
                        continue;
                    }

                    if (!temporalComplementAllowed) break;

                    EdgeCandidate edge = ScorePrepositionObjectCandidate(graph, clause, prep, node, questions);
                    if (edge == null) break;

                    candidates.Add(edge);
                    break;
                }

                // The node is scored only if at least one of these five readings holds.
                bool isNominal = node.Analyses.Any(IsNounLike);
                bool isSubstantivizedPronoun = node.Analyses.Any(a => CanAnswerAnyQuestion(a, questions) &&
                                                                      IsSubstantivizedDeterminerUse(a, node, graph));
                bool isQuestionAdj = node.Analyses.Any(a => IsAdjective(a) && CanAnswerAnyQuestion(a, questions) && HasMatchingAntecedentNounInClause(a, node, graph));
                bool isTemporal = temporalComplementAllowed && IsTemporalAdverbialToken(node);
                bool isKasPronoun = node.Analyses.Any(a => IsKasPronounForm(a) && CanAnswerAnyQuestion(a, questions));

                if (!(isNominal || isSubstantivizedPronoun || isQuestionAdj || isTemporal || isKasPronoun))
                {
                    // For a numeral, a following genitive noun becomes the target at fixed score
                    // 90. The loop still reaches that noun next and may add a second, scored
                    // candidate for it. Otherwise a numeral reading with Linksnis 2 is itself the
                    // target.
                    if (node.Analyses.Any(IsNumeralLike) || IsNumericNode(node))
                    {
                        SyntaxNode nextNode = graph.GetNode(i + 1);
                        WordMetadata nextGenitiveNoun = nextNode != null && nextNode.IsWord ? nextNode.Analyses.FirstOrDefault(a => IsNounLike(a) && IsGenitiveNominal(a)) : null;
                        if (nextGenitiveNoun != null)
                        {
                            candidates.Add(new EdgeCandidate()
                            {
                                Type = SyntaxEdgeType.PrepositionObject,
                                Source = prep,
                                Target = nextNode,
                                SourceAnalysis = prep.Analyses.FirstOrDefault(),
                                TargetAnalysis = nextGenitiveNoun,
                                Score = 90,
                                Reason = "approximate quantity preposition complement"
                            });
                            continue;
                        }

                        WordMetadata quantityGenitive = node.Analyses.FirstOrDefault(a => IsNumeralLike(a) && a.Linksnis == 2);
                        if (quantityGenitive != null)
                        {
                            candidates.Add(new EdgeCandidate()
                            {
                                Type = SyntaxEdgeType.PrepositionObject,
                                Source = prep,
                                Target = node,
                                SourceAnalysis = prep.Analyses.FirstOrDefault(),
                                TargetAnalysis = quantityGenitive,
                                Score = 90,
                                Reason = "approximate quantity preposition complement"
                            });
                            continue;
                        }
                    }

                    // Other words are passed over without ending the complement.
                    continue;
                }

                EdgeCandidate candidateEdge = ScorePrepositionObjectCandidate(graph, clause, prep, node, questions);
                if (candidateEdge != null) candidates.Add(candidateEdge);
            }

            // Candidates with a score of zero or less are dropped before ordering.
            return candidates.Where(c => c.Score > 0)
                             .OrderByDescending(c => c.Score)
                             .ThenBy(c => Math.Abs(c.Target.Index - prep.Index))
                             .FirstOrDefault();
        }

        /// <summary>
        /// A finite-reading word is accepted as nominal if its text is in
        /// _nonPredicatePossessivePronounTexts. Otherwise it needs a noun or adjective reading plus
        /// a genitive one, and a noun answering one of the questions within five tokens to its
        /// right. That look-ahead stops at a comma, a preposition, a non-noun finite word or a hard
        /// boundary.
        /// </summary>
        private bool CanTreatFiniteHomonymAsNominalInsidePrepositionComplement(
            SyntaxGraph graph,
            ClauseInfo clause,
            SyntaxNode prep,
            SyntaxNode node,
            string[] questions)
        {
            if (graph == null || clause == null || prep == null || node == null || questions == null)
                return false;
            if (!node.Analyses.Any(IsFiniteVerb)) return false;

            if (_nonPredicatePossessivePronounTexts.Contains(node.NormalizedText ?? ""))
                return true;

            if (!node.Analyses.Any(IsNounLike) && !node.Analyses.Any(IsAdjective)) return false;
            if (!node.Analyses.Any(a => IsGenitiveNominal(a) ||
                                        (IsAdjective(a) && a.Linksnis == 2)))
                return false;

            // For a node at 10 with clause end 20, the look-ahead covers 11..15.
            int end = Math.Min(clause.End, node.Index + 5);
            for (int i = node.Index + 1; i <= end && i < graph.Nodes.Count; i++)
            {
                SyntaxNode other = graph.GetNode(i);
                if (other == null || IsHardBoundaryNode(other)) break;
                if (!other.IsWord)
                {
                    if (other.Token != null && other.Token.IsComma) break;
                    continue;
                }
                if (_prepositionQuestions.ContainsKey(other.NormalizedText) ||
                    (other.Analyses.Any(IsFiniteVerb) && !other.Analyses.Any(IsNounLike))) break;
                if (other.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                    return true;
                if (!other.Analyses.Any(IsNounLike) && !other.Analyses.Any(IsAdjective) &&
                    !other.Analyses.Any(IsNumeralLike) && !IsSoftModifierAdverbNode(other) &&
                    !IsNominalCodeLikeNode(other)) continue;
            }
            return false;
        }
    }
}
