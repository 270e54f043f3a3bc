/*
 * Finds the subject node for a finite verb node inside one clause of a SyntaxGraph, and holds the
 * predicates that this search and related checks use. FindSubjectForVerb tries three searches in
 * order: a scored search over up to 14 positions left and 18 right of the verb, then an inherited
 * subject for coordinated predicates, then the nearest agreeing potential subject in a window of 6
 * left and 8 right. Both its local searches drop preposition words (keys of
 * _prepositionQuestions), objects of prepositions, relative pronouns that sit near another finite
 * verb, and nodes whose only subject readings are plain adjectives. Genitive forms can also be
 * scored, but only when a quantifier or numeral precedes them or when they stand free and the verb
 * allows a genitive subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Returns true only when all of these hold: the verb has an IsButiVerb analysis, the
        /// connector word is "o" or "bet", an adjective lies between the verb and the connector,
        /// and the first deciding word after the connector is an adjective. Example: verb at 3,
        /// adjective at 4, "bet" at 5, adjective at 6 gives true; a noun-like word or a finite verb
        /// at 6 gives false.
        /// </summary>
        private bool CanPassThroughCopulaPredicativeContrast(
            SyntaxGraph graph,
            ClauseInfo clause,
            SyntaxNode verb,
            int connectorIndex)
        {
            if (graph == null || clause == null || verb == null)
            {
                return false;
            }

            if (!verb.Analyses.Any(IsButiVerb))
            {
                return false;
            }

            SyntaxNode connector = graph.GetNode(connectorIndex);
            if (connector == null || !connector.IsWord)
            {
                return false;
            }

            string norm = connector.NormalizedText ?? "";
            if (norm != "o" && norm != "bet")
            {
                return false;
            }

            // Only the left scan sets this; the right scan runs only when it is true.
            bool leftAdjective = false;

            // Walks left from just before the connector down to the word after the verb, never
            // past clause.Start, so the verb itself is never examined.
            for (int i = connectorIndex - 1; i > verb.Index && i >= clause.Start; i--)
            {
                SyntaxNode n = graph.GetNode(i);
                if (n == null) break;
                if (!n.IsWord)
                {
                    continue;
                }

                string wn = n.NormalizedText ?? "";
                // "ne", "ir", soft modifier adverbs and non-word nodes are passed over in both
                // directions, so they neither help nor block the match.
                if (wn == "ne" || wn == "ir") continue;
                if (IsSoftModifierAdverbNode(n)) continue;

                // A finite verb ends the left scan, so adjectives on its far side are not counted.
                if (n.Analyses.Any(IsFiniteVerb))
                {
                    break;
                }

                if (n.Analyses.Any(IsAdjective))
                {
                    leftAdjective = true;
                    continue;
                }

                // A preposition key ends the scan; any other word is passed over and the walk goes
                // on.
                if (_prepositionQuestions.ContainsKey(wn))
                {
                    break;
                }
            }

            if (!leftAdjective)
            {
                return false;
            }

            // Only the first deciding word after the connector counts; every branch below either
            // skips the node or returns.
            for (int i = connectorIndex + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode n = graph.GetNode(i);
                if (n == null) break;

                if (!n.IsWord)
                {
                    // Commas are passed over; any other punctuation ends the scan, and the method
                    // returns false.
                    if (n.Token != null && n.Token.IsComma)
                    {
                        continue;
                    }
                    break;
                }

                string wn = n.NormalizedText ?? "";
                if (wn == "ne" || wn == "ir") continue;
                if (IsSoftModifierAdverbNode(n)) continue;

                if (n.Analyses.Any(IsFiniteVerb))
                {
                    return false;
                }

                // The adjective test comes before the noun-like test, so a word that has both
                // kinds of analyses makes the result true.
                if (n.Analyses.Any(IsAdjective))
                {
                    return true;
                }

                if (n.Analyses.Any(IsNounLike))
                {
                    return false;
                }

                // Any other word ends the scan with false.
                break;
            }

            return false;
        }
        /// <summary>
        /// True only when the node has at least one IsPotentialSubject analysis and each of those
        /// analyses is an adjective that is not noun-like, verbal-adjective-like, numeral-like or
        /// determiner-like by lexeme id. A node with no potential-subject readings returns false,
        /// so this check alone never rejects it.
        /// </summary>
        private static bool IsOnlyPlainAdjectivePotentialSubject(SyntaxNode node)
        {
            if (node == null || node.Analyses == null)
            {
                return false;
            }

            List<WordMetadata> potential = node.Analyses.Where(IsPotentialSubject).ToList();
            if (potential.Count == 0)
            {
                return false;
            }

            return potential.All(a =>
                IsAdjective(a) &&
                !IsNounLike(a) &&
                !IsVerbalAdjectiveLike(a) &&
                !IsNumeralLike(a) &&
                !IsDeterminerLikeByLexemeId(a));
        }
        /// <summary>
        /// The first non-null result wins. The scored candidate is preferred, and the nearest raw
        /// candidate is used only when the first two searches return null.
        /// </summary>
        private SyntaxNode FindSubjectForVerb(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            EdgeCandidate best = FindBestSubjectCandidate(graph, clause, verb);
            if (best != null)
            {
                return best.Target;
            }

            SyntaxNode inherited = FindInheritedSubjectForCoordinatedPredicate(graph, clause, verb);
            if (inherited != null)
            {
                return inherited;
            }

            return FindNearestRawSubjectCandidate(graph, clause, verb);
        }
        /// <summary>
        /// Picks the word closest to the verb that has a potential-subject reading and agrees with
        /// one of the verb's finite analyses through VerbMatchesSubject. It uses no score.
        /// </summary>
        private SyntaxNode FindNearestRawSubjectCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            if (graph == null || clause == null || verb == null)
            {
                return null;
            }
            // Example: with verb.Index 10 and a clause spanning 7..30, the window is 7..18. With
            // verb.Index 2 and clause.Start 0, it is 0..10.
            int leftLimit = Math.Max(clause.Start, verb.Index - 6);
            int rightLimit = Math.Min(clause.End, verb.Index + 8);

            SyntaxNode bestNode = null;
            int bestDistance = int.MaxValue;

            // When the verb has no finite analysis, this list is empty and the agreement filter
            // below is skipped, so any potential subject can be chosen.
            var verbAnalyses = verb.Analyses
                .Where(IsFiniteVerb)
                .ToList();

            for (int i = leftLimit; i <= rightLimit && i < graph.Nodes.Count; i++)
            {
                if (i == verb.Index)
                {
                    continue;
                }

                SyntaxNode candidate = graph.GetNode(i);
                // Hard boundaries are skipped here rather than ending the scan, so the window may
                // reach past them.
                if (candidate == null || IsHardBoundaryNode(candidate))
                {
                    continue;
                }

                if (!candidate.IsWord)
                {
                    continue;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText ?? ""))
                {
                    continue;
                }
                if (IsPrepositionObjectNode(graph, candidate))
                {
                    continue;
                }

                {
                    // A relative pronoun is kept only when FindNearestFiniteVerbByDistance,
                    // searching 6 positions, finds no verb or finds this same verb.
                    if (candidate.Analyses.Any(IsRelativePronoun))
                    {
                        SyntaxNode nearestVerb = FindNearestFiniteVerbByDistance(graph, candidate.Index, 6);
                        if (nearestVerb != null && nearestVerb.Index != verb.Index)
                        {
                            continue;
                        }
                    }
                }

                if (candidate.Analyses == null || !candidate.Analyses.Any(IsPotentialSubject))
                {
                    continue;
                }

                // Nodes whose only subject readings are plain adjectives are skipped, just as in
                // the scored search.
                if (IsOnlyPlainAdjectivePotentialSubject(candidate))
                {
                    continue;
                }

                // The candidate passes when at least one pair of a finite verb analysis and a
                // candidate analysis matches.
                if (verbAnalyses.Count > 0 &&
                    !verbAnalyses.Any(va =>
                    candidate.Analyses.Any(a => VerbMatchesSubject(va, a))))
                {
                    continue;
                }

                int distance = Math.Abs(i - verb.Index);
                // The strict comparison keeps the first node found at a given distance. Scanning
                // runs left to right, so with candidates at 8 and 12 around a verb at 10, index 8
                // wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestNode = candidate;
                }
            }

            return bestNode;
        }
        /// <summary>
        /// True unless the next node is a noun-like word, or a preposition word appears in the
        /// leftward stretch of adjectives, numerals, noun-like genitive nominals, coordinators and
        /// non-comma punctuation before the node. The walk ends without rejecting at a comma, a
        /// hard boundary, a null node, clause.Start or any other word. Example: a preposition
        /// followed by an adjective and then the node gives false; a finite verb followed by the
        /// node gives true.
        /// </summary>
        private bool IsFreeGenitiveSubjectCandidate(SyntaxNode node, ClauseInfo clause, SyntaxGraph graph)
        {
            if (node == null || clause == null || graph == null)
            {
                return false;
            }

            // A noun-like word directly to the right rejects the node at once, before any leftward
            // scan.
            SyntaxNode immediateNext = graph.GetNode(node.Index + 1);
            if (immediateNext != null &&
                immediateNext.IsWord &&
                immediateNext.Analyses != null &&
                immediateNext.Analyses.Any(IsNounLike))
            {
                return false;
            }

            for (int i = node.Index - 1; i >= clause.Start; i--)
            {
                SyntaxNode left = graph.GetNode(i);
                if (left == null)
                {
                    break;
                }

                if (IsHardBoundaryNode(left))
                {
                    break;
                }

                if (!left.IsWord)
                {
                    // A comma ends the walk with a true result, while other punctuation is passed
                    // over.
                    if (left.Token != null && left.Token.IsComma)
                    {
                        break;
                    }
                    continue;
                }

                // Reaching a preposition word through the permitted words makes the node not free.
                if (_prepositionQuestions.ContainsKey(left.NormalizedText ?? ""))
                {
                    return false;
                }

                if (left.Analyses.Any(IsAdjective))
                {
                    continue;
                }
                if (left.Analyses.Any(IsNumeralLike))
                {
                    continue;
                }
                if (left.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                {
                    continue;
                }
                if (IsCoordinatingNode(left))
                {
                    continue;
                }

                // The first word that fits none of the permitted kinds ends the walk, and the node
                // counts as free.
                break;
            }

            return true;
        }
        /// <summary>
        /// Returns null when the verb has no finite analysis. Otherwise it gathers EdgeCandidate
        /// objects from a left scan and a right scan, one for each surviving candidate and finite
        /// verb analysis, scored by ScoreSubjectCandidate with a direction and a distance.
        /// </summary>
        private EdgeCandidate FindBestSubjectCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            if (graph == null || clause == null || verb == null)
            {
                return null;
            }

            List<WordMetadata> verbAnalyses = verb.Analyses.Where(IsFiniteVerb).ToList();
            if (verbAnalyses.Count == 0)
            {
                return null;
            }

            List<EdgeCandidate> all = new List<EdgeCandidate>();
            // Runs from verb.Index - 1 down to the larger of clause.Start and verb.Index - 14.
            // Example: verb at 20 and clause.Start 3 gives 19 down to 6.
            for (int i = verb.Index - 1; i >= clause.Start && i >= verb.Index - 14; i--)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null || IsHardBoundaryNode(candidate))
                {
                    break;
                }

                // A hard boundary, a null node or subordinating conjunction text ends the scan, so
                // words beyond it are never scored for this verb.
                if (candidate.IsWord && IsSubordinatingClauseConjunctionText(candidate.NormalizedText ?? ""))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    continue;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    continue;
                }
                if (IsPrepositionObjectNode(graph, candidate))
                {
                    continue;
                }

                // A verbal-adjective-like or numeral-like word with an outgoing Modifier edge is
                // skipped.
                if (candidate.Analyses.Any(IsVerbalAdjectiveLike) || candidate.Analyses.Any(IsNumeralLike))
                {
                    if (graph.Outgoing(candidate.Index).Any(e => e.Type == SyntaxEdgeType.Modifier))
                    {
                        continue;
                    }
                }
                // A non-verbal adjective right after a potential subject is skipped when any pair
                // of analyses agrees in Gim, Dgs and Linksnis. Zero on either side matches
                // anything: Gim 0 against 2 passes, while Dgs 1 against 2 fails.
                if (candidate.Analyses.Any(IsAdjective) && !candidate.Analyses.Any(IsVerbalAdjectiveLike))
                {
                    SyntaxNode precedingWord = graph.GetNode(candidate.Index - 1);
                    if (precedingWord != null && precedingWord.IsWord && precedingWord.Analyses.Any(IsPotentialSubject))
                    {
                        if (candidate.Analyses.Any(a =>
                            precedingWord.Analyses.Any(b =>
                                (a.Gim == 0 || b.Gim == 0 || a.Gim == b.Gim) &&
                                (a.Dgs == 0 || b.Dgs == 0 || a.Dgs == b.Dgs) &&
                                (a.Linksnis == 0 || b.Linksnis == 0 || a.Linksnis == b.Linksnis))))
                        {
                            continue;
                        }
                    }
                }
                {
                    // Same relative-pronoun rule as in the nearest-candidate search: a pronoun
                    // near a different finite verb is not scored here.
                    if (candidate.Analyses.Any(IsRelativePronoun))
                    {
                        SyntaxNode nearestVerb = FindNearestFiniteVerbByDistance(graph, candidate.Index, 6);
                        if (nearestVerb != null && nearestVerb.Index != verb.Index)
                        {
                            continue;
                        }
                    }
                }

                {
                    // There are three ways in: a potential-subject reading; a genitive reading
                    // preceded by a quantifier or numeral; or a genitive reading that is free when
                    // the verb allows genitive subjects through AllowsGenitiveSubjectVerbNode.
                    bool freeGenitiveCandidate =
                        IsFreeGenitiveSubjectCandidate(candidate, clause, graph) &&
                        verbAnalyses.Any(va => AllowsGenitiveSubjectVerbNode(verb, va));
                    if (candidate.Analyses.Any(IsPotentialSubject) ||
                        (candidate.Analyses.Any(IsGenitiveSubjectCandidate) &&
                         IsQuantifiedGenitiveSubjectCandidate(candidate, graph)) ||
                        (candidate.Analyses.Any(IsGenitiveSubjectCandidate) &&
                         freeGenitiveCandidate))
                    {
                        // Even an admitted candidate is dropped when its subject readings are all
                        // plain adjectives, when it looks like a genitive attribute before a head
                        // noun, or when it opens a padalyvis construction.
                        if (IsOnlyPlainAdjectivePotentialSubject(candidate))
                        {
                            continue;
                        }

                        if (LooksLikeGenitiveAttributiveBeforeHead(candidate, graph))
                        {
                            continue;
                        }

                        if (LooksLikePadalyvisAbsoluteConstruction(candidate, graph))
                        {
                            continue;
                        }

                        foreach (WordMetadata va in verbAnalyses)
                        {
                            // Direction -1 marks a left candidate. The distance verb.Index - i is
                            // always positive, for example 3 for a candidate at 17 with the verb
                            // at 20.
                            EdgeCandidate scored = ScoreSubjectCandidate(verb, candidate, va, -1, verb.Index - i, graph);
                            if (scored != null)
                            {
                                all.Add(scored);
                            }
                        }
                    }
                }
            }

            // Mirrors the left scan up to verb.Index + 18, bounded by clause.End and the node
            // count. It adds a finite-verb stop and a copula-participle exception.
            for (int i = verb.Index + 1; i <= clause.End && i < graph.Nodes.Count && i <= verb.Index + 18; i++)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null || IsHardBoundaryNode(candidate))
                {
                    break;
                }

                if (candidate.IsWord && IsSubordinatingClauseConjunctionText(candidate.NormalizedText ?? ""))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    continue;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    continue;
                }
                if (IsPrepositionObjectNode(graph, candidate))
                {
                    continue;
                }

                if (candidate.Analyses.Any(IsVerbalAdjectiveLike) || candidate.Analyses.Any(IsNumeralLike))
                {
                    if (graph.Outgoing(candidate.Index).Any(e => e.Type == SyntaxEdgeType.Modifier))
                    {
                        continue;
                    }
                }
                if (candidate.Analyses.Any(IsAdjective) && !candidate.Analyses.Any(IsVerbalAdjectiveLike))
                {
                    SyntaxNode precedingWord = graph.GetNode(candidate.Index - 1);
                    if (precedingWord != null && precedingWord.IsWord && precedingWord.Analyses.Any(IsPotentialSubject))
                    {
                        if (candidate.Analyses.Any(a =>
                            precedingWord.Analyses.Any(b =>
                                (a.Gim == 0 || b.Gim == 0 || a.Gim == b.Gim) &&
                                (a.Dgs == 0 || b.Dgs == 0 || a.Dgs == b.Dgs) &&
                                (a.Linksnis == 0 || b.Linksnis == 0 || a.Linksnis == b.Linksnis))))
                        {
                            continue;
                        }
                    }
                }
                {
                    if (candidate.Analyses.Any(IsRelativePronoun))
                    {
                        SyntaxNode nearestVerb = FindNearestFiniteVerbByDistance(graph, candidate.Index, 6);
                        if (nearestVerb != null && nearestVerb.Index != verb.Index)
                        {
                            continue;
                        }
                    }
                }

                // A finite-verb homonym ends the right scan unless
                // CanTreatFiniteHomonymAsNominalBeforeSubject accepts it. Even when accepted, the
                // node itself is not scored and the scan moves on.
                if (candidate.Analyses.Any(IsFiniteVerb))
                {
                    if (!CanTreatFiniteHomonymAsNominalBeforeSubject(graph, clause, candidate))
                    {
                        break;
                    }
                }
                else
                {
                    // A verbal-adjective-like word directly after a verb with an IsButiVerb
                    // analysis is not scored, but the scan continues to the words after it.
                    bool predicativeParticipleAfterButi =
                        (i == verb.Index + 1 &&
                         verb.Analyses.Any(IsButiVerb) &&
                         candidate.Analyses.Any(IsVerbalAdjectiveLike));
                    if (predicativeParticipleAfterButi)
                    {
                    }
                    else
                    {
                        bool freeGenitiveCandidate =
                            (IsFreeGenitiveSubjectCandidate(candidate, clause, graph) &&
                             verbAnalyses.Any(a => AllowsGenitiveSubjectVerbNode(verb, a)));
                        if (candidate.Analyses.Any(IsPotentialSubject) ||
                            (IsQuantifiedGenitiveSubjectCandidate(candidate, graph) &&
                             candidate.Analyses.Any(IsGenitiveSubjectCandidate)) ||
                            (freeGenitiveCandidate &&
                             candidate.Analyses.Any(IsGenitiveSubjectCandidate)))
                        {
                            if (IsOnlyPlainAdjectivePotentialSubject(candidate))
                            {
                                continue;
                            }

                            if (LooksLikeGenitiveAttributiveBeforeHead(candidate, graph))
                            {
                                continue;
                            }

                            if (LooksLikePadalyvisAbsoluteConstruction(candidate, graph))
                            {
                                continue;
                            }

                            foreach (WordMetadata va in verbAnalyses)
                            { 
                                // Direction 1 marks a right candidate, with a positive distance i
                                // - verb.Index.
                                EdgeCandidate scored = ScoreSubjectCandidate(verb, candidate, va, 1, i - verb.Index, graph);
                                if (scored != null)
                                {
                                    all.Add(scored);
                                }
                            }
                        }
                    }
                }
            }

            // Only positive scores count. The highest wins, and ties go to the node nearer the
            // verb. OrderByDescending and ThenBy are stable, so on a full tie the candidate added
            // first wins; left candidates are added before right ones.
            return all
                .Where(c => c.Score > 0)
                .OrderByDescending(c => c.Score)
                .ThenBy(c => Math.Abs(c.Target.Index - verb.Index))
                .FirstOrDefault();
        }
        /// <summary>
        /// True only when the node has an IsPadalyvisLike analysis and the next node is a word with
        /// a noun-like analysis whose Linksnis is 3.
        /// </summary>
        private bool LooksLikePadalyvisAbsoluteConstruction(
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (node == null || graph == null)
            {
                return false;
            }

            if (!node.Analyses.Any(IsPadalyvisLike))
            {
                return false;
            }

            SyntaxNode next = graph.GetNode(node.Index + 1);
            if (next != null &&
                next.IsWord &&
                next.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 3))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Applies only to a node that has noun-like analyses with both Linksnis 1 and Linksnis 2.
        /// It finds the word that follows, stepping over a coordinator and a noun-like Linksnis 1
        /// or 2 word after it, and jumping from a comma or a preposition to a later noun-like
        /// Linksnis 1 word. It returns true when that following word is noun-like.
        /// </summary>
        private bool LooksLikeGenitiveAttributiveBeforeHead(
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (node == null || graph == null)
            {
                return false;
            }

            bool nominative = node.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1);
            bool genitive = node.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 2);

            if (!nominative || !genitive)
            {
                return false;
            }

            int scan = node.Index + 1;
            SyntaxNode next = graph.GetNode(scan);

            // When the coordinator is followed by a word that lacks a noun-like Linksnis 1 or 2
            // analysis, next stays on the coordinator and scan points past it.
            if (next != null && next.IsWord && IsCoordinatingNode(next))
            {
                scan = scan + 1;

                SyntaxNode nominalAfterConj = graph.GetNode(scan);
                if (nominalAfterConj != null && nominalAfterConj.IsWord)
                {
                    bool nominalAfterConjLooksLikeApposition =
                        nominalAfterConj.Analyses.Any(a =>
                            IsNounLike(a) &&
                            (a.Linksnis == 1 || a.Linksnis == 2));

                    if (nominalAfterConjLooksLikeApposition)
                    {
                        scan = scan + 1;
                        next = graph.GetNode(scan);
                    }
                }
            }

            bool afterSkipComma =
                next != null &&
                !next.IsWord &&
                next.Token != null &&
                next.Token.IsComma;

            // The comma test and the preposition test look at next as it stands after any
            // coordinator step.
            bool beforePrepositionPhrase =
                next != null &&
                next.IsWord &&
                _prepositionQuestions.ContainsKey(next.NormalizedText ?? "");

            if (afterSkipComma || beforePrepositionPhrase)
            {
                // Example: with node.Index 4 in a graph of 30 nodes, the forward search reaches
                // index 14 at most. Near the end of the graph it stops at the last node.
                int limit = Math.Min(node.Index + 10, graph.Nodes.Count - 1);
                SyntaxNode foundNominative = null;

                // After a comma the search starts one node past it. After a preposition it starts
                // on the preposition, which the preposition check below passes over.
                int startScan = afterSkipComma ? scan + 1 : scan;

                for (int i = startScan; i <= limit; i++)
                {
                    SyntaxNode n = graph.GetNode(i);
                    if (n == null || IsHardBoundaryNode(n))
                    {
                        break;
                    }

                    if (!n.IsWord)
                    {
                        continue;
                    }

                    // A finite verb, a hard boundary or an unlisted word ends the search. A
                    // noun-like Linksnis 1 word is taken as soon as it is met, before the skip
                    // rules below.
                    if (n.Analyses.Any(IsFiniteVerb))
                    {
                        break;
                    }

                    if (n.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1))
                    {
                        foundNominative = n;
                        break;
                    }

                    if (_prepositionQuestions.ContainsKey(n.NormalizedText ?? ""))
                    {
                        continue;
                    }

                    if (n.Analyses.Any(IsNumeralLike))
                    {
                        continue;
                    }

                    if (n.Analyses.Any(IsAdjective))
                    {
                        continue;
                    }

                    if (n.Analyses.Any(IsVerbalAdjectiveLike))
                    {
                        continue;
                    }

                    if (n.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                    {
                        continue;
                    }

                    break;
                }

                // When no such word is found, next keeps the node chosen above, either the comma
                // or the preposition word.
                if (foundNominative != null)
                {
                    next = foundNominative;
                }
            }

            if (next != null && next.IsWord && next.Analyses.Any(IsNounLike))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// True when AllowsGenitiveSubjectVerb accepts the analysis, or when any analysis of the
        /// verb node has an Id in _genitiveSubjectVerbIds. The early false applies only when both
        /// arguments are null.
        /// </summary>
        private static bool AllowsGenitiveSubjectVerbNode(SyntaxNode verbNode, WordMetadata verb)
        {
            if (verbNode == null && verb == null)
            {
                return false;
            }

            if (AllowsGenitiveSubjectVerb(verb))
            {
                return true;
            }

            if (verbNode == null || verbNode.Analyses == null)
            {
                return false;
            }

            return verbNode.Analyses.Any(x => _genitiveSubjectVerbIds.Contains(x.Id));
        }

        /// <summary>
        /// Walks left from the node within its own Clause, over at most 8 nodes. It steps over
        /// non-words, numerals or numeric nodes, and further genitive-candidate words. It returns
        /// true on reaching a word in _quantifierSubjectWords, and false on a hard boundary, a null
        /// node, any other word, clause.Start or the step limit. Example: quantifier at index-2,
        /// genitive at index-1, node at index gives true.
        /// </summary>
        private bool IsQuantifiedGenitiveSubjectCandidate(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || node.Clause == null)
            {
                return false;
            }

            if (!node.Analyses.Any(IsGenitiveSubjectCandidate))
            {
                return false;
            }

            int i = node.Index - 1;
            int scanned = 0;

            while (i >= node.Clause.Start && scanned < 8)
            {
                SyntaxNode left = graph.GetNode(i);
                if (left == null || IsHardBoundaryNode(left))
                {
                    return false;
                }

                if (!left.IsWord)
                {
                    i--;
                    scanned++;
                    continue;
                }

                string norm = left.NormalizedText ?? "";

                // The quantifier test comes first, so a quantifier word that also has a numeral
                // reading still ends the walk with true.
                if (_quantifierSubjectWords.Contains(norm))
                {
                    return true;
                }

                if (IsNumericNode(left) || left.Analyses.Any(IsNumeralLike))
                {
                    i--;
                    scanned++;
                    continue;
                }

                if (left.Analyses.Any(IsGenitiveSubjectCandidate))
                {
                    i--;
                    scanned++;
                    continue;
                }

                return false;
            }

            return false;
        }
        /// <summary>
        /// An analysis counts when it is noun-like with Linksnis 2 or HasQuestion "ko", or when it
        /// is a kas-pronoun form whose Klausimas equals "ko" in a case-insensitive comparison. A
        /// null analysis gives false.
        /// </summary>
        private static bool IsGenitiveSubjectCandidate(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            if (IsNounLike(a) && (a.Linksnis == 2 || HasQuestion(a, "ko")))
            {
                return true;
            }

            if (IsKasPronounForm(a) && string.Equals(a.Klausimas, "ko", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true at the first word in the clause that has a finite, infinitive,
        /// verbal-adjective-like or padalyvis-like analysis, and false when the clause contains
        /// none.
        /// </summary>
        private bool HasAnyVerbFormInClause(ClauseInfo clause, SyntaxGraph graph)
        {
            if (clause == null || graph == null)
            {
                return false;
            }

            for (int i = clause.Start; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode n = graph.GetNode(i);
                if (n == null || !n.IsWord)
                {
                    continue;
                }

                if (n.Analyses.Any(a => IsFiniteVerb(a) || IsInfinitive(a) || IsVerbalAdjectiveLike(a) || IsPadalyvisLike(a)))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Counts word nodes strictly between the two nodes that have at least one noun-like
        /// analysis, each node once. The count stops at the first comma. Null nodes and other
        /// punctuation are passed over. When toNode is not after fromNode the loop never runs and
        /// the result is 0.
        /// </summary>
        private int CountNominalsBetween(
            SyntaxNode fromNode,
            SyntaxNode toNode,
            SyntaxGraph graph)
        {
            if (fromNode == null || toNode == null || graph == null)
            {
                return 0;
            }

            int count = 0;

            for (int i = fromNode.Index + 1; i < toNode.Index; i++)
            {
                SyntaxNode n = graph.GetNode(i);
                if (n == null)
                {
                    continue;
                }

                if (!n.IsWord)
                {
                    if (n.Token != null && n.Token.IsComma)
                    {
                        break;
                    }

                    continue;
                }

                if (n.Analyses.Any(IsNounLike))
                {
                    count++;
                }
            }

            return count;
        }
        /// <summary>
        /// True when the verb's clause contains, within maxDistance of the verb, a free
        /// genitive-subject candidate. A candidate is rejected when a direct neighbour has an
        /// IsGenitiveObjectVerb analysis. The default maxDistance lets the whole clause count.
        /// </summary>
        private bool HasGenitiveSubjectCandidateInClause(
            SyntaxNode verbNode,
            SyntaxGraph graph,
            int maxDistance = int.MaxValue)
        {
            if (verbNode == null || graph == null || verbNode.Clause == null)
            {
                return false;
            }

            ClauseInfo c = verbNode.Clause;

            for (int i = c.Start; i <= c.End; i++)
            {
                if (i == verbNode.Index)
                {
                    continue;
                }

                // Example: with maxDistance 3 and the verb at 10, only indices 7..13 other than 10
                // are examined.
                if (Math.Abs(i - verbNode.Index) > maxDistance)
                {
                    continue;
                }

                SyntaxNode n = graph.GetNode(i);
                if (n == null || !n.IsWord)
                {
                    continue;
                }

                if (n.Analyses.Any(IsGenitiveSubjectCandidate) &&
                    IsFreeGenitiveSubjectCandidate(n, c, graph))
                {
                    SyntaxNode left = graph.GetNode(n.Index - 1);
                    SyntaxNode right = graph.GetNode(n.Index + 1);

                    // A genitive directly next to a genitive-object verb is skipped rather than
                    // counted, and the scan goes on to later nodes.
                    if ((left != null && left.IsWord && left.Analyses.Any(IsGenitiveObjectVerb)) ||
                        (right != null && right.IsWord && right.Analyses.Any(IsGenitiveObjectVerb)))
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }
    }
}
