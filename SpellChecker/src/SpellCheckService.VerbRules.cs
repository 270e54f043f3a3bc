/*
 * Scores candidate morphological analyses of verbs and relative pronouns against a syntax graph
 * and supplies helper predicates for nearby forms such as kaip-predicates, frozen adverbial
 * idioms, participles after nominative heads and adjectives after prepositions. The Evaluate
 * methods write into a shared ContextRuleResult: they increment AppliedRules, add to Score, or set
 * HardFail. The checks run in a fixed order and the first decisive branch returns, so reordering
 * them changes which bonus wins. The helpers look at neighbours by node index within clause bounds
 * and follow Subject, Object and similar edges in both directions.
 */
using System;
using System.Linq;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Matches a relative pronoun analysis with Dgs 1 sitting right after a comma token that
        /// itself follows a plural demonstrative word, e.g. demonstrative at index 5, comma at 6,
        /// pronoun at 7; any other token between them makes the pattern miss.
        /// </summary>
        private bool IsSingularRelativeAfterPluralDemonstrative(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null || current.Dgs != 1 || !IsRelativePronoun(current))
            {
                return false;
            }

            // Offsets are fixed at one and two nodes back; the null checks below cover positions
            // that have no node.
            SyntaxNode comma = graph.GetNode(node.Index - 1);
            SyntaxNode demonstrative = graph.GetNode(node.Index - 2);
            if (comma == null || comma.IsWord || comma.Token == null || !comma.Token.IsComma ||
                demonstrative == null || !demonstrative.IsWord)
            {
                return false;
            }

            return _pluralDemonstrativeForms.Contains(demonstrative.NormalizedText ?? "");
        }

        /// <summary>
        /// Increments AppliedRules once on entry whatever the outcome. Unlike the boolean helpers,
        /// null inputs here are a hard fail rather than a silent false.
        /// </summary>
        private void EvaluateRelativePronounNode(WordMetadata current, SyntaxNode node, SyntaxGraph graph, ContextRuleResult result)
        {
            result.AppliedRules++;

            if (current == null || node == null || graph == null)
            {
                result.HardFail = true;
                return;
            }

            if (IsSingularRelativeAfterPluralDemonstrative(current, node, graph))
            {
                result.HardFail = true;
                return;
            }

            // Tested before any agreement check, so a relative subject of a copular clause takes
            // the +12 even when the antecedent agreement checks below would reject it.
            if (CanBeRelativeSubjectWithCopulaPredicate(current, node, graph))
            {
                result.Score += 12; // Santykinis vardininkas su predikatiniu sakinys: "Kelias, kuris nėra per sunkiai"
                return;
            }

            // For a strict nominative with a finite verb nearby, antecedent agreement alone
            // decides: +5 or hard fail, with no fallback to the noun or adjective paths.
            if (IsStrictNominativeAnalysis(current) && HasFiniteVerbNearby(node, graph))
            {
                if (MatchesAntecedentGenderNumber(current, node, graph))
                {
                    result.Score += 5;
                    return;
                }

                result.HardFail = true;
                return;
            }

            // A non-strict analysis introduced by a comma is rejected only when it agrees neither
            // with the antecedent nor with any noun further left.
            if (!IsStrictNominativeAnalysis(current) &&
                IsCommaIntroducedRelativePronoun(current, node, graph) &&
                !MatchesAntecedentGenderNumber(current, node, graph) &&
                !AnyNounToLeftAgrees(current, node, graph))
            {
                result.HardFail = true;
                return;
            }

            // The noun evaluator writes into its own result, so a hard fail there does not leak
            // into this result; on success its score is copied plus 1, and its AppliedRules count
            // is dropped.
            if (IsNounLike(current))
            {
                ContextRuleResult nounResult = new ContextRuleResult();
                EvaluateNounNode(current, node, graph, nounResult);
                if (!nounResult.HardFail)
                {
                    result.Score += nounResult.Score + 1;
                    return;
                }
            }

            // Same isolation as the noun fallback, but the adjective score is copied without the
            // extra point.
            if (IsAdjective(current))
            {
                ContextRuleResult adjectiveResult = new ContextRuleResult();
                EvaluateModifierNode(current, node, graph, adjectiveResult);
                if (!adjectiveResult.HardFail)
                {
                    result.Score += adjectiveResult.Score;
                    return;
                }
            }

            // No branch accepted the analysis.
            result.HardFail = true;
        }


        /// <summary>
        /// Reports nominal use when the node has an Object edge in either direction, is the target
        /// of a PrepositionObject edge, or carries a substantivized participle analysis with
        /// Linksnis 2 to 6 and no nominal head candidate to its right.
        /// </summary>
        private bool IsClearlyNominalUse(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null) return false;

            if (graph.Incoming(node.Index).Any(e => e.Type == SyntaxEdgeType.Object) ||
                graph.Outgoing(node.Index).Any(e => e.Type == SyntaxEdgeType.Object))
            {
                return true;
            }

            if (graph.Incoming(node.Index).Any(e => e.Type == SyntaxEdgeType.PrepositionObject)) return true;

            // A substantivized participle in an oblique case with no nominal
            // head candidate to its right is used as a noun.
            if (node.Analyses.Any(a => IsSubstantivizedParticipleNounLike(a) && a.Linksnis >= 2 && a.Linksnis <= 6) &&
                !HasNominalHeadCandidateToRight(node, graph))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Membership is by lexeme Id in a static set; a null verb yields false instead of
        /// throwing.
        /// </summary>
        private static bool IsGenitiveObjectVerb(WordMetadata verb)
        {
            return verb != null && _genitiveObjectVerbIds.Contains(verb.Id);
        }

        private static bool AllowsGenitiveSubjectVerb(WordMetadata verb)
        {
            return verb != null && _genitiveSubjectVerbIds.Contains(verb.Id);
        }

        /// <summary>
        /// Infinitives and participle-like analyses return early with small scores; every other
        /// analysis goes through the ordered finite-verb checks. Each path increments AppliedRules
        /// exactly once. Bonuses run from +8 for subject agreement down to +1 for the weakest
        /// fallback, so stronger evidence wins ties between candidate analyses.
        /// </summary>
        private void EvaluateVerbNode(WordMetadata current, SyntaxNode node, SyntaxGraph graph, ContextRuleResult result)
        {
            if (IsInfinitive(current))
            {
                result.AppliedRules++;
                // An incoming InfinitiveComplement edge means another word governs this
                // infinitive, which is worth +5 instead of +1.
                if (graph.Incoming(node.Index).Any(e => e.Type == SyntaxEdgeType.InfinitiveComplement))
                {
                    result.Score += 5;
                }
                else
                {
                    // Standalone infinitive phrase: a small bonus keeps it
                    // selectable on ties.
                    result.Score += 1;
                }
                return;
            }
            if (IsPadalyvisLike(current))
            {
                result.AppliedRules++;
                result.Score += 1;
                return;
            }
            result.AppliedRules++;
            if (IsButiVerb(current) && HasKaipPredicativeComplement(node, graph))
            {
                // "Jos būtų kaip jaunuolis." — the kaip+noun is the
                // object (prediciate) of būti.
                result.Score += 8;
                return;
            }
            // Impersonal verbs are accepted before any subject lookup, so a subject edge never
            // counts against them.
            if (IsImpersonalVerb(current, node, graph))
            {
                result.Score += 5;
                return;
            }

            // An outgoing Subject edge is preferred; the incoming side is consulted only if none
            // exists, and only the first edge of each kind is used.
            SyntaxEdge subject = graph.Outgoing(node.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);
            if (subject == null)
            {
                subject = graph.Incoming(node.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);
            }
            if (subject != null)
            {
                // Takes the analysis at the other end of the edge: TargetAnalysis when this node
                // is the source, otherwise SourceAnalysis.
                WordMetadata subjectAnalysis = subject.Source == node ? subject.TargetAnalysis : subject.SourceAnalysis;

                // Main verb path: subject must match
                if (VerbMatchesSubject(current, subjectAnalysis))
                {
                    result.Score += 8;
                    return;
                }

                // Special-case: rūpėti/rūpi etc. can take a GENITIVE subject.
                if (AllowsGenitiveSubjectVerbNode(node, current) &&
                    IsGenitiveSubjectCandidate(subjectAnalysis))
                {
                    result.Score += 6;
                    return;
                }

                // A third-person subject that failed agreement still earns +2 when the verb allows
                // an implicit subject and the subject edge is not the one immediately before the
                // verb.
                if (subjectAnalysis != null && MorphologySynthesizer.ResolveSubjectPerson(subjectAnalysis) == 3 &&
                    AllowsImplicitSubject(current, node, graph) &&
                    !IsImmediatelyPrecedingCanonicalSubject(subject, node))
                {
                    result.Score += 2;
                    return;
                }
                // Once a subject edge exists, failing all three tests is fatal; the no-subject
                // fallbacks below are never tried.
                result.HardFail = true;
                return;
            }

            // Main verb path: no subject in this clause graph.
            // This is valid for subordinate continuation clauses (e.g., verb
            // just after a comma that acts as a side modifier), so keep it
            // selectable but discourage it when another candidate can carry
            // stronger agreement evidence.
            if (AllowsImplicitSubject(current, node, graph) || HasColonIntroducedEnumerationSubject(node, graph))
            {
                result.Score += 2;
                return;
            }

            // Main verb path: genitive-subject verbs can omit the subject
            // when a genitive subject candidate appears in the clause.
            if (AllowsGenitiveSubjectVerbNode(node, current) &&
                HasGenitiveSubjectCandidateInClause(node, graph, int.MaxValue))
            {
                result.Score += 4;
                return;
            }

            // Clause introduced by "nors": allow a modest implicit fallback
            // when the immediately preceding clause contains a finite verb
            // that has a subject.
            if (IsCarriedOverSubjectFromPrecedingConcessiveClause(node, graph))
            {
                result.Score += 2;
                return;
            }

            // Continuation past a dash boundary: "…ūkis – paprastai
            // numatoma…". Dash-separated predicates share the subject of
            // the preceding clause; mirror the concessive carry-over here.
            if (IsCarriedOverSubjectFromPrecedingDashContinuation(current, node, graph))
            {
                result.Score += 2;
                return;
            }

            // Last resort: Asmenuote 3 gets +1 only when no genitive subject candidate is found
            // with the limit of 4.
            if (current.Asmenuote == 3 && !HasGenitiveSubjectCandidateInClause(node, graph, 4))
            {
                result.Score += 1;
                return;
            }

            result.HardFail = true;
        }

        /// <summary>
        /// Returns true when the clause starts right after an en or em dash and some finite verb of
        /// the previous clause has a subject whose analysis agrees with the current verb through
        /// VerbMatchesSubject.
        /// </summary>
        private bool IsCarriedOverSubjectFromPrecedingDashContinuation(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null || node.Clause == null)
            {
                return false;
            }

            ClauseInfo thisClause = node.Clause;
            // A clause starting at index 0 has no node before it to be a dash.
            if (thisClause.Start <= 0) return false;

            SyntaxNode dash = graph.GetNode(thisClause.Start - 1);
            if (dash == null || dash.IsWord) return false;
            // Prefers NormalizedText and falls back to the raw Text.
            string dashText = dash.NormalizedText ?? dash.Text ?? "";
            if (dashText != "–" && dashText != "—") return false;

            // The previous clause is the one with the greatest End strictly before this clause's
            // Start; since LINQ ordering is stable, ties on End go to the clause listed first in
            // graph.Clauses.
            ClauseInfo prev = graph.Clauses
                .Where(c => c != null && c.End < thisClause.Start)
                .OrderByDescending(c => c.End)
                .FirstOrDefault();
            if (prev == null || prev.FiniteVerbs == null) return false;

            foreach (SyntaxNode fv in prev.FiniteVerbs)
            {
                if (fv == null) continue;
                SyntaxEdge se = graph.Outgoing(fv.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject)
                             ?? graph.Incoming(fv.Index).FirstOrDefault(e => e.Type == SyntaxEdgeType.Subject);
                if (se == null) continue;
                // As in EvaluateVerbNode, the subject analysis is read from whichever end of the
                // edge is not the verb.
                WordMetadata subject = se.Source == fv ? se.TargetAnalysis : se.SourceAnalysis;
                if (VerbMatchesSubject(current, subject)) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks just past the verb's clause: End+1 must be a colon token and End+2 a word that is
        /// numeric, numeral-like, or noun-like with Linksnis 1. For a clause ending at 10, the
        /// colon sits at 11 and the head at 12.
        /// </summary>
        private bool HasColonIntroducedEnumerationSubject(SyntaxNode verbNode, SyntaxGraph graph)
        {
            if (verbNode == null || graph == null || verbNode.Clause == null) return false;

            SyntaxNode colon = graph.GetNode(verbNode.Clause.End + 1);
            if (colon == null || colon.IsWord) return false;
            if ((colon.NormalizedText ?? colon.Text ?? "") != ":") return false;

            SyntaxNode numeralHead = graph.GetNode(verbNode.Clause.End + 2);
            if (numeralHead == null || !numeralHead.IsWord) return false;

            if (IsNumericNode(numeralHead) || numeralHead.Analyses.Any(IsNumeralLike))
            {
                return true;
            }

            return numeralHead.Analyses.Any(a => IsNounLike(a) && a.Linksnis == 1);
        }

        /// <summary>
        /// Accepts when the clause's first node is the word "nors" and any finite verb of the
        /// previous clause has a Subject edge in either direction. Unlike the dash variant, the
        /// current verb is not passed in, so agreement with that subject is not tested.
        /// </summary>
        private bool IsCarriedOverSubjectFromPrecedingConcessiveClause(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null || node.Clause == null)
            {
                return false;
            }

            ClauseInfo current = node.Clause;
            SyntaxNode clauseHead = graph.GetNode(current.Start);
            if (clauseHead == null || !clauseHead.IsWord)
            {
                return false;
            }

            // Compared case-insensitively, so a capitalised "Nors" also counts.
            if (!string.Equals(clauseHead.NormalizedText, "nors", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Previous clause chosen the same way as in the dash continuation check.
            ClauseInfo prev = graph.Clauses
                .Where(c => c != null && c.End < current.Start)
                .OrderByDescending(c => c.End)
                .FirstOrDefault();
            if (prev == null || prev.FiniteVerbs == null) return false;

            foreach (SyntaxNode fv in prev.FiniteVerbs)
            {
                if (fv == null) continue;
                bool hasSubject = graph.Outgoing(fv.Index).Any(e => e.Type == SyntaxEdgeType.Subject)
                                  || graph.Incoming(fv.Index).Any(e => e.Type == SyntaxEdgeType.Subject);
                if (hasSubject) return true;
            }

            return false;
        }

        /// <summary>
        /// Tries four patterns in order: "kaip" or "kaip ir" right before the node; a carrier
        /// within four nodes; a clause-initial form followed by a comma; and a form before a comma
        /// with a kas-type pronoun or "kodėl" up to four nodes back.
        /// </summary>
        private bool HasPredicativeCarrierForKaipForm(SyntaxNode node, SyntaxGraph graph)
        {
            if (node == null || graph == null) return false;
            ClauseInfo clause = node.Clause;
            if (clause == null) return false;

            // 1. "Kaip būti", "nes kaip būti"
            SyntaxNode prev = graph.GetNode(node.Index - 1);
            if (prev != null && prev.IsWord && string.Equals(prev.NormalizedText, "kaip", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Allow for "ir":
            if (prev != null && prev.IsWord && string.Equals(prev.NormalizedText, "ir", StringComparison.OrdinalIgnoreCase))
            {
                SyntaxNode prev2 = graph.GetNode(node.Index - 2);
                if (prev2 != null && prev2.IsWord && string.Equals(prev2.NormalizedText, "kaip", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // 2. Adjacent predicative/verbal carrier within close distance:
            //    buvo "nedaugiau ir mažiau kaip dvidešimtmetis",
            //    būtų "kaip neseniai atvykęs lankytojas".
            int lo = Math.Max(clause.Start, node.Index - 4);
            int hi = Math.Min(clause.End, node.Index + 4);
            for (int i = lo; i <= hi; i++)
            {
                if (i == node.Index) continue;
                SyntaxNode candidate = graph.GetNode(i);
                // Hard boundary nodes are skipped here rather than ending the scan, so carriers
                // beyond them can still count.
                if (candidate == null || IsHardBoundaryNode(candidate)) continue;
                if (candidate.Analyses.Any(IsButiVerb)) return true;
                if (candidate.Analyses.Any(IsVerbalAdjectiveLike)) return true;
                // Infinitives count only to the right of the node; būti forms and verbal
                // adjectives count on either side.
                if (i > node.Index && candidate.Analyses.Any(IsInfinitive)) return true;

                // An adjective at most two nodes away also counts as a carrier.
                if (candidate.Analyses.Any(IsAdjective) && Math.Abs(i - node.Index) <= 2) return true;
            }

            // 3. Clause-initial form followed directly by a comma.
            if (node.Index == clause.Start)
            {
                SyntaxNode followingNode = graph.GetNode(node.Index + 1);
                if (followingNode != null && followingNode.Token != null && followingNode.Token.IsComma)
                {
                    return true;
                }
            }

            // 4. Form followed by a comma with a "kas"-type pronoun or
            //    "kodėl" a few nodes back in the same clause.
            SyntaxNode nextNode = graph.GetNode(node.Index + 1);
            if (nextNode != null && nextNode.Token != null && nextNode.Token.IsComma)
            {
                // Walks back at most four nodes without leaving the clause; a hard boundary stops
                // the walk, while other non-word tokens are passed over.
                for (int pi = node.Index - 1; pi >= Math.Max(clause.Start, node.Index - 4); pi--)
                {
                    SyntaxNode priorNode = graph.GetNode(pi);
                    if (priorNode == null || IsHardBoundaryNode(priorNode)) break;
                    if (!priorNode.IsWord) continue;

                    if (priorNode.Analyses.Any(IsKasPronounForm) ||
                        string.Equals(priorNode.NormalizedText, "kodėl", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Recognises frozen multiword expressions from the node's own text plus fixed neighbours.
        /// "visų pirma" and "juodu ant balto" are caught from either end, "maža to" and "vienas
        /// prieš vieną" only from their first word, and "šilto"/"šalto" from either member.
        /// </summary>
        private bool IsFixedAdverbialExpressionPart(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null) return false;
            // The node's own text is compared case-sensitively, whereas most neighbour checks
            // below ignore case.
            string normalized = node.NormalizedText ?? current.OriginalWord ?? "";

            // "Visų pirma" — frozen adverbial meaning "first of all".
            if (normalized == "visų")
            {
                SyntaxNode pirma = graph.GetNode(node.Index + 1);
                // From "visų" the following "pirma" must also pass the adverbial test; from
                // "pirma" the preceding word only needs the text "visų".
                if (pirma != null && pirma.IsWord && IsPirmaAdverbialNode(pirma))
                {
                    return true;
                }
            }

            // Second member of "visų pirma".
            if (normalized == "pirma")
            {
                SyntaxNode visų = graph.GetNode(node.Index - 1);
                if (visų != null && visų.IsWord &&
                    (visų.NormalizedText ?? "") == "visų")
                {
                    return true;
                }
            }

            // "maža to" — "furthermore" (frozen adverbial).
            if (normalized == "maža")
            {
                SyntaxNode toNode = graph.GetNode(node.Index + 1);
                if (toNode != null && toNode.IsWord &&
                    string.Equals(toNode.NormalizedText, "to", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // "vienas prieš vieną" — idiom meaning 'one against one'.
            if (normalized == "vienas")
            {
                SyntaxNode prieš = graph.GetNode(node.Index + 1);
                SyntaxNode vieną = graph.GetNode(node.Index + 2);
                if (prieš != null && prieš.IsWord && string.Equals(prieš.NormalizedText, "prieš", StringComparison.OrdinalIgnoreCase) &&
                    vieną != null && vieną.IsWord && string.Equals(vieną.NormalizedText, "vieną", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // "juodu ant balto" — idiom ("black on white"); both members
            // are kept on the adverbial path.
            if (normalized == "juodu")
            {
                SyntaxNode ant = graph.GetNode(node.Index + 1);
                SyntaxNode balto = graph.GetNode(node.Index + 2);
                if (ant != null && ant.IsWord &&
                    string.Equals(ant.NormalizedText, "ant", StringComparison.OrdinalIgnoreCase) &&
                    balto != null && balto.IsWord &&
                    string.Equals(balto.NormalizedText, "balto", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (normalized == "balto")
            {
                SyntaxNode ant = graph.GetNode(node.Index - 1);
                SyntaxNode juodu = graph.GetNode(node.Index - 2);
                if (ant != null && ant.IsWord &&
                    string.Equals(ant.NormalizedText, "ant", StringComparison.OrdinalIgnoreCase) &&
                    juodu != null && juodu.IsWord &&
                    string.Equals(juodu.NormalizedText, "juodu", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // "šilto ... šalto" — treat any šilto ↔ šalto co-occurrence
            // within 3 nodes as an intentional "warm/cold" pair.
            if (normalized == "šilto" || normalized == "šalto")
            {
                string counterpart = (normalized == "šilto") ? "šalto" : "šilto";
                // Checks offsets -3..3 except 0, so a node at 7 looks at indexes 4 to 10.
                for (int oi = -3; oi <= 3; oi++)
                {
                    if (oi == 0) continue;
                    SyntaxNode adjacent = graph.GetNode(node.Index + oi);
                    if (adjacent != null && adjacent.IsWord &&
                        string.Equals(adjacent.NormalizedText, counterpart, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts "pirma" only if at least one analysis is adverb-like, has Fnr 1236, or answers
        /// the question "kaip" through HasQuestion or its Klausimas field.
        /// </summary>
        private static bool IsPirmaAdverbialNode(SyntaxNode node)
        {
            if (node == null || !node.IsWord) return false;
            if ((node.NormalizedText ?? "") != "pirma") return false;

            return node.Analyses.Any(a =>
                IsAdverbLike(a) ||
                a.Fnr == 1236 ||
                HasQuestion(a, "kaip") ||
                string.Equals(a.Klausimas, "kaip", StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Scans right from the verb within its clause. It stops at hard boundaries, punctuation
        /// other than commas, preposition words, finite verbs, or a noun-like word; it returns true
        /// at the first word with a kaip-predicative analysis.
        /// </summary>
        private bool HasKaipPredicativeComplement(SyntaxNode verbNode, SyntaxGraph graph)
        {
            if (verbNode == null || graph == null) return false;
            var clause = verbNode.Clause;
            if (clause == null) return false;
            for (int i = verbNode.Index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                SyntaxNode n = graph.GetNode(i);
                if (n == null || IsHardBoundaryNode(n)) break;
                // Commas are skipped; any other punctuation ends the search.
                if (!n.IsWord)
                {
                    if (n.Token == null || !n.Token.IsComma) break;
                    continue;
                }
                if (_prepositionQuestions.ContainsKey(n.NormalizedText) || n.Analyses.Any(IsFiniteVerb)) break;
                if (HasKaipPredicativeAnalysis(n)) return true;
                // Adverb-like words and the listed intensifiers such as "labai" let the scan
                // continue even when they also have a noun-like analysis.
                if (!n.Analyses.Any(IsAdverbLike) && n.NormalizedText != "labai" && n.NormalizedText != "gana" && n.NormalizedText != "pakankamai" && n.NormalizedText != "itin" && n.NormalizedText != "pernelyg" && n.Analyses.Any(IsNounLike)) break; // hit another noun or adjective -> probably subject
            }
            return false;
        }

        /// <summary>
        /// Returns the node after an optional "pats"-type intensifier, or null when there is no
        /// next node or graph is null.
        /// </summary>
        private static SyntaxNode SkipPatsIntensifierToRight(SyntaxNode node, SyntaxGraph graph)
        {
            SyntaxNode next = graph?.GetNode(node.Index + 1);
            if (next != null &&
                next.IsWord &&
                next.Analyses.Any(IsPatsIntensifierPronoun))
            {
                return graph.GetNode(node.Index + 2);
            }

            return next;
        }

        /// <summary>
        /// Flags a participle-like form with Linksnis 1 or 2 that follows, optionally across a
        /// comma, a word with a noun-like Linksnis 1 analysis that no candidate head agrees with.
        /// It declines when that word also has a non-Linksnis-1 adjective analysis, when a plural
        /// Linksnis 2 form follows singular heads, or when a coordinating word lies within three
        /// nodes before the head.
        /// </summary>
        private bool ParticipleDisagreesWithPrecedingNominativeHead(
            WordMetadata current,
            SyntaxNode node,
            SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null ||
                (current.Linksnis != 1 && current.Linksnis != 2))
            {
                return false;
            }

            int priorIndex = node.Index - 1;
            SyntaxNode prior = graph.GetNode(priorIndex);
            // Only one comma is skipped; anything else between participle and head ends the check.
            if (prior != null && !prior.IsWord && prior.Token != null && prior.Token.IsComma)
            {
                priorIndex--;
                prior = graph.GetNode(priorIndex);
            }

            if (prior == null || !prior.IsWord) return false;
            var nominativeAnalyses = prior.Analyses
                .Where(a => IsNounLike(a) && a.Linksnis == 1)
                .ToList();
            if (nominativeAnalyses.Count == 0) return false;

            if (prior.Analyses.Any(a => IsAdjective(a) && a.Linksnis != 1))
            {
                return false;
            }

            if (current.Linksnis == 2 && current.Dgs == 2 && nominativeAnalyses.All(a => a.Dgs == 1))
            {
                return false;
            }

            // For a Linksnis 2 form the candidate heads are replaced by the Linksnis 2 noun
            // analyses of the same word; if it has none, the list is empty and the method returns
            // true.
            if (current.Linksnis == 2)
            {
                nominativeAnalyses = prior.Analyses
                    .Where(a => IsNounLike(a) && a.Linksnis == 2)
                    .ToList();
            }

            // Looks at most three nodes before the head and stops at index 0 or at a hard
            // boundary.
            for (int i = priorIndex - 1; i >= 0 && i >= priorIndex - 3; i--)
            {
                SyntaxNode previous = graph.GetNode(i);
                if (previous == null || IsHardBoundaryNode(previous)) break;
                if (previous.IsWord && IsCoordinatingNode(previous)) return false;
            }

            // Gim 0 or 3 on either side and Dgs 0 act as wildcards. With current Gim 1, Dgs 1 and
            // a single head Gim 2, Dgs 1, gender fails, no head agrees, and the result is true.
            return !nominativeAnalyses.Any(head =>
                (current.Gim == 0 || head.Gim == 0 || head.Gim == current.Gim ||
                 current.Gim == 3 || head.Gim == 3) &&
                (current.Dgs == 0 || head.Dgs == 0 || head.Dgs == current.Dgs));
        }

        /// <summary>
        /// Detects an adjective right after a preposition whose questions its case cannot answer,
        /// when a noun that can answer them follows closely. headNode is set only when the result
        /// is true.
        /// </summary>
        private bool IsAdjectiveWithWrongCaseAfterPreposition(WordMetadata current, SyntaxNode node, SyntaxGraph graph, out SyntaxNode headNode)
        {
            headNode = null;

            if (current == null || node == null || graph == null || !IsAdjective(current) || IsNumeralLike(current) || IsDeterminerLikeByLexemeId(current) || IsRelativePronoun(current) || current.Linksnis < 1)
            {
                return false;
            }

            SyntaxNode prepNode = graph.GetNode(node.Index - 1);
            if (prepNode == null || !prepNode.IsWord || IsAllCapsAcronym(prepNode.Text))
            {
                return false;
            }

            string prepositionKey = prepNode.NormalizedText ?? "";
            // These three words are never treated as governing the adjective, even if they are
            // keys in _prepositionQuestions.
            if (prepositionKey == "per" || prepositionKey == "be" || prepositionKey == "kaip")
            {
                return false;
            }

            if (!_prepositionQuestions.TryGetValue(prepositionKey, out string[] questions))
            {
                return false;
            }

            if (CanAnswerAnyQuestion(current, questions))
            {
                return false;
            }

            if (NumeralCaseMatchesPreposition(current, questions))
            {
                return false;
            }

            // Scans up to six nodes right: preposition at 4 and adjective at 5 give 6..11, and the
            // governed head must lie in 6..8. Any non-word node ends the scan with false.
            for (int i = node.Index + 1; i <= node.Index + 6 && i < graph.Nodes.Count; i++)
            {
                SyntaxNode n = graph.GetNode(i);
                if (n == null || !n.IsWord)
                {
                    return false;
                }

                if (n.Analyses.Any(a => IsNounLike(a) && a.Linksnis == current.Linksnis && AdjectiveMatchesNoun(current, a, true, true)))
                {
                    // Agreeing noun to the right: adjective is an attribute, not
                    // preposition-governed ("prie naujos sporto šakos")
                    return false;
                }
                if (i <= node.Index + 3 &&
                    n.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                {
                    // Prepositional head within reach: the adjective's case
                    // does not fit the preposition
                    headNode = n;
                    return true;
                }
                // Only adjectives, numerals and nouns in the adjective's own case may sit between
                // the adjective and its head; any other word ends the search.
                if (!n.Analyses.Any(IsAdjective) &&
                    !n.Analyses.Any(IsNumeralLike) &&
                    !n.Analyses.Any(a => IsNounLike(a) && a.Linksnis == current.Linksnis))
                {
                    return false;
                }
            }

            return false;
        }
    }
}
