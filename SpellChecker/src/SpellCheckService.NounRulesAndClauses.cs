/*
 * Decides whether a noun reading fits its sentence context, and builds the syntax graph that
 * decision reads. BuildSyntaxGraph wraps each token in a node and splits the nodes into clauses.
 * While each clause is created it picks that clause's finite predicates; only then are the edge
 * builders run clause by clause. EvaluateNounNode first runs a fixed series of pattern checks,
 * then walks the noun's incoming edges from the most specific kind to the least. The first branch
 * that applies either sets HardFail or adds to Score on the shared ContextRuleResult, and then
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
				/// <summary>
				/// Handles the preposition, numeral, noun pattern at node.Index-2, -1 and 0. It
				/// flags the noun when the numeral has a small declinable cardinal reading in a
				/// case the preposition asks for, but the noun answers none of those questions. The
				/// out questions are set only when it returns true.
				/// </summary>
				private bool IsNounWrongCaseAfterPrepositionAndNumeral(WordMetadata noun, SyntaxNode node, SyntaxGraph graph, out string[] prepositionQuestions)
				{
					prepositionQuestions = null;
					string[] questions;
					// A noun reading with Linksnis below 1, or equal to 2, is never flagged by
					// this rule.
					if (noun == null || node == null || graph == null || noun.Linksnis < 1 || noun.Linksnis == 2) return false;
					SyntaxNode numeral = graph.GetNode(node.Index - 1);
					SyntaxNode prep = graph.GetNode(node.Index - 2);
					if (numeral == null || prep == null || !numeral.IsWord || !prep.IsWord || IsAllCapsAcronym(prep.Text)) return false;
					if (!numeral.Analyses.Any(IsSmallDeclinableCardinal)) return false;
					var p = prep.NormalizedText ?? "";
					// "per" is rejected explicitly, even when it is present in the question table.
					if (p == "per" || !_prepositionQuestions.TryGetValue(p, out questions)) return false;
					// A single numeral reading must pass both tests, so a word whose cardinal
					// reading and matching-case reading come from different analyses does not
					// qualify.
					if (!numeral.Analyses.Any(a => IsSmallDeclinableCardinal(a) && NumeralCaseMatchesPreposition(a, questions))) return false;
					// If the noun answers any question, its case is acceptable and nothing is
					// flagged.
					if (CanAnswerAnyQuestion(noun, questions)) return false;
					prepositionQuestions = questions;
					return true;
				}
        /// <summary>
        /// Rejects a case-5 noun reading of a word that is acting as the clause's only verb. The
        /// word must have a finite-verb reading, govern a subject edge, have no incoming edge, not
        /// follow a preposition, and share its clause with no other verb-like word.
        /// </summary>
        private bool IsOrphanInstrumentalReadingOfOnlyVerb(WordMetadata noun, SyntaxNode node, SyntaxGraph graph)
				        {
				            if (noun == null || node == null || graph == null || noun.Linksnis != 5 || node.Clause == null) return false;
				            if (!node.Analyses.Any(IsFiniteVerb)) return false;
				            if (!graph.Outgoing(node.Index).Any(e => e.Type == SyntaxEdgeType.Subject)) return false;
				            // Any incoming edge means something already governs the word, so the
				            // noun reading may be legitimate.
				            if (graph.Incoming(node.Index).Any()) return false;

				            SyntaxNode prev = graph.GetNode(node.Index - 1);
				            // Right after a preposition, the case-5 reading can be that
				            // preposition's complement, so it is left alone.
				            if (prev != null && prev.IsWord && _prepositionQuestions.ContainsKey(prev.NormalizedText ?? "")) 				return false;

				            ClauseInfo clause = node.Clause;
				            // The scan stops at the clause end or the last node, whichever comes
				            // first.
				            for (int i = clause.Start; i <= clause.End && i < graph.Nodes.Count; i++)
				            {
				                if (i == node.Index) continue;
				                SyntaxNode n = graph.GetNode(i);
				                if (n == null || !n.IsWord) continue;
				                // Any other verb form in the clause can serve as the predicate, so
				                // the noun reading is allowed to stand.
				                if (n.Analyses.Any(a => IsFiniteVerb(a) || IsInfinitive(a) || IsVerbalAdjectiveLike(a) || IsPadalyvisLike(a)))
				                    return false;
				            }
				            return true;
				        }
				/// <summary>
				/// Flags a noun whose case answers none of the questions of the preposition
				/// directly before it. Only Linksnis 1 and 4 are ever flagged. Acronyms, quoted
				/// tokens and the words "per", "be" and "kaip" are exempt.
				/// </summary>
				private bool IsNounWrongCaseDirectlyAfterPreposition(WordMetadata noun, SyntaxNode node, SyntaxGraph graph, out string[] prepositionQuestions)
				{
					prepositionQuestions = null;
					if (noun == null || node == null || graph == null || noun.Linksnis < 1 || IsAllCapsAcronym(noun.OriginalWord)) return false;

					SyntaxNode prev = graph.GetNode(node.Index - 1);
					if (prev == null || !prev.IsWord || IsAllCapsAcronym(prev.Text)) return false;

					string prepText = prev.NormalizedText ?? "";
					if (prepText == "per" || prepText == "be" || prepText == "kaip") return false;

					string[] questions;
					if (!_prepositionQuestions.TryGetValue(prepText, out questions))
					    return false;
					// A quote on either token switches the rule off, for the preposition and the
					// noun alike.
					if ((prev.Token != null && prev.Token.IsQuoted) ||
					    (node.Token != null && node.Token.IsQuoted))
					    return false;
					if (CanAnswerAnyQuestion(noun, questions)) return false;
					// Other cases pass here even when they answer no question; the later checks in
					// EvaluateNounNode judge them.
					if (noun.Linksnis != 1 && noun.Linksnis != 4) return false;

					SyntaxNode next = graph.GetNode(node.Index + 1);
					// A case-4 noun followed by a participle-like or infinitive word may belong to
					// that verbal form rather than to the preposition.
					if (noun.Linksnis == 4 && next != null && next.IsWord && next.Analyses.Any(a => IsVerbalAdjectiveLike(a) || IsPadalyvisLike(a) || IsInfinitive(a))) return false;

					prepositionQuestions = questions;
					return true;
				}
        /// <summary>
        /// Runs the branches in a fixed priority order. Each branch that applies increments
        /// AppliedRules, then either hard-fails or adds to Score and returns. The scores, from
        /// strongest to weakest evidence, are 8, 6, 5, 4, 3, 2 and 1. If no branch applies, result
        /// is left untouched.
        /// </summary>
        private void EvaluateNounNode(WordMetadata current, SyntaxNode node, SyntaxGraph graph, ContextRuleResult result)
			{
				string[] prepCaseQuestions;
				if (IsNounWrongCaseDirectlyAfterPreposition(current, node, graph, out prepCaseQuestions)) {
					result.AppliedRules++;
					result.HardFail = true;
					return;
				}
				if (IsOrphanInstrumentalReadingOfOnlyVerb(current, node, graph)) {
					result.AppliedRules++;
					result.HardFail = true;
					return;
				}

				string[] prepNumCaseQuestions;
				if (IsNounWrongCaseAfterPrepositionAndNumeral(current, node, graph, out prepNumCaseQuestions)) {
					result.AppliedRules++;
					result.HardFail = true;
					return;
				}
				if (IsNounNotGenitivePluralAfterLargeNumeral(current, node, graph)) {
					result.AppliedRules++;
					result.HardFail = true;
					return;
				}		
				if (IsSingularNounAfterPluralNumeral(current, node, graph)) {
					result.AppliedRules++;
					result.HardFail = true;
					return;
				}
				
				// Both lists are materialised once because several branches below enumerate them
				// again.
				var incoming = graph.Incoming(node.Index).ToList();
                var outgoing = graph.Outgoing(node.Index).ToList();

					// Only the first PrepositionObject edge is considered.
					SyntaxEdge prepEdge = incoming.FirstOrDefault(e => e.Type == SyntaxEdgeType.PrepositionObject);
					if (prepEdge != null)
					{
					    result.AppliedRules++;
					
					    // This compares the edge's Reason text ordinally, so it has to match the
					    // edge builder's wording character for character.
					    if (string.Equals(prepEdge.Reason, "approximate quantity preposition complement", StringComparison.Ordinal))
					    {
					        // e.g. "apie ketveriais su puse metų" – measure noun after "apie ... su pusę"
					        // should be treated as a supported prepositional complement.
					        result.Score += 6;
					        return;
					    }
					
					    string prep = prepEdge.Source != null ? prepEdge.Source.NormalizedText : "";
					    string[] questions;
					    // If the preposition is missing from the table, control falls through to
					    // the later branches, with AppliedRules already incremented.
					    if (_prepositionQuestions.TryGetValue(prep, out questions))
					    {
					        if (CanAnswerAnyQuestion(current, questions))
					        {
					            result.Score += 8;
					            return;
					        }
					        result.HardFail = true;
					        return;
					    }
					}

                // A node that already has an Object or PreObjectQuestionRole edge is not searched
                // for a preposition to its left.
                SyntaxNode parentPrep = incoming.Any(e => e.Type == SyntaxEdgeType.PreObjectQuestionRole || e.Type == SyntaxEdgeType.Object)
                    ? null
                    : FindNearestGoverningPrepositionToLeft(node, graph);
                // This branch runs only when there was no direct PrepositionObject edge, so a
                // direct edge whose lookup failed skips it as well.
                if (parentPrep != null && prepEdge == null)
                {
                    result.AppliedRules++;

                    string prepText = parentPrep.NormalizedText ?? "";
                    string[] parentQuestions;
                    if (_prepositionQuestions.TryGetValue(prepText, out parentQuestions))
                    {
                        if (CanAnswerAnyQuestion(current, parentQuestions))
                        {
                            result.Score += 4;
                            return;
                        }

                        // A noun that cannot answer the questions may still be a dependent inside
                        // the prepositional phrase, or the head noun may be elided. Both earn the
                        // weaker score of 3.
                        if (CanBeDependentInsidePrepositionalNominalPhrase(current, node, graph, parentPrep, parentQuestions))
                        {
                            result.Score += 3;
                            return;
                        }

                        if (IsElidedHeadNounAfterPreposition(parentPrep, graph))
                        {
                            result.Score += 3;
                            return;
                        }
                    }

                    // This is the last resort, used even when the preposition is not in the table.
                    // It requires at least two nominals between preposition and noun and a case
                    // other than 4; for example, preposition, adjective, noun, then this noun
                    // gives a score of 1 instead of a failure.
                    if (current.Linksnis != 4 && CountNominalsBetween(parentPrep, node, graph) >= 2)
                    {
                        result.Score += 1;
                        return;
                    }

                    result.HardFail = true;
                    return;
                }

					SyntaxEdge subjectEdge = incoming.FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);
					// The edge counts only when it was built for this exact reading; an edge made
					// for another homonym reading is treated as absent.
					if (subjectEdge != null && subjectEdge.TargetAnalysis != null && !SameMorphAnalysis(current, subjectEdge.TargetAnalysis)) subjectEdge = null;
					if (subjectEdge != null)
					{
					    result.AppliedRules++;
					
					    SyntaxNode verb = subjectEdge.Source;
					    WordMetadata verbAnalysis = subjectEdge.SourceAnalysis;
					
					    // The subject branch is a ladder: a plausible subject scores 6, a genitive
					    // subject allowed by the verb or by a quantifier scores 5, and a
					    // comma-coordinated object scores 4. Anything else hard-fails.
					    if (IsPotentialSubject(current))
					    {
					        result.Score += 6;
					        return;
					    }
					
					    if (verb != null && (AllowsGenitiveSubjectVerbNode(verb, verbAnalysis) || IsQuantifiedGenitiveSubjectCandidate(node, graph)) && IsGenitiveSubjectCandidate(current))
					    {
					        result.Score += 5;
					        return;
					    }
					
					    // An object-like reading that was attached as a subject is accepted when a
					    // comma-neighbour holds an object edge in the same case.
					    if (IsObjectLike(current) &&
					        HasCommaCoordinatedObjectSibling(node, graph, current))
					    {
					        result.Score += 4;
					        return;
					    }

					    result.HardFail = true;
					    return;
					}

				SyntaxEdge objEdge = incoming.FirstOrDefault(e => e.Type == SyntaxEdgeType.Object);
				// As with the subject edge, an object edge built for another reading of the word
				// is ignored.
				if (objEdge != null && objEdge.TargetAnalysis != null && !SameMorphAnalysis(current, objEdge.TargetAnalysis)) objEdge = null;
				if (objEdge != null)
				{
				    result.AppliedRules++;
				
				    // True when the governing word has an InfinitiveComplement edge, in either
				    // direction, whose other end lies before the object.
				    bool hasInfinitiveComplement = objEdge.Target != null &&
				        (graph.Outgoing(objEdge.Source.Index)
				            .Where(e => e.Type == SyntaxEdgeType.InfinitiveComplement &&
				                        e.Target != null)
				            .Any(e => e.Target.Index < objEdge.Target.Index) || 
				                graph.Incoming(objEdge.Source.Index)
				            .Where(e => e.Type == SyntaxEdgeType.InfinitiveComplement &&
				                        e.Source != null)
				            .Any(e => e.Source.Index < objEdge.Target.Index));
				
				    // An infinitive complement earlier in the sentence is treated like a verb that
				    // allows a genitive.
				    bool verbAllowsGenitive =
				        (objEdge.SourceAnalysis != null && AllowsGenitiveSubjectVerb(objEdge.SourceAnalysis)) || hasInfinitiveComplement;
				
				    // This is true whenever the object follows its governing
				    // word.
				    bool objectFollowsGoverningWord =
				        objEdge.Target != null &&
				        objEdge.Source != null &&
				        objEdge.Target.Index > objEdge.Source.Index;

					SyntaxNode prevNode = graph.GetNode(node.Index - 1);
					SyntaxNode nextNode = graph.GetNode(node.Index + 1);
			
					// A participle-like word on either side of the noun suggests the real governor
					// may be that word. When one is present, both hard-fail checks below are
					// skipped.
					bool prevLooksAuxiliary =
					    (prevNode != null && prevNode.IsWord &&
					     prevNode.Analyses.Any(a =>
					         IsVerbalAdjectiveLike(a) ||
					         IsPadalyvisLike(a)));
			
					bool nextLooksAuxiliary =
					    (nextNode != null && nextNode.IsWord &&
					     nextNode.Analyses.Any(a =>
					         IsVerbalAdjectiveLike(a) ||
					         IsPadalyvisLike(a)));
			
				    bool verbLooksAuxiliaryOrParticiple = prevLooksAuxiliary || nextLooksAuxiliary;

					// A negated governing verb hard-fails only a following object, and only when
					// neither a genitive allowance nor a neighbouring participle-like word is
					// present.
					bool hardFailNegatedVerb =
					    objEdge.SourceAnalysis != null &&
					    IsNegatedVerb(objEdge.SourceAnalysis) &&
					    !verbAllowsGenitive &&
					    objectFollowsGoverningWord &&
					    !verbLooksAuxiliaryOrParticiple;

					// The noun hard-fails when it follows the verb, is its direct argument,
					// violates the verb's case requirements and is not shown by context to be a
					// non-argument.
					if (objectFollowsGoverningWord &&
					    !verbLooksAuxiliaryOrParticiple &&
					    IsDirectArgumentOfVerb(objEdge.Source, node, graph) &&
					    ViolatesVerbRequirements(current, objEdge.SourceAnalysis) &&
					    !IsNonArgumentOfVerbByContext(current, node, graph))
				    {
				        result.HardFail = true;
				        return;
				    }

				    // Under negation, a case-4 object fails unless IsDurationAccusativeNoun
				    // accepts it.
				    if (hardFailNegatedVerb && current.Linksnis == 4 && !IsDurationAccusativeNoun(current))
				    {
				        result.HardFail = true;
				        return;
				    }

				    // All-caps acronyms are exempt from the object-likeness test.
				    if (!IsObjectLike(current) && !IsAllCapsAcronym(current.OriginalWord))
				    {
				        result.HardFail = true;
				        return;
				    }
				    result.Score += 4;
				    return;
				}


// Modifier or apposition attachment is weak evidence, so it scores only 2.
if (incoming.Any(e => e.Type == SyntaxEdgeType.Modifier) ||
    outgoing.Any(e => e.Type == SyntaxEdgeType.Apposition))
{
    result.AppliedRules++;
    result.Score += 2;
    return;
}

// A case-5 noun in a clause without any verb form, followed directly by a case-1 noun, hard-fails.
if (current.Linksnis == 5 && !HasAnyVerbFormInClause(node.Clause, graph))
{
    SyntaxNode next = graph.GetNode(node.Index + 1);
    if (next != null && next.IsWord && next.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1)) {
        result.AppliedRules++;
        result.HardFail = true;
        return;
    }
}

WordMetadata oldSubject;
List<int> oldSubjectNodeIndexes;
// A nominative reading fails when the node already has another nominative argument; the out values
// are not used here.
if (current.Linksnis == 1 &&
    TryGetExtraNominativeArgument(node, graph, out oldSubject, out oldSubjectNodeIndexes)) {
    result.AppliedRules++;
    result.HardFail = true;
    return;
}
	        }

		/// <summary>
		/// Looks for a sibling two positions away across a comma that sits directly next to the
		/// noun. For example, in "X , node" the sibling is X at node.Index-2. The left side is
		/// checked before the right.
		/// </summary>
		private bool HasCommaCoordinatedObjectSibling(SyntaxNode node, SyntaxGraph graph, WordMetadata current)
		{
		    if (node == null || graph == null || current == null) return false;

		    SyntaxNode prev = graph.GetNode(node.Index - 1);
		    if (prev != null &&
		        prev.Token != null &&
		        prev.Token.IsComma &&
		        SiblingHasMatchingCaseObjectEdge(
		            graph.GetNode(node.Index - 2),
		            graph,
		            current))
		    {
		        return true;
		    }

		    SyntaxNode next = graph.GetNode(node.Index + 1);
		    if (next != null &&
		        next.Token != null &&
		        next.Token.IsComma &&
		        SiblingHasMatchingCaseObjectEdge(
		            graph.GetNode(node.Index + 2),
		            graph,
		            current))
		    {
		        return true;
		    }

		    return false;
		}

		/// <summary>
		/// A sibling matches when any incoming Object, PreObjectQuestionRole or PrepositionObject
		/// edge has a target reading with the same Linksnis as current.
		/// </summary>
		private bool SiblingHasMatchingCaseObjectEdge(
		    SyntaxNode sibling,
		    SyntaxGraph graph,
		    WordMetadata current)
		{
		    if (sibling == null || !sibling.IsWord || graph == null || current == null)
		        return false;

		    return graph.Incoming(sibling.Index)
		        .Where(e => e.Type == SyntaxEdgeType.Object ||
		                    e.Type == SyntaxEdgeType.PreObjectQuestionRole ||
		                    e.Type == SyntaxEdgeType.PrepositionObject)
		        .Any(e => e.TargetAnalysis != null &&
		                  e.TargetAnalysis.Linksnis == current.Linksnis);
		}

		/// <summary>
		/// Returns an empty graph with no clauses built when tokens is null. Tokens past the end of
		/// SentenceAnalyses get an empty analysis list instead of an index error.
		/// </summary>
		private SyntaxGraph BuildSyntaxGraph(List<ContextToken> tokens, SentenceAnalysis sentenceAnalysis)
		        {
		            SyntaxGraph graph = new SyntaxGraph();
		            if (tokens == null) return graph;

		            for (int i = 0; i < tokens.Count; i++)
		            {
		                SyntaxNode node = new SyntaxNode
		                {
		                    Index = i,
		                    Token = tokens[i],
		                    Analyses = i < sentenceAnalysis.SentenceAnalyses.Count ? sentenceAnalysis.SentenceAnalyses[i] : new List<WordMetadata>()
		                };

		                // The token and the node now share one list instance, so changes made to
		                // that list through either are seen through the other.
		                if (node.Token != null)
		                    node.Token.Analyses = node.Analyses;

		                graph.Nodes.Add(node);
		            }

		            // Clauses, along with their finite predicates, exist before any edge builder
		            // runs.
		            graph.Clauses = SplitClauses(graph);

		            // Each clause runs all six builders in this fixed order before the next clause
		            // starts.
		            foreach (ClauseInfo clause in graph.Clauses)
		            {
		                BuildPrepositionEdges(graph, clause);
		                BuildCoordinationEdges(graph, clause);
		                BuildModifierEdges(graph, clause);
		                BuildVerbEdges(graph, clause);
		                BuildAdverbialEdges(graph, clause);
		                BuildRelativeClauseEdges(graph, clause);
		            }

		            return graph;
		        }

		/// <summary>
		/// Splits at three kinds of boundary: a sentence-boundary token, a hard boundary node that
		/// is not one of the two contrast-connector exceptions, and a comma with a finite verb on
		/// both sides. For example, with 7 nodes and such a comma at 3, the clauses are 0–2 and
		/// 4–6, and node 3 keeps no Clause.
		/// </summary>
		private List<ClauseInfo> SplitClauses(SyntaxGraph graph)
		{
		    List<ClauseInfo> clauses = new List<ClauseInfo>();
		    if (graph == null || graph.Nodes.Count == 0) return clauses;

		    int start = 0;
		    int clauseIndex = 0;

		    for (int i = 0; i < graph.Nodes.Count; i++)
		    {
		        SyntaxNode node = graph.Nodes[i];
		        bool split = false;

		        if (node.Token != null && node.Token.IsSentenceBoundary)
		        {
		            split = true;
		        }
		        else if (IsHardBoundaryNode(graph, node))
		        {
		            if (!IsNominalInternalContrastConnectorBeforeClauseSplit(graph, start, i) &&
		                !IsPredicateContrastConnectorBeforeClauseSplit(graph, start, i))
		            {
		                split = true;
		            }
		        }
		        else if (node.Token != null && node.Token.IsComma &&
		                 HasFiniteVerbOnBothSides(graph, start, i, graph.Nodes.Count - 1))
		        {
		            split = true;
		        }

		        if (split)
		        {
		            // The boundary token is left out of both clauses. AddClause drops a clause
		            // that would be empty, e.g. before a boundary at index 0.
		            AddClause(graph, clauses, clauseIndex++, start, i - 1);
		            start = i + 1;
		        }
		    }

		    if (start < graph.Nodes.Count)
		        AddClause(graph, clauses, clauseIndex, start, graph.Nodes.Count - 1);

		    // When every span was empty, for example a sentence that is only a boundary token, one
		    // clause covering all nodes is added, boundaries included.
		    if (clauses.Count == 0)
		        AddClause(graph, clauses, 0, 0, graph.Nodes.Count - 1);

		    return clauses;
		}

		/// <summary>
		/// Returns true, which suppresses the split, for "o" or "bet" between two adjective
		/// predicates. Before the connector there must be an adjective and a subject-like word.
		/// After it, the first relevant word must be an adjective.
		/// </summary>
		private bool IsPredicateContrastConnectorBeforeClauseSplit(SyntaxGraph graph, int clauseStart, int connectorIndex)
		{
		    if (graph == null) return false;

		    SyntaxNode connector = graph.GetNode(connectorIndex);
		    if (connector == null || !connector.IsWord) return false;

		    string text = connector.NormalizedText ?? "";
		    if (text != "o" && text != "bet") return false;

		    bool hasAdjectivePredicateBefore = false;
		    bool hasSubjectLikeBefore = false;
		    bool hasAdjectivePredicateAfter = false;

		    // Looks back at most 10 nodes, and never past the clause start.
		    for (int i = connectorIndex - 1; i >= clauseStart && i >= connectorIndex - 10; i--)
		    {
		        SyntaxNode node = graph.GetNode(i);
		        if (node == null) break;

		        if (!node.IsWord)
		        {
		            if (node.Token != null && node.Token.IsComma) continue;
		            continue;
		        }

		        string t = node.NormalizedText ?? "";
		        if (t == "ne" || t == "ir" || IsSoftModifierAdverbNode(node)) continue;

		        // Adjective is tested first, so a word with both adjective and noun readings
		        // counts only as an adjective.
		        if (node.Analyses.Any(IsAdjective))
		        {
		            hasAdjectivePredicateBefore = true;
		            continue;
		        }

		        if (node.Analyses.Any(IsButiVerb) ||
		            node.Analyses.Any(IsFiniteVerb) ||
		            node.Analyses.Any(IsVerbalAdjectiveLike) ||
		            node.Analyses.Any(a => IsNounLike(a) && (a.Linksnis == 1 || HasQuestion(a, "kas"))))
		        {
		            hasSubjectLikeBefore = true;
		            continue;
		        }

		        // A preposition stops the backward scan. Other words that match no test are
		        // skipped.
		        if (_prepositionQuestions.ContainsKey(t))
		        {
		            break;
		        }
		    }

		    if (!hasAdjectivePredicateBefore || !hasSubjectLikeBefore) return false;

		    // Looks ahead at most 6 nodes. Commas are skipped, while any other non-word or a
		    // sentence boundary ends the search.
		    for (int i = connectorIndex + 1; i < graph.Nodes.Count && i <= connectorIndex + 6; i++)
		    {
		        SyntaxNode node = graph.GetNode(i);
		        if (node == null) break;
		        if (node.Token != null && node.Token.IsSentenceBoundary) break;

		        if (!node.IsWord)
		        {
		            if (node.Token != null && node.Token.IsComma) continue;
		            break;
		        }

		        string t = node.NormalizedText ?? "";
		        if (t == "ne" || t == "ir" || IsSoftModifierAdverbNode(node)) continue;

		        // A finite verb or noun before the next adjective means a new predicate is
		        // starting, so the split stays.
		        if (node.Analyses.Any(IsFiniteVerb))
		        {
		            return false;
		        }

		        if (node.Analyses.Any(IsAdjective))
		        {
		            hasAdjectivePredicateAfter = true;
		            break;
		        }

		        if (node.Analyses.Any(IsNounLike))
		        {
		            return false;
		        }

		        // The first word that matches no test ends the search with no adjective found.
		        break;
		    }

		    return hasAdjectivePredicateAfter;
		}

		/// <summary>
		/// Keeps a nominal insertion particle from splitting the clause. The nearest relevant word
		/// before it must be nominal-like, and the first relevant word after it must be
		/// nominal-like or a preposition, with no finite verb on either side.
		/// </summary>
		private bool IsNominalInternalContrastConnectorBeforeClauseSplit(SyntaxGraph graph, int clauseStart, int connectorIndex)
		{
		    if (graph == null) return false;

		    SyntaxNode connector = graph.GetNode(connectorIndex);
		    if (connector == null || !connector.IsWord) return false;

		    string connectorText = connector.NormalizedText ?? "";
		    if (!IsNominalInsertionParticleText(connectorText)) return false;

		    bool hasNominalBefore = false;
		    for (int i = connectorIndex - 1; i >= clauseStart && i >= connectorIndex - 10; i--)
		    {
		        SyntaxNode node = graph.GetNode(i);
		        if (node == null) break;
		        if (node.Token != null && node.Token.IsComma) continue;
		        if (!node.IsWord) continue;

		        string t = node.NormalizedText ?? "";
		        if (IsNominalInsertionParticleText(t)) continue;

		        // The finite-verb test comes first here, so a word that is also nominal-like
		        // rejects the exception.
		        if (node.Analyses.Any(IsFiniteVerb)) return false;

		        if (node.Analyses.Any(IsNounLike) ||
		            node.Analyses.Any(IsAdjective) ||
		            node.Analyses.Any(IsNumeralLike) ||
		            node.Analyses.Any(IsVerbalAdjectiveLike) ||
		            IsSoftModifierAdverbNode(node))
		        {
		            hasNominalBefore = true;
		            break;
		        }

		        // Only the first word that is neither particle, comma nor non-word is examined; if
		        // it is not nominal-like, the search fails.
		        break;
		    }

		    if (!hasNominalBefore) return false;

		    bool hasOpaqueNominalLikeAfter = false;
		    // Looks ahead up to 12 nodes, but unlike the backward scan a comma ends it.
		    int scanEnd = Math.Min(graph.Nodes.Count - 1, connectorIndex + 12);

		    for (int i = connectorIndex + 1; i <= scanEnd; i++)
		    {
		        SyntaxNode node = graph.GetNode(i);
		        if (node == null) break;
		        if (node.Token != null && node.Token.IsSentenceBoundary) break;
		        if (node.Token != null && node.Token.IsComma) break;
		        if (!node.IsWord) continue;

		        string t = node.NormalizedText ?? "";
		        if (IsNominalInsertionParticleText(t)) continue;

		        // A word that has a finite-verb reading but also a verbal-adjective reading does
		        // not cancel the exception on this side.
		        if (node.Analyses.Any(IsFiniteVerb) &&
		            !node.Analyses.Any(IsVerbalAdjectiveLike))
		        {
		            return false;
		        }

		        if (node.Analyses.Any(IsNounLike) ||
		            node.Analyses.Any(IsAdjective) ||
		            node.Analyses.Any(IsNumeralLike) ||
		            node.Analyses.Any(IsVerbalAdjectiveLike) ||
		            IsSoftModifierAdverbNode(node))
		        {
		            hasOpaqueNominalLikeAfter = true;
		            break;
		        }

		        if (_prepositionQuestions.ContainsKey(t))
		        {
		            hasOpaqueNominalLikeAfter = true;
		            break;
		        }

		        break;
		    }

		    return hasOpaqueNominalLikeAfter;
		}

		/// <summary>
		/// Does nothing when start &gt; end. Otherwise it links each node to the clause and records
		/// infinitives, then chooses finite predicates and prunes analyses only after that choice.
		/// The clause is appended last.
		/// </summary>
		private void AddClause(SyntaxGraph graph, List<ClauseInfo> clauses, int index, int start, int end)
		{
		    if (start > end) return;

		    ClauseInfo clause = new ClauseInfo
		    {
		        Index = index,
		        Start = start,
		        End = end
		    };

		    // The end index is also bounded by the node count.
		    for (int i = start; i <= end && i < graph.Nodes.Count; i++)
		    {
		        SyntaxNode node = graph.Nodes[i];
		        node.Clause = clause;
		        clause.Nodes.Add(node);

		        if (node.Analyses.Any(IsInfinitive))
		            clause.Infinitives.Add(node);
		    }

        PopulateFinitePredicatesForClause(graph, clause);
		    PruneFiniteHomonymAnalysesAfterPredicateChoice(graph, clause);
		    clauses.Add(clause);
		}
/// <summary>
/// Chooses the clause's finite predicates. Candidates are words with a finite-verb reading and no
/// adverb reading, no reading in the rare-adjective Fnr range, and text found in neither pronoun
/// table. Candidates are split into groups, and only the best-scoring node of each group can be
/// added.
/// </summary>
private void PopulateFinitePredicatesForClause(SyntaxGraph graph, ClauseInfo clause)
				{
				    if (graph == null || clause == null) return;

				    // Clearing first makes a repeated call replace the list instead of adding to
				    // it.
				    clause.FiniteVerbs.Clear();

				    List<SyntaxNode> candidates = clause.Nodes
				        .Where(n => n != null && n.IsWord && n.Analyses.Any(IsFiniteVerb) &&
				                    !n.Analyses.Any(IsAdverbLike) &&
				                    !n.Analyses.Any(a => a.Fnr >= FnrRanges.AdjectiveRareMin && a.Fnr <= FnrRanges.AdjectiveRareMax) && 
				                    !_pronounPersons.ContainsKey(n.NormalizedText ?? "") &&
				                    !_nonPredicatePossessivePronounTexts.Contains(n.NormalizedText ?? ""))
				        .ToList();

				    if (candidates.Count == 0) return;

				    List<List<SyntaxNode>> groups = SplitFinitePredicateCandidatesIntoGroups(graph, candidates);
				    foreach (List<SyntaxNode> group in groups)
				    {
				        if (group == null || group.Count == 0) continue;

				        SyntaxNode best = null;
				        int bestScore = int.MinValue;
				        foreach (SyntaxNode node in group)
				        {
				            int score = ScoreFinitePredicateCandidate(graph, clause, node);
				            // The comparison is strict, so on a tied score the earlier node in the
				            // group wins.
				            if (score > bestScore)
				            {
				                bestScore = score;
				                best = node;
				            }
				        }

				        if (best != null)
				        {
                            // A lone candidate is not accepted when it looks like a genitive or
                            // instrumental noun. Otherwise it needs a score of at least 15,
                            // acceptance by IsAcceptedFinitePredicate, or a nearby potential
                            // subject. A candidate that competes with others needs the score of
                            // 15.
                            if (group.Count == 1)
                            {
                                if (!LooksLikeGenitiveNounRatherThanVerb(best, graph) && !LooksLikeInstrumentalNounRatherThanVerb(best, graph) &&
                                    (bestScore >= 15 ||
                                     IsAcceptedFinitePredicate(graph, clause, best) ||
                                     HasPotentialSubjectCandidateNear(graph, clause, best)))
                                    clause.FiniteVerbs.Add(best);
                            }
                            else
                            {
                                if (bestScore >= 15)
                                    clause.FiniteVerbs.Add(best);
                            }
				        }
				    }
				}

                /// <summary>
                /// True when the word has a Linksnis 2 noun reading that an adjective reading of
                /// the directly preceding word matches, which hints that the word is a noun rather
                /// than a verb.
                /// </summary>
                private bool LooksLikeGenitiveNounRatherThanVerb(SyntaxNode node, SyntaxGraph graph)
				{
				    if (node == null || graph == null) return false;

				    List<WordMetadata> nounAnalyses = node.Analyses
				        .Where(a => IsNounLike(a) && a.Linksnis == 2)
				        .ToList();

				    if (nounAnalyses.Count == 0) return false;

				    SyntaxNode prev = graph.GetNode(node.Index - 1);
				    if (prev == null || !prev.IsWord) return false;

				    foreach (WordMetadata noun in nounAnalyses)
				    {
				        foreach (WordMetadata adj in prev.Analyses.Where(IsAdjective))
				        {
				            if (AdjectiveMatchesNoun(adj, noun, true, true))
				                return true;
				        }
				    }

				    return false;
				}

                /// <summary>
                /// Same test for Linksnis 5 noun readings, except that the preceding modifier may
                /// be either an adjective or a numeral.
                /// </summary>
                private bool LooksLikeInstrumentalNounRatherThanVerb(SyntaxNode node, SyntaxGraph graph)
				{
				    if (node == null || graph == null) return false;

				    List<WordMetadata> nounAnalyses = node.Analyses
				        .Where(a => IsNounLike(a) && a.Linksnis == 5)
				        .ToList();

				    if (nounAnalyses.Count == 0) return false;

				    SyntaxNode prev = graph.GetNode(node.Index - 1);
				    if (prev == null || !prev.IsWord) return false;

				    foreach (WordMetadata noun in nounAnalyses)
				    {
				        foreach (WordMetadata modifier in prev.Analyses.Where(a => IsAdjective(a) || IsNumeralLike(a)))
				        {
				            if (AdjectiveMatchesNoun(modifier, noun, true, true))
				                return true;
				        }
				    }

				    return false;
				}
		    }
}
