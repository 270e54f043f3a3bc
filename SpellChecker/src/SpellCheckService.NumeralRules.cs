/*
 * Checks numerals and prepositional phrases in a sentence graph whose nodes are read by index
 * through graph.GetNode. It decides whether one of the listed word forms stands alone as a
 * pronoun-like head, and whether small or large numerals agree with nearby nouns. It also turns a
 * numeral node's modifier edge into score or HardFail on a ContextRuleResult. A second group walks
 * left from a node to find a governing preposition inside the same clause, and right to find that
 * preposition's object, passing over modifiers, coordinators, genitive nouns and embedded
 * prepositional phrases within bounded windows. All preposition lookups share
 * _prepositionQuestions, which maps a preposition's text to the questions its object must answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Returns true when the node is one of the listed forms acting as a head of its own rather
        /// than as a modifier. That holds when "iš" or one of three listed forms follows it, or
        /// when a finite verb follows within four nodes and the reading has Linksnis 1 or the "kas"
        /// question.
        /// </summary>
        private bool IsSubstantivizedOnePronoun(
    WordMetadata current,
    SyntaxNode node,
    SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            // The text falls back from canonical to original to node text, and is empty when all
            // are null, so an empty word matches none of the forms below.
            var word = current.CanonicalWord ?? current.OriginalWord ?? node.NormalizedText ?? "";

            // The check passes if the chosen word is "vienas" or the node text is any listed
            // inflected form, ignoring case; otherwise it returns false at once.
            if (!string.Equals(word, "vienas", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vienas", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "viena", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vieną", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vieno", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vienos", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vienam", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vienai", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "vienu", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(node.NormalizedText, "viena", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only adjective, numeral-like or noun-like readings can be substantivized; any other
            // part of speech is rejected before context is examined.
            if (!IsAdjective(current)
                && !IsNumeralLike(current)
                && !IsNounLike(current))
            {
                return false;
            }

            // vienas iš mūsų arba vienas iš sarginių.
            var first = graph.GetNode(node.Index + 1);

            // This comparison is exact and case-sensitive, so it relies on NormalizedText already
            // being in its normalized form.
            if (first != null
                && first.IsWord
                && first.NormalizedText == "iš")
            {
                return true;
            }

            // vienas jų, vienas mūsų, vienas jūsų
            var next = graph.GetNode(node.Index + 1);

            if (next != null
                && next.IsWord
                && (next.NormalizedText == "jų"
                    || next.NormalizedText == "mūsų"
                    || next.NormalizedText == "jūsų"))
            {
                return true;
            }

            // vienas meta, vienas nusižudė
            if (current.Linksnis != 1
                && !HasQuestion(current, "kas"))
            {
                return false;
            }

            // The window covers at most four nodes. For example, a node at index 5 checks 6
            // through 9, or fewer if the graph ends sooner.
            for (var i = node.Index + 1;
                 i < graph.Nodes.Count && i <= node.Index + 4;
                 i++)
            {
                var right = graph.GetNode(i);

                if (right == null
                    || IsHardBoundaryNode(right))
                {
                    break;
                }

                // One finite-verb reading is enough, even when the same node also has other
                // readings.
                if (right.Analyses.Any(IsFiniteVerb))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// A small cardinal is a numeral-like analysis with Dgs 2, Gim 1 or 2 and Fid below 1507.
        /// Because IsLargeNumeralLexeme needs Fid from 1507 upward, no analysis satisfies both
        /// predicates.
        /// </summary>
        private static bool IsSmallDeclinableCardinal(WordMetadata a)
        {
            return a != null
                   && IsNumeralLike(a)
                   && a.Dgs == 2
                   && ((a.Gim == 1 || a.Gim == 2)
                       && a.Fid < 1507);
        }
        /// <summary>
        /// This accepts numeral-like analyses whose Fid is 1507 through 1511 inclusive, which is
        /// five values.
        /// </summary>
        private static bool IsLargeNumeralLexeme(WordMetadata a)
        {
            return a != null
                   && IsNumeralLike(a)
                   && a.Fid >= 1507
                   && a.Fid <= 1511;
        }

        /// <summary>
        /// Collects noun nodes in the phrase right after a numeral, looking at no more than four
        /// nodes. A node with a noun reading is added, but the walk goes on only through nodes that
        /// have an adjective reading and no numeral reading. For example, with a numeral at 3, an
        /// adjective at 4 and a noun at 5, the result is [5]. A non-word node, or a missing one,
        /// ends the walk, so the list may be empty.
        /// </summary>
        private List<SyntaxNode> FindNounNodesAfterNumeral(
            SyntaxNode numeralNode,
            SyntaxGraph graph)
        {
            var result = new List<SyntaxNode>();

            for (var i = numeralNode.Index + 1; i <= numeralNode.Index + 4; i++)
            {
                var right = graph.GetNode(i);
                if (right == null || !right.IsWord)
                    break;

                var isNoun = right.Analyses.Any(IsNounLike);
                var isAdjective = right.Analyses.Any(IsAdjective) && !right.Analyses.Any(IsNumeralLike);

                if (isNoun)
                    result.Add(right);

                if (!isAdjective)
                    break;
            }

            return result;
        }
        /// <summary>
        /// Returns true only for a small declinable cardinal whose following noun nodes all fail to
        /// fit it. Every noun node must have plural noun readings, none with Linksnis 2 or Gim 3 or
        /// 0, and none that NumeralCanModifyNoun accepts. Any node that breaks this ends the check
        /// with false and leaves nounAnalyses null. On true, nounAnalyses holds every plural noun
        /// reading that was collected.
        /// </summary>
        private bool IsNumeralDisagreeingWithFollowingNoun(
    WordMetadata numeral,
    SyntaxNode node,
    SyntaxGraph graph,
    out List<WordMetadata> nounAnalyses)
        {
            nounAnalyses = null;

            if (!IsSmallDeclinableCardinal(numeral))
                return false;

            var rightNodes = FindNounNodesAfterNumeral(node, graph);
            if (rightNodes.Count == 0)
                return false;

            var candidateNouns = new List<WordMetadata>();

            foreach (var rightNode in rightNodes)
            {
                var pluralNouns = rightNode.Analyses
                    .Where(n => IsNounLike(n) && n.Dgs == 2)
                    .ToList();

                // A noun node with no plural noun reading gives no basis for a disagreement, so
                // the whole check answers false.
                if (pluralNouns.Count == 0)
                    return false;

                // A Linksnis 2 reading or a Gim 3 or 0 reading is treated as compatible with the
                // numeral, so the node cannot prove a disagreement.
                var anyNonAcceptableGenderOrCase = pluralNouns.Any(n =>
                    n.Linksnis == 2
                    || n.Gim == 3
                    || n.Gim == 0);

                if (anyNonAcceptableGenderOrCase)
                    return false;

                // A single reading that the numeral can modify clears the node and the whole
                // check.
                var exists = pluralNouns.Any(
                    n => NumeralCanModifyNoun(numeral, n));

                if (exists)
                    return false;

                candidateNouns.AddRange(pluralNouns);
            }

            nounAnalyses = candidateNouns;
            return true;
        }
        /// <summary>
        /// AppliedRules grows on every call, before any branch is taken. Only the first outgoing
        /// Modifier edge is considered. Without one, a disagreement with a following noun sets
        /// HardFail, and otherwise the score gets 1. With one, a null target gives 1, a compatible
        /// target gives 6, and an incompatible target sets HardFail and leaves the score unchanged.
        /// </summary>
        private void EvaluateNumeralNode(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph,
            ContextRuleResult result)
        {
            result.AppliedRules++;

            var modifier = graph.Outgoing(node.Index).FirstOrDefault(
                e => e.Type == SyntaxEdgeType.Modifier);

            if (modifier == null)
            {
                // skaitvardis po kurio nerandassi jokio daiktvardžio
                if (IsNumeralDisagreeingWithFollowingNoun(current, node, graph, out var nouns))
                {
                    result.HardFail = true;
                }
                else
                {
                    result.Score += 1;
                }
            }
            else
            {
                // skaitvardis po kurio randasi daiktavardis
                var target = modifier.TargetAnalysis;

                if (target == null)
                {
                    result.Score += 1;
                }
                else if (NumeralCanModifyNoun(current, target))
                {
                    // Ar giminė atitinka skaitvardį?
                    result.Score += 6;
                }
                else
                {
                    result.HardFail = true;
                }
            }
        }

        /// <summary>
        /// Walks left at most eight nodes, never past the clause start. For example, a node at 10
        /// in a clause starting at 4 checks 9 down to 4. It returns the first preposition known to
        /// _prepositionQuestions, unless that preposition already has its object between itself and
        /// the node. The walk stops at boundaries, commas and quoted words. It also stops at any
        /// word that is not a coordinator, insertion particle, adjective, numeral, genitive noun,
        /// temporal instrumental head or soft modifier adverb.
        /// </summary>
        private SyntaxNode FindNearestGoverningPrepositionToLeft(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || node.Clause == null)
                return null;

            for (var i = node.Index - 1; i >= node.Clause.Start && i >= node.Index - 8; i--)
            {
                var left = graph.GetNode(i);

                if (left == null || IsHardBoundaryNode(left))
                    break;

                // Non-word tokens other than commas are passed over without ending the search.
                if (!left.IsWord)
                {
                    if (left.Token != null && left.Token.IsComma)
                        break;

                    continue;
                }

                // QuoteStart/QuoteEnd neturi būti praleidžiami per sintaksinį ryšį.
                if (left.Token != null && left.Token.IsQuoted)
                    break;

                var norm = left.NormalizedText ?? "";

                // Text written in all capitals is read as an acronym, not as a preposition, so the
                // walk goes on past it.
                if (_prepositionQuestions.ContainsKey(norm)
                    && !IsAllCapsAcronym(left.Text))
                {
                    // A "per" followed by an adjective that has no Linksnis 4 adjective reading is
                    // passed over, and the search keeps moving left.
                    if (string.Equals(norm, "per", StringComparison.OrdinalIgnoreCase))
                    {
                        var nextNode = graph.GetNode(i + 1);
                        if (nextNode != null && nextNode.IsWord && nextNode.Analyses.Any(IsAdjective)
                            && !nextNode.Analyses.Any(a => IsAdjective(a) && a.Linksnis == 4))
                        {
                            continue;
                        }
                    }

                    // If the preposition's object already lies between it and the node, the node
                    // is outside that phrase. The method then returns null instead of looking
                    // further left.
                    if (HasPrepositionObjectHeadBetween(graph, left.Index, node.Index, norm))
                        return null;

                    return left;
                }
                else if (!IsCoordinatingNode(left)
                         && !IsNominalInsertionParticleText(norm)
                         && !left.Analyses.Any(IsAdjective)
                         && !left.Analyses.Any(IsNumeralLike))
                {
                    if (left.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                        continue;

                    if (IsTemporalInstrumentalPhraseHead(left, graph))
                        continue;

                    if (IsSoftModifierAdverbNode(left))
                        continue;

                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks strictly between the preposition and the node for a noun-like or numeral-like
        /// reading that answers any of the preposition's questions. A numeral whose Linksnis
        /// matches one of those questions also counts. The scan is empty when the two indexes are
        /// adjacent, and it stops at a boundary, a comma or another preposition.
        /// </summary>
        private bool HasPrepositionObjectHeadBetween(
            SyntaxGraph graph,
            int prepIndex,
            int nodeIndex,
            string prepText)
        {
            string[] questions;

            if (graph == null || string.IsNullOrEmpty(prepText))
                return false;

            if (!_prepositionQuestions.TryGetValue(prepText, out questions))
                return false;

            for (var k = prepIndex + 1; k < nodeIndex && k < graph.Nodes.Count; k++)
            {
                var between = graph.GetNode(k);

                if (between == null || IsHardBoundaryNode(between))
                    break;

                if (!between.IsWord)
                {
                    if (between.Token != null && between.Token.IsComma)
                        break;

                    continue;
                }

                var betweenNorm = between.NormalizedText ?? "";

                if (_prepositionQuestions.ContainsKey(betweenNorm))
                    break;

                var hasHead = between.Analyses.Any(a =>
                    (IsNounLike(a) || IsNumeralLike(a))
                    && CanAnswerAnyQuestion(a, questions));

                if (hasHead)
                    return true;

                var hasCaseNumeral = between.Analyses.Any(a =>
                    IsNumeralLike(a)
                    && NumeralCaseMatchesPreposition(a, questions));

                if (hasCaseNumeral)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps each question, lowercased, to a Linksnis value: ko to 2, kam to 3, ką to 4, kuo to
        /// 5, and kur or kame to 6. It returns on the first match and ignores unlisted questions.
        /// For example, the questions ["ko","ką"] with Linksnis 4 match on the second question.
        /// </summary>
        private static bool NumeralCaseMatchesPreposition(WordMetadata numeral, string[] questions)
        {
            if (numeral == null || questions == null)
                return false;

            foreach (var q in questions)
            {
                switch ((q ?? "").ToLowerInvariant())
                {
                    case "ko":
                        if (numeral.Linksnis == 2) return true;
                        break;
                    case "kam":
                        if (numeral.Linksnis == 3) return true;
                        break;
                    case "ką":
                        if (numeral.Linksnis == 4) return true;
                        break;
                    case "kuo":
                        if (numeral.Linksnis == 5) return true;
                        break;
                    case "kur":
                    case "kame":
                        if (numeral.Linksnis == 6) return true;
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for a word node whose text is exactly "metu" or "laiku" and that has a noun
        /// reading with Linksnis 5 or the "kuo" question. The immediately preceding word must also
        /// have a genitive noun reading. Scans treat such nodes as pass-through material.
        /// </summary>
        private bool IsTemporalInstrumentalPhraseHead(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || !node.IsWord)
                return false;

            var norm = node.NormalizedText ?? "";

            if (norm != "metu" && norm != "laiku")
                return false;

            if (!node.Analyses.Any(a => IsNounLike(a)
                && (a.Linksnis == 5 || HasQuestion(a, "kuo"))))
                return false;

            var prev = graph.GetNode(node.Index - 1);
            if (prev != null && prev.IsWord)
            {
                if (prev.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether current can sit inside the phrase on the way to the preposition's real
        /// object. A genitive nominal or modifier qualifies if a governed object follows within
        /// eight nodes. So does a temporal "metu" head. An oblique noun qualifies if a
        /// verbal-adjective bridge leads to the object, with plain adjectives allowed only for
        /// Linksnis 2 or 3 or the kam or ko questions. It also qualifies if a nominal bridge sits
        /// directly on its left and the object follows.
        /// </summary>
        private bool CanBeDependentInsidePrepositionalNominalPhrase(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph,
            SyntaxNode prep,
            string[] governingQuestions)
        {
            if (current == null || node == null || graph == null || prep == null || governingQuestions == null)
                return false;

            var clause = node.Clause;
            if (clause == null)
                return false;

            if (IsGenitiveNominal(current) || IsGenitiveModifier(current))
                return HasGovernedPrepositionObjectToRight(graph, clause, node.Index, governingQuestions, 8);

            if ((node.NormalizedText ?? "") == "metu" && IsNounLike(current))
            {
                if (current.Linksnis == 5 || HasQuestion(current, "kuo"))
                {
                    if (IsTemporalInstrumentalPhraseHead(node, graph))
                        return HasGovernedPrepositionObjectToRight(graph, clause, node.Index, governingQuestions, 8);
                }
            }

            if (IsNounLike(current)
                && IsObliqueNominalInsideParticipialPhrase(current)
                && HasVerbalAdjectiveDependentBridgeToGovernedObject(
                       graph,
                       clause,
                       node.Index,
                       governingQuestions,
                       allowPlainAdjectiveBridge: current.Linksnis == 2
                                                 || current.Linksnis == 3
                                                 || HasQuestion(current, "kam")
                                                 || HasQuestion(current, "ko")))
            {
                return true;
            }

            if (IsNounLike(current)
                && IsObliqueNominalInsideParticipialPhrase(current)
                && HasNominalBridgeImmediatelyToLeft(graph, node.Index)
                && HasGovernedPrepositionObjectToRight(graph, clause, node.Index, governingQuestions, 8))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the single node directly to the left is examined, and it must be a word with a
        /// verbal-adjective, adjective or genitive noun reading.
        /// </summary>
        private static bool HasNominalBridgeImmediatelyToLeft(SyntaxGraph graph, int index)
        {
            if (graph == null)
                return false;

            var left = graph.GetNode(index - 1);
            if (left == null || !left.IsWord)
                return false;

            return left.Analyses.Any(IsVerbalAdjectiveLike)
                || left.Analyses.Any(IsAdjective)
                || left.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a));
        }

        /// <summary>
        /// A noun-like reading counts as oblique when its Linksnis is 3 through 6, or when it
        /// answers one of the five listed questions.
        /// </summary>
        private static bool IsObliqueNominalInsideParticipialPhrase(WordMetadata analysis)
        {
            if (analysis == null || !IsNounLike(analysis))
                return false;

            if (analysis.Linksnis >= 3 && analysis.Linksnis <= 6)
                return true;

            return HasQuestion(analysis, "kam")
                   || HasQuestion(analysis, "ką")
                   || HasQuestion(analysis, "kuo")
                   || HasQuestion(analysis, "kur")
                   || HasQuestion(analysis, "kame");
        }

        /// <summary>
        /// A word node whose Analyses is null or empty, and whose text is not blank and is not a
        /// preposition, lets scans continue as if it were nominal.
        /// </summary>
        private static bool IsUnknownNominalBridgeNode(SyntaxNode node)
        {
            if (node == null || !node.IsWord)
                return false;

            if (node.Analyses != null && node.Analyses.Count > 0)
                return false;

            var norm = node.NormalizedText ?? "";

            if (string.IsNullOrWhiteSpace(norm))
                return false;

            if (_prepositionQuestions.ContainsKey(norm))
                return false;

            return true;
        }

        /// <summary>
        /// Starting at a preposition nested inside the phrase, this looks for a noun that answers
        /// that preposition's questions. The limit is the smallest of clause end, maxIndex and the
        /// preposition index plus 8. On success the out value is the index after that head, so the
        /// caller resumes there. On failure it stays at embeddedPrepIndex. Example: a preposition
        /// at 12, clause end 30 and maxIndex 16 give a limit of 16; a head at 14 yields 15.
        /// </summary>
        private bool TrySkipEmbeddedPrepositionalPhraseInsideNominalComplement(
            SyntaxGraph graph,
            ClauseInfo clause,
            int embeddedPrepIndex,
            int maxIndex,
            out int afterEmbeddedPhraseIndex)
        {
            string[] embeddedQuestions;

            afterEmbeddedPhraseIndex = embeddedPrepIndex;

            if (graph == null || clause == null)
                return false;

            if (embeddedPrepIndex < 0 || embeddedPrepIndex >= graph.Nodes.Count)
                return false;

            var embeddedPrep = graph.GetNode(embeddedPrepIndex);

            if (embeddedPrep == null || !embeddedPrep.IsWord)
                return false;

            var embeddedNorm = embeddedPrep.NormalizedText ?? "";

            if (!_prepositionQuestions.TryGetValue(embeddedNorm, out embeddedQuestions))
                return false;

            var embeddedMax = Math.Min(Math.Min(clause.End, maxIndex), embeddedPrepIndex + 8);

            if (embeddedMax <= embeddedPrepIndex)
                return false;

            var hasHead = false;
            var lastHeadIndex = -1;

            for (int i = embeddedPrepIndex + 1; i <= embeddedMax && i < graph.Nodes.Count; i++)
            {
                var inner = graph.GetNode(i);

                if (inner == null || IsHardBoundaryNode(inner))
                    break;

                if (!inner.IsWord)
                {
                    if (inner.Token != null && inner.Token.IsComma)
                        break;

                    continue;
                }

                var innerNorm = inner.NormalizedText ?? "";

                if (_prepositionQuestions.ContainsKey(innerNorm))
                    break;

                // A finite-verb reading without a noun or verbal-adjective reading ends the nested
                // phrase before any head is found.
                if (inner.Analyses.Any(IsFiniteVerb)
                    && !inner.Analyses.Any(IsNounLike)
                    && !inner.Analyses.Any(IsVerbalAdjectiveLike))
                    break;

                // The search stops at the first matching head, so only that head's index sets the
                // resume point.
                if (inner.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, embeddedQuestions)))
                {
                    hasHead = true;
                    lastHeadIndex = i;
                    break;
                }

                if (IsCoordinatingNode(inner)
                    || IsNominalInsertionParticleText(innerNorm)
                    || IsUnknownNominalBridgeNode(inner)
                    || inner.Analyses.Any(IsNounLike)
                    || inner.Analyses.Any(IsAdjective)
                    || inner.Analyses.Any(IsNumeralLike)
                    || inner.Analyses.Any(IsVerbalAdjectiveLike)
                    || IsTemporalInstrumentalPhraseHead(inner, graph)
                    || IsSoftModifierAdverbNode(inner))
                {
                    continue;
                }

                break;
            }

            if (!hasHead || lastHeadIndex < 0)
                return false;

            afterEmbeddedPhraseIndex = lastHeadIndex + 1;
            return true;
        }

        /// <summary>
        /// Scans right at most ten nodes within the clause for the governed object reached through
        /// adjective-like words. A verbal adjective, or a plain adjective when allowed, succeeds if
        /// the same node has a governed noun reading. Otherwise it marks the bridge as seen, after
        /// which a governed noun succeeds and genitive nouns are passed over. Nested prepositional
        /// phrases are jumped, and an unskippable one stops the scan.
        /// </summary>
        private bool HasVerbalAdjectiveDependentBridgeToGovernedObject(
            SyntaxGraph graph,
            ClauseInfo clause,
            int dependentIndex,
            string[] governingQuestions,
            bool allowPlainAdjectiveBridge = true)
        {
            if (graph == null || clause == null || governingQuestions == null)
                return false;

            var seenAdjective = false;
            var maxIndex = Math.Min(clause.End, dependentIndex + 10);

            for (int i = dependentIndex + 1; i <= maxIndex && i < graph.Nodes.Count; i++)
            {
                var right = graph.GetNode(i);

                if (right == null || IsHardBoundaryNode(right))
                    break;

                if (!right.IsWord)
                {
                    if (right.Token != null && right.Token.IsComma)
                        break;

                    continue;
                }

                var norm = right.NormalizedText ?? "";

                if (_prepositionQuestions.ContainsKey(norm))
                {
                    int afterEmbedded;

                    if (!TrySkipEmbeddedPrepositionalPhraseInsideNominalComplement(
                            graph,
                            clause,
                            i,
                            maxIndex,
                            out afterEmbedded))
                    {
                        break;
                    }

                    // Setting i one short lets the loop increment land exactly on the index after
                    // the nested phrase's head.
                    i = afterEmbedded - 1;
                    continue;
                }

                if (right.Analyses.Any(IsFiniteVerb)
                    && !right.Analyses.Any(IsNounLike)
                    && !right.Analyses.Any(IsVerbalAdjectiveLike))
                    break;

                if (right.Analyses.Any(IsVerbalAdjectiveLike)
                    || (allowPlainAdjectiveBridge && right.Analyses.Any(IsAdjective)))
                {
                    if (right.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, governingQuestions)))
                        return true;

                    // Once set, seenAdjective stays true for the rest of the scan, including
                    // across later modifiers.
                    seenAdjective = true;
                    continue;
                }

                if (seenAdjective)
                {
                    if (right.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, governingQuestions)))
                        return true;
                }

                if (seenAdjective)
                {
                    if (right.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                        continue;
                }

                if (IsCoordinatingNode(right)
                    || IsNominalInsertionParticleText(norm)
                    || IsUnknownNominalBridgeNode(right)
                    || right.Analyses.Any(IsAdjective)
                    || right.Analyses.Any(IsNumeralLike)
                    || right.Analyses.Any(IsNounLike)
                    || right.Analyses.Any(IsVerbalAdjectiveLike)
                    || IsSoftModifierAdverbNode(right))
                {
                    continue;
                }

                break;
            }

            return false;
        }

        /// <summary>
        /// Scans right from startIndex for a noun that answers the governing questions. Each
        /// modifier-like word or qualifying comma resets the end to the smaller of clause end and
        /// that index plus window, so long chains can reach past startIndex plus window. For
        /// example, a window of 8 from 10 gives an end of 18, and passing an adjective at 15 moves
        /// it to 23. Nested prepositional phrases are jumped, and a finite verb without a nominal
        /// reading stops the scan.
        /// </summary>
        private bool HasGovernedPrepositionObjectToRight(
            SyntaxGraph graph,
            ClauseInfo clause,
            int startIndex,
            string[] governingQuestions,
            int window)
        {
            if (graph == null || clause == null || governingQuestions == null)
                return false;

            var end = Math.Min(clause.End, startIndex + window);

            for (int i = startIndex + 1; i <= end && i < graph.Nodes.Count; i++)
            {
                var right = graph.GetNode(i);
                if (right == null || IsHardBoundaryNode(graph, right))
                    break;

                if (!right.IsWord)
                {
                    if (right.Token != null && right.Token.IsComma)
                    {
                        var afterCommaIndex = i + 1;
                        var afterComma = graph.GetNode(afterCommaIndex);

                        // A comma followed by "tiek" is simply stepped over, without moving the
                        // window end.
                        if (afterComma == null
                            || !afterComma.IsWord
                            || !string.Equals(afterComma.NormalizedText, "tiek", StringComparison.OrdinalIgnoreCase))
                        {
                            // If a "kaip" apposition starting at this comma can be skipped, the
                            // scan resumes after it.
                            var compactKaipSkipTo = TrySkipKaipAppositionToRight(graph, clause, i);

                            if (compactKaipSkipTo > i)
                            {
                                i = compactKaipSkipTo - 1;
                                continue;
                            }

                            // Past this check, the comma is kept only when a nominal, adjective or
                            // unknown word follows it, and then the window end is moved forward
                            // from the comma.
                            if (afterComma == null
                                || !afterComma.IsWord
                                || !(afterComma.Analyses.Any(IsNounLike)
                                     || afterComma.Analyses.Any(IsAdjective)
                                     || IsUnknownNominalBridgeNode(afterComma)))
                            {
                                break;
                            }

                            end = Math.Min(clause.End, i + window);
                            continue;
                        }
                    }
                    continue;
                }

                var norm = right.NormalizedText ?? "";

                if (_prepositionQuestions.ContainsKey(norm))
                {
                    int afterEmbedded;

                    if (!TrySkipEmbeddedPrepositionalPhraseInsideNominalComplement(
                            graph,
                            clause,
                            i,
                            end,
                            out afterEmbedded))
                    {
                        break;
                    }

                    i = afterEmbedded - 1;
                    continue;
                }

                if (right.Analyses.Any(IsFiniteVerb)
                    && !right.Analyses.Any(IsNounLike)
                    && !right.Analyses.Any(IsVerbalAdjectiveLike))
                    break;

                // The first noun reading that answers any governing question ends the scan with
                // true.
                if (right.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, governingQuestions)))
                    return true;

                if (IsCoordinatingNode(right)
                    || IsNominalInsertionParticleText(norm)
                    || IsUnknownNominalBridgeNode(right)
                    || right.Analyses.Any(IsNounLike)
                    || right.Analyses.Any(IsAdjective)
                    || right.Analyses.Any(IsNumeralLike)
                    || right.Analyses.Any(IsVerbalAdjectiveLike)
                    || IsTemporalInstrumentalPhraseHead(right, graph)
                    || IsSoftModifierAdverbNode(right))
                {
                    end = Math.Min(clause.End, i + window);
                    continue;
                }

                break;
            }

            return false;
        }

        /// <summary>
        /// For a singular noun reading with Linksnis at least 1, looks left up to four nodes. It
        /// seeks a numeral analysis with Dgs 2, nonzero Gim, not a large lexeme, and the same
        /// Linksnis as the noun. It passes only over nodes with adjective readings and no noun
        /// reading. For example, with a numeral at 3, an adjective at 4 and the noun at 5, index 4
        /// is passed and index 3 returns true. Any other node, or any non-word node, gives false.
        /// </summary>
        private bool IsSingularNounAfterPluralNumeral(WordMetadata noun, SyntaxNode node, SyntaxGraph graph)
        {
            if (noun == null || node == null || graph == null)
                return false;

            if (noun.Dgs != 1 || noun.Linksnis < 1)
                return false;

            for (int i = node.Index - 1; i >= 0 && i >= node.Index - 4; i--)
            {
                var left = graph.GetNode(i);

                if (left == null || !left.IsWord)
                    return false;

                if (left.Analyses.Any(a => IsNumeralLike(a)
                                           && a.Dgs == 2
                                           && a.Gim != 0
                                           && !IsLargeNumeralLexeme(a)
                                           && a.Linksnis == noun.Linksnis))
                {
                    return true;
                }

                if (!left.Analyses.Any(IsAdjective) || left.Analyses.Any(IsNounLike))
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the noun reading has a Linksnis other than 2 and at least 1, and the word
        /// directly to its left has a large-numeral reading. That left word must also have no noun
        /// reading that is not numeral-like, because such a reading could make the left word a
        /// plain noun instead.
        /// </summary>
        private bool IsNounNotGenitivePluralAfterLargeNumeral(WordMetadata noun, SyntaxNode node, SyntaxGraph graph)
        {
            if (noun == null || node == null || graph == null)
                return false;

            if (noun.Linksnis == 2 || noun.Linksnis < 1)
                return false;

            var left = graph.GetNode(node.Index - 1);

            if (left == null || !left.IsWord
                || !left.Analyses.Any(IsLargeNumeralLexeme))
            {
                return false;
            }

            var hasNounReading = left.Analyses.Any(a => !IsNumeralLike(a) && IsNounLike(a));

            if (hasNounReading)
                return false;

            return true;
        }
    }
}
