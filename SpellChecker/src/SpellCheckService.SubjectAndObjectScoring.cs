/*
 * Scores and picks subject, direct-object and predicate-complement links for verbs in a
 * SyntaxGraph, within the bounds of a ClauseInfo. Each finder walks nodes left or right from a
 * verb, stopping at hard boundaries, commas, prepositions or another finite verb. Candidate
 * analyses are ranked with fixed integer bonuses and penalties, and edges come back as
 * EdgeCandidate objects carrying a Score. Several helpers read edges that must already be in the
 * graph: PrepositionObject edges for prepositional phrases, Subject edges of earlier predicates,
 * and RelativeClause edges. Those edges therefore have to be added before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Decides whether a word with a finite-verb reading should count as a nominal because a
        /// subject follows it. A text in _nonPredicatePossessivePronounTexts qualifies at once. Any
        /// other word needs a noun-like genitive reading and a potential subject within the next
        /// five nodes. For example, a node at index 3 in a clause ending at 10 scans indexes 4 to
        /// 8.
        /// </summary>
        private bool CanTreatFiniteHomonymAsNominalBeforeSubject(SyntaxGraph graph, ClauseInfo clause, SyntaxNode node)
        {
            if (graph == null || clause == null || node == null)
                return false;

            if (!node.Analyses.Any(IsFiniteVerb))
                return false;

            // A null text becomes an empty string so the set lookup never receives null.
            var normalized = node.NormalizedText ?? "";

            if (_nonPredicatePossessivePronounTexts.Contains(normalized))
                return true;

            if (!node.Analyses.Any(IsNounLike))
                return false;

            // A plain noun reading is not enough; at least one reading must be both noun-like and
            // genitive, or the finite-verb reading stands.
            bool hasGenitiveNominal = node.Analyses.Any(a => IsNounLike(a) && IsGenitiveNominal(a));
            if (!hasGenitiveNominal)
                return false;

            // The window is capped by the clause end as well as by five nodes, and the loop
            // condition also stops at the end of the graph.
            int maxIndex = Math.Min(clause.End, node.Index + 5);

            for (int i = node.Index + 1; i <= maxIndex && i < graph.Nodes.Count; i++)
            {
                var next = graph.GetNode(i);
                if (next == null || IsHardBoundaryNode(next))
                    break;

                // Punctuation is skipped, except that a comma ends the search, because a subject
                // after a comma belongs to another segment.
                if (!next.IsWord)
                {
                    if (next.Token != null && next.Token.IsComma)
                        break;

                    continue;
                }

                // A preposition starts a phrase whose noun cannot be the subject, so the scan
                // stops there.
                if (_prepositionQuestions.ContainsKey(next.NormalizedText))
                    break;

                // Reaching a potential subject is the only way the scan succeeds.
                if (next.Analyses.Any(IsPotentialSubject))
                    return true;

                // Adjectives, numerals, soft modifier adverbs and code-like tokens may sit between
                // the word and its subject. A word matching none of them that is purely a finite
                // verb marks another predicate, and the scan stops there.
                bool nextNominalCodeLike =
                    next.Analyses.Any(IsNounLike) ||
                    next.Analyses.Any(IsAdjective) ||
                    next.Analyses.Any(IsNumeralLike) ||
                    IsSoftModifierAdverbNode(next) ||
                    IsNominalCodeLikeNode(next);

                if (!nextNominalCodeLike &&
                    next.Analyses.Any(IsFiniteVerb) &&
                    !next.Analyses.Any(IsNounLike))
                    break;
            }

            return false;
        }

        /// <summary>
        /// True when Fnr falls inside the substantivized-participle range and Linksnis is between 1
        /// and 6; a null analysis gives false.
        /// </summary>
        private static bool IsSubstantivizedParticipleNounLike(WordMetadata a)
        {
            return
                a != null &&
                a.Fnr >= FnrRanges.SubstantivizedParticipleNounMin &&
                a.Fnr <= FnrRanges.SubstantivizedParticipleNounMax &&
                a.Linksnis >= 1 &&
                a.Linksnis <= 6;
        }
        /// <summary>
        /// Builds a scored Subject edge from verb to subject, or returns null when no subject
        /// analysis fits. The score starts at 100. Agreement adds 40, or 35 for a licensed genitive
        /// subject, and a mismatch costs 80. Linksnis 1 or the question "kas" adds 25. Left of the
        /// verb adds 12, right costs 5, and each node of distance costs 3, counted up to 12. For
        /// example, an agreeing Linksnis 1 subject two nodes to the right scores 100+40+25-5-6 =
        /// 154.
        /// </summary>
        private EdgeCandidate ScoreSubjectCandidate(SyntaxNode verb, SyntaxNode subject, WordMetadata verbAnalysis, int direction, int distance, SyntaxGraph graph)
        {
            if (verb == null || subject == null || verbAnalysis == null)
                return null;

            // A genitive subject is allowed when the verb licenses it or when the subject node is
            // a quantified genitive candidate; this flag also steers which subject analysis is
            // picked.
            bool genitiveSubjectPossible =
                AllowsGenitiveSubjectVerbNode(verb, verbAnalysis) ||
                IsQuantifiedGenitiveSubjectCandidate(subject, graph);

            WordMetadata subjectAnalysis = PickBestSubjectAnalysisForVerb(subject.Analyses, verbAnalysis, genitiveSubjectPossible);
            if (subjectAnalysis == null)
                return null;

            int score = 100;

            if (genitiveSubjectPossible && IsGenitiveSubjectCandidate(subjectAnalysis))
                score += 35;
            else if (VerbMatchesSubject(verbAnalysis, subjectAnalysis))
                score += 40;
            else
                score -= 80;

            // The genitive bonus here only applies when Linksnis is not 1 and "kas" is absent, so
            // a genitive candidate can gain both the 35 above and these 20.
            if (subjectAnalysis.Linksnis == 1 || HasQuestion(subjectAnalysis, "kas"))
                score += 25;
            else if (genitiveSubjectPossible && IsGenitiveSubjectCandidate(subjectAnalysis))
                score += 20;

            if (direction < 0)
                score += 12;
            else
                score -= 5;

            // The distance penalty is capped at 36, so very distant subjects are not penalized
            // further.
            score -= Math.Min(distance, 12) * 3;

            // A node already claimed as the object of a preposition is pushed far down with -100,
            // which usually outweighs every bonus.
            if (IsPrepositionObjectNode(graph, subject))
                score -= 100;

            // Nodes that can only be objects, with no potential-subject reading at all, lose 45.
            if (subject.Analyses.Any(IsObjectLike) && !subject.Analyses.Any(IsPotentialSubject))
                score -= 45;

            return new EdgeCandidate
            {
                Type = SyntaxEdgeType.Subject,
                Source = verb,
                Target = subject,
                SourceAnalysis = verbAnalysis,
                TargetAnalysis = subjectAnalysis,
                Score = score,
                Reason = "ranked subject"
            };
        }

        /// <summary>
        /// Chooses which finite reading of an ambiguous verb best fits a given subject node. With
        /// no finite readings it returns null. With no subject analyses it returns the first finite
        /// reading. Otherwise each finite reading is paired with its best subject analysis and
        /// scored: +150 for agreement, +90 for a licensed genitive subject, -150 otherwise, and +35
        /// when that subject analysis has Fnr TaiUninflected.
        /// </summary>
        private WordMetadata PickBestFiniteVerbAnalysisForSubject(SyntaxNode verbNode, SyntaxNode subjectNode, SyntaxGraph graph = null)
        {
            if (verbNode == null || verbNode.Analyses == null)
                return null;

            var finite = verbNode.Analyses.Where(IsFiniteVerb).ToList();
            if (finite.Count == 0)
                return null;

            if (subjectNode == null || subjectNode.Analyses == null || subjectNode.Analyses.Count == 0)
                return finite.FirstOrDefault();

            WordMetadata best = null;
            int bestScore = int.MinValue;

            foreach (var verbAnalysis in finite)
            {
                // The genitive licence is worked out per verb reading, because
                // AllowsGenitiveSubjectVerbNode receives the reading being tried.
                bool genitiveSubjectPossible =
                    AllowsGenitiveSubjectVerbNode(verbNode, verbAnalysis) ||
                    IsQuantifiedGenitiveSubjectCandidate(subjectNode, graph);

                var subjectAnalysis = PickBestSubjectAnalysisForVerb(
                    subjectNode.Analyses,
                    verbAnalysis,
                    genitiveSubjectPossible);

                if (subjectAnalysis == null)
                    continue;

                int s = 0;
                if (VerbMatchesSubject(verbAnalysis, subjectAnalysis))
                    s += 150;
                else if (genitiveSubjectPossible && IsGenitiveSubjectCandidate(subjectAnalysis))
                    s += 90;
                else
                    s -= 150;

                if (subjectAnalysis.Fnr == FnrRanges.TaiUninflected)
                    s += 35;

                // The strict comparison keeps the earliest reading on a tie.
                if (s > bestScore)
                {
                    bestScore = s;
                    best = verbAnalysis;
                }
            }

            // If no reading found any usable subject analysis, the first finite reading is used
            // rather than null.
            return best ?? finite.FirstOrDefault();
        }

        /// <summary>
        /// Picks the subject analysis that best fits one verb reading, or null when none qualifies.
        /// Only potential-subject analyses, plus genitive candidates when allowGenitiveSubject is
        /// set, are considered. An agreeing potential subject scores 40+50 = 90, and one with Fnr
        /// TaiUninflected scores 190. A disagreeing one scores 40-60 = -20. A genitive-only
        /// candidate scores 35+30 = 65, or 80 when Dgs is 2. Ties keep the first analysis in list
        /// order.
        /// </summary>
        private WordMetadata PickBestSubjectAnalysisForVerb(List<WordMetadata> subjectAnalyses, WordMetadata verbAnalysis, bool allowGenitiveSubject = false)
        {
            if (subjectAnalyses == null || subjectAnalyses.Count == 0)
                return null;

            WordMetadata best = null;
            int bestScore = int.MinValue;

            foreach (var s in subjectAnalyses)
            {
                bool potential = IsPotentialSubject(s);
                bool allowedGenitiveSubject = allowGenitiveSubject && IsGenitiveSubjectCandidate(s);

                if (!potential && !allowedGenitiveSubject)
                    continue;

                int score = 0;
                if (potential)
                    score += 40;

                // The +100 for TaiUninflected is large enough to beat an agreeing ordinary
                // analysis (190 against 90).
                if (s.Fnr == FnrRanges.TaiUninflected)
                    score += 100;

                if (allowedGenitiveSubject)
                    score += 35;

                if (allowedGenitiveSubject && s.Dgs == 2)
                    score += 15;

                if (potential)
                {
                    if (VerbMatchesSubject(verbAnalysis, s))
                        score += 50;
                    else
                        score -= 60;
                }
                else if (allowedGenitiveSubject)
                {
                    score += 30;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = s;
                }
            }

            return best;
        }

        /// <summary>
        /// Reports whether any incoming edge of the node is a PrepositionObject edge, so the answer
        /// depends on preposition edges already being in the graph.
        /// </summary>
        private bool IsPrepositionObjectNode(SyntaxGraph graph, SyntaxNode node)
        {
            if (graph == null || node == null)
                return false;

            return graph
                .Incoming(node.Index)
                .Any(e => e.Type == SyntaxEdgeType.PrepositionObject);
        }

        /// <summary>
        /// Lets a second coordinated predicate reuse the subject of the preceding one, for example
        /// two verbs joined by a conjunction with one stated subject. The first finite readings of
        /// both verbs must agree in Asmenuote and Dgs. The inherited node must also have a
        /// potential-subject reading, or null is returned.
        /// </summary>
        private SyntaxNode FindInheritedSubjectForCoordinatedPredicate(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            if (graph == null || verb == null || !verb.Analyses.Any(IsFiniteVerb))
                return null;

            var previousPredicate = FindPreviousCoordinatedPredicate(graph, verb);
            if (previousPredicate == null)
                return null;

            var previousVerb = previousPredicate.Analyses.FirstOrDefault(IsFiniteVerb);
            var currentVerb = verb.Analyses.FirstOrDefault(IsFiniteVerb);

            if (!CanShareSubjectBetweenPredicates(previousVerb, currentVerb))
                return null;

            // A Subject edge may be stored in either direction, so outgoing edges are checked
            // first and then incoming ones.
            var subjectEdge =
                graph.Outgoing(previousPredicate.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject) ??
                graph.Incoming(previousPredicate.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);

            if (subjectEdge == null)
                return null;

            // Whichever end of the edge is not the previous predicate is taken as the subject.
            var subject = ReferenceEquals(subjectEdge.Source, previousPredicate) ? subjectEdge.Target : subjectEdge.Source;
            if (subject == null || !subject.Analyses.Any(IsPotentialSubject))
                return null;

            return subject;
        }

        private SyntaxNode FindPreviousCoordinatedPredicate(SyntaxGraph graph, SyntaxNode verb)
        {
            // Per interpunkciją į kairę ieškok ankstesnio finitinio veiksmažodžio tik tada,
            // kai tarp jų yra jungtukas arba kablelis.

            if (graph == null || verb == null)
                return null;

            // sawConnector records any comma or conjunction between the verbs.
            // sawSentenceBreakComma is set only by the contrastive words and by coordinating
            // nodes, so a bare comma leaves it false.
            bool sawConnector = false;
            bool sawSentenceBreakComma = false;

            // The loop counter only counts steps. The index computed below walks from verb.Index -
            // 1 leftward to at most 12 nodes back. For verb.Index 15 it visits 14, 13 and so on
            // down to 3.
            for (int i = Math.Max(0, verb.Index - 12); i < verb.Index; i++)
            {
                var n = graph.GetNode(verb.Index - 1 - (i - Math.Max(0, verb.Index - 12)));
                // A sentence boundary, or a position with no node, ends the search; colons and
                // semicolons below do the same.
                if (n == null || (n.Token != null && n.Token.IsSentenceBoundary))
                    break;

                string text = n.NormalizedText ?? "";

                if (text == ":" || text == ";")
                    break;

                // The contrastive connectors "o", "bet" and "tačiau" count as a full connector and
                // set both flags.
                if (text == "o" || text == "bet" || text == "tačiau")
                {
                    sawConnector = true;
                    sawSentenceBreakComma = true;
                    continue;
                }

                if (n.Token != null && n.Token.IsComma)
                {
                    sawConnector = true;
                    continue;
                }

                if (IsCoordinatingNode(n))
                {
                    sawConnector = true;
                    sawSentenceBreakComma = true;
                    continue;
                }

                // The first finite verb found to the left is the candidate. Without a connector
                // between the two verbs it is not treated as coordinated, and null is returned
                // instead of searching further left.
                if (n.IsWord && n.Analyses.Any(IsFiniteVerb))
                {
                    if (!sawConnector)
                        return null;

                    var previousVerbSubjectEdge = graph.Outgoing(n.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);
                    // This check only applies when the verbs were separated by commas alone. If
                    // the earlier verb's subject is a relative pronoun heading a relative clause,
                    // the earlier verb sits inside that clause, so nothing is inherited.
                    if (!sawSentenceBreakComma &&
                        previousVerbSubjectEdge != null &&
                        previousVerbSubjectEdge.Target != null &&
                        previousVerbSubjectEdge.Target.Analyses.Any(IsRelativePronoun))
                    {
                        // Jei tas subjektas iš tikrųjų yra santykinės klauzulės galva,
                        // neleisk jam paveldėti to subjekto į dabartinį predikatą.
                        bool relativeHeadClaims = graph.Incoming(previousVerbSubjectEdge.Target.Index).Any(e => e.Type == SyntaxEdgeType.RelativeClause);
                        if (relativeHeadClaims)
                            return null;
                    }

                    return n;
                }
            }

            return null;
        }
        /// <summary>
        /// True only for the eight listed particle texts; null, empty or whitespace text gives
        /// false.
        /// </summary>
        private static bool IsNominalInsertionParticleText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return
                text == "tačiau" ||
                text == "bet" ||
                text == "ir" ||
                text == "tik" ||
                text == "net" ||
                text == "ne" ||
                text == "būtent" ||
                text == "tiek";
        }
        /// <summary>
        /// Two finite readings may share a subject when both Asmenuote and Dgs are compatible. A
        /// value counts as compatible when the two values are equal or either is 0. For example,
        /// Dgs 0 and Dgs 2 pass, while Dgs 1 and Dgs 2 fail.
        /// </summary>
        private static bool CanShareSubjectBetweenPredicates(WordMetadata previousVerb, WordMetadata currentVerb)
        {
            if (previousVerb == null || currentVerb == null)
                return false;

            if (!IsFiniteVerb(previousVerb) || !IsFiniteVerb(currentVerb))
                return false;

            bool person = previousVerb.Asmenuote == 0 || currentVerb.Asmenuote == 0 || previousVerb.Asmenuote == currentVerb.Asmenuote;
            bool number = previousVerb.Dgs == 0 || currentVerb.Dgs == 0 || previousVerb.Dgs == currentVerb.Dgs;

            return person && number;
        }
        /// <summary>
        /// True when the analysis word is listed in _collectiveNotionalPluralSubjects.
        /// CanonicalWord is preferred, with OriginalWord used when CanonicalWord is null.
        /// </summary>
        private static bool IsCollectiveNotionalPluralSubject(WordMetadata subject)
        {
            if (subject == null)
                return false;

            string word = subject.CanonicalWord ?? subject.OriginalWord ?? "";

            return _collectiveNotionalPluralSubjects.Contains(word);
        }
        /// <summary>
        /// Scores an adjective as a predicate complement agreeing with the subject; the edge runs
        /// from the adjective to the subject. The first adjective and subject analysis pair that
        /// agrees by any of four tests is used. The score starts at 100: +50 for a copula, else +25
        /// for a finite verb, +20 for a verbal-adjective reading, +10 when after the verb, minus
        /// the distance capped at 8. For example, a copula with a verbal adjective two nodes after
        /// it gives 100+50+20+10-2 = 178.
        /// </summary>
        private EdgeCandidate ScorePredicateComplementCandidate(
                    SyntaxGraph graph,
                    ClauseInfo clause,
                    SyntaxNode verb,
                    SyntaxNode subject,
                    SyntaxNode candidate,
                    bool verbIsCopula)
        {
            if (graph == null || clause == null || verb == null || subject == null || candidate == null)
                return null;

            // A node cannot be the complement of itself.
            if (ReferenceEquals(subject, candidate))
                return null;

            if (!candidate.Analyses.Any(IsAdjective))
                return null;

            if (!subject.Analyses.Any(IsPotentialSubject))
                return null;

            WordMetadata complementAnalysis = null;
            WordMetadata subjectAnalysis = null;

            foreach (var c in candidate.Analyses.Where(IsAdjective))
            {
                foreach (var s in subject.Analyses.Where(a => IsNounLike(a) || IsPotentialSubject(a)))
                {
                    // Allows a Dgs 2 adjective with a subject in the collective list. Linksnis
                    // must match or be 0 on either side. Gender passes when either Gim is 0, both
                    // are equal, or either Gim is 3.
                    bool pairwiseCollectiveNotionalPluralAgreement =
                        c.Dgs == 2 &&
                        IsCollectiveNotionalPluralSubject(s) &&
                        (c.Linksnis == 0 || s.Linksnis == 0 || c.Linksnis == s.Linksnis) &&
                        (
                            !(c.Gim != 0 && s.Gim != 0 && c.Gim != s.Gim && c.Gim != 3) ||
                            s.Gim == 3
                        );

                    bool groupedCoordinatedPluralAgreement =
                        IsCoordinatedSubjectPluralAgreement(subject, graph, c, s);

                    // Any one of the four agreement tests is enough; the break here and the check
                    // after the inner loop stop at the first matching pair, so later analyses are
                    // never compared.
                    if (AdjectiveMatchesNoun(c, s, allowRelaxedGenderForCode: true, allowUnknownSlot: true) ||
                        MorphologySynthesizer.MatchesAdjToNoun(c, s) ||
                        pairwiseCollectiveNotionalPluralAgreement ||
                        groupedCoordinatedPluralAgreement)
                    {
                        complementAnalysis = c;
                        subjectAnalysis = s;
                        break;
                    }
                }

                if (complementAnalysis != null)
                    break;
            }

            if (complementAnalysis == null || subjectAnalysis == null)
                return null;

            int score = 100;

            if (verbIsCopula)
                score += 50;
            else if (verb.Analyses.Any(IsFiniteVerb))
                score += 25;

            if (candidate.Analyses.Any(IsVerbalAdjectiveLike))
                score += 20;

            if (candidate.Index > verb.Index)
                score += 10;

            int distance = Math.Abs(candidate.Index - verb.Index);
            score -= Math.Min(distance, 8);

            // An object-like word between verb and adjective costs 40, since the adjective may
            // then describe that object instead.
            if (HasObjectLikeBetween(graph, verb.Index, candidate.Index))
                score -= 40;

            return new EdgeCandidate
            {
                Type = SyntaxEdgeType.PredicateComplement,
                Source = candidate,
                Target = subject,
                SourceAnalysis = complementAnalysis,
                TargetAnalysis = subjectAnalysis,
                Score = score,
                Reason = verbIsCopula ? "copula predicate complement" : "subject-oriented predicate complement"
            };
        }
        /// <summary>
        /// Looks right of both the verb and the object for an adjective describing the object, and
        /// returns a fixed-score 90 edge from adjective to object. The search covers at most seven
        /// nodes from just past the rightmost of the two, and never past the clause end.
        /// </summary>
        private EdgeCandidate FindObjectOrientedPredicateComplementCandidate(
                    SyntaxGraph graph,
                    ClauseInfo clause,
                    SyntaxNode verb,
                    SyntaxNode obj)
        {
            if (graph == null || clause == null || verb == null || obj == null)
                return null;

            if (!obj.Analyses.Any(IsNounLike))
                return null;

            int start = Math.Max(obj.Index, verb.Index) + 1;
            int maxIndex = Math.Min(clause.End, start + 6);

            for (int i = start; i <= maxIndex && i < graph.Nodes.Count; i++)
            {
                var candidate = graph.GetNode(i);
                if (candidate == null || IsHardBoundaryNode(candidate))
                    break;

                if (!candidate.IsWord)
                {
                    if (candidate.Token != null && candidate.Token.IsComma)
                        break;

                    continue;
                }

                string text = candidate.NormalizedText ?? "";

                if (_prepositionQuestions.ContainsKey(text))
                    break;

                // Another finite verb starts a new predicate, so the search stops before it.
                if (candidate.Analyses.Any(IsFiniteVerb))
                    break;

                // Non-adjective words are skipped unless they are noun-like, since a new noun
                // would take the adjective instead.
                if (!candidate.Analyses.Any(IsAdjective))
                {
                    if (candidate.Analyses.Any(IsNounLike))
                        break;

                    continue;
                }

                foreach (var c in candidate.Analyses.Where(IsAdjective))
                {
                    foreach (var o in obj.Analyses.Where(IsNounLike))
                    {
                        // Gim and Dgs must each be equal or 0 on either side; Linksnis is not
                        // compared here.
                        bool genderMatch = c.Gim == 0 || o.Gim == 0 || c.Gim == o.Gim;
                        bool numberMatch = c.Dgs == 0 || o.Dgs == 0 || c.Dgs == o.Dgs;

                        if (!genderMatch || !numberMatch)
                            continue;

                        return new EdgeCandidate
                        {
                            Type = SyntaxEdgeType.PredicateComplement,
                            Source = candidate,
                            Target = obj,
                            SourceAnalysis = c,
                            TargetAnalysis = o,
                            Score = 90,
                            Reason = "object-oriented predicate complement"
                        };
                    }
                }

                // Only the first adjective word reached is tried; if none of its analyses agree
                // with the object, the search ends instead of moving on.
                break;
            }

            return null;
        }
        /// <summary>
        /// Checks strictly between the two indexes, excluding both ends and in either order.
        /// Adjacent indexes such as 3 and 4 give start 4 and end 3, so the answer is false.
        /// </summary>
        private bool HasObjectLikeBetween(SyntaxGraph graph, int a, int b)
        {
            if (graph == null)
                return false;

            int start = Math.Min(a, b) + 1;
            int end = Math.Max(a, b) - 1;

            for (int i = start; i <= end && i < graph.Nodes.Count; i++)
            {
                var n = graph.GetNode(i);
                if (n != null && n.IsWord && n.Analyses.Any(IsObjectLike))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the direct object of a verb. Nodes right of the verb are scored first, and only
        /// when none qualifies is the left side searched back to the clause start. In both
        /// directions the highest ScoreObjectCandidateForVerb wins, and a strictly greater score is
        /// needed to replace the current best.
        /// </summary>
        private SyntaxNode FindObjectForVerb(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb)
        {
            if (graph == null || clause == null || verb == null)
                return null;

            // Priority 1: dešinėje paprasta tiesioginio dalyko forma
            SyntaxNode best = null;
            int bestScore = int.MinValue;

            for (int i = verb.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                var candidate = graph.Nodes[i];
                if (candidate == null || IsHardBoundaryNode(candidate))
                    break;

                if (!candidate.IsWord)
                {
                    if (candidate.Token != null && candidate.Token.IsComma)
                    {
                        // A comma ends the rightward search, unless the kaip-apposition skip
                        // returns an index past it. Setting i one less makes the loop increment
                        // land on that index.
                        int nextAfterAppos = TrySkipKaipAppositionToRight(graph, clause, i);

                        if (nextAfterAppos > i)
                        {
                            i = nextAfterAppos - 1;
                            continue;
                        }

                        break;
                    }

                    continue;
                }

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    int afterPhrase;
                    // A preposition ends the search, unless the embedded phrase can be skipped to
                    // a later index; an index that does not move forward also ends it.
                    if (!TrySkipEmbeddedPrepositionalPhraseInsideNominalComplement(graph, clause, i, clause.End, out afterPhrase))
                        break;

                    if (afterPhrase > i)
                    {
                        i = afterPhrase - 1;
                        continue;
                    }

                    break;
                }

                // A finite verb with no object-like reading starts a new predicate; homonyms that
                // could also be objects stay in play.
                if (candidate.Analyses.Any(IsFiniteVerb) && !candidate.Analyses.Any(IsObjectLike))
                    break;

                var objAnalysis = PickBestObjectAnalysis(candidate.Analyses);
                if (objAnalysis == null)
                    continue;

                int score = ScoreObjectCandidateForVerb(verb, candidate, objAnalysis);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // Any object found on the right is preferred to every left candidate, whatever the
            // scores.
            if (best != null)
                return best;

            // Fallback: kairėje
            for (int i = verb.Index - 1; i >= clause.Start; i--)
            {
                var candidate = graph.GetNode(i);
                if (candidate == null || IsHardBoundaryNode(candidate))
                    break;

                if (!candidate.IsWord)
                    continue;

                // The leftward scan has no comma or preposition handling; non-word nodes are
                // simply passed over.
                if (candidate.Analyses.Any(IsFiniteVerb) && !candidate.Analyses.Any(IsObjectLike))
                    break;

                var objAnalysis = PickBestObjectAnalysis(candidate.Analyses);
                if (objAnalysis == null)
                    continue;

                int score = ScoreObjectCandidateForVerb(verb, candidate, objAnalysis);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Picks the object analysis in three tiers, each taking the first match. First comes an
        /// object-like analysis with Linksnis 4 or one of the listed "ką"/"koks" questions. Next
        /// comes a substantivized participle with Linksnis 2 to 6. Last comes any object-like
        /// analysis. Null means the node cannot be an object.
        /// </summary>
        private static WordMetadata PickBestObjectAnalysis(List<WordMetadata> analyses)
        {
            if (analyses == null || analyses.Count == 0)
                return null;

            var direct = analyses.FirstOrDefault(a =>
                IsObjectLike(a) &&
                (a.Linksnis == 4 ||
                 HasQuestion(a, "ką") ||
                 HasQuestion(a, "kokį") ||
                 HasQuestion(a, "kokią") ||
                 HasQuestion(a, "kokius") ||
                 HasQuestion(a, "kokias")));

            if (direct != null)
                return direct;

            // Substantyvintas dalyvis: "laimėjusius", "laimėjusieji"
            var participalNoun = analyses.FirstOrDefault(a =>
                IsSubstantivizedParticipleNounLike(a) &&
                a.Linksnis >= 2 &&
                a.Linksnis <= 6);

            if (participalNoun != null)
                return participalNoun;

            return analyses.FirstOrDefault(IsObjectLike);
        }

        /// <summary>
        /// Scores an object candidate from a base of 100. Linksnis 4 or "ką" adds 50, Linksnis 6 or
        /// "kur" subtracts 50, Linksnis 2 or 5 subtracts 15, and each node of distance costs 4,
        /// counted up to 8. For example, a Linksnis 4 object one node away scores 146, and a
        /// Linksnis 6 object three nodes away scores 38.
        /// </summary>
        private int ScoreObjectCandidateForVerb(SyntaxNode verb, SyntaxNode candidate, WordMetadata objectAnalysis)
        {
            if (verb == null || candidate == null || objectAnalysis == null)
                return int.MinValue;

            int score = 100;

            if (objectAnalysis.Linksnis == 4 || HasQuestion(objectAnalysis, "ką"))
                score += 50;

            if (objectAnalysis.Linksnis == 6 || HasQuestion(objectAnalysis, "kur"))
                score -= 50;

            if (objectAnalysis.Linksnis == 2 || objectAnalysis.Linksnis == 5)
                score -= 15;

            int distance = Math.Abs(candidate.Index - verb.Index);
            score -= Math.Min(distance, 8) * 4;

            return score;
        }

        /// <summary>
        /// Collects all adjective predicate complements for a verb and subject. For a copula it
        /// first scans up to eight nodes left, adding 25 to each hit. It then scans right to the
        /// clause end. Only candidates with a positive score are kept, sorted by score and then by
        /// closeness to the verb.
        /// </summary>
        private List<EdgeCandidate> FindPredicateComplementCandidates(SyntaxGraph graph, ClauseInfo clause, SyntaxNode verb, SyntaxNode subject)
        {
            var results = new List<EdgeCandidate>();
            if (graph == null || clause == null || verb == null || subject == null)
                return results;

            // IsButiVerb decides whether the verb counts as a copula; only a copula gets the
            // leftward scan, the copula bonus and passage through hard boundaries.
            bool verbIsCopula = verb.Analyses.Any(IsButiVerb);

            // Prieš veiksmažodį: "Tikintys yra svetingi".
            if (verbIsCopula)
            {
                for (int i = verb.Index - 1; i >= clause.Start && i >= verb.Index - 8; i--)
                {
                    var candidate = graph.GetNode(i);
                    if (candidate == null || IsHardBoundaryNode(candidate))
                        break;

                    // Before the verb only commas may be crossed; any other punctuation stops the
                    // scan.
                    if (!candidate.IsWord)
                    {
                        if (candidate.Token == null || !candidate.Token.IsComma)
                            break;

                        continue;
                    }

                    string text = candidate.NormalizedText ?? "";

                    // The negation "ne", the conjunction "ir" and soft modifier adverbs are
                    // stepped over so that they do not block a complement behind them.
                    if (text == "ne" || text == "ir" || IsSoftModifierAdverbNode(candidate))
                        continue;

                    if (candidate.Analyses.Any(IsFiniteVerb))
                        break;

                    // A noun-like word ends the scan because it takes over agreement; other
                    // non-adjective words are skipped.
                    if (!candidate.Analyses.Any(IsAdjective))
                    {
                        if (candidate.Analyses.Any(IsNounLike))
                            break;

                        continue;
                    }

                    var c = ScorePredicateComplementCandidate(graph, clause, verb, subject, candidate, verbIsCopula);
                    if (c != null && c.Score > 0)
                    {
                        c.Score += 25;
                        c.Reason = "preposed copula predicate complement";
                        results.Add(c);
                    }
                }
            }

            // Po veiksmažodžio: "…, jie sako, kad tikintys svetingi".
            for (int i = verb.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                var candidate = graph.GetNode(i);
                if (candidate == null)
                    break;

                // For a copula, a hard boundary can be crossed when
                // CanPassThroughCopulaPredicativeContrast allows it; otherwise the rightward scan
                // stops.
                if (IsHardBoundaryNode(candidate))
                {
                    if (!verbIsCopula || !CanPassThroughCopulaPredicativeContrast(graph, clause, verb, candidate.Index))
                        break;

                    continue;
                }

                if (!candidate.IsWord)
                {
                    if (candidate.Token == null || !candidate.Token.IsComma)
                        break;

                    continue;
                }

                string text = candidate.NormalizedText ?? "";

                if (text == "ne" || text == "ir" || IsSoftModifierAdverbNode(candidate))
                    continue;

                if (_prepositionQuestions.ContainsKey(candidate.NormalizedText))
                {
                    // The prepositional phrase is jumped over; SkipPrepositionalPhraseToRight
                    // returns the last index of the phrase, so the loop increment resumes just
                    // after it.
                    i = SkipPrepositionalPhraseToRight(graph, clause, candidate.Index);
                    continue;
                }

                if (candidate.Analyses.Any(IsFiniteVerb))
                    break;

                // Unlike the leftward scan, nouns do not stop this one; non-adjectives are simply
                // skipped.
                if (!candidate.Analyses.Any(IsAdjective))
                    continue;

                var c = ScorePredicateComplementCandidate(graph, clause, verb, subject, candidate, verbIsCopula);
                if (c != null && c.Score > 0)
                    results.Add(c);
            }

            return results
                .OrderByDescending(c => c.Score)
                .ThenBy(c => Math.Abs(c.Source.Index - verb.Index))
                .ToList();
        }
        /// <summary>
        /// Returns the last node index of the phrase opened by the preposition, or prepositionIndex
        /// itself when nothing can be consumed. If the preposition has a PrepositionObject edge,
        /// the phrase extends at least to that target. Without one, it ends at the first noun-like
        /// word.
        /// </summary>
        private int SkipPrepositionalPhraseToRight(SyntaxGraph graph, ClauseInfo clause, int prepositionIndex)
        {
            if (graph == null || clause == null)
                return prepositionIndex;

            var prep = graph.GetNode(prepositionIndex);
            if (prep == null)
                return prepositionIndex;

            int end = prepositionIndex;

            var objEdge = graph.Outgoing(prepositionIndex)
                .FirstOrDefault(e => e.Type == SyntaxEdgeType.PrepositionObject);

            // Starting from the edge target means the result reaches the linked object even if the
            // scan below stops earlier.
            if (objEdge != null && objEdge.Target != null)
                end = Math.Max(end, objEdge.Target.Index);

            for (int i = prepositionIndex + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                var n = graph.GetNode(i);
                if (n == null || IsHardBoundaryNode(n))
                    break;

                if (!n.IsWord)
                {
                    if (n.Token != null && n.Token.IsComma)
                        break;

                    continue;
                }

                // Another preposition or a finite verb marks the start of something new, so
                // neither is included in the phrase.
                if (_prepositionQuestions.ContainsKey(n.NormalizedText) ||
                    n.Analyses.Any(IsFiniteVerb))
                    break;

                end = i;

                // With an object edge the scan ends on reaching the target; without one it ends at
                // the first noun-like word. For example, a preposition at 5 with no edge and a
                // noun at 7 returns 7.
                if ((objEdge != null && objEdge.Target != null && i >= objEdge.Target.Index) ||
                    (objEdge == null && n.Analyses.Any(IsNounLike)))
                    break;
            }

            return end;
        }
    }
}
