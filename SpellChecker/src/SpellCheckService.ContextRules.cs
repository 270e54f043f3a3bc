/*
 * Scores one candidate morphological reading of a token against the syntax graph of its sentence,
 * producing a ContextRuleResult with a rule count, a score and a HardFail flag.
 * EvaluateContextRules fetches the sentence analysis through GetOrAddSentenceAnalysis and finds
 * the token's node. It then runs a fixed ladder of pattern and word-class checks. The first branch
 * that matches writes into the result and returns, so the order of the branches decides which rule
 * wins. The remaining private helpers scan a small window of nodes left or right of a position,
 * stopping at hard boundaries, to recognise coordinated or genitive participles, preposition and
 * verb governors, relative-pronoun antecedents and dash-joined names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Each branch adds to the result and returns at once, so a reading gets at most one rule
        /// from this method itself. Evaluators that are handed the result (verb, noun, modifier,
        /// numeral, relative pronoun) do their own scoring. Example: a preposition reading with a
        /// PrepositionObject edge ends with AppliedRules incremented once and Score raised by 8,
        /// and no later branch is tried.
        /// </summary>
        private ContextRuleResult EvaluateContextRules(WordMetadata current, WordContext context)
        {
            var result = new ContextRuleResult();
            // Missing input of any kind leaves the fresh result untouched, so the caller sees no
            // rule applied rather than a failure.
            if (current == null || context == null || context.Tokens == null || context.Tokens.Count == 0)
                return result;

            // TargetTokenIndex is used directly as the node index in the graph, so it must fall
            // inside the token list.
            int pos = context.TargetTokenIndex;
            if (pos < 0 || pos >= context.Tokens.Count)
                return result;

            var analysis = GetOrAddSentenceAnalysis(context);
            var graph = analysis?.SyntaxGraph;
            if (graph == null)
                return result;

            var node = graph.GetNode(pos);
            if (node == null)
                return result;

            // Punctuation and connector-only nodes are not scored at all.
            if (IsPunctuationOrConnectorOnly(node))
                return result;

            // The reading being scored must be one of the node's own analyses. A reading that
            // belongs to a different token is rejected outright with HardFail.
            if (!NodeContainsAnalysis(node, current))
            {
                result.AppliedRules++;
                result.HardFail = true;
                return result;
            }

            // These narrow patterns are tried before the general word-class dispatch so they can
            // override it. For example, "to" with Linksnis 2 and Dgs 1 placed before a relational
            // noun gets +4 and skips the later branches.
            if (IsNeuterDemonstrativeBeforeRelationalNoun(current, node, graph))
            {
                result.AppliedRules++;
                result.Score += 4;
                return result;
            }


            // Only readings with Linksnis 1 qualify, and the token must be capitalised and
            // followed by a dash and another capitalised word.
            if (current.Linksnis == 1 &&
                IsFirstPartOfDashCompoundName(node, graph))
            {
                result.AppliedRules++;
                result.Score += 4;
                return result;
            }

            // The edge lists are materialised once here. The adverb branch reads around, and the
            // infinitive branch reads incoming and outgoing.
            var around = graph.Around(pos).ToList();
            var incoming = graph.Incoming(pos).ToList();
            var outgoing = graph.Outgoing(pos).ToList();

            // The preposition branch grades its evidence from strongest to weakest: an object edge
            // gives 8, a padalyvis complement 6, a matching numeral 4 and an allowed dangling use
            // 1. If none is found, the reading gets HardFail. AppliedRules is incremented once,
            // whichever outcome occurs.
            if (IsPrepositionWord(current))
            {
                result.AppliedRules++;

                var prepObject = outgoing.FirstOrDefault(e => e.Type == SyntaxEdgeType.PrepositionObject);
                if (prepObject != null)
                {
                    result.Score += 8;
                    return result;
                }

                if (HasPadalyvisComplementToRight(node, graph))
                {
                    result.Score += 6;
                    return result;
                }

                if (IsPrepositionFollowedByMatchingNumeral(node, graph))
                {
                    result.Score += 4;
                    return result;
                }

                if (IsDanglingPrepositionAllowed(node, graph))
                {
                    result.Score += 1;
                    return result;
                }

                result.HardFail = true;
                return result;
            }

            if (IsVerb(current))
            {
                EvaluateVerbNode(current, node, graph, result);
                return result;
            }

            if (IsEllipticSubstantivizedDeterminer(current, node, graph))
            {
                result.AppliedRules++;
                result.Score += 5;
                return result;
            }

            if (IsFixedAdverbialExpressionPart(current, node, graph))
            {
                result.AppliedRules++;
                result.Score += 4;
                return result;
            }

            // A substantivized participle that is clearly used as a nominal is sent to noun
            // evaluation ahead of the relative-pronoun, adjective and noun branches.
            if (IsSubstantivizedParticipleNounLike(current) && IsClearlyNominalUse(node, graph))
            {
                EvaluateNounNode(current, node, graph, result);
                return result;
            }

            // A relative-pronoun reading directly after the text "kai" skips this branch and falls
            // through to the later checks.
            if (IsRelativePronoun(current) && !IsImmediatelyPrecededByText(node, graph, "kai"))
            {
                EvaluateRelativePronounNode(current, node, graph, result);
                return result;
            }

            // An adverb-like reading fails hard in two cases. The first is when the node also has
            // a noun-like reading with Linksnis 1 and an extra nominative argument is found. The
            // second is a predicative kaip form with no carrier. Otherwise the score is 3 when any
            // adverbial edge touches the node and 1 when none does.
            if (IsAdverbLike(current))
            {
                result.AppliedRules++;
                WordMetadata extraNominative;
                List<int> extraCases;
                if (node.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1) &&
                    TryGetExtraNominativeArgument(node, graph, out extraNominative, out extraCases))
                {
                    result.HardFail = true;
                    return result;
                }
                if (IsPredicativeKaipAdjectiveForm(current) && !HasPredicativeCarrierForKaipForm(node, graph))
                {
                    result.HardFail = true;
                    return result;
                }
                if (around.Any(e => e.Type == SyntaxEdgeType.Adverbial))
                {
                    result.Score += 3;
                }
                else
                {
                    result.Score += 1;
                }
                return result;
            }

            // Both substantivized-participle patterns come before IsAdjective, so a match earns a
            // flat 6 instead of modifier evaluation.
            if (IsSubstantivizedGenitiveParticipleDependent(current, node, graph))
            {
                result.AppliedRules++;
                result.Score += 6;
                return result;
            }

            if (IsSubstantivizedCoordinatedParticiple(current, node, graph))
            {
                result.AppliedRules++;
                result.Score += 6;
                return result;
            }

            if (IsAdjective(current))
            {
                EvaluateModifierNode(current, node, graph, result);
                return result;
            }

            if (IsNumeralLike(current))
            {
                EvaluateNumeralNode(current, node, graph, result);
                return result;
            }

            if (IsNounLike(current))
            {
                EvaluateNounNode(current, node, graph, result);
                return result;
            }

            // An infinitive linked by an InfinitiveComplement edge in either direction earns 4. A
            // bare infinitive earns 1.
            if (IsInfinitive(current))
            {
                result.AppliedRules++;
                if (incoming.Any(e => e.Type == SyntaxEdgeType.InfinitiveComplement) ||
                    outgoing.Any(e => e.Type == SyntaxEdgeType.InfinitiveComplement))
                {
                    result.Score += 4;
                }
                else
                {
                    result.Score += 1;
                }
                return result;
            }


            // The flag is computed from current's Fnr over the inclusive range 515 to 520. It
            // blocks the participle check below unless a comma directly precedes the node.
            bool prevIsNominalParticle = current.Fnr >= 515 && current.Fnr <= 520;

            var prevNode = graph.GetNode(node.Index - 1);
            bool prevIsComma = prevNode != null && !prevNode.IsWord &&
                               prevNode.Token != null && prevNode.Token.IsComma;

            // This branch applies to verbal-adjective readings with Linksnis 0. It looks at the
            // node's Linksnis 1 readings of the same Id. The Count check is needed because All
            // over an empty list is true and would otherwise fail every such reading.
            if (IsVerbalAdjectiveLike(current) && current.Linksnis == 0 &&
                (!prevIsNominalParticle || prevIsComma))
            {
                var nominativeParticipleAnalyses = node.Analyses
                    .Where(a => a.Id == current.Id &&
                                IsVerbalAdjectiveLike(a) &&
                                a.Linksnis == 1)
                    .ToList();

                if (nominativeParticipleAnalyses.Count > 0 &&
                    nominativeParticipleAnalyses.All(a => ParticipleDisagreesWithPrecedingNominativeHead(a, node, graph)))
                {
                    result.AppliedRules++;
                    result.HardFail = true;
                    return result;
                }
            }

            // When no branch matches, the result comes back unchanged.
            return result;
        }

        /// <summary>
        /// Reports a participle with Linksnis 1 to 6 that stands alone before a coordinator and is
        /// paired with a noun after it. The right-hand search examines only the first word token
        /// within 3 positions. If that word is a coordinating word, the scan continues past it. If
        /// it is a noun the participle agrees with, the participle is an ordinary modifier and the
        /// method returns false. Any other word ends the search.
        /// </summary>
        private bool IsSubstantivizedCoordinatedParticiple(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (!IsVerbalAdjectiveLike(current))
                return false;

            if (current.Linksnis < 1 || current.Linksnis > 6)
                return false;

            ClauseInfo clause = node.Clause;
            if (clause == null)
                return false;

            int coordIndex = -1;

            // The loop is bounded three ways: by the clause end, by the node count and by a window
            // of 3 positions. Non-word tokens use up positions but do not stop the scan.
            for (int j = node.Index + 1; j <= clause.End && j < graph.Nodes.Count && j <= node.Index + 3; j++)
            {
                SyntaxNode n = graph.GetNode(j);
                if (n == null || IsHardBoundaryNode(n))
                    break;

                if (!n.IsWord)
                    continue;

                string norm = n.NormalizedText ?? "";

                if (IsCoordinatingTokenText(norm))
                {
                    coordIndex = j;
                    break;
                }

                var rightNouns = n.Analyses.Where(IsNounLike).ToList();
                foreach (var noun in rightNouns)
                {
                    if (AdjectiveMatchesNoun(current, noun, true, true))
                        return false;
                }

                break;
            }

            if (coordIndex < 0)
                return false;

            // After the coordinator, up to 4 positions are searched. A word with any Linksnis 2
            // reading is passed over; any other word with no matching noun stops the search.
            for (int k = coordIndex + 1; k <= clause.End && k < graph.Nodes.Count && k <= coordIndex + 4; k++)
            {
                SyntaxNode n = graph.GetNode(k);
                if (n == null || IsHardBoundaryNode(n))
                    break;

                if (!n.IsWord)
                    continue;

                var nouns = n.Analyses.Where(IsNounLike).ToList();

                foreach (var noun in nouns)
                {
                    bool sameCase = noun.Linksnis == current.Linksnis ||
                                    HaveSameCase(current, noun);
                    // Dgs 0 on either side counts as compatible. For example, current Dgs 1 with
                    // noun Dgs 0 passes, but Dgs 1 against Dgs 2 does not.
                    bool numberOk = current.Dgs == 0 || noun.Dgs == 0 || current.Dgs == noun.Dgs;

                    if (sameCase && numberOk)
                        return true;
                }

                bool hasGenitiveReading = n.Analyses.Any(a => a != null && a.Linksnis == 2);
                if (!hasGenitiveReading)
                    break;
            }

            return false;
        }

        /// <summary>
        /// The comparison uses Linksnis only.
        /// </summary>
        private bool HaveSameCase(WordMetadata current, WordMetadata noun)
        {
            return noun.Linksnis == current.Linksnis;
        }

        /// <summary>
        /// Detects a genitive participle or adjective that stands as a noun and depends on a noun
        /// to its right, instead of modifying it. Each noun reading on the right is checked in
        /// order. Agreement with it means an ordinary modifier and returns false. A non-genitive
        /// noun returns true. Two Linksnis 2 words that differ in Dgs also return true.
        /// </summary>
        private bool IsSubstantivizedGenitiveParticipleDependent(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (!IsVerbalAdjectiveLike(current) && !IsAdjective(current))
                return false;

            if (!IsGenitiveNominal(current) && current.Linksnis != 2)
                return false;

            if (current.Linksnis == 2 && IsVerbalAdjectiveLike(current))
            {
                if (ParticipleDisagreesWithPrecedingNominativeHead(current, node, graph))
                    return false;
            }

            // A plain adjective with Dgs 1 must carry a definite ending to be treated as
            // substantivized.
            if (IsAdjective(current) && !IsVerbalAdjectiveLike(current))
            {
                if (current.Dgs == 1 && !IsDefiniteAdjectiveEnding(current))
                    return false;
            }

            ClauseInfo clause = node.Clause;
            if (clause == null)
                return false;

            // Example: with node.Index 10 and clause.End 12, only positions 11 and 12 are scanned.
            int maxEnd = Math.Min(clause.End, node.Index + 5);
            for (int j = node.Index + 1; j <= maxEnd && j < graph.Nodes.Count; j++)
            {
                SyntaxNode n = graph.GetNode(j);
                if (n == null || IsHardBoundaryNode(n))
                    break;

                // A comma ends the scan. Other punctuation is stepped over.
                if (!n.IsWord)
                {
                    if (n.Token != null && n.Token.IsComma)
                        break;

                    continue;
                }

                string norm = n.NormalizedText ?? "";
                // A preposition ends the scan, because words after it belong to the preposition's
                // own phrase.
                if (_prepositionQuestions.ContainsKey(norm))
                    break;

                var rightNouns = n.Analyses.Where(IsNounLike).ToList();
                foreach (var noun in rightNouns)
                {
                    if (AdjectiveMatchesNoun(current, noun, true, true))
                        return false;

                    if (!IsGenitiveNominal(noun))
                        return true;

                    if (current.Linksnis == 2 &&
                        noun.Linksnis == 2 &&
                        current.Dgs != noun.Dgs)
                    {
                        return true;
                    }
                }

                bool foundGenitiveNoun = n.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a));
                bool foundAdjective = n.Analyses.Any(IsAdjective);
                bool foundNumeral = n.Analyses.Any(IsNumeralLike);

                // Genitive nouns, adjectives, numerals, soft modifier adverbs, insertion particles
                // and words with no analyses keep the scan going. Any other word ends it with
                // false.
                if (!foundGenitiveNoun && !foundAdjective && !foundNumeral &&
                    !IsSoftModifierAdverbNode(n) &&
                    !IsNominalInsertionParticleText(norm) &&
                    n.Analyses.Count != 0)
                {
                    break;
                }
            }

            return false;
        }
        /// <summary>
        /// True when the candidate is itself a preposition object, or when walking left up to 6
        /// positions reaches a node that is one. The walk passes over punctuation, coordinators and
        /// words with a Linksnis 2 adjective reading. The first other word ends it.
        /// </summary>
        private bool IsGenitiveReachableToPrepositionObject(SyntaxNode candidate, SyntaxGraph graph)
        {
            if (candidate == null || graph == null)
                return false;

            if (IsPrepositionObjectNode(graph, candidate))
                return true;

            for (int i = candidate.Index - 1; i >= 0 && i >= candidate.Index - 6; i--)
            {
                SyntaxNode p = graph.GetNode(i);
                if (p == null || IsHardBoundaryNode(p))
                    break;

                if (!p.IsWord || IsCoordinatingNode(p))
                    continue;

                bool genitivePart = p.Analyses.Any(a =>
                    IsAdjective(a) && a.Linksnis == 2);

                if (genitivePart)
                    continue;

                if (IsPrepositionObjectNode(graph, p))
                    return true;

                break;
            }

            return false;
        }
        /// <summary>
        /// Uses the same leftward walk as the preposition check, minus the coordinator skip. It
        /// looks for a word with a numeral or determiner-like reading acting as a partitive head.
        /// </summary>
        private bool IsReachableToPartitiveQuantifierToLeft(SyntaxNode candidate, SyntaxGraph graph)
        {
            if (candidate == null || graph == null)
                return false;

            for (int i = candidate.Index - 1; i >= 0 && i >= candidate.Index - 6; i--)
            {
                SyntaxNode p = graph.GetNode(i);
                if (p == null || IsHardBoundaryNode(p))
                    break;

                if (!p.IsWord)
                    continue;

                bool genitivePart = p.Analyses.Any(a =>
                    IsAdjective(a) && a.Linksnis == 2);

                if (genitivePart)
                    continue;

                bool partitiveHead = p.Analyses.Any(IsNumeralLike) ||
                                     p.Analyses.Any(IsDeterminerLikeByLexemeId);
                if (partitiveHead)
                    return true;

                break;
            }

            return false;
        }
        /// <summary>
        /// candidate and graph must be non-null. The walk goes left up to 8 positions, stepping
        /// over genitive nouns and adjectives. The first other word decides: it must have a
        /// verb-like reading that is negated or whose required object cases include 2. A hard
        /// boundary returns false.
        /// </summary>
        private bool VerbToLeftGovernsGenitive(SyntaxNode candidate, SyntaxGraph graph)
        {
            for (int i = candidate.Index - 1; i >= 0 && i >= candidate.Index - 8; i--)
            {
                SyntaxNode p = graph.GetNode(i);
                if (p == null || IsHardBoundaryNode(p)) return false;
                if (!p.IsWord) continue;

                bool nominalGenitive = p.Analyses.Any(a =>
                    (IsNounLike(a) || IsAdjective(a)) && a.Linksnis == 2);
                if (nominalGenitive) continue;

                var govVerbCandidates = p.Analyses.Where(a =>
                    IsFiniteVerb(a) ||
                    IsPadalyvisLike(a) ||
                    IsVerbalAdjectiveLike(a) ||
                    IsInfinitive(a)).ToList();
                if (govVerbCandidates.Count == 0) return false;

                foreach (var govVerb in govVerbCandidates)
                {
                    if (IsNegatedVerb(govVerb)) return true;

                    var required = GetRequiredObjectCases(govVerb);
                    if (required != null && required.Contains(2))
                        return true;
                }

                return false;
            }
            return false;
        }
        /// <summary>
        /// Uses the same walk as VerbToLeftGovernsGenitive, but any verb-like reading is enough.
        /// Required object cases and negation are not consulted.
        /// </summary>
        private bool IsReachableToGenitiveObjectVerbToLeft(SyntaxNode candidate, SyntaxGraph graph)
        {
            if (candidate == null || graph == null)
                return false;

            for (int i = candidate.Index - 1; i >= 0 && i >= candidate.Index - 8; i--)
            {
                SyntaxNode p = graph.GetNode(i);
                if (p == null || IsHardBoundaryNode(p))
                    break;

                if (!p.IsWord)
                    continue;

                bool genitivePart = p.Analyses.Any(a =>
                    (IsNounLike(a) || IsAdjective(a)) && a.Linksnis == 2);

                if (genitivePart)
                    continue;

                bool verbHead = p.Analyses.Any(a =>
                    IsFiniteVerb(a) ||
                    IsPadalyvisLike(a) ||
                    IsVerbalAdjectiveLike(a) ||
                    IsInfinitive(a));

                if (verbHead)
                    return true;

                break;
            }

            return false;
        }
        private bool MatchesAntecedentGenderNumber(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            return MatchesAntecedentGenderNumber(current, node, graph, out _);
        }
        /// <summary>
        /// Returns true whenever no disagreeing antecedent is found. That covers null input, an
        /// unanalysed word, a coordinator, or an exhausted window. Gim 0 or 3 and Dgs 0 count as
        /// compatible with anything. Example: Gim 1 against Gim 2 fails, while Gim 1 against Gim 3
        /// passes.
        /// </summary>
        private bool MatchesAntecedentGenderNumber(WordMetadata current, SyntaxNode node, SyntaxGraph graph, out WordMetadata antecedentOut)
        {
            antecedentOut = null;
            if (current == null || node == null || graph == null)
                return true;

            // For Id 48151, agreement is checked against the adjective or numeral immediately to
            // the right rather than against an antecedent on the left.
            if (current.Id == 48151)
            {
                SyntaxNode nextNode = graph.GetNode(node.Index + 1);
                if (nextNode != null && nextNode.IsWord)
                {
                    WordMetadata agreeing = nextNode.Analyses.FirstOrDefault(a =>
                        IsAdjective(a) || IsNumeralLike(a));
                    if (agreeing != null)
                    {
                        bool gimOk = current.Gim == 0 || agreeing.Gim == 0 ||
                                     current.Gim == agreeing.Gim || current.Gim == 3 || agreeing.Gim == 3;
                        bool dgsOk = current.Dgs == 0 || agreeing.Dgs == 0 || current.Dgs == agreeing.Dgs;
                        antecedentOut = agreeing;
                        return gimOk && dgsOk;
                    }
                }
                return true;
            }

            int leftIdx = node.Index - 1;

            // Allow one comma between the antecedent and the relative pronoun.
            SyntaxNode commaNode = graph.GetNode(leftIdx);
            if (commaNode != null && !commaNode.IsWord && commaNode.Token != null && commaNode.Token.IsComma)
                leftIdx--;

            // Six positions are examined, from leftIdx down to leftIdx minus 5.
            for (int i = leftIdx; i >= 0 && i >= leftIdx - 5; i--)
            {
                SyntaxNode p = graph.GetNode(i);
                if (p == null || IsHardBoundaryNode(p))
                    break;

                if (!p.IsWord)
                    continue;

                // An unanalysed word or a coordinator makes the result undecidable, so the method
                // accepts.
                if (p.Analyses.Count == 0)
                    return true;

                if (IsCoordinatingNode(p))
                    return true;

                if (IsTemporalInstrumentalPhraseHead(p, graph))
                    continue;

                var hasNounAnalysis = p.Analyses.Any(a => IsNounLike(a));

                // A non-noun word whose right neighbour, other than the pronoun's own node, has a
                // noun reading is passed over.
                if (!hasNounAnalysis)
                {
                    var nextNode = graph.GetNode(p.Index + 1);
                    if (nextNode != null && nextNode.IsWord && nextNode.Index != node.Index &&
                        nextNode.Analyses.Any(a => IsNounLike(a)))
                    {
                        continue;
                    }
                }

                bool genitiveHead = p.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 2);
                bool prepositionalGenitive = genitiveHead && IsGenitiveReachableToPrepositionObject(p, graph);

                bool governedGenitive = false;
                if (!prepositionalGenitive && p.Analyses.Any(a =>
                        (IsNounLike(a) || IsAdjective(a)) && a.Linksnis == 2))
                {
                    // By operator precedence, this is the whole chain (verb-like word directly
                    // left) OR'ed with the wider leftward verb search.
                    governedGenitive = p.Index > 0 &&
                        graph.GetNode(p.Index - 1) is SyntaxNode prev &&
                        prev.IsWord && prev.Analyses.Any(a =>
                            IsFiniteVerb(a) || IsPadalyvisLike(a) || IsVerbalAdjectiveLike(a) || IsInfinitive(a))
                        || IsReachableToGenitiveObjectVerbToLeft(p, graph);
                }


                // A numeral counts as a partitive antecedent only when a numeral or
                // determiner-like head is reachable to its left.
                bool partitiveQuantifier = p.Analyses.Any(IsNumeralLike) && IsReachableToPartitiveQuantifierToLeft(p, graph);

                bool partitiveGenitive = prepositionalGenitive || governedGenitive || partitiveQuantifier;

                // A non-numeral word with an outgoing modifier, numeral-modifier, possessive,
                // coordination or apposition edge is skipped and not taken as the antecedent.
                if (!p.Analyses.Any(IsNumeralLike))
                {
                    var rightEdges = graph.Outgoing(p.Index);
                    if (rightEdges.Any(e =>
                        e.Type == SyntaxEdgeType.Modifier ||
                        e.Type == SyntaxEdgeType.NumeralModifier ||
                        e.Type == SyntaxEdgeType.Possessive ||
                        e.Type == SyntaxEdgeType.Coordination ||
                        e.Type == SyntaxEdgeType.Apposition))
                        continue;
                }

                // For a partitive genitive, its Linksnis 2 noun readings are preferred. Otherwise,
                // or if there are none, noun readings are ordered by Klausimai count, largest
                // first, and the first is used.
                var nouns = partitiveGenitive
                    ? p.Analyses.Where(a => IsNounLike(a) && a.Linksnis == 2).ToList()
                    : new List<WordMetadata>();

                if (nouns.Count == 0)
                {
                    nouns = p.Analyses.Where(IsNounLike)
                        .OrderByDescending(a => a.Klausimai?.Count ?? 0)
                        .ToList();
                }

                var antecedent = nouns.FirstOrDefault();
                if (antecedent != null)
                {
                    bool gimOk = current.Gim == 0 || antecedent.Gim == 0 ||
                                 current.Gim == antecedent.Gim ||
                                 current.Gim == 3 || antecedent.Gim == 3;
                    bool dgsOk = current.Dgs == 0 || antecedent.Dgs == 0 ||
                                 current.Dgs == antecedent.Dgs;
                    if (gimOk && dgsOk)
                    {
                        antecedentOut = antecedent;
                        return true;
                    }
                }

                // A disagreeing ordinary noun ends the search with false and reports that noun.
                // Partitive genitives and nouns inside a preposition-plus-adjective chain let the
                // scan continue further left.
                if (!partitiveGenitive &&
                    !IsAdjectiveChainObjectOfPreposition(p, graph) &&
                    antecedent != null)
                {
                    antecedentOut = antecedent;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Matches on the lowercased OriginalWord with ordinal suffix comparison. A null reading or
        /// word yields the empty string and so false.
        /// </summary>
        private static bool IsDefiniteAdjectiveEnding(WordMetadata a)
        {
            string w = (a?.OriginalWord ?? "").ToLowerInvariant();
            return w.EndsWith("ojo", StringComparison.Ordinal) ||
                   w.EndsWith("osios", StringComparison.Ordinal) ||
                   w.EndsWith("ųjų", StringComparison.Ordinal) ||
                   w.EndsWith("iojo", StringComparison.Ordinal) ||
                   w.EndsWith("iosios", StringComparison.Ordinal) ||
                   w.EndsWith("iųjų", StringComparison.Ordinal) ||
                   w.EndsWith("ojoje", StringComparison.Ordinal) ||
                   w.EndsWith("ajam", StringComparison.Ordinal) ||
                   w.EndsWith("iesiems", StringComparison.Ordinal) ||
                   w.EndsWith("iesiems", StringComparison.Ordinal);
        }
        /// <summary>
        /// nounNode must be non-null. The walk goes left up to 4 positions through words that have
        /// an adjective reading and no noun reading. It succeeds on a preposition key that is not
        /// an all-caps acronym. Any other token, including punctuation, returns false.
        /// </summary>
        private bool IsAdjectiveChainObjectOfPreposition(SyntaxNode nounNode, SyntaxGraph graph)
        {
            for (int k = nounNode.Index - 1; k >= 0 && k >= nounNode.Index - 4; k--)
            {
                SyntaxNode q = graph.GetNode(k);
                if (q == null || !q.IsWord)
                    return false;
                if (_prepositionQuestions.ContainsKey(q.NormalizedText ?? "") && !IsAllCapsAcronym(q.Text))
                    return true;
                if (!q.Analyses.Any(IsAdjective) || q.Analyses.Any(IsNounLike))
                    return false;
            }
            return false;
        }
        /// <summary>
        /// True when a comma sits directly left of the pronoun, or a comma then a preposition. Id
        /// 48151 is excluded. A following noun that agrees in Linksnis, Gim and Dgs returns false.
        /// Here only 0 counts as a Gim wildcard, not 3.
        /// </summary>
        private bool IsCommaIntroducedRelativePronoun(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;
            if (current.Id == 48151)
                return false;

            SyntaxNode left1 = graph.GetNode(node.Index - 1);
            if (left1 == null)
                return false;

            bool commaDirectlyLeft = !left1.IsWord && left1.Token != null && left1.Token.IsComma;

            if (!commaDirectlyLeft && left1.IsWord)
            {
                string leftNorm = left1.NormalizedText ?? "";
                if (_prepositionQuestions.ContainsKey(leftNorm))
                {
                    SyntaxNode left2 = graph.GetNode(node.Index - 2);
                    commaDirectlyLeft = left2 != null && !left2.IsWord && left2.Token != null && left2.Token.IsComma;
                }
            }

            if (!commaDirectlyLeft)
                return false;

            SyntaxNode right = graph.GetNode(node.Index + 1);
            if (right != null && right.IsWord)
            {
                bool foundAgreeing = right.Analyses.Any(a =>
                    IsNounLike(a) &&
                    a.Linksnis == current.Linksnis &&
                    (a.Gim == 0 || current.Gim == 0 || a.Gim == current.Gim) &&
                    (a.Dgs == 0 || current.Dgs == 0 || a.Dgs == current.Dgs));
                    if (foundAgreeing) return false;
            }
            return true;
        }
        /// <summary>
        /// current must be non-null. Commas and other punctuation are passed over; a sentence
        /// boundary, ":" or ";" stops the scan. An unanalysed word or an agreeing noun or numeral
        /// within 7 positions returns true.
        /// </summary>
        private bool AnyNounToLeftAgrees(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            for (int i = node.Index - 1; i >= 0 && i >= node.Index - 7; i--)
            {
                SyntaxNode p = graph.GetNode(i);
                if (p == null)
                    break;

                if (!p.IsWord)
                {
                    if (p.Token == null)
                        continue;
                    if (p.Token.IsSentenceBoundary || p.Token.Text == ":")
                        break;
                    if (p.Token.Text == ";")
                        break;
                    continue;
                }

                if (p.Analyses.Count == 0)
                    return true;

                bool found = p.Analyses.Any(a =>
                    (IsNounLike(a) || IsNumeralLike(a)) &&
                    (current.Gim == 0 || a.Gim == 0 || a.Gim == current.Gim ||
                     current.Gim == 3 || a.Gim == 3) &&
                    (current.Dgs == 0 || a.Dgs == 0 || a.Dgs == current.Dgs));
                if (found) return true;
            }
            return false;
        }
        /// <summary>
        /// Only the forms "to", "šio" and "šito" with Linksnis 2 and Dgs 1 qualify. The right
        /// neighbour needs a noun reading whose Saknis (compared case-insensitively) or normalized
        /// text starts with a stem from _relationalNounStems.
        /// </summary>
        private bool IsNeuterDemonstrativeBeforeRelationalNoun(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (current.Linksnis != 2 || current.Dgs != 1)
                return false;

            string norm = node.NormalizedText ?? "";
            if (norm != "to" && norm != "šio" && norm != "šito")
                return false;

            SyntaxNode right = graph.GetNode(node.Index + 1);
            if (right == null || !right.IsWord)
                return false;

            string rightText = right.NormalizedText ?? "";

            bool rightHasRelationalNoun = right.Analyses.Any(a =>
                IsNounLike(a) &&
                _relationalNounStems.Any(s =>
                    (a.Saknis ?? "").StartsWith(s, StringComparison.OrdinalIgnoreCase) ||
                    rightText.StartsWith(s, StringComparison.Ordinal)));

            return rightHasRelationalNoun;
        }

        /// <summary>
        /// Matches a nominal reading directly after a preposition, where the reading can answer one
        /// of that preposition's questions. It must be followed by nothing, by punctuation, or by
        /// one of the listed conjunction texts.
        /// </summary>
        private bool IsEllipticAdjectiveAfterPreposition(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null)
                return false;

            if (current.Linksnis < 1 || IsNumeralLike(current) || IsRelativePronoun(current))
                return false;

            SyntaxNode left = graph.GetNode(node.Index - 1);
            if (left == null || !left.IsWord)
                return false;

            if (!_prepositionQuestions.TryGetValue(left.NormalizedText ?? "", out string[] questions))
                return false;

            if (!CanAnswerAnyQuestion(current, questions))
                return false;

            SyntaxNode right = graph.GetNode(node.Index + 1);
            if (right == null)
                return true;

            if (!right.IsWord)
                return true;

            string rightNorm = right.NormalizedText ?? "";
            return rightNorm == "bet" || rightNorm == "ir" || rightNorm == "ar" ||
                   rightNorm == "arba" || rightNorm == "o" || rightNorm == "tačiau";
        }
        /// <summary>
        /// The token right after the preposition must have a numeral reading whose case fits the
        /// preposition's question list.
        /// </summary>
        private bool IsPrepositionFollowedByMatchingNumeral(SyntaxNode prepNode, SyntaxGraph graph)
        {
            if (prepNode == null || graph == null)
                return false;

            string prepNorm = prepNode.NormalizedText ?? "";
            if (!_prepositionQuestions.TryGetValue(prepNorm, out string[] questions))
                return false;

            SyntaxNode right = graph.GetNode(prepNode.Index + 1);
            if (right == null || !right.IsWord)
                return false;

            return right.Analyses.Any(a =>
                IsNumeralLike(a) &&
                NumeralCaseMatchesPreposition(a, questions));
        }
        /// <summary>
        /// Requires a capitalised word, then a non-word token that is a hyphen, en dash or em dash,
        /// then another capitalised word.
        /// </summary>
        private static bool IsFirstPartOfDashCompoundName(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null)
                return false;

            if (string.IsNullOrEmpty(node.Text) || !char.IsUpper(node.Text[0]))
                return false;

            SyntaxNode dash = graph.GetNode(node.Index + 1);
            SyntaxNode rightWord = graph.GetNode(node.Index + 2);

            if (dash == null || dash.IsWord || dash.Token == null)
                return false;

            if (rightWord == null || !rightWord.IsWord || string.IsNullOrEmpty(rightWord.Text) || !char.IsUpper(rightWord.Text[0]))
                return false;

            string text = dash.Token.Text;
            return text == "–" || text == "-" || text == "—";
        }
    }
}
