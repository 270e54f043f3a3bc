/*
 * Scores one morphological analysis of a modifier-like word against a syntax graph.
 * EvaluateModifierNode tries a fixed sequence of rules; the first rule that matches either adds
 * points to result.Score or sets result.HardFail, then returns, so earlier rules hide later ones.
 * If no rule matches, the analysis is hard-failed. The helper methods below walk left or right
 * from the node through graph.GetNode inside the node's ClauseInfo bounds. They stop at hard
 * boundaries, finite verbs, or words found as keys in the shared _prepositionQuestions dictionary,
 * and report a matching head, a node, or a yes/no answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Each call handles one candidate analysis (current) of one node. Score is added to rather
        /// than overwritten, so values already in result are kept. Within a call a rule either adds
        /// points or sets HardFail, never both, because every branch returns right after. Order
        /// matters: the two hard-fail checks run first, so a wrong-case adjective after a
        /// preposition fails even if a later scoring rule would have accepted it.
        /// </summary>
        private void EvaluateModifierNode(
    WordMetadata current,
    SyntaxNode node,
    SyntaxGraph graph,
    ContextRuleResult result)
        {
            // Incremented before any early return, so it counts every evaluated analysis whatever
            // the outcome.
            result.AppliedRules++;
            SyntaxNode prepositionHeadNode;
            if (IsAdjectiveWithWrongCaseAfterPreposition(current, node, graph, out prepositionHeadNode))
            {
                result.HardFail = true;
                return;
            }
            List<WordMetadata> followingNouns;
            if (IsNumeralDisagreeingWithFollowingNoun(current, node, graph, out followingNouns))
            {
                result.HardFail = true;
                return;
            }
            if (IsInstrumentalComplementOfRequiringVerb(current, node, graph))
            {
                result.Score += 6;
                return;
            }
            // A next word with zero analyses cannot be checked for agreement. The modifier gets a
            // small +1 instead of falling through to a possible hard fail.
            SyntaxNode nextNodeForUnknown = graph.GetNode(node.Index + 1);
            if (nextNodeForUnknown != null && nextNodeForUnknown.IsWord && nextNodeForUnknown.Analyses.Count == 0)
            {
                result.Score += 1;
                return;
            }
            // Only one non-word node is skipped, such as a single quote mark, by looking at
            // Index+2. Two punctuation nodes in a row leave a non-word here and this rule does not
            // match. If nextNodeForUnknown was null, this stays null.
            SyntaxNode nextNodeAfterOpeningQuote = nextNodeForUnknown;
            if (nextNodeAfterOpeningQuote != null && !nextNodeAfterOpeningQuote.IsWord)
            {
                nextNodeAfterOpeningQuote = graph.GetNode(node.Index + 2);
            }
            if (nextNodeAfterOpeningQuote != null &&
                nextNodeAfterOpeningQuote.IsWord &&
                nextNodeAfterOpeningQuote.Token != null &&
                nextNodeAfterOpeningQuote.Token.IsQuoted)
            {
                result.Score += 1;
                return;
            }
            if (IsEllipticAdjectiveAfterPreposition(current, node, graph))
            {
                result.Score += 3;
                return;
            }
            // Subject/object handling for numeral-like or determiner-like readings that
            // IsPotentialSubject accepts. If nothing inside returns, control continues to the
            // general rules below rather than failing.
            if ((IsNumeralLike(current) || IsDeterminerLikeByLexemeId(current)) &&
                 IsPotentialSubject(current))
            {
                // Only the first incoming Subject or Object edge is considered.
                SyntaxEdge subjectIncoming = graph.Incoming(node.Index)
                    .FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject || e.Type == SyntaxEdgeType.Object);
                if (subjectIncoming != null)
                {
                    SyntaxNode nextAfterLeadingDeterminer = SkipPatsIntensifierToRight(node, graph);
                    // The noun must have the same Linksnis as the modifier. A following word with
                    // only other-Linksnis noun readings gives null, and null counts as acceptable
                    // below.
                    WordMetadata nextNounFollowingDeterminer = nextAfterLeadingDeterminer != null && nextAfterLeadingDeterminer.IsWord
                        ? nextAfterLeadingDeterminer.Analyses.FirstOrDefault(a => IsNounLike(a) && a.Linksnis == current.Linksnis)
                        : null;
                    // Numeral with Linksnis 1 and Dgs 2 followed by a word. For example, if that
                    // word's noun readings are all Linksnis 4, it hard-fails. One noun reading
                    // with any other Linksnis makes All false and the rule is skipped. A word with
                    // no noun readings also skips it, because Count must be positive.
                    if (IsNumeralLike(current) && current.Linksnis == 1 && current.Dgs == 2 && nextAfterLeadingDeterminer != null && nextAfterLeadingDeterminer.IsWord)
                    {
                        List<WordMetadata> nextNounAnalyses = nextAfterLeadingDeterminer.Analyses.Where(IsNounLike).ToList();
                        if (nextNounAnalyses.Count > 0 && nextNounAnalyses.All(a => a.Linksnis == 4))
                        {
                            result.HardFail = true;
                            return;
                        }
                    }
if (IsCollectiveQuantityDeterminer(current))
                    {
                        result.Score += 6;
                        return;
                    }
                    // Accepts when no same-Linksnis noun follows, or when it agrees. On
                    // disagreement the method does not fail here but goes on to the incoming
                    // Modifier check.
                    if (nextNounFollowingDeterminer == null || AdjectiveMatchesNoun(current, nextNounFollowingDeterminer, true, true))
                    {
                        result.Score += 6;
                        return;
                    }
                }
                SyntaxEdge modifierIncoming = graph.Incoming(node.Index)
                    .FirstOrDefault(e => e.Type == SyntaxEdgeType.Modifier);
                if (modifierIncoming != null)
                {
                    // A modifier edge whose source is not the intensifier pronoun is accepted
                    // outright. An intensifier-sourced edge must also agree with the next
                    // same-Linksnis noun after SkipPatsIntensifierToRight.
                    bool isIntensifierPronounModifier = modifierIncoming.SourceAnalysis != null && IsPatsIntensifierPronoun(modifierIncoming.SourceAnalysis);
                    if (!isIntensifierPronounModifier)
                    {
                        result.Score += 6;
                        return;
                    }
                    SyntaxNode nextAfterIntensifier = SkipPatsIntensifierToRight(node, graph);
                    WordMetadata nextNounAfterIntensifier = nextAfterIntensifier != null && nextAfterIntensifier.IsWord
                        ? nextAfterIntensifier.Analyses.FirstOrDefault(a => IsNounLike(a) && a.Linksnis == current.Linksnis)
                        : null;
                    if (nextNounAfterIntensifier == null || AdjectiveMatchesNoun(current, nextNounAfterIntensifier, true, true))
                    {
                        result.Score += 6;
                        return;
                    }
                }
            }
            // Any Linksnis from 1 to 7 with an incoming PrepositionObject edge scores +5. No
            // agreement with the preposition is checked at this point; the earlier wrong-case
            // check covers that.
            if (current.Linksnis >= 1 && current.Linksnis <= 7)
            {
                SyntaxEdge incomingPrepObject = graph.Incoming(node.Index)
                    .FirstOrDefault(e => e.Type == SyntaxEdgeType.PrepositionObject);
                if (incomingPrepObject != null)
                {
                    result.Score += 5;
                    return;
                }
            }
            if (current.Linksnis == 4 &&
                HasMatchingAntecedentNounInClause(current, node, graph))
            {
                result.Score += 4;
                return;
            }
            // Linksnis 2 next to a genitive-taking verb on the left needs one more signal: Dgs 2,
            // a definite adjective ending, or VerbToLeftGovernsGenitive.
            if (current.Linksnis == 2 &&
                 IsReachableToGenitiveObjectVerbToLeft(node, graph))
            {
                if (current.Dgs == 2 ||
                     IsDefiniteAdjectiveEnding(current) ||
                     VerbToLeftGovernsGenitive(node, graph))
                {
                    result.Score += 4;
                    return;
                }
            }
            if (IsPredicativeComplementOfNonFiniteButiForm(current, node, graph))
            {
                result.Score += 5;
                return;
            }
            if (IsAdverbLike(current))
            {
                result.Score += 1;
                return;
            }
            if (IsSubstantivizedOnePronoun(current, node, graph))
            {
                result.Score += 4;
                return;
            }
            // Lexeme Id 48151 is treated the same as a relative pronoun here and in
            // CanBeRelativeSubjectWithCopulaPredicate. +12 is the largest single score this method
            // gives.
            if ((IsRelativePronoun(current) || current.Id == 48151) &&
                current.Linksnis == 1 &&
                CanBeRelativeSubjectWithCopulaPredicate(current, node, graph))
            {
                result.Score += 12;
                return;
            }
            // ToList takes a snapshot of the outgoing Modifier and PredicateComplement edges. The
            // loop returns on the first edge that agrees, so later edges are not examined.
            foreach (SyntaxEdge edge in graph.Outgoing(node.Index)
                .Where(e => e.Type == SyntaxEdgeType.Modifier ||
                           e.Type == SyntaxEdgeType.PredicateComplement)
                .ToList())
            {
                // A predicate complement pointing at a buti verb, when this reading is a kaip
                // predicative, scores +8 without any agreement check.
                if (edge.Type == SyntaxEdgeType.PredicateComplement &&
                    edge.Target != null)
                {
                    bool targetIsButi = edge.Target.Analyses.Any(IsButiVerb);
                    bool currentIsKaip = IsKaipPredicative(current);

                    if (targetIsButi && currentIsKaip)
                    {
                        result.Score += 8;
                        return;
                    }
                }
                WordMetadata target = edge.TargetAnalysis;
                // Edges are used only when their SourceAnalysis is the same reading as current.
                // Edges built for another analysis of this word are ignored. The edge's chosen
                // TargetAnalysis is tried first.
                if (target != null && edge.SourceAnalysis != null && SameMorphAnalysis(current, edge.SourceAnalysis))
                {
                    if (MatchesNounAsModifierOrNumeral(current, target) ||
                        IsDistributiveCoordinatedSingularAdjective(node, graph, current, target) ||
                        IsCoordinatedSubjectPluralAgreement(edge.Target, graph, current, target) ||
                        IsObjectOrientedPredicateComplementAgreement(edge, current, target))
                    {
                        result.Score += edge.Type == SyntaxEdgeType.PredicateComplement ? 8 : 8;
                        return;
                    }
                }
                // If the edge's own target reading does not agree, every noun-like reading of the
                // target node is tried. An ambiguous head is accepted if any reading fits.
                if (edge.Target != null && edge.SourceAnalysis != null && SameMorphAnalysis(current, edge.SourceAnalysis))
                {
                    foreach (WordMetadata nounAnalysis in edge.Target.Analyses.Where(IsNounLike))
                    {
                        if (MatchesNounAsModifierOrNumeral(current, nounAnalysis) ||
                            IsDistributiveCoordinatedSingularAdjective(node, graph, current, nounAnalysis) ||
                            IsCoordinatedSubjectPluralAgreement(edge.Target, graph, current, nounAnalysis) ||
                            IsObjectOrientedPredicateComplementAgreement(edge, current, nounAnalysis))
                        {
                            result.Score += edge.Type == SyntaxEdgeType.PredicateComplement ? 8 : 8;
                            return;
                        }
                    }
                }
            }
            if (IsVerbalAdjectiveLike(current))
            {
                // A verbal adjective that is the target of an incoming Subject edge built for this
                // same reading. It is accepted with +6 unless
                // ParticipleDisagreesWithPrecedingNominativeHead reports a mismatch, which
                // hard-fails.
                SyntaxEdge incomingSubject = graph.Incoming(node.Index)
                    .FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);
                if (incomingSubject != null &&
                    incomingSubject.TargetAnalysis != null &&
                    SameMorphAnalysis(current, incomingSubject.TargetAnalysis))
                {
                    if (ParticipleDisagreesWithPrecedingNominativeHead(current, node, graph))
                    {
                        result.HardFail = true;
                        return;
                    }
                    result.Score += 6;
                    return;
                }
                // The immediately preceding node must be a word with a buti reading whose
                // Asmenuote is 1, 2, 4 or 5. Other Asmenuote values do not qualify.
                SyntaxNode previous = graph.GetNode(node.Index - 1);
                if (previous != null &&
                    previous.IsWord &&
                    previous.Analyses.Any(a =>
                        IsButiVerb(a) &&
                        (a.Asmenuote == 1 || a.Asmenuote == 2 || a.Asmenuote == 4 || a.Asmenuote == 5)))
                {
                    result.Score += 5;
                    return;
                }
            }
            // An incoming Modifier edge from a numeral-like source to this exact reading. It only
            // counts when current has Linksnis 2; the Linksnis test is applied after the edge
            // search.
            if (graph.Incoming(node.Index)
                .FirstOrDefault(e => e.Type == SyntaxEdgeType.Modifier &&
                                     e.TargetAnalysis != null &&
                                     SameMorphAnalysis(current, e.TargetAnalysis) &&
                                     e.SourceAnalysis != null &&
                                     IsNumeralLike(e.SourceAnalysis)) != null &&
                                     current.Linksnis == 2)
            {
                result.Score += 4;
                return;
            }
            // Reached only when the earlier verbal-adjective block did not return. Having Object
            // or PrepositionObject dependents, or being a predicate complement, earns a weaker +3.
            if (IsVerbalAdjectiveLike(current))
            {
                bool hasOutgoingDependency = graph.Outgoing(node.Index)
                    .Any(e => e.Type == SyntaxEdgeType.Object ||
                              e.Type == SyntaxEdgeType.PrepositionObject);
                bool hasIncomingPredicateComplement = graph.Incoming(node.Index)
                    .Any(e => e.Type == SyntaxEdgeType.PredicateComplement);
                if (hasOutgoingDependency || hasIncomingPredicateComplement)
                {
                    result.Score += 3;
                    return;
                }
            }
            if (IsEllipticSubstantivizedDeterminer(current, node, graph))
            {
                result.Score += 4;
                return;
            }
            if (IsColonOrDashIntroducedParticipleDescription(current, node, graph))
            {
                result.Score += 4;
                return;
            }
            // Used only when the node touches a Coordination edge in either direction. The plural
            // noun must sit right before a dash boundary found by
            // FindPluralNounImmediatelyBeforeDashBoundary.
            if (graph.Around(node.Index).Any(e => e.Type == SyntaxEdgeType.Coordination))
            {
                WordMetadata dashListPluralNoun = FindPluralNounImmediatelyBeforeDashBoundary(node, graph);
                if (dashListPluralNoun != null && IsDistributiveCoordinatedSingularAdjective(node, graph, current, dashListPluralNoun))
                {
                    result.Score += 4;
                    return;
                }
            }
            if (IsPartitiveGenitiveAdjectiveDependent(current, node, graph))
            {
                result.Score += 4;
                return;
            }
            // Linksnis 3 immediately followed by a word with a padalyvis-like reading.
            if (current.Linksnis == 3)
            {
                SyntaxNode next = graph.GetNode(node.Index + 1);
                if (next != null &&
                    next.IsWord &&
                    next.Analyses.Any(IsPadalyvisLike))
                {
                    result.Score += 4;
                    return;
                }
            }
            // For a tas form, disagreement is recorded only when a same-Linksnis noun follows
            // after skipping the intensifier. With no such noun the flag stays false and the
            // fallback below accepts it.
            bool tasDisagreesWithNextNoun = false;
            if (IsTasPronounForm(current))
            {
                SyntaxNode nextAfterTas = SkipPatsIntensifierToRight(node, graph);
                WordMetadata nextNounAfterTas = nextAfterTas != null && nextAfterTas.IsWord
                    ? nextAfterTas.Analyses.FirstOrDefault(a => IsNounLike(a) && a.Linksnis == current.Linksnis)
                    : null;
                tasDisagreesWithNextNoun = nextNounAfterTas != null && !AdjectiveMatchesNoun(current, nextNounAfterTas, true, true);
            }
            // Low-confidence fallbacks, each worth +1. A relative pronoun reaches this point with
            // no further condition.
            if (CanUseSubstantivizedParticipleFallback(current, node, graph)
                || (IsTasPronounForm(current) && !tasDisagreesWithNextNoun)
                || IsRelativePronoun(current)
                || CanUseSubstantivizedContrastiveAdjectiveFallback(current, node, graph)
                || CanUseSubstantivizedObliqueAdjectiveFallback(current, node, graph))
            {
                result.Score += 1;
                return;
            }
            // Looks right of the modifier first, then left. Only that single head is tested with
            // MatchesNounAsModifierOrNumeral.
            WordMetadata fallbackHead = FindFallbackHeadForModifierEvaluation(node, graph, current);
            if (fallbackHead != null && MatchesNounAsModifierOrNumeral(current, fallbackHead))
            {
                result.Score += 4;
                return;
            }
            // Elliptical coordination case. The nearest preposition within four nodes to the left
            // is found, then an earlier identical preposition in the clause, then that earlier
            // phrase's head noun. The modifier is matched against that head.
            WordMetadata ellipticalFallbackHead = FindEllipticalCoordinatedPrepositionHead(node, graph, current);
            if (ellipticalFallbackHead != null && MatchesNounAsModifierOrNumeral(current, ellipticalFallbackHead))
            {
                result.Score += 4;
                return;
            }
            if (current.Linksnis == 1 &&
                current.Dgs == 2 &&
                HasCoordinatedNominativeSubjectForKaipPredicative(node, graph))
            {
                result.Score += 3;
                return;
            }
            if (current.Linksnis == 1 && HasMatchingSubjectFromEnclosingFiniteVerb(current, node, graph))
            {
                result.Score += 2;
                return;
            }
            // A null NormalizedText becomes "", which matches neither word form below.
            string normalized = node.NormalizedText ?? "";
            // Two specific word forms, compared case-insensitively, are accepted when the reading
            // has Linksnis 5.
            if (current.Linksnis == 5)
            {
                if (string.Equals(normalized, "geruoju", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "bloguoju", StringComparison.OrdinalIgnoreCase))
                {
                    result.Score += 4;
                    return;
                }
            }
            // Linksnis 1 right after a buti form (Asmenuote 1, 2, 4 or 5). It counts only when
            // that verb node has no outgoing Subject edge and is not itself the target of an
            // incoming Subject edge.
            if (current.Linksnis == 1)
            {
                SyntaxNode previous = graph.GetNode(node.Index - 1);
                if (previous != null &&
                    previous.IsWord &&
                    previous.Analyses.Any(a =>
                        IsButiVerb(a) &&
                        (a.Asmenuote == 1 || a.Asmenuote == 2 || a.Asmenuote == 4 || a.Asmenuote == 5)))
                {
                    bool targetHasSubject = graph.Outgoing(previous.Index)
                        .Any(e => e.Type == SyntaxEdgeType.Subject);
                    bool sourceNeedsPredicate = graph.Incoming(previous.Index)
                        .Any(e => e.Type == SyntaxEdgeType.Subject);
                    if (!targetHasSubject && !sourceNeedsPredicate)
                    {
                        result.Score += 5;
                        return;
                    }
                }
            }
            // Linksnis 5 right after a word whose reading has Id 53260 and is
            // verbal-adjective-like.
            if (current.Linksnis == 5)
            {
                SyntaxNode previous = graph.GetNode(node.Index - 1);
                if (previous != null &&
                    previous.IsWord &&
                    previous.Analyses.Any(a =>
                        a.Id == 53260 && IsVerbalAdjectiveLike(a)))
                {
                    result.Score += 5;
                    return;
                }
            }
            // Linksnis 1 adjective or verbal adjective right after a Linksnis 1 noun reading that
            // AdjectiveMatchesNoun accepts.
            if (current.Linksnis == 1)
            {
                if (IsAdjective(current) || IsVerbalAdjectiveLike(current))
                {
                    SyntaxNode previous = graph.GetNode(node.Index - 1);
                    if (previous != null &&
                        previous.IsWord &&
                        previous.Analyses.Any(a =>
                            IsNounLike(a) &&
                            a.Linksnis == 1 &&
                            AdjectiveMatchesNoun(current, a, true, true)))
                    {
                        result.Score += 3;
                        return;
                    }
                }
            }
            // Linksnis 2 determiner followed by a word with noun readings, none of them Linksnis
            // 2. A following Linksnis 2 noun reading makes this rule not apply.
            if (current.Linksnis == 2 && IsDeterminerLikeByLexemeId(current))
            {
                SyntaxNode next = graph.GetNode(node.Index + 1);
                if (next != null &&
                    next.IsWord &&
                    next.Analyses.Any(IsNounLike) &&
                    !next.Analyses.Any(a =>
                        IsNounLike(a) &&
                        a.Linksnis == 2))
                {
                    result.Score += 3;
                    return;
                }
            }
            // Reached only when every rule above declined, so any analysis that earns no points is
            // rejected.
            result.HardFail = true;
        }

        /// <summary>
        /// Walks left from the node to clause.Start, looking for the nearest word with a
        /// finite-verb reading that has an outgoing Subject edge pointing at some other node. That
        /// first verb decides the result. Verbs with no Subject edge, or whose subject is this
        /// node, are passed over. A null node ends the walk with false.
        /// </summary>
        private bool HasMatchingSubjectFromEnclosingFiniteVerb(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null || node.Clause == null)
            {
                return false;
            }

            ClauseInfo clause = node.Clause;

            for (int i = node.Index - 1; i >= clause.Start; i--)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null)
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    continue;
                }

                if (!candidate.Analyses.Any(IsFiniteVerb))
                {
                    continue;
                }

                SyntaxEdge subjectEdge = graph.Outgoing(candidate.Index)
                    .FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);

                if (subjectEdge != null &&
                    subjectEdge.Target != null &&
                    subjectEdge.TargetAnalysis != null &&
                    subjectEdge.Target.Index != node.Index)
                {
                    WordMetadata subjectAnalysis = subjectEdge.TargetAnalysis;

                    // The subject counts as coordinated if a Coordination edge touches the subject
                    // node. Failing that, any coordinating word between clause.Start and the verb
                    // also counts.
                    bool coordinatedSubject = graph.Around(subjectEdge.Target.Index)
                        .Any(e => e.Type == SyntaxEdgeType.Coordination &&
                                  (e.Source == subjectEdge.Target || e.Target == subjectEdge.Target));

                    if (!coordinatedSubject)
                    {
                        for (int j = clause.Start; j < candidate.Index; j++)
                        {
                            SyntaxNode sibling = graph.GetNode(j);
                            if (sibling != null && sibling.IsWord && IsCoordinatingNode(sibling))
                            {
                                coordinatedSubject = true;
                                break;
                            }
                        }
                    }

                    // A value of 0 on either side is treated as unspecified and matches anything.
                    // For example, current Gim 0 agrees with subject Gim 2.
                    bool sameGim =
                        current.Gim == 0 ||
                        subjectAnalysis.Gim == 0 ||
                        current.Gim == subjectAnalysis.Gim;

                    // Coordination lets a Dgs 2 modifier agree with a Dgs 1 subject. For example,
                    // current Dgs 2, subject Dgs 1, coordinated, gives true; the same without
                    // coordination gives false.
                    bool sameOrCoordinatedNumber =
                        current.Dgs == 0 ||
                        subjectAnalysis.Dgs == 0 ||
                        current.Dgs == subjectAnalysis.Dgs ||
                        (coordinatedSubject && current.Dgs == 2);

                    if (sameGim && sameOrCoordinatedNumber)
                    {
                        return true;
                    }

                    // The first verb with a usable subject decides; verbs further left are not
                    // consulted.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Expects the pattern nominative coordinated noun, optional comma, "kaip", optional comma,
        /// node. Each optional comma is skipped at most once. Any other layout around "kaip"
        /// returns false before the scan.
        /// </summary>
        private bool HasCoordinatedNominativeSubjectForKaipPredicative(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || node.Clause == null)
            {
                return false;
            }

            int index = node.Index - 1;

            SyntaxNode commaNodeBeforePredicate = graph.GetNode(index);
            if (commaNodeBeforePredicate != null &&
                commaNodeBeforePredicate.Token != null &&
                commaNodeBeforePredicate.Token.IsComma)
            {
                index--;
            }

            SyntaxNode kaipNode = graph.GetNode(index);
            if (kaipNode == null ||
                !kaipNode.IsWord ||
                !string.Equals(kaipNode.NormalizedText, "kaip", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            index--;

            SyntaxNode commaBeforeKaip = graph.GetNode(index);
            if (commaBeforeKaip != null &&
                commaBeforeKaip.Token != null &&
                commaBeforeKaip.Token.IsComma)
            {
                index--;
            }

            // The scan window counts back 12 from the node, not from "kaip", and never goes before
            // clause.Start. For example, node 20, clause start 5, with both commas present: the
            // scan runs from index 17 down to 8.
            int min = Math.Max(node.Clause.Start, node.Index - 12);

            for (int i = index; i >= min; i--)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null)
                {
                    break;
                }

                if (IsHardBoundaryNode(candidate))
                {
                    break;
                }

                // A finite verb ends the search: the noun must come before "kaip" without a verb
                // in between.
                if (candidate.Analyses.Any(IsFiniteVerb))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    continue;
                }

                bool nominative =
                    candidate.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1);

                if (!nominative)
                {
                    continue;
                }

                // A Coordination edge touching the candidate qualifies when each end's analysis is
                // noun-like. An end with a null analysis is accepted.
                bool coordinated = graph.Around(candidate.Index)
                    .Any(e =>
                        e.Type == SyntaxEdgeType.Coordination &&
                        (e.Source == candidate || e.Target == candidate) &&
                        (e.SourceAnalysis == null || IsNounLike(e.SourceAnalysis)) &&
                        (e.TargetAnalysis == null || IsNounLike(e.TargetAnalysis)));

                if (coordinated)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans right through the clause for a buti verb and then an agreeing adjective or
        /// verbal-adjective predicate after it. Commas and soft modifier adverbs are skipped. Other
        /// punctuation, hard boundaries, prepositions and non-buti finite verbs stop the search.
        /// The relative-pronoun test is repeated so the method works on its own.
        /// </summary>
        private bool CanBeRelativeSubjectWithCopulaPredicate(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
            {
                return false;
            }

            bool relativePronoun = IsRelativePronoun(current) || current.Id == 48151;

            if (!relativePronoun)
            {
                return false;
            }

            if (!IsStrictNominativeAnalysis(current))
            {
                return false;
            }

            ClauseInfo clause = node.Clause;
            if (clause == null)
            {
                return false;
            }

            // Bounded both by clause.End (inclusive) and by the node count, so a clause end past
            // the graph cannot index beyond it.
            for (int i = node.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null)
                {
                    break;
                }

                if (IsHardBoundaryNode(candidate))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    if (candidate.Token != null && candidate.Token.IsComma)
                    {
                        continue;
                    }

                    break;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    break;
                }

                // Only the first buti verb found is examined. After its inner scan finishes
                // without a match, the outer loop breaks.
                if (candidate.Analyses.Any(IsButiVerb))
                {
                    for (int j = i + 1; j <= clause.End && j < graph.Nodes.Count; j++)
                    {
                        SyntaxNode afterVerb = graph.GetNode(j);
                        if (afterVerb == null || IsHardBoundaryNode(afterVerb))
                        {
                            break;
                        }

                        if (!afterVerb.IsWord)
                        {
                            if (afterVerb.Token != null && afterVerb.Token.IsComma)
                            {
                                continue;
                            }

                            break;
                        }

                        if (_prepositionQuestions.ContainsKey(afterVerb.NormalizedText) ||
                            afterVerb.Analyses.Any(IsFiniteVerb))
                        {
                            break;
                        }

                        if (IsSoftModifierAdverbNode(afterVerb))
                        {
                            continue;
                        }

                        foreach (WordMetadata predicateAnalysis in afterVerb.Analyses.Where(a => IsAdjective(a) || IsVerbalAdjectiveLike(a)))
                        {
                            // AdjectiveMatchesNoun is tried first with the predicate as adjective.
                            // SameNominativeAgreement is a looser fallback that treats 0 and Gim 3
                            // as wildcards.
                            if (AdjectiveMatchesNoun(predicateAnalysis, current, true, true))
                            {
                                return true;
                            }

                            if (SameNominativeAgreement(current, predicateAnalysis))
                            {
                                return true;
                            }
                        }

                        // A noun-like word after the verb ends the search, so a predicate beyond a
                        // noun is not considered.
                        if (afterVerb.Analyses.Any(IsNounLike))
                        {
                            break;
                        }
                    }

                    break;
                }

                // Non-finite words and soft adverbs before the verb are skipped. A finite verb
                // other than buti stops the scan.
                if (IsSoftModifierAdverbNode(candidate) || !candidate.Analyses.Any(IsFiniteVerb))
                {
                    continue;
                }

                break;
            }

            return false;
        }


        /// <summary>
        /// Accepts Linksnis 1, or any reading HasQuestion links to "kas".
        /// </summary>
        private static bool IsStrictNominativeAnalysis(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            return a.Linksnis == 1 || HasQuestion(a, "kas");
        }

        /// <summary>
        /// Compares Linksnis, Dgs and Gim for equality, treating 0 on either side as unspecified.
        /// Gim 3 on either side also matches any Gim. For example, Gim 1 against Gim 3 is true, and
        /// Gim 1 against Gim 2 is false. Linksnis is only compared, not required to be 1.
        /// </summary>
        private static bool SameNominativeAgreement(WordMetadata left, WordMetadata right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            bool sameCase =
                left.Linksnis == 0 ||
                right.Linksnis == 0 ||
                left.Linksnis == right.Linksnis;

            bool sameNumber =
                left.Dgs == 0 ||
                right.Dgs == 0 ||
                left.Dgs == right.Dgs;

            bool sameGender =
                left.Gim == 0 ||
                right.Gim == 0 ||
                left.Gim == right.Gim ||
                left.Gim == 3 ||
                right.Gim == 3;

            return sameCase && sameNumber && sameGender;
        }

        /// <summary>
        /// Each of the three steps may return null, and any null ends the search with null.
        /// </summary>
        private WordMetadata FindEllipticalCoordinatedPrepositionHead(SyntaxNode modifierNode, SyntaxGraph graph, WordMetadata modifierAnalysis)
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

            SyntaxNode currentPrep = FindNearestPrepositionToLeftInSamePhrase(modifierNode, graph, clause);
            if (currentPrep == null)
            {
                return null;
            }

            SyntaxNode previousPrep = FindPreviousMatchingPrepositionPhrase(currentPrep, graph, clause);
            if (previousPrep == null)
            {
                return null;
            }

            return FindPrepositionObjectHeadToRight(previousPrep, graph, clause);
        }

        /// <summary>
        /// Looks at most four nodes left of the node and never past clause.Start. For example, node
        /// 10 with clause start 3 checks indexes 9 to 6. Adjectives, numerals, soft adverbs and
        /// non-comma punctuation are passed over; a comma, a finite verb or any other word ends the
        /// search.
        /// </summary>
        private SyntaxNode FindNearestPrepositionToLeftInSamePhrase(SyntaxNode node, SyntaxGraph graph, ClauseInfo clause)
        {
            if (node == null || graph == null || clause == null)
            {
                return null;
            }

            int min = Math.Max(clause.Start, node.Index - 4);

            for (int i = node.Index - 1; i >= min; i--)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null)
                {
                    break;
                }

                if (IsHardBoundaryNode(candidate))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    if (candidate.Token != null && candidate.Token.IsComma)
                    {
                        break;
                    }

                    continue;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    return candidate;
                }

                if (candidate.Analyses.Any(IsFiniteVerb))
                {
                    break;
                }

                if (IsSoftModifierAdverbNode(candidate))
                {
                    continue;
                }

                if (candidate.Analyses.Any(IsAdjective))
                {
                    continue;
                }

                if (candidate.Analyses.Any(IsNumeralLike))
                {
                    continue;
                }

                break;
            }

            return null;
        }

        /// <summary>
        /// Searches left to clause.Start for a word with the same normalized text, compared
        /// case-insensitively, that is also a _prepositionQuestions key. Unlike the
        /// nearest-preposition search, commas and other words do not stop it. Only a hard boundary
        /// or a missing node does.
        /// </summary>
        private SyntaxNode FindPreviousMatchingPrepositionPhrase(SyntaxNode currentPrep, SyntaxGraph graph, ClauseInfo clause)
        {
            if (currentPrep == null || graph == null || clause == null)
            {
                return null;
            }

            string normalized = currentPrep.NormalizedText ?? "";
            // An empty preposition text cannot be matched, so the search is not attempted.
            if (normalized.Length == 0)
            {
                return null;
            }

            for (int i = currentPrep.Index - 1; i >= clause.Start; i--)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null)
                {
                    break;
                }

                if (IsHardBoundaryNode(candidate))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    continue;
                }

                if (!string.Equals(candidate.NormalizedText, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    continue;
                }

                return candidate;
            }

            return null;
        }

        /// <summary>
        /// Prefers an explicit PrepositionObject edge from the preposition. Otherwise it scans up
        /// to eight nodes right, capped by clause.End and node count; for example, a preposition at
        /// 4 in a clause ending at 20 checks up to 12.
        /// </summary>
        private WordMetadata FindPrepositionObjectHeadToRight(SyntaxNode prep, SyntaxGraph graph, ClauseInfo clause)
        {
            if (prep == null || graph == null || clause == null)
            {
                return null;
            }

            SyntaxEdge direct = graph.Outgoing(prep.Index)
                .FirstOrDefault(e => e.Type == SyntaxEdgeType.PrepositionObject &&
                                     e.TargetAnalysis != null &&
                                     e.Target != null);

            if (direct != null)
            {
                return direct.TargetAnalysis;
            }

            int max = Math.Min(clause.End, prep.Index + 8);

            for (int i = prep.Index + 1; i <= max && i < graph.Nodes.Count; i++)
            {
                SyntaxNode candidate = graph.GetNode(i);
                if (candidate == null)
                {
                    break;
                }

                if (IsHardBoundaryNode(candidate))
                {
                    break;
                }

                if (!candidate.IsWord)
                {
                    if (candidate.Token != null && candidate.Token.IsComma)
                    {
                        break;
                    }

                    continue;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    break;
                }

                if (candidate.Analyses.Any(IsFiniteVerb))
                {
                    break;
                }

                // Returns the first noun-like reading that is not genitive. A word whose noun
                // readings are all genitive is passed over as a possible dependent, and the scan
                // continues to the next word.
                WordMetadata nonGenitiveNoun = candidate.Analyses
                    .Where(IsNounLike)
                    .FirstOrDefault(a => !IsGenitiveNominal(a));

                if (nonGenitiveNoun != null)
                {
                    return nonGenitiveNoun;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the head found to the right when there is one. The left side is searched only if
        /// the right side gives nothing, so a head on the left never replaces one on the right.
        /// </summary>
        private WordMetadata FindFallbackHeadForModifierEvaluation(SyntaxNode modifierNode, SyntaxGraph graph, WordMetadata modifierAnalysis)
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

            WordMetadata rightHead = FindFallbackHeadForModifierEvaluationInDirection(
                modifierNode,
                graph,
                clause,
                modifierAnalysis,
                1);
            if (rightHead != null)
            {
                return rightHead;
            }

            return FindFallbackHeadForModifierEvaluationInDirection(
                modifierNode,
                graph,
                clause,
                modifierAnalysis,
                -1);
        }
    }
}
