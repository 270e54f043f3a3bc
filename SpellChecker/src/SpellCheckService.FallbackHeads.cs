/*
 * Works out which word a modifier, participle or determiner attaches to in a sentence's syntax
 * graph, and when such a word may stand alone in place of an omitted noun.
 * FindFallbackHeadForModifierEvaluationInDirection walks a bounded window of nodes away from a
 * modifier. It jumps over ", kaip …" appositions through TrySkipKaipAppositionToRight and passes
 * other modifiers, returning the nearest agreeing non-genitive noun, or else the nearest agreeing
 * genitive one. The CanUse…Fallback predicates and IsEllipticSubstantivizedDeterminer license a
 * head-less reading; most of them refuse it when HasNominalHeadCandidateToRight finds a
 * case-agreeing noun close by. The remaining helpers compare analyses field by field, match fixed
 * lexeme ids and word prefixes, and inspect punctuation just before a clause.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Scans node by node from the modifier, rightward for a positive direction and leftward
        /// for a negative one, covering at most 10 positions and never crossing the clause start or
        /// end. It returns the first noun-like analysis that has a nonzero case, is not genitive
        /// and agrees with modifierAnalysis. An agreeing genitive noun is only remembered and is
        /// returned when the scan ends without a better head. Null arguments give null.
        /// </summary>
        private WordMetadata FindFallbackHeadForModifierEvaluationInDirection(
       SyntaxNode modifierNode,
       SyntaxGraph graph,
       ClauseInfo clause,
       WordMetadata modifierAnalysis,
       int direction)
        {
            if (modifierNode == null || graph == null || clause == null || modifierAnalysis == null)
                return null;

            // Worked example: a modifier at index 5 in a clause spanning 0..30 gives limit 15
            // going right and max(0, -5) = 0 going left; both bounds are inclusive.
            int limit = direction > 0
                ? Math.Min(clause.End, modifierNode.Index + 10)
                : Math.Max(clause.Start, modifierNode.Index - 10);

            WordMetadata genitiveNominalCandidate = null;

            // The loop condition switches its comparison with the direction, so one loop serves
            // both scan directions.
            for (int i = modifierNode.Index + direction; direction > 0 ? i <= limit : i >= limit; i += direction)
            {
                var node = graph.GetNode(i);

                // A missing node or a hard boundary ends the search, and any genitive candidate
                // found so far is still returned below.
                if (node == null || IsHardBoundaryNode(node))
                    break;

                if (!node.IsWord)
                {
                    // Rightward, a comma is either skipped together with a following "kaip"
                    // apposition or passed only when a coordinating word, "bet" or "o" follows it.
                    // Leftward, every comma ends the search.
                    if (node.Token != null && node.Token.IsComma)
                    {
                        // The helper returns the comma's own index when no apposition applies, so
                        // after > i means a skip happened. The helper always looks to the right,
                        // so its result is used only in rightward scans.
                        int after = TrySkipKaipAppositionToRight(graph, clause, i);

                        if (direction > 0 && after > i)
                        {
                            i = after - 1; // loop increment lands on `after`
                            continue;
                        }

                        if (direction <= 0)
                            break;

                        var nextNode = graph.GetNode(i + 1);
                        string nextNorm = nextNode?.NormalizedText ?? "";

                        bool continuesCoordinationOrComparison =
                            nextNode != null
                            && nextNode.IsWord
                            && (IsCoordinatingNode(nextNode)
                                || string.Equals(nextNorm, "bet", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(nextNorm, "o", StringComparison.OrdinalIgnoreCase));

                        // Example: in "geri, bet …" the scan continues past the comma; a comma
                        // followed by an ordinary noun ends it.
                        if (!continuesCoordinationOrComparison)
                            break;
                    }

                    // Punctuation other than a comma is passed over without ending the scan.
                    continue;
                }

                // A word that is a key of _prepositionQuestions starts a prepositional phrase,
                // which closes the window.
                if (_prepositionQuestions.ContainsKey(node.NormalizedText))
                    break;

                // A finite-verb reading closes the window, except for texts listed in
                // _nonPredicatePossessivePronounTexts or words judged to be instrumental nouns.
                // Those words fall through to the checks below.
                if (node.Analyses.Any(IsFiniteVerb)
                    && !_nonPredicatePossessivePronounTexts.Contains(node.NormalizedText ?? "")
                    && !LooksLikeInstrumentalNounRatherThanVerb(node, graph))
                    break;

                // The intensifier pronoun "pats/patsai" is skipped; the actual
                // head usually lies beyond it, e.g.
                // "tuos abu pačios ... pats patsai susitarė".
                if (node.Analyses.Any(IsPatsIntensifierPronoun))
                    continue;

                // A node with any noun-like reading is fully handled here: it returns a head,
                // possibly becomes the genitive candidate, and otherwise is passed over. The
                // modifier checks further down are never reached for it.
                if (node.Analyses.Any(IsNounLike))
                {
                    // First accept an actual case-bearing nominal head.
                    var cased = node.Analyses.FirstOrDefault(a =>
                        IsNounLike(a)
                        && a.Linksnis != 0
                        && !IsGenitiveNominal(a)
                        && AdjectiveMatchesNoun(modifierAnalysis, a, true, true));

                    if (cased != null)
                        return cased;

                    // Then keep a genitive candidate only provisionally. This
                    // preserves dependent attributes like "darbo užmokesčio".
                    // If a nominative/oblique noun follows within the scan
                    // window, that later noun wins; otherwise this fallback is
                    // used for "bendradarbiavimo trukmė" / "veiklos rezultatų įvertinimas".
                    var genitive = node.Analyses.FirstOrDefault(a =>
                        IsNounLike(a)
                        && a.Linksnis != 0
                        && IsGenitiveNominal(a)
                        && AdjectiveMatchesNoun(modifierAnalysis, a, true, true));

                    // Only the first, nearest agreeing genitive is kept; genitives found later
                    // never replace it.
                    if (genitive != null && genitiveNominalCandidate == null)
                        genitiveNominalCandidate = genitive;

                    continue;
                }

                // The evaluative/deadjectival modifier may be separated from
                // its noun by another licensing modifier or by a substantivized
                // participle/deverbative adjective, e.g.
                // "reikalavimų neatitinkantys rezultatai" or
                // "tiesiogiai susiję subjektai". Scan past these constructions
                // so coordinated evaluatives can share the same later noun.
                if (node.Analyses.Any(IsAdjective)
                    || node.Analyses.Any(IsNumeralLike)
                    || node.Analyses.Any(IsInfinitive)
                    || node.Analyses.Any(IsVerbalAdjectiveLike)
                    || IsSoftModifierAdverbNode(node))
                    continue;
            }

            // Reached when the window is used up or the loop broke: the nearest agreeing genitive
            // noun, or null.
            return genitiveNominalCandidate;
        }

        /// <summary>
        /// Returns the index at which the caller should resume scanning. That is commaIndex itself
        /// when "kaip" does not directly follow the comma inside the clause. It is the index after
        /// the closing comma when the appositive holds only adjectives, numerals, genitive nouns or
        /// soft adverbs. Otherwise it is the index of the first word that does not fit. Example:
        /// commas at 4 and 8, "kaip" at 5 and adjectives at 6–7 give 9.
        /// </summary>
        private int TrySkipKaipAppositionToRight(
    SyntaxGraph graph,
    ClauseInfo clause,
    int commaIndex)
        {
            if (graph == null || clause == null)
                return commaIndex;

            int kaipIndex = commaIndex + 1;

            // Both the clause end and the node count bound the look-ahead.
            if (kaipIndex > clause.End || kaipIndex >= graph.Nodes.Count)
                return commaIndex;

            SyntaxNode kaip = graph.GetNode(kaipIndex);

            if (kaip == null || !kaip.IsWord)
                return commaIndex;

            if (!string.Equals(kaip.NormalizedText, "kaip", StringComparison.OrdinalIgnoreCase))
                return commaIndex;

            // Pattern: X, kaip Y, Z
            // The comma before "kaip" starts an apposition. This must not block the head search.
            // We skip only the appositive phrase until the next clause comma.
            int i = kaipIndex + 1;

            // i lives outside the loop so that the position where the loop stops can be returned
            // at the end.
            for (; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                var node = graph.GetNode(i);

                // Stopping here returns the boundary index, so the caller resumes on the boundary
                // and ends its own scan there.
                if (node == null || IsHardBoundaryNode(node))
                    break;

                if (!node.IsWord)
                {
                    // Returning the position after the closing comma makes the caller's next step
                    // land just past the apposition.
                    if (node.Token != null && node.Token.IsComma)
                        return i + 1;

                    continue;
                }

                // A finite verb inside the appositive phrase stops the skip.
                // Example: "kaip buvo sutarta" is not an appositive noun phrase.
                if (node.Analyses.Any(IsFiniteVerb))
                    break;

                // Continue through appositive noun-phrase material.
                if (node.Analyses.Any(IsAdjective)
                    || node.Analyses.Any(IsNumeralLike)
                    || node.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a))
                    || IsSoftModifierAdverbNode(node))
                    continue;

                // Unknown/non-adjective word inside "kaip ..." phrase: stop skipping.
                return i;
            }

            return i;
        }

        /// <summary>
        /// Decides whether a substantivized participle reading may act as a head with no noun. The
        /// checks run in order, and the first conclusive one wins. An outgoing Modifier or
        /// PredicateComplement edge from this exact reading licenses it at once. Otherwise a
        /// genitive (Linksnis 2) reading that disagrees with a preceding nominative head is
        /// refused, and so is any reading that has a noun head candidate to its right.
        /// </summary>
        private bool CanUseSubstantivizedParticipleFallback(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (!IsSubstantivizedParticipleNounLike(current))
                return false;

            // If this exact participle already has an outgoing modifier/predicate-complement
            // edge, the fallback is allowed.
            bool hasOutgoingDependency = graph.Outgoing(node.Index).Any(e =>
                (e.Type == SyntaxEdgeType.Modifier
                 || e.Type == SyntaxEdgeType.PredicateComplement)
                && e.SourceAnalysis != null
                && SameMorphAnalysis(current, e.SourceAnalysis));

            if (hasOutgoingDependency)
                return true;

            // A participle that disagrees with a preceding nominative head is
            // left to the graph analysis.
            if (current.Linksnis == 2
                && ParticipleDisagreesWithPrecedingNominativeHead(current, node, graph))
            {
                return false;
            }

            // If a noun/NP head exists nearby to the right, let the graph analysis handle it.
            if (HasNominalHeadCandidateToRight(node, graph))
                return false;

            return true;
        }

        /// <summary>
        /// Only a nominative reading directly after the word "tik" or "vien" qualifies, and only
        /// when no noun head candidate follows. The previous word is compared case-sensitively,
        /// unlike most other text checks in this class.
        /// </summary>
        private bool CanUseSubstantivizedContrastiveAdjectiveFallback(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            // Nominative "kita"/"viena" after "tik"/"vien" can head a NP on its
            // own unless a following noun supplies the case-bearing head.
            if (current.Linksnis != 1)
                return false;

            var prev = graph.GetNode(node.Index - 1);
            if (prev == null || !prev.IsWord)
                return false;

            string prevNorm = prev.NormalizedText ?? "";
            if (prevNorm != "tik" && prevNorm != "vien")
                return false;

            if (HasNominalHeadCandidateToRight(node, graph))
                return false;

            return true;
        }

        /// <summary>
        /// An analysis with Linksnis 3 is licensed whenever no noun head candidate lies to its
        /// right; no lexical condition applies.
        /// </summary>
        private bool CanUseSubstantivizedObliqueAdjectiveFallback(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (current.Linksnis != 3)
                return false;

            if (HasNominalHeadCandidateToRight(node, graph))
                return false;

            return true;
        }

        /// <summary>
        /// Looks up to eight positions right, inside the node's clause, for a noun that could head
        /// node. A hard boundary, a comma, a preposition or a finite verb ends the search with
        /// false. A noun directly after a coordinating word, or a noun agreeing in case, gives
        /// true.
        /// </summary>
        private bool HasNominalHeadCandidateToRight(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || node.Clause == null)
                return false;

            // Example: a node at 10 in a clause ending at 14 gives max 14; if the clause ends at
            // 30, max is 18.
            int max = Math.Min(node.Clause.End, node.Index + 8);

            for (int i = node.Index + 1; i <= max && i < graph.Nodes.Count; i++)
            {
                var rightNode = graph.GetNode(i);

                if (rightNode == null || IsHardBoundaryNode(rightNode))
                    break;

                if (!rightNode.IsWord)
                {
                    if (rightNode.Token != null && rightNode.Token.IsComma)
                        break;

                    continue;
                }

                // A preposition or a finite verb closes the search.
                if (_prepositionQuestions.ContainsKey(rightNode.NormalizedText)
                    || rightNode.Analyses.Any(IsFiniteVerb))
                    break;

                // After a conjunction, a nominative participle leaves the fallback
                // licensed; a noun directly after the conjunction is a head candidate.
                if (IsCoordinatingNode(rightNode))
                {
                    // Same-case coordinated participle: "atliekančią jį ir turinčią
                    // galimybę" — the noun to the left was already bound before the
                    // conjunction, so the fallback is still licensed if a verbal
                    // adjective follows.
                    bool coordinatedParticipleFollows = false;
                    // Example: a conjunction at 11 with max 18 gives coordLimit 17, so the
                    // look-ahead also stays inside the outer window.
                    int coordLimit = Math.Min(max, i + 6);

                    for (int j = i + 1; j <= coordLimit && j < graph.Nodes.Count; j++)
                    {
                        var afterConj = graph.GetNode(j);

                        if (afterConj == null || IsHardBoundaryNode(afterConj))
                            break;

                        if (!afterConj.IsWord)
                        {
                            // Non-comma punctuation is passed over, while a comma ends the
                            // look-ahead.
                            if (afterConj.Token == null || !afterConj.Token.IsComma)
                                continue;

                            break;
                        }

                        // Only a nominative (Linksnis 1) verbal-adjective reading counts as the
                        // coordinated participle.
                        if (afterConj.Analyses.Any(a => IsVerbalAdjectiveLike(a) && a.Linksnis == 1))
                        {
                            coordinatedParticipleFollows = true;
                            break;
                        }
                    }

                    if (coordinatedParticipleFollows)
                        break; // fallback licensed

                    // Only the word directly after the conjunction is tested as a noun head.
                    var afterConjunction = graph.GetNode(i + 1);

                    if (afterConjunction == null
                        || !afterConjunction.IsWord
                        || !afterConjunction.Analyses.Any(IsNounLike))
                    {
                        break;
                    }

                    return true;
                }

                // An instrumental temporal/status modifier ("paskutiniaisiais metais")
                // may sit between a nominative participle and its noun head; skip it.
                // Otherwise a case-agreeing noun is a head candidate.
                if (!IsTemporalInstrumentalPhraseHead(rightNode, graph))
                {
                    var afterTemporal = graph.GetNode(i + 1);

                    if (!rightNode.Analyses.Any(IsNounLike)
                        || !IsTemporalInstrumentalPhraseHead(afterTemporal, graph))
                    {
                        // Every analysis of node is paired with every noun analysis of rightNode,
                        // and one matching pair is enough. Case 0 on either side matches any case.
                        // When node's analysis has Linksnis 3, number must also match unless
                        // either side is 0. Example: Linksnis 3 with Dgs 1 against Linksnis 3 with
                        // Dgs 2 fails.
                        if (rightNode.Analyses.Any(IsNounLike)
                            && rightNode.Analyses.Any(rightAnalysis =>
                                IsNounLike(rightAnalysis)
                                && node.Analyses.Any(a =>
                                    (a.Linksnis == 0
                                     || rightAnalysis.Linksnis == 0
                                     || a.Linksnis == rightAnalysis.Linksnis)
                                    && (a.Linksnis != 3
                                        || a.Dgs == 0
                                        || rightAnalysis.Dgs == 0
                                        || a.Dgs == rightAnalysis.Dgs))))
                        {
                            return true;
                        }
                    }
                }
            }

            // Words that are neither nouns nor stop words, such as adjectives or adverbs, are
            // passed over, so only a boundary or the window end leads here.
            return false;
        }

        /// <summary>
        /// Returns false only when node has analyses and none equals current field by field. Null
        /// arguments count as a match.
        /// </summary>
        private static bool NodeContainsAnalysis(SyntaxNode node, WordMetadata current)
        {
            if (node == null || current == null)
                return true;

            // A node without stored analyses has nothing to compare against,
            // so do not reject the dependency.
            if (node.Analyses == null || node.Analyses.Count == 0)
                return true;

            return node.Analyses.Any(a => SameMorphAnalysis(a, current));
        }

        /// <summary>
        /// Compares seven fields rather than references, so two separately built objects with equal
        /// Id, Fnr, Fid, Linksnis, Gim, Dgs and Asmenuote are the same reading.
        /// </summary>
        private static bool SameMorphAnalysis(WordMetadata a, WordMetadata b)
        {
            if (a == null || b == null)
                return false;

            return a.Id == b.Id
                && a.Fnr == b.Fnr
                && a.Fid == b.Fid
                && a.Linksnis == b.Linksnis
                && a.Gim == b.Gim
                && a.Dgs == b.Dgs
                && a.Asmenuote == b.Asmenuote;
        }

        /// <summary>
        /// Applies only to edges whose Reason is exactly this text, compared ordinally and
        /// case-sensitively. Gender and number each match when equal or when either side is 0, and
        /// case is not compared at all.
        /// </summary>
        private static bool IsObjectOrientedPredicateComplementAgreement(SyntaxEdge edge, WordMetadata adj, WordMetadata noun)
        {
            if (edge == null || adj == null || noun == null)
                return false;

            if (!string.Equals(edge.Reason, "object-oriented predicate complement", StringComparison.Ordinal))
                return false;

            // Object-oriented predicates may be present with false/zero gender/number
            // metadata depending on the morphological dictionary row. Do not force
            // agreement for that known edge type only.
            bool genderOk = adj.Gim == 0 || noun.Gim == 0 || adj.Gim == noun.Gim;
            bool numberOk = adj.Dgs == 0 || noun.Dgs == 0 || adj.Dgs == noun.Dgs;
            return genderOk && numberOk;
        }

        /// <summary>
        /// Decides whether a determiner, numeral or "tas" form stands in for an omitted noun. The
        /// cues are tested in a fixed order, and the first conclusive one wins. A
        /// preposition-object edge, or a preceding preposition or "kaip", licenses it even if the
        /// word has outgoing edges. Otherwise such outgoing edges refuse it, before the case,
        /// neighbour, contrast and coordination cues are tried.
        /// </summary>
        private bool IsEllipticSubstantivizedDeterminer(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            bool pronounInPlace =
        IsAdjective(current)
        || IsNumeralLike(current)
        || IsTasPronounForm(current);

            if (!pronounInPlace)
                return false;

            // Being an adjective or a "tas" form alone is not enough; the reading must also be a
            // numeral or one of the listed lexeme ids.
            if (!IsNumeralLike(current) && !IsDeterminerLikeByLexemeId(current))
                return false;

            // A pronoun that is the object of a preposition (e.g. "su visais")
            // is treated as substantivized.
            if (graph.Incoming(node.Index).Any(e => e.Type == SyntaxEdgeType.PrepositionObject))
                return true;

            // The same holds for a pronoun right after a preposition or "kaip":
            // "į tuos", "kaip visi".
            var prevGovNode = graph.GetNode(node.Index - 1);
            // Membership in _prepositionQuestions serves as the preposition test here, as in the
            // head-search methods.
            if (prevGovNode != null && prevGovNode.IsWord && _prepositionQuestions.ContainsKey(prevGovNode.NormalizedText ?? ""))
                return true;

            if (prevGovNode != null && prevGovNode.IsWord
                && string.Equals(prevGovNode.NormalizedText, "kaip", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A pronoun that already carries an outgoing modifier/predicate-complement
            // edge is already a head and must not be substantivized independently.
            if (graph.Outgoing(node.Index).Any(e =>
                    e.Type == SyntaxEdgeType.Modifier
                    || e.Type == SyntaxEdgeType.PredicateComplement))
            {
                return false;
            }

            // If this block does not return, control falls through to the remaining cues rather
            // than refusing.
            if (current.Linksnis == 1 || HasQuestion(current, "kas"))
            {
                // The nominative substantivization requires a finite verb
                // within +/-4 tokens and no nominative noun right after the
                // determiner; a plural numeral followed by an accusative noun
                // is not substantivized either.
                if (HasFiniteVerbNearby(node, graph))
                {
                    var nextNode = graph.GetNode(node.Index + 1);

                    bool nominativeNounFollows =
                        nextNode != null
                        && nextNode.IsWord
                        && nextNode.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1);

                    // Example: a plural numeral followed by a noun whose noun readings are all
                    // accusative (Linksnis 4) is not substantivized by this block. A nominative
                    // noun reading after the word is caught by nominativeNounFollows instead.
                    bool pluralNumeralWithAccusativeNoun =
                        IsNumeralLike(current)
                        && current.Dgs == 2
                        && nextNode != null
                        && nextNode.IsWord
                        && nextNode.Analyses.Any(IsNounLike)
                        && nextNode.Analyses.Where(IsNounLike).All(a => a.Linksnis == 4);

                    if (!nominativeNounFollows && !pluralNumeralWithAccusativeNoun)
                        return true;
                }
            }

            // Linksnis 6, or the "kur" question, licenses the reading regardless of neighbouring
            // words.
            if (current.Linksnis == 6 || HasQuestion(current, "kur"))
                return true;

            // A following "iš", a genitive personal pronoun, a "kas" pronoun or
            // a genitive plural adjective marks the determiner as substantivized.
            var nextForSubst = graph.GetNode(node.Index + 1);
            if (nextForSubst != null && nextForSubst.IsWord)
            {
                string nextNorm = nextForSubst.NormalizedText ?? "";

                // These texts are compared exactly, case-sensitively, against the normalized text.
                if (nextNorm == "iš" || nextNorm == "jų" || nextNorm == "mūsų" || nextNorm == "jūsų")
                    return true;

                if (nextForSubst.Analyses.Any(IsKasPronounForm))
                    return true;

                if (nextForSubst.Analyses.Any(a =>
                    IsAdjective(a)
                    && a.Linksnis == 2
                    && a.Dgs == 2))
                {
                    return true;
                }
            }

            // A "vien…"/"kit…" pair within eight positions licenses it as well.
            if (HasContrastiveDeterminerPairNearby(node, graph))
                return true;

            // After a conjunction, an earlier same-case adjective or participle
            // shows that the determiner stands in for an omitted noun.
            var prevForPlural = graph.GetNode(node.Index - 1);

            if (prevForPlural != null && prevForPlural.IsWord)
            {
                string prevNorm = prevForPlural.NormalizedText ?? "";

                if (IsCoordinatingTokenText(prevNorm)
                    || string.Equals(prevNorm, "bet", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prevNorm, "o", StringComparison.OrdinalIgnoreCase))
                {
                    // Looks back at most 12 positions without regard to the clause start, and
                    // begins two positions back so that the conjunction itself is skipped.
                    // Example: a node at 20 scans 18 down to 8.
                    int lowerBound = Math.Max(0, node.Index - 12);

                    for (int back = node.Index - 2; back >= lowerBound; back--)
                    {
                        var earlierNode = graph.GetNode(back);

                        if (earlierNode == null || IsHardBoundaryNode(earlierNode))
                            break;

                        if (!earlierNode.IsWord)
                            continue;

                        // Only case must agree here; gender and number are not compared.
                        if (earlierNode.Analyses.Any(a =>
                            (IsAdjective(a) || IsVerbalAdjectiveLike(a))
                            && a.Linksnis == current.Linksnis))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Checks up to four positions on each side, excluding the node itself. Missing or
        /// hard-boundary nodes are skipped rather than ending the search, and a verbal-adjective
        /// reading counts as well as a finite verb.
        /// </summary>
        private bool HasFiniteVerbNearby(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null)
                return false;

            int start = Math.Max(0, node.Index - 4);
            int end = Math.Min(graph.Nodes.Count - 1, node.Index + 4);

            for (int i = start; i <= end; i++)
            {
                if (i == node.Index)
                    continue;

                var n = graph.GetNode(i);

                if (n == null || IsHardBoundaryNode(n))
                    continue;

                if (n.Analyses.Any(a => IsFiniteVerb(a) || IsVerbalAdjectiveLike(a)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the finite-verb node nearest to index within window positions on either side, or
        /// null. The scan runs left to right and only a strictly smaller distance replaces the
        /// best, so a tie keeps the left node. Example: index 10 with verbs at 8 and 12 gives 8.
        /// </summary>
        private SyntaxNode FindNearestFiniteVerbByDistance(SyntaxGraph graph, int index, int window)
        {
            if (graph == null)
                return null;

            SyntaxNode best = null;
            int bestDistance = int.MaxValue;

            int start = Math.Max(0, index - window);
            int end = Math.Min(graph.Nodes.Count - 1, index + window);

            for (int i = start; i <= end; i++)
            {
                if (i == index)
                    continue;

                var node = graph.GetNode(i);
                if (node == null)
                    continue;

                if (!node.Analyses.Any(IsFiniteVerb))
                    continue;

                int distance = Math.Abs(i - index);

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = node;
                }
            }

            return best;
        }

        /// <summary>
        /// Tests the two nodes just before the clause start. The nearer one must be a non-word en
        /// or em dash, and the one before it a word. That word's first plural (Dgs 2) noun analysis
        /// is returned; otherwise the result is null.
        /// </summary>
        private WordMetadata FindPluralNounImmediatelyBeforeDashBoundary(
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (node == null || graph == null || node.Clause == null)
                return null;

            var beforeDash = graph.GetNode(node.Clause.Start - 1);

            if (beforeDash == null || beforeDash.IsWord)
                return null;

            // NormalizedText is preferred, with the raw Text as the fallback.
            string text = beforeDash.NormalizedText ?? beforeDash.Text ?? "";

            if (text != "–" && text != "—")
                return null;

            var beforeDashWord = graph.GetNode(node.Clause.Start - 2);

            if (beforeDashWord == null || !beforeDashWord.IsWord)
                return null;

            return beforeDashWord.Analyses.FirstOrDefault(a => IsNounLike(a) && a.Dgs == 2);
        }

        /// <summary>
        /// True for a nominative verbal-adjective reading in a clause with no finite verbs, when
        /// the node just before the clause is a hyphen, en dash, em dash or colon. A null
        /// FiniteVerbs list counts as empty.
        /// </summary>
        private bool IsColonOrDashIntroducedParticipleDescription(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null || node.Clause == null)
                return false;

            if (!IsVerbalAdjectiveLike(current))
                return false;

            if (current.Linksnis != 1)
                return false;

            var clause = node.Clause;

            if (clause.FiniteVerbs != null && clause.FiniteVerbs.Count > 0)
                return false;

            var before = graph.GetNode(clause.Start - 1);

            if (before == null || before.IsWord)
                return false;

            string text = before.NormalizedText ?? before.Text ?? "";

            return text == "-" || text == "–" || text == "—" || text == ":";
        }

        /// <summary>
        /// True for a genitive plural adjective reading (Linksnis 2, Dgs 2) whose preceding word
        /// has a nominative numeral reading or a nominative reading among the listed determiner
        /// ids.
        /// </summary>
        private bool IsPartitiveGenitiveAdjectiveDependent(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (!IsAdjective(current))
                return false;

            if (current.Linksnis != 2 || current.Dgs != 2)
                return false;

            var prev = graph.GetNode(node.Index - 1);

            if (prev == null || !prev.IsWord)
                return false;

            return prev.Analyses.Any(a =>
                (IsNumeralLike(a) || IsDeterminerLikeByLexemeId(a))
                && a.Linksnis == 1);
        }

        /// <summary>
        /// True for a nominative reading directly after a word that has an IsPadalyvisLike reading
        /// with lexeme id 1. Gender and number then agree when equal or when either side is 0.
        /// </summary>
        private bool IsPredicativeComplementOfNonFiniteButiForm(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (current.Linksnis != 1)
                return false;

            var prev = graph.GetNode(node.Index - 1);

            if (prev == null || !prev.IsWord)
                return false;

            var butiLike = prev.Analyses.FirstOrDefault(a =>
                a.Id == 1 && IsPadalyvisLike(a));

            if (butiLike == null)
                return false;

            // Non-finite būti-forms often carry neutral inflection metadata
            // (gim=0 / dgs=0), so agreement must pass when either side is neutral.
            // "nusiteikę žmonės nebuvo pasirengę" still rejects real mismatches.
            bool genderOk = current.Gim == 0 || butiLike.Gim == 0 || current.Gim == butiLike.Gim;
            bool numberOk = current.Dgs == 0 || butiLike.Dgs == 0 || current.Dgs == butiLike.Dgs;

            return genderOk && numberOk;
        }

        /// <summary>
        /// A membership test over a fixed set of eleven lexeme ids. Callers treat a match as
        /// determiner-like even when the part-of-speech checks alone would not.
        /// </summary>
        private static bool IsDeterminerLikeByLexemeId(WordMetadata current)
        {
            if (current == null)
                return false;

            return current.Id == 115148
                || current.Id == 45878
                || current.Id == 103823
                || current.Id == 88535
                || current.Id == 107122
                || current.Id == 72667
                || current.Id == 116604
                || current.Id == 106562
                || current.Id == 76183
                || current.Id == 46127
                || current.Id == 45173;
        }

        /// <summary>
        /// Matches a single id, which is also in the IsDeterminerLikeByLexemeId set.
        /// </summary>
        private static bool IsCollectiveQuantityDeterminer(WordMetadata current)
        {
            return current != null && current.Id == 45173;
        }

        private static bool IsPatsIntensifierPronoun(WordMetadata a)
        {
            if (a == null)
                return false;

            return a.Id == 69197;
        }

        /// <summary>
        /// Delegates entirely, so both methods always return the same result for the same inputs.
        /// </summary>
        private bool IsSubstantivizedDeterminerUse(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            // The existing substantivization logic is intentionally conservative and
            // mostly encoded in IsEllipticSubstantivizedDeterminer.
            return IsEllipticSubstantivizedDeterminer(current, node, graph);
        }

        /// <summary>
        /// Walks left from the word before node to the clause start, stopping at a hard boundary.
        /// It returns true at the first noun reading that agrees in gender and number, where 0 on
        /// either side matches anything, and case is not compared. Example: Gim 2 with Dgs 0
        /// matches any noun with Gim 0 or 2.
        /// </summary>
        private bool HasMatchingAntecedentNounInClause(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null || node.Clause == null)
                return false;

            var clause = node.Clause;

            for (int i = node.Index - 1; i >= clause.Start; i--)
            {
                var n = graph.GetNode(i);

                if (n == null || IsHardBoundaryNode(n))
                    break;

                if (!n.IsWord)
                    continue;

                bool hasAgreeingNoun = n.Analyses.Any(a =>
                    IsNounLike(a)
                    && (a.Gim == 0 || current.Gim == 0 || a.Gim == current.Gim)
                    && (a.Dgs == 0 || current.Dgs == 0 || a.Dgs == current.Dgs));

                if (hasAgreeingNoun)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for "tas" forms, numerals, seven canonical lemmas, or a normalized text starting
        /// with one of the listed prefixes. When node is null the prefix test uses the analysis's
        /// OriginalWord instead.
        /// </summary>
        private static bool IsDeterminerLike(WordMetadata current, SyntaxNode node)
        {
            if (current == null)
                return false;

            string canonical = current.CanonicalWord ?? "";
            string norm = node != null
                ? node.NormalizedText ?? ""
                : current.OriginalWord ?? "";

            if (IsTasPronounForm(current))
                return true;

            if (IsNumeralLike(current))
                return true;

            if (string.Equals(canonical, "vienas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, "kitas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, "tas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, "šis", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, "toks", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, "visas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonical, "kiekvienas", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return norm.StartsWith("vien", StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith("kit", StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith("tok", StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith("ši", StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith("šio", StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith("šiu", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies only to a word whose text starts with "vien" or "kit". It searches eight
        /// positions on each side, ignoring clause and boundary limits, for a word starting with
        /// the other prefix. Example: "vieni … kiti".
        /// </summary>
        private bool HasContrastiveDeterminerPairNearby(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null)
                return false;

            string norm = node.NormalizedText ?? "";

            bool isVien = norm.StartsWith("vien", StringComparison.OrdinalIgnoreCase);
            bool isKit = norm.StartsWith("kit", StringComparison.OrdinalIgnoreCase);

            if (!isVien && !isKit)
                return false;

            int start = Math.Max(0, node.Index - 8);
            int end = Math.Min(graph.Nodes.Count - 1, node.Index + 8);

            for (int i = start; i <= end; i++)
            {
                if (i == node.Index)
                    continue;

                var other = graph.GetNode(i);

                if (other == null || !other.IsWord)
                    continue;

                string otherNorm = other.NormalizedText ?? "";

                if (isVien && otherNorm.StartsWith("kit", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (isKit && otherNorm.StartsWith("vien", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for the lemma "vienas", where OriginalWord is used when CanonicalWord is null, and
        /// for "tas" forms. It is also true for a listed determiner id with case 1–6 or with one of
        /// the six case questions.
        /// </summary>
        private static bool IsSubstantivizablePronounOrNumeral(WordMetadata a)
        {
            if (a == null)
                return false;

            if (string.Equals(a.CanonicalWord ?? a.OriginalWord ?? "", "vienas", StringComparison.OrdinalIgnoreCase))
                return true;

            if (IsTasPronounForm(a))
                return true;
            if (IsDeterminerLikeByLexemeId(a)
                && ((a.Linksnis >= 1 && a.Linksnis <= 6)
                    || HasQuestion(a, "kas")
                    || HasQuestion(a, "ko")
                    || HasQuestion(a, "kam")
                    || HasQuestion(a, "ką")
                    || HasQuestion(a, "kuo")
                    || HasQuestion(a, "kur")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires a relative-pronoun reading, then accepts a case from 1 to 6 or any of the
        /// listed case or "koks" questions.
        /// </summary>
        private static bool IsNominalRelativePronounAnalysis(WordMetadata a)
        {
            if (a == null)
                return false;

            if (!IsRelativePronoun(a))
                return false;

            if (a.Linksnis >= 1 && a.Linksnis <= 6)
                return true;

            return HasQuestion(a, "kas")
                || HasQuestion(a, "ko")
                || HasQuestion(a, "kam")
                || HasQuestion(a, "ką")
                || HasQuestion(a, "kuo")
                || HasQuestion(a, "kur")
                || HasQuestion(a, "koks")
                || HasQuestion(a, "kokia")
                || HasQuestion(a, "kokie")
                || HasQuestion(a, "kokios")
                || HasQuestion(a, "kokį")
                || HasQuestion(a, "kokią")
                || HasQuestion(a, "kokius")
                || HasQuestion(a, "kokias");
        }

    }
}
