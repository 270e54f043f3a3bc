using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// A finite verb may go without a subject when its form names the person (first or second
        /// person, imperative), or when it continues an earlier predicate: after a comma, a
        /// coordinator or a subordinating conjunction with a finite verb before it, as in "Jis
        /// sakė, kad ateis". Only adverbs and particles may stand between the joint and the verb.
        /// </summary>
        private bool AllowsImplicitSubject(WordMetadata verb, SyntaxNode node, SyntaxGraph graph)
        {
            if (AllowsImplicitSubjectByForm(verb))
                return true;

            if (verb == null || node == null || graph == null || !IsFiniteVerb(verb))
                return false;

            for (int i = node.Index - 1; i >= 0; i--)
            {
                SyntaxNode left = graph.GetNode(i);
                if (left == null || IsHardBoundaryNode(left))
                    return false;

                string text = left.NormalizedText ?? "";
                bool joint = left.IsWord
                    ? IsSubordinatingClauseConjunctionText(text) || IsCoordinatingNode(left) || text == "o" || text == "bet" || text == "tačiau"
                    : left.Token != null && left.Token.IsComma;
                if (joint)
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        SyntaxNode previous = graph.GetNode(j);
                        if (previous == null || IsHardBoundaryNode(previous))
                            break;
                        if (previous.IsWord && previous.Analyses.Any(IsFiniteVerb))
                            return true;
                    }
                    return false;
                }

                if (!left.IsWord || !(IsSoftModifierAdverbNode(left) || IsNominalPhraseParticle(text)))
                    return false;
            }

            return false;
        }

        /// <summary>
        /// True when the node has a nominative noun reading but stands as the direct argument of a
        /// finite verb whose nominative subject is another word, so the nominative is one too many
        /// ("Jonas skaito knyga"). subject is that verb's subject; cases are the object cases the
        /// verb governs, which the node should take instead. Copulas, which take a nominative
        /// predicate, and verbs with no governed case never give a result.
        /// </summary>
        private bool TryGetExtraNominativeArgument(SyntaxNode node, SyntaxGraph graph, out WordMetadata subject, out List<int> cases)
        {
            subject = null;
            cases = null;
            if (node == null || graph == null || node.Clause == null || !node.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1))
                return false;

            // A node that is a subject, a predicate, or coordinated or in apposition with another
            // word has a nominative of its own right.
            if (graph.Around(node.Index).Any(e =>
                    e.Type == SyntaxEdgeType.PredicateComplement ||
                    e.Type == SyntaxEdgeType.Coordination ||
                    e.Type == SyntaxEdgeType.Apposition) ||
                graph.Incoming(node.Index).Any(e => e.Type == SyntaxEdgeType.Subject))
                return false;

            foreach (SyntaxNode verb in node.Clause.FiniteVerbs)
            {
                SyntaxEdge subjectEdge = graph.Outgoing(verb.Index).FirstOrDefault(e =>
                    e.Type == SyntaxEdgeType.Subject && e.Target != node && IsStrictNominativeAnalysis(e.TargetAnalysis));
                if (subjectEdge == null || IsButiVerb(subjectEdge.SourceAnalysis) || !IsDirectArgumentOfVerb(verb, node, graph))
                    continue;

                List<int> required = GetRequiredObjectCases(subjectEdge.SourceAnalysis);
                if (required == null || required.Contains(1))
                    continue;

                subject = subjectEdge.TargetAnalysis;
                cases = required;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A governed-case word right after a verb is still no argument of it when its context
        /// gives it another role: the object of a preposition, a time expression, or a genitive
        /// before the noun it belongs to ("Domiuosi Jono darbais").
        /// </summary>
        private bool IsNonArgumentOfVerbByContext(WordMetadata analysis, SyntaxNode node, SyntaxGraph graph)
        {
            if (analysis == null || node == null || graph == null)
                return false;

            if (IsPrepositionObjectNode(graph, node) || IsTemporalAdverbialToken(node))
                return true;

            SyntaxNode next = graph.GetNode(node.Index + 1);
            return analysis.Linksnis == 2 && next != null && next.IsWord && next.Analyses.Any(IsNounLike);
        }

        /// <summary>
        /// The graph form of CanPassThroughNominalMaterialForDisambiguation: commas, particles,
        /// coordinators and words that can sit in a nominal phrase are crossed. Prepositions,
        /// "kaip" (skipped as an apposition by the caller), plain finite verbs and other
        /// punctuation stop the walk. A word with no analyses does not block it.
        /// </summary>
        private bool CanPassThroughForNominalSearch(SyntaxGraph graph, SyntaxNode node)
        {
            if (graph == null || node == null)
                return false;

            if (!node.IsWord)
                return node.Token != null && node.Token.IsComma;

            string text = node.NormalizedText ?? "";
            if (IsNominalInsertionParticleText(text) || IsCoordinatingNode(node))
                return true;

            if (text == "kaip" || _prepositionQuestions.ContainsKey(text))
                return false;

            if (node.Analyses.Any(IsFiniteVerb) && !node.Analyses.Any(IsNounLike) && !node.Analyses.Any(IsVerbalAdjectiveLike))
                return false;

            return node.Analyses.Count == 0 || node.Analyses.Any(a =>
                IsNounLike(a) || IsAdjective(a) || IsNumeralLike(a) || IsVerbalAdjectiveLike(a) || IsAdverbLike(a));
        }

        /// <summary>
        /// A modifier does not belong inside a prepositional phrase that follows it, so the phrase
        /// is stepped over ("gyvenantis prie jūros žmogus"). Returns the index just after the
        /// phrase, or -1 when the node is no preposition right of the modifier or heads no phrase.
        /// </summary>
        private int TrySkipPrepositionalPhraseToRightForModifierSearch(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, SyntaxNode prepositionNode)
        {
            if (graph == null || clause == null || modifierNode == null || prepositionNode == null || !prepositionNode.IsWord)
                return -1;

            if (prepositionNode.Index <= modifierNode.Index || !_prepositionQuestions.ContainsKey(prepositionNode.NormalizedText ?? ""))
                return -1;

            int end = SkipPrepositionalPhraseToRight(graph, clause, prepositionNode.Index);
            return end > prepositionNode.Index ? end + 1 : -1;
        }

        /// <summary>
        /// A third-person verb is used impersonally when its clause holds no word that could be a
        /// subject, but a dative experiencer or an infinitive complement: "Man reikia pagalbos",
        /// "Teko išvažiuoti".
        /// </summary>
        private bool IsImpersonalVerb(WordMetadata verb, SyntaxNode node, SyntaxGraph graph)
        {
            if (verb == null || node == null || graph == null || node.Clause == null || !IsFiniteVerb(verb) || verb.Asmenuote != 3)
                return false;

            List<SyntaxNode> others = node.Clause.Nodes.Where(n => n != node && n.IsWord).ToList();
            if (others.Any(n => n.Analyses.Any(IsPotentialSubject)))
                return false;

            return graph.Outgoing(node.Index).Any(e => e.Type == SyntaxEdgeType.InfinitiveComplement) ||
                   others.Any(n => n.Analyses.Any(a => a.Linksnis == 3 && !IsAdjective(a) && !IsVerbalAdjectiveLike(a)));
        }

        /// <summary>
        /// True when the subject of the edge is a nominative standing right before the verb, the
        /// canonical subject position, where a disagreement is a real error.
        /// </summary>
        private bool IsImmediatelyPrecedingCanonicalSubject(SyntaxEdge subject, SyntaxNode verbNode)
        {
            if (subject == null || verbNode == null)
                return false;

            bool verbIsSource = subject.Source == verbNode;
            SyntaxNode subjectNode = verbIsSource ? subject.Target : subject.Source;
            WordMetadata subjectAnalysis = verbIsSource ? subject.TargetAnalysis : subject.SourceAnalysis;
            return subjectNode != null && subjectNode.Index == verbNode.Index - 1 && IsStrictNominativeAnalysis(subjectAnalysis);
        }

        /// <summary>
        /// Compares the word right before the node with text, ignoring case; punctuation in between
        /// means false.
        /// </summary>
        private bool IsImmediatelyPrecededByText(SyntaxNode node, SyntaxGraph graph, string text)
        {
            if (node == null || graph == null)
                return false;

            SyntaxNode previous = graph.GetNode(node.Index - 1);
            return previous != null && previous.IsWord && string.Equals(previous.NormalizedText, text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the word right after the preposition is a modifier in the preposition's case
        /// with no agreeing noun after it, so it stands for an elided head ("su savaisiais") and
        /// words further right are outside the phrase.
        /// </summary>
        private bool IsElidedHeadNounAfterPreposition(SyntaxNode prepositionNode, SyntaxGraph graph)
        {
            string[] questions;
            if (prepositionNode == null || graph == null || !_prepositionQuestions.TryGetValue(prepositionNode.NormalizedText ?? "", out questions))
                return false;

            SyntaxNode modifier = graph.GetNode(prepositionNode.Index + 1);
            if (modifier == null || !modifier.IsWord)
                return false;

            List<WordMetadata> readings = modifier.Analyses
                .Where(a => (IsAdjective(a) || IsNumeralLike(a)) && CanAnswerAnyQuestion(a, questions))
                .ToList();
            if (readings.Count == 0)
                return false;

            SyntaxNode after = graph.GetNode(modifier.Index + 1);
            return after == null || !after.IsWord ||
                   !after.Analyses.Any(n => IsNounLike(n) && readings.Any(m => MatchesNounAsModifierOrNumeral(m, n)));
        }

        /// <summary>
        /// A preposition may go without an object of its own when it shares the object of a
        /// coordinated preposition ("prieš ir po karo"), or when it is followed by an adverb that
        /// ends the phrase ("per daug", "iki šiol").
        /// </summary>
        private bool IsDanglingPrepositionAllowed(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null)
                return false;

            SyntaxNode next = graph.GetNode(node.Index + 1);
            if (next == null || !next.IsWord)
                return false;

            SyntaxNode after = graph.GetNode(node.Index + 2);
            if (IsCoordinatingNode(next))
                return after != null && after.IsWord && _prepositionQuestions.ContainsKey(after.NormalizedText ?? "");

            bool adverb = !next.Analyses.Any(IsNounLike) &&
                (IsSoftModifierAdverbNode(next) || IsTemporalAdverbialToken(next) || IsLeftDegreeQuantifierText(next.NormalizedText ?? ""));
            // An adverb inside the phrase ("po labai ilgos kelionės") is followed by nominal words.
            return adverb && (after == null || !after.IsWord || !after.Analyses.Any(a => IsNounLike(a) || IsAdjective(a) || IsNumeralLike(a)));
        }

        /// <summary>
        /// Some prepositions take a gerund instead of a noun: "prieš išvykstant", "iki pat
        /// sutemstant". Particles and adverbs may stand between, up to three words on.
        /// </summary>
        private bool HasPadalyvisComplementToRight(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null)
                return false;

            for (int i = node.Index + 1; i < graph.Nodes.Count && i <= node.Index + 3; i++)
            {
                SyntaxNode next = graph.GetNode(i);
                if (next == null || !next.IsWord)
                    return false;

                if (next.Analyses.Any(IsPadalyvisLike))
                    return true;

                string text = next.NormalizedText ?? "";
                if (text != "pat" && !IsNominalPhraseParticle(text) && !IsSoftModifierAdverbNode(next))
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Last resort for a nominative participle after its head: the subject of the nearest
        /// finite verb to its left, found as the verb edges will find it (a subject shared with a
        /// coordinated predicate included), as in "Jonas atėjo ir atsisėdo, pavargęs".
        /// </summary>
        private EdgeCandidate FindSubjectLikeHeadForPostposedParticiple(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, List<WordMetadata> modifierAnalyses, bool numericSource)
        {
            if (graph == null || clause == null || modifierNode == null || modifierAnalyses == null || numericSource)
                return null;

            List<WordMetadata> participles = modifierAnalyses.Where(a => IsVerbalAdjectiveLike(a) && IsNominativeModifierAnalysis(a)).ToList();
            if (participles.Count == 0)
                return null;

            SyntaxNode verb = FindPreviousFinitePredicateLike(graph, clause, modifierNode.Index);
            SyntaxNode subject = verb != null ? FindSubjectForVerb(graph, clause, verb) : null;
            if (subject == null || subject.Index >= modifierNode.Index || !IsSubjectLikeNominal(subject))
                return null;

            EdgeCandidate candidate = ScoreModifierCandidate(modifierNode, subject, participles, false, -1, modifierNode.Index - subject.Index, graph);
            if (candidate != null)
                candidate.Reason = "postposed participle subject head";
            return candidate;
        }

        /// <summary>
        /// A nominative modifier right before a form of "būti" describes the subject after it:
        /// "Gražus buvo vakaras". The head is the first nominal after the copula, past particles,
        /// adverbs and other modifiers; it must be subject-like and agree, or there is none.
        /// </summary>
        private EdgeCandidate FindPreposedCopulaModifierHead(SyntaxGraph graph, ClauseInfo clause, SyntaxNode modifierNode, List<WordMetadata> modifierAnalyses, bool numericSource)
        {
            if (graph == null || clause == null || modifierNode == null || modifierAnalyses == null || numericSource)
                return null;

            List<WordMetadata> nominative = modifierAnalyses.Where(IsNominativeModifierAnalysis).ToList();
            SyntaxNode copula = graph.GetNode(modifierNode.Index + 1);
            if (nominative.Count == 0 || copula == null || copula.Index > clause.End || !copula.IsWord || !copula.Analyses.Any(IsButiVerb))
                return null;

            for (int i = copula.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode node = graph.GetNode(i);
                if (node == null || !node.IsWord)
                    return null;

                if (node.Analyses.Any(IsNounLike))
                {
                    if (!IsSubjectLikeNominal(node))
                        return null;

                    EdgeCandidate candidate = ScoreModifierCandidate(modifierNode, node, nominative, false, 1, i - modifierNode.Index, graph);
                    if (candidate != null)
                        candidate.Reason = "preposed copula modifier head";
                    return candidate;
                }

                if (!IsNominalPhraseParticle(node.NormalizedText ?? "") && !IsSoftModifierAdverbNode(node) &&
                    !node.Analyses.Any(a => IsAdjective(a) || IsNumeralLike(a)))
                    return null;
            }

            return null;
        }
    }
}
