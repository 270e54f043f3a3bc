using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Returns the index of the nearest subordinating conjunction to the left of fromIndex, or
        /// -1 if there is none. The scan is limited to 15 tokens and to the clause start, and it
        /// gives up at a hard boundary or at a real finite verb.
        /// </summary>
        private int FindEnclosingSubordinatorToLeft(SyntaxGraph graph, ClauseInfo clause, int fromIndex)
        {
            if (graph == null || clause == null) return -1;
            // Window lower bound: with fromIndex 20 and clause.Start 2, stop is 5, so indexes 19
            // down to 5 are examined.
            var stop = Math.Max(clause.Start, fromIndex - 15);
            for (int i = fromIndex - 1; i >= clause.Start && i >= stop; i--)
            {
                var node = graph.GetNode(i);
                // A missing node ends the search as well as a boundary, so gaps in the graph never
                // let the scan run past them.
                if (node == null || IsHardBoundaryNode(graph, node)) break;
                if (node.IsWord)
                {
                    string normalized = node.NormalizedText ?? "";
                    // A finite verb that is not also readable as a verbal adjective or padalyvis
                    // belongs to an inner clause, so a conjunction beyond it cannot enclose
                    // fromIndex.
                    if (node.Analyses.Any(a => IsFiniteVerb(a)) && !node.Analyses.Any(IsVerbalAdjectiveLike) && !node.Analyses.Any(IsPadalyvisLike))
                        break;
                    if (IsSubordinatingClauseConjunctionText(normalized))
                    {
                        return node.Index;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Closed list of particles tested by exact match, so text passed in must already be
        /// normalized; null or whitespace gives false.
        /// </summary>
        private static bool IsNominalPhraseParticle(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            switch (text)
            {
                case "tačiau":
                case "bet":
                case "ir":
                case "tik":
                case "net":
                case "ne":
                case "būtent":
                case "tiek":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Exact-match list with no null guard; a null argument simply falls to default and yields
        /// false.
        /// </summary>
        private static bool IsLeftDegreeQuantifierText(string text)
        {
            switch (text)
            {
                case "dar":
                case "daug":
                case "ką":
                case "kiek":
                case "šiek":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for a listed intensifier word or for any node with an adverb-like analysis; scans
        /// use it to step over degree words inside a nominal phrase.
        /// </summary>
        private static bool IsSoftModifierAdverbNode(SyntaxNode node)
        {
            if (node == null || !node.IsWord) return false;
            string normalized = node.NormalizedText ?? "";
            switch (normalized)
            {
                case "beveik":
                case "labai":
                case "gana":
                case "pakankamai":
                case "itin":
                case "visiškai":
                case "ypač":
                case "pernelyg":
                case "labiau":
                case "mažiau":
                    return true;
            }
            // Unlisted words still qualify through morphology, so this check is broader than the
            // switch alone.
            return node.Analyses.Any(IsAdverbLike);
        }

        /// <summary>
        /// Builds a Modifier edge candidate from source to target, or returns null when target has
        /// no noun analysis or the best agreement is below 55. direction &gt; 0 means the modifier
        /// stands before the noun. Example: agreement 90, distance 3, preposed, no other
        /// adjustments: 90 - 12 + 8 = 86, or 78 if a comma lies between them.
        /// </summary>
        private EdgeCandidate ScoreModifierCandidate(SyntaxNode source, SyntaxNode target, List<WordMetadata> modifierAnalyses, bool numericSource, int direction, int distance, SyntaxGraph graph)
        {
            if (source == null || target == null || target.Analyses == null || !target.Analyses.Any(IsNounLike)) return null;
            WordMetadata bestModifier = null;
            WordMetadata bestNoun = null;
            int bestAgreement = Int32.MinValue;
            // Numeric sources skip agreement: the first noun analysis is taken with a fixed 60,
            // which passes the 55 threshold, and bestModifier stays null so every
            // modifier-dependent bonus below is skipped.
            if (numericSource)
            {
                bestNoun = target.Analyses.FirstOrDefault(IsNounLike);
                bestAgreement = bestNoun != null ? 60 : Int32.MinValue;
            }
            else
            {
                foreach (var mod in modifierAnalyses ?? new List<WordMetadata>())
                {
                    if (mod == null) continue;
                    // A preposed verbal-adjective modifier with no finite verb to its left in the
                    // clause may only attach to a subject-like noun while in a nominative reading;
                    // otherwise no noun qualifies for that analysis.
                    bool requireSubjectLikeHead = direction > 0 && RequiresSubjectLikeHeadForPreposedVerbalModifier(graph, source.Clause, source, mod);
                    var targetNouns = target.Analyses.Where(IsNounLike);
                    if (requireSubjectLikeHead)
                    {
                        targetNouns = targetNouns.Where(n => IsSubjectLikeNounAnalysis(n) && IsNominativeModifierAnalysis(mod));
                    }
                    foreach (var noun in targetNouns)
                    {
                        int agreement = ScoreModifierAgreement(mod, noun);
                        // A singular modifier on a plural noun normally scores below 55; for
                        // example, number mismatch alone gives 40 - 35 + 25 = 30. If the adjective
                        // is coordinated, 35 is added, giving 65, so it still attaches.
                        if (agreement < 55 && IsDistributiveCoordinatedSingularAdjective(source, graph, mod, noun))
                            agreement += 35;
                        // Strict greater-than keeps the earliest pairing on ties, so analysis
                        // order decides between equally scored readings.
                        if (agreement > bestAgreement)
                        {
                            bestAgreement = agreement;
                            bestModifier = mod;
                            bestNoun = noun;
                        }
                    }
                }
            }
            // Below-threshold pairs produce no candidate at all, not a low-scored one.
            if (bestAgreement < 55 || bestNoun == null) return null;
            int score = bestAgreement;
            // Distance penalty is capped at 10 tokens, that is at most 40 points.
            score -= Math.Min(distance, 10) * 4;
            if (direction > 0) score += 8; else score += 2;
            // A preposed modifier that picked a genitive noun loses 70 if a non-genitive agreeing
            // noun follows nearby, which in practice rules the genitive attachment out.
            if (direction > 0 && bestModifier != null && bestNoun != null && IsGenitiveNominal(bestNoun) && HasBetterNonGenitiveHeadToRight(graph, source, target, bestModifier))
                score -= 70;
            if (direction < 0 && bestModifier != null && IsVerbalAdjectiveLike(bestModifier) && HasObjectLikeNearRight(graph, source.Index))
                score += 18;
            // Bonuses 18 and 35 can combine, so a postposed verbal adjective after a subject-like
            // noun, with an object or genitive between them and an object to its right, gains 53.
            if (direction < 0 && bestModifier != null && IsVerbalAdjectiveLike(bestModifier) && IsSubjectLikeNominal(target) && HasObjectOrGenitiveBetween(graph, target.Index, source.Index))
                score += 35;
            // Postposed attachment to an instrumental noun that already has its own agreeing
            // modifier is penalized, since that noun reads as an adverbial phrase.
            if (direction < 0 && IsLikelyAdverbialNominal(target, graph))
                score -= 35;
            if (bestModifier != null && IsGenitiveModifier(bestModifier) && target.Analyses.Any(IsGenitiveNominal))
                score += 20;
            if (CrossesComma(graph, source.Index, target.Index)) score -= 8;
            return new EdgeCandidate { Type = SyntaxEdgeType.Modifier, Source = source, Target = target, SourceAnalysis = bestModifier, TargetAnalysis = bestNoun, Score = score, Reason = "best scored modifier head" };
        }


        /// <summary>
        /// Looks right of the current target for a non-genitive noun that the source analysis
        /// agrees with. The window ends at source.Index + 8, not target.Index + 8, and never beyond
        /// clause.End.
        /// </summary>
        private bool HasBetterNonGenitiveHeadToRight(SyntaxGraph graph, SyntaxNode source, SyntaxNode currentTarget, WordMetadata sourceAnalysis)
        {
            if (graph == null || source == null || currentTarget == null || sourceAnalysis == null) return false;
            var clause = source.Clause;
            if (clause == null) return false;
            int limit = Math.Min(clause.End, source.Index + 8);
            for (int i = currentTarget.Index + 1; i <= limit && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                // Commas, hard boundaries, prepositions and finite verbs all end the search, so a
                // better head is only sought inside the same nominal stretch.
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma) break;
                    continue;
                }
                if (_prepositionQuestions.ContainsKey(node.NormalizedText) || node.Analyses.Any(IsFiniteVerb)) break;
                foreach (var candidate in node.Analyses.Where(IsNounLike))
                {
                    if (IsGenitiveNominal(candidate)) continue;
                    // The first agreeing non-genitive noun analysis is enough; no scoring is done
                    // here.
                    if (AdjectiveMatchesNoun(sourceAnalysis, candidate, true, true)) return true;
                }
                if (node.Analyses.Any(IsAdjective) || node.Analyses.Any(IsNumeralLike) || node.Analyses.Any(IsNounLike) || node.Analyses.Any(IsInfinitive) || node.Analyses.Any(IsVerbalAdjectiveLike) || IsSoftModifierAdverbNode(node)) continue;
            }
            return false;
        }
        /// <summary>
        /// True when any noun analysis has Linksnis 1 or answers the question "kas".
        /// </summary>
        private static bool IsSubjectLikeNominal(SyntaxNode node)
        {
            if (node == null || node.Analyses == null) return false;
            return node.Analyses.Any(a => IsNounLike(a) && (a.Linksnis == 1 || HasQuestion(a, "kas")));
        }
        /// <summary>
        /// Checks only nodes strictly between the two indexes, in either argument order; adjacent
        /// indexes give false.
        /// </summary>
        private bool HasObjectOrGenitiveBetween(SyntaxGraph graph, int leftIndex, int rightIndex)
        {
            if (graph == null) return false;
            int start = Math.Min(leftIndex, rightIndex);
            int end = Math.Max(leftIndex, rightIndex);
            for (int i = start + 1; i < end && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || !node.IsWord) continue;
                if (node.Analyses.Any(a => IsNounLike(a) && (IsObjectLike(a) || IsGenitiveNominal(a)))) return true;
            }
            return false;
        }
        /// <summary>
        /// Agreement score for one modifier analysis against one noun analysis. A fitting numeral
        /// returns 88 directly, and a non-adjective returns Int32.MinValue. Otherwise three checks
        /// each add or subtract points, where 0 on either side counts as compatible. Full agreement
        /// gives 90, and AdjectiveMatchesNoun adds 25 more, giving 115. A Linksnis mismatch alone
        /// gives -45 + 25 + 25 = 5.
        /// </summary>
        private int ScoreModifierAgreement(WordMetadata modifier, WordMetadata noun)
        {
            if (modifier == null || noun == null || !IsNounLike(noun)) return Int32.MinValue;
            if (IsNumeralLike(modifier) && NumeralCanModifyNoun(modifier, noun)) return 88;
            if (!IsAdjective(modifier)) return Int32.MinValue;
            int score = 0;
            bool linksnisCompatible = modifier.Linksnis == 0 || noun.Linksnis == 0 || modifier.Linksnis == noun.Linksnis;
            bool numberCompatible = modifier.Dgs == 0 || noun.Dgs == 0 || modifier.Dgs == noun.Dgs;
            // Gim value 3 on either side is accepted as compatible with any gender value.
            bool genderCompatible = modifier.Gim == 0 || noun.Gim == 0 || modifier.Gim == noun.Gim || modifier.Gim == 3 || noun.Gim == 3;
            if (linksnisCompatible) score += 40; else score -= 45;
            if (numberCompatible) score += 25; else score -= 35;
            if (genderCompatible) score += 25; else score -= 35;
            if (AdjectiveMatchesNoun(modifier, noun, true, true)) score += 25;
            // The genitive bonus can stack with the others, for example 115 + 18 = 133.
            if (IsGenitiveModifier(modifier) && IsGenitiveNominal(noun)) score += 18;
            return score;
        }

        /// <summary>
        /// Allows a singular adjective to modify a plural noun when Linksnis and Gim still fit, the
        /// modifier is not determiner-like, and source sits in a coordination or next to a
        /// comma-separated adjective.
        /// </summary>
        private bool IsDistributiveCoordinatedSingularAdjective(SyntaxNode source, SyntaxGraph graph, WordMetadata modifier, WordMetadata noun)
        {
            if (source == null || graph == null || modifier == null || noun == null) return false;
            // Dgs 1 on the modifier and Dgs 2 on the noun are required exactly; an unspecified 0
            // does not qualify.
            if (modifier.Dgs != 1 || noun.Dgs != 2) return false;
            if (IsDeterminerLikeByLexemeId(modifier)) return false;
            bool caseOk = modifier.Linksnis == 0 || noun.Linksnis == 0 || modifier.Linksnis == noun.Linksnis;
            bool genderOk = modifier.Gim == 0 || noun.Gim == 0 || modifier.Gim == noun.Gim || modifier.Gim == 3 || noun.Gim == 3;
            if (!caseOk || !genderOk) return false;
            // Any Coordination edge touching source counts, so coordination edges must be built
            // before modifiers are scored for this to apply.
            if (graph.Around(source.Index).Any(e => e.Type == SyntaxEdgeType.Coordination)) return true;
            return HasAdjacentCommaSeparatedAdjectiveSibling(source, graph);
        }

        /// <summary>
        /// Looks only at the pattern adjective, comma, source or source, comma, adjective with
        /// exact offsets of two; a word or space token between them defeats it.
        /// </summary>
        private static bool HasAdjacentCommaSeparatedAdjectiveSibling(SyntaxNode source, SyntaxGraph graph)
        {
            if (source == null || graph == null) return false;
            SyntaxNode leftComma = graph.GetNode(source.Index - 1);
            if (leftComma != null && !leftComma.IsWord && leftComma.Token != null && leftComma.Token.IsComma)
            {
                SyntaxNode leftAdj = graph.GetNode(source.Index - 2);
                if (leftAdj != null && leftAdj.IsWord && leftAdj.Analyses.Any(IsAdjective)) return true;
            }
            SyntaxNode rightComma = graph.GetNode(source.Index + 1);
            if (rightComma != null && !rightComma.IsWord && rightComma.Token != null && rightComma.Token.IsComma)
            {
                SyntaxNode rightAdj = graph.GetNode(source.Index + 2);
                if (rightAdj != null && rightAdj.IsWord && rightAdj.Analyses.Any(IsAdjective)) return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts a plural adjective for a subject that is coordinated, either through a
        /// Coordination edge or a coordinating word up to five tokens to its left. A Linksnis
        /// conflict, unless 0 on either side, rejects it first.
        /// </summary>
        private bool IsCoordinatedSubjectPluralAgreement(SyntaxNode subjectNode, SyntaxGraph graph, WordMetadata adj, WordMetadata subj)
        {
            if (subjectNode == null || graph == null || adj == null || subj == null) return false;
            if (adj.Dgs != 2) return false;
            if (adj.Linksnis != 0 && subj.Linksnis != 0 && adj.Linksnis != subj.Linksnis) return false;
            if (graph.Around(subjectNode.Index).Any(e => e.Type == SyntaxEdgeType.Coordination)) return true;
            for (int i = subjectNode.Index - 1; i >= 0 && i >= subjectNode.Index - 5; i--)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord) continue;
                if (IsCoordinatingNode(node)) return true;
                // A pure adjective ends the left scan, so a coordinator is only found before the
                // subject's own modifiers are passed.
                if (node.Analyses.Any(IsAdjective) && !node.Analyses.Any(IsNounLike)) break;
            }
            return false;
        }
        /// <summary>
        /// True only for a verbal-adjective modifier with no preposition before its phrase and no
        /// finite verb within eight tokens to its left in the clause.
        /// </summary>
        private bool RequiresSubjectLikeHeadForPreposedVerbalModifier(SyntaxGraph graph, ClauseInfo clause, SyntaxNode source, WordMetadata modifier)
        {
            if (graph == null || clause == null || source == null || modifier == null) return false;
            if (!IsVerbalAdjectiveLike(modifier)) return false;
            // A preposition means the modifier sits in a prepositional phrase, where a
            // subject-like head is not expected.
            if (HasPrepositionToLeftInsideNominalPhrase(source, graph, clause)) return false;
            for (int i = source.Index - 1; i >= clause.Start && i >= source.Index - 8; i--)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord) continue;
                // A finite verb earlier in the clause means the modifier can follow the predicate,
                // so the subject restriction is dropped.
                if (node.Analyses.Any(IsFiniteVerb)) return false;
            }
            return true;
        }
        /// <summary>
        /// Walks left up to 10 tokens, bounded by the clause start, over genitive nouns,
        /// adjectives, numerals, soft adverbs, insertion particles, coordinators and unanalysed
        /// words. It returns true only if a preposition is reached before any other word, a comma
        /// or a boundary.
        /// </summary>
        private bool HasPrepositionToLeftInsideNominalPhrase(SyntaxNode source, SyntaxGraph graph, ClauseInfo clause)
        {
            if (source == null || graph == null || clause == null) return false;
            int start = Math.Max(clause.Start, source.Index - 10);
            for (int i = source.Index - 1; i >= start; i--)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma) break;
                    continue;
                }
                string n = node.NormalizedText ?? "";
                if (_prepositionQuestions.ContainsKey(n)) return true;
                // Genitive nouns are skipped because they can sit inside a phrase between a
                // preposition and its head.
                if (node.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a))) continue;
                if (node.Analyses.Any(IsAdjective)) continue;
                if (node.Analyses.Any(IsNumeralLike)) continue;
                if (IsSoftModifierAdverbNode(node)) continue;
                if (IsNominalInsertionParticleText(n)) continue;
                if (IsCoordinatingNode(node)) continue;
                // Words with no analyses are passed over instead of stopping the walk, so unknown
                // tokens do not hide a preposition.
                if (node.Analyses.Count == 0) continue;
                break;
            }
            return false;
        }
        private static bool IsSubjectLikeNounAnalysis(WordMetadata noun)
        {
            if (noun == null) return false;
            return IsNounLike(noun) && (noun.Linksnis == 1 || HasQuestion(noun, "kas"));
        }
        private static bool IsNominativeModifierAnalysis(WordMetadata modifier)
        {
            if (modifier == null) return false;
            return modifier.Linksnis == 1 || HasQuestion(modifier, "koks") || HasQuestion(modifier, "kokia") || HasQuestion(modifier, "kokie") || HasQuestion(modifier, "kokios");
        }
        /// <summary>
        /// Noun analysis with Linksnis 2 or the question "ko".
        /// </summary>
        private static bool IsGenitiveNominal(WordMetadata analysis)
        {
            if (analysis == null || !IsNounLike(analysis)) return false;
            return analysis.Linksnis == 2 || HasQuestion(analysis, "ko");
        }
        /// <summary>
        /// Unlike IsGenitiveNominal, this does not require a noun reading and also accepts the
        /// questions "kokio", "kokios" and "kokių".
        /// </summary>
        private static bool IsGenitiveModifier(WordMetadata analysis)
        {
            if (analysis == null) return false;
            return analysis.Linksnis == 2 || HasQuestion(analysis, "ko") || HasQuestion(analysis, "kokio") || HasQuestion(analysis, "kokios") || HasQuestion(analysis, "kokių");
        }
        /// <summary>
        /// True if an adjective or numeral in a genitive form fits any genitive noun analysis in
        /// the list. The match can come from AdjectiveMatchesNoun, a numeral rule or a looser
        /// feature check.
        /// </summary>
        private static bool CanAttachToGenitiveNominal(WordMetadata modifier, List<WordMetadata> nominalAnalyses)
        {
            if (modifier == null || nominalAnalyses == null || nominalAnalyses.Count == 0) return false;
            if (!IsAdjective(modifier) && !IsNumeralLike(modifier)) return false;
            if (!IsGenitiveModifier(modifier)) return false;
            foreach (var noun in nominalAnalyses)
            {
                if (noun == null || !IsGenitiveNominal(noun)) continue;
                if (AdjectiveMatchesNoun(modifier, noun, true, true)) return true;
                if (IsNumeralLike(modifier) && NumeralCanModifyNoun(modifier, noun)) return true;
                // The "ko" question overrides a Linksnis mismatch here, so a noun tagged only by
                // question still counts as compatible.
                bool linksnisCompatible = modifier.Linksnis == 0 || noun.Linksnis == 0 || modifier.Linksnis == noun.Linksnis || HasQuestion(noun, "ko");
                bool genderCompatible = modifier.Gim == 0 || noun.Gim == 0 || modifier.Gim == noun.Gim || modifier.Gim == 3 || noun.Gim == 3;
                bool numberCompatible = modifier.Dgs == 0 || noun.Dgs == 0 || modifier.Dgs == noun.Dgs;
                if (linksnisCompatible && genderCompatible && numberCompatible) return true;
            }
            return false;
        }
        /// <summary>
        /// Searches up to six tokens to the right for an object-like word and stops at a boundary,
        /// a preposition or a finite verb.
        /// </summary>
        private bool HasObjectLikeNearRight(SyntaxGraph graph, int index)
        {
            if (graph == null) return false;
            for (int i = index + 1; i < graph.Nodes.Count && i <= index + 6; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || IsHardBoundaryNode(node)) break;
                if (!node.IsWord) continue;
                if (_prepositionQuestions.ContainsKey(node.NormalizedText) || node.Analyses.Any(IsFiniteVerb)) break;
                if (node.Analyses.Any(IsObjectLike)) return true;
            }
            return false;
        }
        /// <summary>
        /// True when the node has an instrumental noun reading, Linksnis 5 or the question "kuo",
        /// and the word just before it is an adjective or numeral that agrees with it.
        /// </summary>
        private bool IsLikelyAdverbialNominal(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || !node.Analyses.Any(IsNounLike)) return false;
            bool hasInstrumental = node.Analyses.Any(a => IsNounLike(a) && (a.Linksnis == 5 || HasQuestion(a, "kuo")));
            if (!hasInstrumental) return false;
            // Only the immediately preceding node is checked; a punctuation token there gives
            // false.
            SyntaxNode previous = graph.GetNode(node.Index - 1);
            if (previous == null || !previous.IsWord) return false;
            foreach (var mod in previous.Analyses.Where(a => IsAdjective(a) || IsNumeralLike(a)))
                foreach (var candidate in node.Analyses.Where(IsNounLike))
                    if (AdjectiveMatchesNoun(mod, candidate, true, true) || NumeralCanModifyNoun(mod, candidate)) return true;
            return false;
        }
        /// <summary>
        /// Checks only the tokens strictly between a and b, in either order, for a comma.
        /// </summary>
        private bool CrossesComma(SyntaxGraph graph, int a, int b)
        {
            if (graph == null) return false;
            int start = Math.Min(a, b);
            int end = Math.Max(a, b);
            for (int i = start + 1; i < end && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node != null && node.Token != null && node.Token.IsComma) return true;
            }
            return false;
        }
        /// <summary>
        /// Gives the target of the best modifier candidate only if it lies left of index; a head
        /// found to the right yields null.
        /// </summary>
        private SyntaxNode FindNominalHeadToLeft(SyntaxGraph graph, ClauseInfo clause, int index, List<WordMetadata> modifierAnalyses, bool numericSource)
        {
            EdgeCandidate best = FindBestModifierCandidate(graph, clause, graph.GetNode(index), modifierAnalyses, numericSource);
            if (best == null || best.Target == null || best.Target.Index >= index) return null;
            return best.Target;
        }
        /// <summary>
        /// Yes/no form of the agreement test: any modifier and noun analysis pair scoring at least
        /// 55 is enough, and numeric sources pass once the target has a noun reading.
        /// </summary>
        private bool ModifierCanAttachToNode(List<WordMetadata> modifierAnalyses, bool numericSource, SyntaxNode targetNode)
        {
            if (targetNode == null || targetNode.Analyses == null || !targetNode.Analyses.Any(IsNounLike)) return false;
            if (numericSource) return true;
            foreach (var mod in modifierAnalyses ?? new List<WordMetadata>())
                foreach (var noun in targetNode.Analyses.Where(IsNounLike))
                    if (ScoreModifierAgreement(mod, noun) >= 55) return true;
            return false;
        }
        /// <summary>
        /// Picks the modifier analysis with the highest agreement against the head's noun analyses;
        /// the earliest one wins ties.
        /// </summary>
        private WordMetadata PickBestModifierForHead(List<WordMetadata> modifierAnalyses, bool numericSource, List<WordMetadata> headAnalyses)
        {
            if (modifierAnalyses == null || modifierAnalyses.Count == 0) return null;
            WordMetadata best = null;
            int bestScore = Int32.MinValue;
            foreach (var mod in modifierAnalyses)
                foreach (var head in (headAnalyses ?? new List<WordMetadata>()).Where(IsNounLike))
                {
                    int score = ScoreModifierAgreement(mod, head);
                    if (score > bestScore) { bestScore = score; best = mod; }
                }
            // With no noun analyses in headAnalyses, nothing is scored and the first modifier
            // analysis is returned as a fallback.
            return best ?? modifierAnalyses.FirstOrDefault();
        }
        /// <summary>
        /// For each finite verb, finds its subject first and picks the verb analysis from it. A
        /// verb with no usable analysis gets no edges at all. Next come the object, infinitives
        /// within five tokens, and predicate complements: subject-oriented ones first, an
        /// object-oriented one only if none were found, and the kaip complement always checked.
        /// </summary>
        private void BuildVerbEdges(SyntaxGraph graph, ClauseInfo clause)
        {
            foreach (var verb in clause.FiniteVerbs)
            {
                var subject = FindSubjectForVerb(graph, clause, verb);
                var verbA = PickBestFiniteVerbAnalysisForSubject(verb, subject, graph);
                if (verbA == null) continue;
                if (subject != null)
                {
                    // Genitive subjects are allowed when the verb permits them or the subject
                    // looks like a quantified genitive.
                    var subjA = PickBestSubjectAnalysisForVerb(subject.Analyses, verbA, AllowsGenitiveSubjectVerbNode(verb, verbA) || IsQuantifiedGenitiveSubjectCandidate(subject, graph));
                    if (subjA != null)
                        graph.AddEdge(SyntaxEdgeType.Subject, verb, subject, verbA, subjA, 8, "ranked verb subject");
                }
                var obj = FindObjectForVerb(graph, clause, verb);
                if (obj != null)
                {
                    // Falls back to the first noun reading when no object-like analysis exists;
                    // objA can still be null if neither is present.
                    var objA = obj.Analyses.FirstOrDefault(IsObjectLike) ?? obj.Analyses.FirstOrDefault(IsNounLike);
                    graph.AddEdge(SyntaxEdgeType.Object, verb, obj, verbA, objA, 4, "verb object");
                }
                // Every infinitive in the clause within five tokens of the verb is attached, so
                // one infinitive can become a complement of several verbs.
                foreach (var inf in clause.Infinitives)
                    if (Math.Abs(inf.Index - verb.Index) <= 5 && !CrossesHardBoundary(graph, verb.Index, inf.Index))
                        graph.AddEdge(SyntaxEdgeType.InfinitiveComplement, verb, inf, verbA, inf.Analyses.FirstOrDefault(IsInfinitive), 4, "infinitive complement");
                var predicateComplements = subject != null ? FindPredicateComplementCandidates(graph, clause, verb, subject) : new List<EdgeCandidate>();
                foreach (var candidate in predicateComplements)
                    graph.AddEdge(candidate.Type, candidate.Source, candidate.Target, candidate.SourceAnalysis, candidate.TargetAnalysis, candidate.Score, candidate.Reason);
                // The object-oriented complement is only tried when the subject search gave none,
                // including when there is no subject.
                if (predicateComplements.Count == 0 && obj != null)
                {
                    var oriented = FindObjectOrientedPredicateComplementCandidate(graph, clause, verb, obj);
                    if (oriented != null)
                        graph.AddEdge(oriented.Type, oriented.Source, oriented.Target, oriented.SourceAnalysis, oriented.TargetAnalysis, oriented.Score, oriented.Reason);
                }
                // Runs regardless of the earlier complement edges, so a copula can receive both
                // kinds.
                var kaipComplement = FindKaipPredicativeComplementCandidate(graph, clause, verb);
                if (kaipComplement != null)
                    graph.AddEdge(SyntaxEdgeType.PredicateComplement, kaipComplement.Source, kaipComplement.Target, kaipComplement.SourceAnalysis, kaipComplement.TargetAnalysis, kaipComplement.Score, kaipComplement.Reason);
            }
        }

        /// <summary>
        /// For a form of buti, scans right in the clause for a word with a kaip-predicative
        /// analysis and returns an edge from that word to the verb. Commas, adverbs and listed
        /// intensifiers are skipped, while nouns, prepositions, finite verbs and other punctuation
        /// stop the scan.
        /// </summary>
        private EdgeCandidate FindKaipPredicativeComplementCandidate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            if (graph == null || clause == null || verb == null) return null;
            if (!verb.Analyses.Any(IsButiVerb)) return null;
            for (int i = verb.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null) break;
                // A hard boundary is crossed only when CanPassThroughCopulaPredicativeContrast
                // allows it at that position; otherwise the scan ends.
                if (IsHardBoundaryNode(node))
                {
                    if (!CanPassThroughCopulaPredicativeContrast(graph, clause, verb, node.Index)) break;
                    continue;
                }
                if (!node.IsWord)
                {
                    if (node.Token != null && node.Token.IsComma) continue;
                    break;
                }
                if (_prepositionQuestions.ContainsKey(node.NormalizedText) || node.Analyses.Any(IsFiniteVerb)) break;
                WordMetadata kaipPredicative = node.Analyses.FirstOrDefault(IsKaipPredicative);
                if (kaipPredicative != null)
                {
                    // Score falls with distance and is capped: at two tokens 95 - 2 = 93, and at
                    // eight or more tokens 87.
                    return new EdgeCandidate { Type = SyntaxEdgeType.PredicateComplement, Source = node, Target = verb, SourceAnalysis = kaipPredicative, TargetAnalysis = verb.Analyses.FirstOrDefault(IsButiVerb), Score = 95 - Math.Min(i - verb.Index, 8), Reason = "copula kaip predicative complement" };
                }
                // Adverbs and the listed intensifiers are stepped over so that a degree word
                // between the verb and the predicative does not block it.
                if (node.Analyses.Any(IsAdverbLike) || node.NormalizedText == "labai" || node.NormalizedText == "gana" || node.NormalizedText == "pakankamai" || node.NormalizedText == "itin" || node.NormalizedText == "pernelyg") continue;
                if (node.Analyses.Any(IsNounLike)) break;
            }
            return null;
        }
    }
}
