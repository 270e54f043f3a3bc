/*
 * Links the words of a clause into a syntax graph and classifies word analyses by part of speech
 * and case. Analyses come from WordAnalyzer, either through a per-input cache or through context
 * tokens, and are retried in lowercase when the exact-case filter rejects every result. The
 * predicates test an analysis by its Fnr, Fid, Id, Linksnis or question. The edge builders walk a
 * clause's nodes and find partners with searches kept inside the clause's Start and End, and the
 * content-node search also stops at hard boundaries. Verb government is read from
 * _runtime.VerbRequirementsByVerb, matched on the verb's lexical prefix and reflexivity, and
 * decides which object and instrumental cases a verb accepts.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Each node with an adverb-like analysis is linked to the nearest node on either side that
        /// has a verb or adjective analysis. Only the first matching analysis of each node is
        /// recorded on the edge. Nodes with no adverb analysis, or with no such partner in the
        /// clause, add nothing, so each adverb node gets at most one Adverbial edge.
        /// </summary>
        private void BuildAdverbialEdges(SyntaxGraph graph, ClauseInfo clause)
        {
            foreach (SyntaxNode node in clause.Nodes)
            {
                WordMetadata adverb = node.Analyses.FirstOrDefault(IsAdverbLike);
                if (adverb == null)
                {
                    continue;
                }

                // The search starts one node away in each direction, so the adverb node is never
                // its own target even when it also has a verb analysis.
                SyntaxNode target = FindNearestNodeWithAnalysis(graph, clause, node.Index, a => IsVerb(a) || IsAdjective(a));
                if (target != null)
                {
                    graph.AddEdge(SyntaxEdgeType.Adverbial, node, target, adverb, target.Analyses.FirstOrDefault(a => IsVerb(a) || IsAdjective(a)), 2, "adverbial modifier");
                }
            }
        }

        /// <summary>
        /// For each relative pronoun, the antecedent is the nearest content word to its left. An
        /// edge is added only if that word is noun-like, and the search does not go further left
        /// when it is not. The edge runs from the antecedent to the pronoun.
        /// </summary>
        private void BuildRelativeClauseEdges(SyntaxGraph graph, ClauseInfo clause)
        {
            foreach (SyntaxNode node in clause.Nodes)
            {
                if (!node.Analyses.Any(IsRelativePronoun))
                {
                    continue;
                }

                // Direction -1 looks only leftwards. In a sequence such as noun, comma, pronoun,
                // the comma is a non-word node that is passed over, so the noun is found.
                SyntaxNode antecedent = FindNearestContentNode(graph, clause, node.Index, -1);
                if (antecedent != null && antecedent.Analyses.Any(IsNounLike))
                {
                    graph.AddEdge(SyntaxEdgeType.RelativeClause, antecedent, node, antecedent.Analyses.FirstOrDefault(IsNounLike), node.Analyses.FirstOrDefault(IsRelativePronoun), 3, "relative clause");
                }
            }
        }

        /// <summary>
        /// Steps from index by direction, which gives both the sign and the step size; the
        /// relative-clause builder uses -1. The result is the first word that has analyses and is
        /// not a coordinating word. It returns null when a clause limit, a graph limit or a hard
        /// boundary comes first.
        /// </summary>
        private SyntaxNode FindNearestContentNode(SyntaxGraph graph, ClauseInfo clause, int index, int direction)
        {
            for (int i = index + direction; i >= clause.Start && i <= clause.End && i >= 0 && i < graph.Nodes.Count; i += direction)
            {
                SyntaxNode node = graph.Nodes[i];
                // A boundary ends the whole search, so a word beyond a colon, semicolon, dash or
                // sentence end is never returned, even when it lies inside the clause.
                if (node == null || IsHardBoundaryNode(node))
                {
                    break;
                }

                // Punctuation, words without analyses and coordinating words are skipped rather
                // than ending the search.
                if (node.IsWord && node.Analyses.Count > 0 && !IsCoordinatingNode(node))
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans left down to clause.Start and right up to clause.End for the first node with any
        /// analysis matching predicate. Boundaries and punctuation are not checked here. When both
        /// sides match, the closer one wins and ties go left. For index 5 with matches at 3 and 7,
        /// the distances are 2 and 2, so the left node is returned. A match at 6 instead of 7 would
        /// make the right node win.
        /// </summary>
        private SyntaxNode FindNearestNodeWithAnalysis(SyntaxGraph graph, ClauseInfo clause, int index, Func<WordMetadata, bool> predicate)
        {
            SyntaxNode left = null;
            for (int i = index - 1; i >= clause.Start; i--)
            {
                if (graph.Nodes[i].Analyses.Any(predicate))
                {
                    left = graph.Nodes[i];
                    break;
                }
            }

            SyntaxNode right = null;
            for (int i = index + 1; i <= clause.End && i < graph.Nodes.Count; i++)
            {
                if (graph.Nodes[i].Analyses.Any(predicate))
                {
                    right = graph.Nodes[i];
                    break;
                }
            }

            if (left == null)
            {
                return right;
            }

            if (right == null)
            {
                return left;
            }

            // Distances use the nodes' Index values, which are taken to match their positions in
            // graph.Nodes.
            return index - left.Index <= right.Index - index ? left : right;
        }

        /// <summary>
        /// Only nodes strictly between a and b are tested, and the argument order does not matter.
        /// Adjacent or equal indexes never cross. This uses the graph-free boundary test, so every
        /// dash counts, including one between two names.
        /// </summary>
        private bool CrossesHardBoundary(SyntaxGraph graph, int a, int b)
        {
            int from = Math.Min(a, b);
            int to = Math.Max(a, b);
            for (int i = from + 1; i < to && i < graph.Nodes.Count; i++)
            {
                if (IsHardBoundaryNode(graph.Nodes[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Treats null, non-word and coordinating nodes alike as carrying no content of their own.
        /// Null yields true here but false in IsHardBoundaryNode.
        /// </summary>
        private static bool IsPunctuationOrConnectorOnly(SyntaxNode node)
        {
            if (node == null)
            {
                return true;
            }

            if (!node.IsWord)
            {
                return true;
            }

            return IsCoordinatingNode(node);
        }

        /// <summary>
        /// A node is a hard boundary when its token is flagged as a sentence boundary, or when its
        /// whole text is a colon, a semicolon, a hyphen, an en dash or an em dash. NormalizedText
        /// is preferred over Text. A hyphen inside a longer text does not match.
        /// </summary>
        private static bool IsHardBoundaryNode(SyntaxNode node)
        {
            if (node == null)
            {
                return false;
            }

            if (node.Token != null && node.Token.IsSentenceBoundary)
            {
                return true;
            }

            string raw = node.NormalizedText ?? node.Text ?? "";
            return raw == ":" || raw == ";" || raw == "–" || raw == "—" || raw == "-";
        }

        /// <summary>
        /// Refines the dash case using the graph. Non-dash boundaries, word nodes and a missing
        /// graph keep the basic result. A non-word dash stops being a boundary only when both
        /// neighbours are words with a noun-like analysis and an uppercase first letter, as in "A –
        /// B" with two capitalised nouns. A missing or non-word neighbour keeps the dash as a
        /// boundary.
        /// </summary>
        private static bool IsHardBoundaryNode(SyntaxGraph graph, SyntaxNode node)
        {
            if (!IsHardBoundaryNode(node))
            {
                return false;
            }

            if (graph == null || node.IsWord)
            {
                return true;
            }

            string raw = node.NormalizedText ?? node.Text ?? "";
            if (raw != "-" && raw != "–" && raw != "—")
            {
                return true;
            }

            SyntaxNode left = graph.GetNode(node.Index - 1);
            SyntaxNode right = graph.GetNode(node.Index + 1);
            if (left == null || !left.IsWord || right == null || !right.IsWord)
            {
                return true;
            }

            bool leftNameLike = left.Analyses.Any(IsNounLike)
                && !string.IsNullOrEmpty(left.Text)
                && char.IsUpper(left.Text[0]);
            bool rightNameLike = right.Analyses.Any(IsNounLike)
                && !string.IsNullOrEmpty(right.Text)
                && char.IsUpper(right.Text[0]);

            if (leftNameLike && rightNameLike)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches the same three dash strings that the graph-aware boundary check treats as
        /// possible name connectors.
        /// </summary>
        private static bool IsBilateralNameConnectorDashText(string text)
        {
            return text == "-" || text == "–" || text == "—";
        }

        /// <summary>
        /// Only NormalizedText is checked, with no fallback to Text. A null NormalizedText is
        /// tested as an empty string.
        /// </summary>
        private static bool IsCoordinatingNode(SyntaxNode node)
        {
            if (node == null) return false;
            return IsCoordinatingTokenText(node.NormalizedText ?? "");
        }

        /// <summary>
        /// Numeric status comes from the token alone, so a node without a Token is never numeric,
        /// whatever its analyses.
        /// </summary>
        private static bool IsNumericNode(SyntaxNode node)
        {
            if (node == null || node.Token == null) return false;
            return IsNumericToken(node.Token);
        }

        /// <summary>
        /// Two nodes can be coordinated when they share a word class. Both need a verb analysis,
        /// both an adjective, both a noun-like analysis, or both a numeric token or numeral
        /// analysis. Each side needs only one analysis of the class. A verb paired with an
        /// adjective therefore returns false.
        /// </summary>
        private bool CanCoordinate(SyntaxNode left, SyntaxNode right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.Analyses.Any(IsVerb) && right.Analyses.Any(IsVerb))
            {
                return true;
            }

            if (left.Analyses.Any(IsAdjective) && right.Analyses.Any(IsAdjective))
            {
                return true;
            }

            if (left.Analyses.Any(IsNounLike) && right.Analyses.Any(IsNounLike))
            {
                return true;
            }

            if ((IsNumericNode(left) || left.Analyses.Any(IsNumeralLike)) &&
                (IsNumericNode(right) || right.Analyses.Any(IsNumeralLike)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks a head noun in tiers. It first tries a noun that agrees with the modifier in case
        /// and number, then one the numeral can modify, then one that accepts the modifier as a
        /// genitive attachment, and finally any noun-like analysis. List order breaks ties within a
        /// tier. It returns null when the list is empty or holds nothing noun-like. A null modifier
        /// goes straight to the last tier.
        /// </summary>
        private WordMetadata PickBestNounForModifier(WordMetadata modifier, List<WordMetadata> nouns)
        {
            if (nouns == null || nouns.Count == 0)
            {
                return null;
            }

            if (modifier == null)
            {
                return nouns.FirstOrDefault(IsNounLike);
            }

            return nouns.FirstOrDefault(n => IsNounLike(n) && AdjectiveMatchesNoun(modifier, n, requireCase: true, requireNumber: true))
                ?? nouns.FirstOrDefault(n => IsNounLike(n) && NumeralCanModifyNoun(modifier, n))
                ?? nouns.FirstOrDefault(n => IsNounLike(n) && CanAttachToGenitiveNominal(modifier, new List<WordMetadata> { n }))
                ?? nouns.FirstOrDefault(IsNounLike);
        }

        /// <summary>
        /// Returns the first analysis in list order that can answer any of the questions, or null
        /// when there is none or either argument is null.
        /// </summary>
        private WordMetadata BestAnalysisAnswering(List<WordMetadata> analyses, IEnumerable<string> questions)
        {
            if (analyses == null || questions == null)
            {
                return null;
            }

            return analyses.FirstOrDefault(a => CanAnswerAnyQuestion(a, questions));
        }

        /// <summary>
        /// The cache key appends the two flags as digits, so "Namas" at a sentence start without a
        /// soft capital gives "Namas|10". The key is case-sensitive, so other spellings are cached
        /// separately. GetOrAdd may run its factory more than once under contention, but only one
        /// Lazy is stored and its Value is computed once per key. If ComputeInputAnalyses throws,
        /// that Lazy keeps rethrowing the same exception for that key.
        /// </summary>
        private List<WordMetadata> GetInputAnalyses(string input, bool isFirstInSentence, bool softCapital)
        {
            string key = input + "|" + (isFirstInSentence ? "1" : "0") + (softCapital ? "1" : "0");
            List<WordMetadata> cached = _inputAnalysesCache.GetOrAdd(key, _ =>
                new Lazy<List<WordMetadata>>(
                    () => ComputeInputAnalyses(input, isFirstInSentence, softCapital)))
                .Value;

            // Callers get a new list built from Clone results, and the cached list itself is never
            // returned. An empty cached result gives an empty list.
            List<WordMetadata> copy = new List<WordMetadata>(cached.Count);
            for (int i = 0; i < cached.Count; i++)
            {
                copy.Add(cached[i].Clone());
            }

            return copy;
        }

        /// <summary>
        /// Makes up to three analysis attempts and returns the first result that survives
        /// FilterExactCaseAnalyses. The lowercase attempts reset OriginalWord to the caller's
        /// spelling. An empty list means no attempt produced an analysis.
        /// </summary>
        private List<WordMetadata> ComputeInputAnalyses(string input, bool isFirstInSentence, bool softCapital)
        {
            List<WordMetadata> analyses = WordAnalyzer.AnalyzeSingleWord(input, _runtime);
            List<WordMetadata> filtered = FilterExactCaseAnalyses(input, analyses, isFirstInSentence);
            if (filtered.Count > 0)
            {
                return filtered;
            }

            // For user input, first try the word exactly as written.
            // Then try full lowercase as a recovery path for mixed/incorrect capitalization.
            string lowercased = input.ToLowerInvariant();
            // Skipped when the input is already all lowercase, since it would repeat the first
            // attempt with the filter's first-in-sentence flag off.
            if (!string.Equals(lowercased, input, StringComparison.Ordinal))
            {
                analyses = WordAnalyzer.AnalyzeSingleWord(lowercased, _runtime);
                filtered = FilterExactCaseAnalyses(lowercased, analyses, false);
                if (filtered.Count > 0)
                {
                    for (int i = 0; i < filtered.Count; i++)
                    {
                        // Later stages see the word as the user typed it, not the lowercased form
                        // that was analysed.
                        filtered[i].OriginalWord = input;
                    }

                    return filtered;
                }
            }

            // Fall back to a lowercase analysis for sentence start and softly capitalized words.
            if (isFirstInSentence || softCapital)
            {
                // This analyses the same lowercased string as the previous attempt, but passes
                // isFirstInSentence to the filter instead of false.
                string lower = input.ToLowerInvariant();
                analyses = WordAnalyzer.AnalyzeSingleWord(lower, _runtime);
                filtered = FilterExactCaseAnalyses(lower, analyses, isFirstInSentence);
                if (filtered.Count > 0)
                {
                    for (int i = 0; i < filtered.Count; i++)
                    {
                        filtered[i].OriginalWord = input;
                    }

                    return filtered;
                }
            }

            return new List<WordMetadata>();
        }

        /// <summary>
        /// Analyses a context word without caching. Blank and numeric tokens give an empty list.
        /// Unlike GetInputAnalyses, the lowercase retry leaves OriginalWord as analysed and ignores
        /// soft capitals.
        /// </summary>
        private List<WordMetadata> AnalyzeContextToken(string token, bool isFirstInSentence)
        {
            token = NormalizeToken(token);
            if (string.IsNullOrWhiteSpace(token))
            {
                return new List<WordMetadata>();
            }

            if (IsNumericString(token))
            {
                return new List<WordMetadata>();
            }

            List<WordMetadata> analyses = WordAnalyzer.AnalyzeSingleWord(token, _runtime);
            List<WordMetadata> filtered = FilterExactCaseAnalyses(token, analyses, isFirstInSentence);
            if (filtered.Count > 0)
            {
                return filtered;
            }

            // For context words fall back to the lowercase analysis,
            // also for the first word of a sentence.
            string lower = token.ToLowerInvariant();
            // Lowercase is retried only when it differs from the token, and the filter's
            // first-in-sentence flag is off.
            if (!string.Equals(lower, token, StringComparison.Ordinal))
            {
                analyses = WordAnalyzer.AnalyzeSingleWord(lower, _runtime);
                filtered = FilterExactCaseAnalyses(lower, analyses, false);
                if (filtered.Count > 0)
                {
                    return filtered;
                }
            }

            return new List<WordMetadata>();
        }

        /// <summary>
        /// Builds six synthetic nominal analyses for a number, acronym or code, one for each
        /// Linksnis from 1 to 6. All six share the trimmed text as Saknis and the same fixed Fnr,
        /// Gim, Dgs and Asmenuote values. The question comes from _linksnisToKlausimas, or is an
        /// empty string if a case is not in the map. Blank text gives an empty list.
        /// </summary>
        private static List<WordMetadata> CreateNominalCodeAnalyses(string text)
        {
            var results = new List<WordMetadata>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return results;
            }

            string normalized = text.Trim();
            for (int linksnis = 1; linksnis <= 6; linksnis++)
            {
                string klausimas = _linksnisToKlausimas.ContainsKey(linksnis) ? _linksnisToKlausimas[linksnis] : "";
                results.Add(new WordMetadata
                {
                    OriginalWord = normalized,
                    Priesd = "",
                    Saknis = normalized,
                    Gal = "",
                    Id = 0,
                    Fnr = 900,
                    Fid = 0,
                    Linksnis = linksnis,
                    Gim = 3,
                    Dgs = 0,
                    Asmenuote = 3,
                    Klausimai = new HashSet<string> { klausimas },
                    Klausimas = klausimas,
                });
            }

            return results;
        }

        /// <summary>
        /// Chooses the analyses for a context token in a fixed order. A null or blank token gives
        /// an empty list. A non-word gives one analysis whose Gal holds the lowercased text.
        /// Numbers, acronyms and codes reuse existing analyses or get the six-case synthetic set.
        /// Other words are analysed once and stored on the token.
        /// </summary>
        private List<WordMetadata> GetTokenAnalyses(ContextToken token)
        {
            if (token == null || string.IsNullOrWhiteSpace(token.Text))
            {
                return new List<WordMetadata>();
            }

            if (!token.IsWord)
            {
                return new List<WordMetadata>
                {
                    new WordMetadata
                    {
                        OriginalWord = token.Text,
                        Priesd = "",
                        Saknis = "",
                        Gal = token.Text.ToLowerInvariant(),
                    }
                };
            }

            if (IsNumericToken(token))
            {
                // The synthetic set is not stored on the token, so it is rebuilt on every call for
                // such a token.
                return token.Analyses != null && token.Analyses.Count > 0
                    ? token.Analyses
                    : CreateNominalCodeAnalyses(token.Text);
            }

            if (IsAllCapsAcronym(token.Text) || IsAlphanumericCodeText(token.Text))
            {
                return token.Analyses != null && token.Analyses.Count > 0
                    ? token.Analyses
                    : CreateNominalCodeAnalyses(token.Text);
            }

            if (token.Analyses == null || token.Analyses.Count == 0)
            {
                // Writing the result back to token.Analyses means later calls return the same list
                // without analysing again. Only a token at index 0 counts as the first in its
                // sentence.
                token.Analyses = AnalyzeContextToken(token.Text, token.Index == 0);
            }

            return token.Analyses ?? new List<WordMetadata>();
        }

        /// <summary>
        /// Null or whitespace-only input becomes an empty string, and anything else is trimmed.
        /// </summary>
        private static string NormalizeToken(string token)
        {
            return string.IsNullOrWhiteSpace(token) ? string.Empty : token.Trim();
        }

        private static bool IsVotingVerbLike(WordMetadata a)
        {
            return a != null && a.Fnr >= 4 && a.Fnr <= 550 && (a.Id == 9952 || a.Id == 53260 || a.Id == 88801);
        }

        /// <summary>
        /// Any Fnr up to VerbFamilyMax counts as a verb, with no lower bound.
        /// </summary>
        private static bool IsVerb(WordMetadata a)
        {
            return a != null && a.Fnr <= FnrRanges.VerbFamilyMax;
        }

        private static bool IsFiniteVerb(WordMetadata a)
        {
            return a != null && a.Fnr >= FnrRanges.FiniteVerbMin && a.Fnr <= FnrRanges.FiniteVerbMax;
        }

        private static bool IsInfinitive(WordMetadata a)
        {
            return a != null && a.Fnr >= FnrRanges.InfinitiveMin && a.Fnr <= FnrRanges.InfinitiveMax;
        }

        private static bool IsPadalyvisLike(WordMetadata a)
        {
            return a != null && a.Fnr >= FnrRanges.PadalyvisMin && a.Fnr <= FnrRanges.PadalyvisMax;
        }

        /// <summary>
        /// Requires Id 1 together with a finite-verb Fnr. ViolatesVerbRequirements excludes Id 1
        /// for every form, finite or not.
        /// </summary>
        private static bool IsButiVerb(WordMetadata a)
        {
            return a != null && a.Id == 1 && a.Fnr >= FnrRanges.FiniteVerbMin && a.Fnr <= FnrRanges.FiniteVerbMax;
        }

        /// <summary>
        /// Looks up CanonicalWord in _prepositionQuestions, treating a null canonical word as an
        /// empty string.
        /// </summary>
        private static bool IsPrepositionWord(WordMetadata a)
        {
            return a != null && _prepositionQuestions.ContainsKey(a.CanonicalWord ?? "");
        }

        /// <summary>
        /// The three excluded Fnr values are rejected before any accepting test, so not even a
        /// relative-pronoun, participle or acronym test can make them noun-like. After that, the
        /// first test that matches returns true.
        /// </summary>
        private static bool IsNounLike(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            if (a.Fnr == FnrRanges.NounExclusion1 || a.Fnr == FnrRanges.NounExclusion2 || a.Fnr == FnrRanges.NounExclusion3)
            {
                return false;
            }

            if (IsNominalRelativePronounAnalysis(a))
            {
                return true;
            }

            if (IsSubstantivizedParticipleNounLike(a))
            {
                return true;
            }

            if (a.Fnr == FnrRanges.TaiUninflected)
            {
                return true;
            }

            if (a.Fnr >= FnrRanges.NounBandMin && a.Fnr < FnrRanges.NounBandMaxExclusive)
            {
                return true;
            }

            if (a.Fnr >= FnrRanges.NounRareMin && a.Fnr <= FnrRanges.NounRareMax)
            {
                return true;
            }

            // Analyses in this verbal-adjective band count as nouns only in cases 2 to 6, never in
            // the nominative.
            if (a.Fnr >= FnrRanges.VerbalAdjectiveAsNounMin && a.Fnr <= FnrRanges.VerbalAdjectiveAsNounMax && a.Linksnis >= 2 && a.Linksnis <= 6)
            {
                return true;
            }

            if (a.Fnr >= FnrRanges.NounExtraMin && a.Fnr <= FnrRanges.NounExtraMax)
            {
                return true;
            }

            if (a.Fnr >= FnrRanges.TasPronounFullMin && a.Fnr <= FnrRanges.TasPronounFullMax)
            {
                return true;
            }

            // This tests the written form, not the Fnr, so any analysis of an all-caps word is
            // noun-like unless its Fnr is excluded above.
            if (IsAllCapsAcronym(a.OriginalWord))
            {
                return true;
            }

            if (IsSubstantivizablePronounOrNumeral(a))
            {
                return true;
            }

            if (IsLargeNumberNoun(a))
            {
                return true;
            }

            return false;
        }

        // „Tūkstantis“, „milijonas“, „milijardas“ elgiasi kaip daiktavardžiai su skaitmeninėmis formomis.
        private static bool IsLargeNumberNoun(WordMetadata a)
        {
            return a != null && (a.Fid == FnrRanges.LargeNumberNounFidHundred || a.Fid == FnrRanges.LargeNumberNounFidThousand || a.Fid == FnrRanges.LargeNumberNounFidMillion);
        }

        /// <summary>
        /// Id 52376 is never an adjective. Adverb-like analyses are rejected before the band tests,
        /// so an analysis whose Klausimas is "kaip" is never an adjective even if its Fnr lies in
        /// an adjective band.
        /// </summary>
        private static bool IsAdjective(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            if (a.Id == 52376) return false;

            if (IsAdverbLike(a))
            {
                return false;
            }

            // The third band also requires Fid to lie in a range or to equal one specific value.
            if ((a.Fnr >= FnrRanges.AdjectiveExtendedMin && a.Fnr <= FnrRanges.AdjectiveExtendedMax) ||
                (a.Fnr >= FnrRanges.AdjectiveCoreMin && a.Fnr <= FnrRanges.AdjectiveCoreMax) ||
                (a.Fnr >= FnrRanges.AdjectiveFidBandMin && a.Fnr <= FnrRanges.AdjectiveFidBandMax && (a.Fid >= FnrRanges.AdjectiveFidMin1 && a.Fid <= FnrRanges.AdjectiveFidMax1 || a.Fid == FnrRanges.AdjectiveFidValue2)) ||
                (a.Fnr >= FnrRanges.TasPronounAdjectiveMin && a.Fnr <= FnrRanges.TasPronounAdjectiveMax) ||
                (a.Fnr >= FnrRanges.AdjectiveRareMin && a.Fnr <= FnrRanges.AdjectiveRareMax) ||
                a.Fnr == FnrRanges.AdjectiveSingle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches four fixed Fnr values, or a Klausimas exactly equal to "kaip". Because
        /// IsAdjective calls this first, adding a value here also removes it from the adjectives.
        /// </summary>
        private static bool IsAdverbLike(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            return a.Fnr == 1208 ||
                   a.Fnr == 1209 ||
                   a.Fnr == 1212 ||
                   a.Fnr == 1236 ||
                   a.Klausimas == "kaip";
        }

        private static bool IsNumeralLike(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            return a.Fnr >= FnrRanges.NumeralMin && a.Fnr <= FnrRanges.NumeralMax;
        }

        /// <summary>
        /// Accepts pronouns listed in _pronounPersons by their written form, all-caps acronyms, the
        /// uninflected tai form, any nominative, Fnr 232, and any analysis that answers "kas". It
        /// does not require a noun-like analysis, so a nominative of any class qualifies.
        /// </summary>
        private static bool IsPotentialSubject(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            if (_pronounPersons.ContainsKey(a.OriginalWord ?? ""))
            {
                return true;
            }

            if (IsAllCapsAcronym(a.OriginalWord))
            {
                return true;
            }

            if (a.Fnr == FnrRanges.TaiUninflected)
            {
                return true;
            }

            return a.Linksnis == 1 || a.Fnr == 232 || HasQuestion(a, "kas");
        }

        /// <summary>
        /// An object must be noun-like or a substantivized participle and be in cases 2 to 5. The
        /// nominative and case 6 are excluded.
        /// </summary>
        private static bool IsObjectLike(WordMetadata a)
        {
            if (a == null)
            {
                return false;
            }

            // Substantivized participles can be objects as well.
            if (!IsNounLike(a) && !IsSubstantivizedParticipleNounLike(a))
            {
                return false;
            }

            return a.Linksnis >= 2 && a.Linksnis <= 5;
        }

        private static bool IsNegatedVerb(WordMetadata a)
        {
            // The "ne" check ignores case and looks only at the start of Priesd.
            return a != null && !string.IsNullOrEmpty(a.Priesd) && a.Priesd.StartsWith("ne", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Repeatedly strips a leading "te", "ne" or "be" in any order, then treats a trailing "si"
        /// as reflexive and looks up the rest in _lexicalPrefixNumbers. For example, "nebepasi"
        /// loses "ne" and then "be", becomes reflexive and looks up "pa". When the lookup misses,
        /// TryGetValue sets lexicalPrNr to 0 and the method returns false.
        /// </summary>
        private static bool TryParseVerbPrefix(string priesd, out int lexicalPrNr, out bool reflexive)
        {
            lexicalPrNr = 105;
            reflexive = false;
            string s = priesd ?? "";

            bool changed = true;
            while (changed && s.Length > 0)
            {
                changed = false;
                if (s.StartsWith("te", StringComparison.OrdinalIgnoreCase) ||
                    s.StartsWith("ne", StringComparison.OrdinalIgnoreCase) ||
                    s.StartsWith("be", StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(2);
                    changed = true;
                }
            }

            if (s.Length >= 2 && s.EndsWith("si", StringComparison.OrdinalIgnoreCase))
            {
                reflexive = true;
                s = s.Substring(0, s.Length - 2);
            }

            return _lexicalPrefixNumbers.TryGetValue(s, out lexicalPrNr);
        }

        /// <summary>
        /// Returns the verb's government entries that match its lexical prefix and reflexivity,
        /// ordered by Eile, or null. It gives null when the table or the verb's entries are
        /// missing, or when the prefix cannot be parsed, and an unknown prefix does not fall back
        /// to unprefixed entries.
        /// </summary>
        private List<VerbRequirementEntry> GetVerbRequirements(WordMetadata verb)
        {
            if (verb == null || _runtime == null || _runtime.VerbRequirementsByVerb == null)
            {
                return null;
            }

            List<VerbRequirementEntry> all;
            if (!_runtime.VerbRequirementsByVerb.TryGetValue(verb.Id, out all) || all == null || all.Count == 0)
            {
                return null;
            }

            int lexicalPrNr;
            bool reflexive;
            if (!TryParseVerbPrefix(verb.Priesd, out lexicalPrNr, out reflexive))
            {
                return null;
            }

            // A verb counts as reflexive when either its own Sangr is 1 or its prefix ended in
            // "si".
            int sangr = (verb.Sangr == 1 || reflexive) ? 1 : 0;
            List<VerbRequirementEntry> matched = all
                .Where(r => r.PriesdId == lexicalPrNr && r.Sangr == sangr)
                .OrderBy(r => r.Eile)
                .ToList();

            // Without a matching prefixed entry, fall back to the unprefixed, non-reflexive requirements.
            if (matched.Count == 0 && sangr == 0 && lexicalPrNr != VerbRequirementEntry.NoPrefixPrNr)
            {
                matched = all
                    .Where(r => r.PriesdId == VerbRequirementEntry.NoPrefixPrNr && r.Sangr == 0)
                    .OrderBy(r => r.Eile)
                    .ToList();
            }

            return matched.Count > 0 ? matched : null;
        }

        /// <summary>
        /// Collects the distinct cases of entries with Tipas 1, in Eile order. Other entry types
        /// and entries without a Linksnis are ignored, and null is returned instead of an empty
        /// list.
        /// </summary>
        private List<int> GetRequiredObjectCases(WordMetadata verb)
        {
            List<VerbRequirementEntry> requirements = GetVerbRequirements(verb);
            if (requirements == null)
            {
                return null;
            }

            List<int> cases = requirements
                .Where(r => r.Tipas == 1 && r.Linksnis.HasValue)
                .Select(r => r.Linksnis.Value)
                .Distinct()
                .ToList();

            return cases.Count > 0 ? cases : null;
        }

        private bool VerbAllowsInstrumentalComplement(WordMetadata verb)
        {
            List<VerbRequirementEntry> requirements = GetVerbRequirements(verb);
            // True only when some entry of Tipas 1 requires case 5.
            return requirements != null && requirements.Any(r => r.Tipas == 1 && r.Linksnis.HasValue && r.Linksnis.Value == 5);
        }

        /// <summary>
        /// Decides whether an instrumental depends on a governing verb to its left. When the next
        /// node is a noun-like word, it returns false. Otherwise it looks back at most five nodes
        /// and returns true at the first verb, verbal adjective or participle whose requirements
        /// allow case 5. For example, with a verb, an accusative, an adverb and then the
        /// instrumental, the adverb and one accusative are skipped and the verb is reached.
        /// </summary>
        private bool IsInstrumentalComplementOfRequiringVerb(WordMetadata current, SyntaxNode node, SyntaxGraph graph)
        {
            if (current == null || node == null || graph == null || current.Linksnis != 5)
            {
                return false;
            }

            SyntaxNode next = graph.GetNode(node.Index + 1);
            if (next != null && next.IsWord && next.Analyses.Any(IsNounLike))
            {
                return false;
            }

            bool skippedAccusative = false;
            for (int i = node.Index - 1; i >= 0 && i >= node.Index - 5; i--)
            {
                SyntaxNode left = graph.GetNode(i);
                // A missing or non-word node, such as a comma, ends the search.
                if (left == null || !left.IsWord)
                {
                    return false;
                }

                if (left.Analyses.Any(a => (IsVerb(a) || IsVerbalAdjectiveLike(a) || IsPadalyvisLike(a)) && VerbAllowsInstrumentalComplement(a)))
                {
                    return true;
                }

                // Adverbs and particles between the governing verb and the instrumental are skipped.
                if (left.Analyses.Any(IsAdverbLike) || IsSoftModifierAdverbNode(left) || IsNominalPhraseParticle(left.NormalizedText ?? ""))
                {
                    continue;
                }

                // skip a single accusative word between the instrumental and the verb
                if (!skippedAccusative && left.Analyses.Any(a => a.Linksnis == 4))
                {
                    skippedAccusative = true;
                    continue;
                }

                // Any other word, including a second accusative, ends the search with false, as
                // does running out of the five-node window.
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reports a mismatch only for genitive, dative or accusative nouns with a verb other than
        /// Id 1 whose requirements are known. For a verb that requires only case 3, a non-duration
        /// accusative noun gives true. For a verb that requires case 4, a genitive noun gives
        /// false.
        /// </summary>
        private bool ViolatesVerbRequirements(WordMetadata noun, WordMetadata verb)
        {
            if (noun == null || verb == null || verb.Id == 1)
            {
                return false;
            }

            int actualCase = noun.Linksnis;
            if (actualCase != 2 && actualCase != 3 && actualCase != 4)
            {
                return false;
            }

            List<int> required = GetRequiredObjectCases(verb);
            // Unknown government never counts as a violation.
            if (required == null || required.Contains(actualCase))
            {
                return false;
            }

            bool negated = IsNegatedVerb(verb);

            // Genitive often appears with negated verbs: neskaitau knygos.
            if (actualCase == 2 && (negated || required.Contains(4)))
            {
                return false;
            }

            if (actualCase == 3 && required.Contains(4))
            {
                return false;
            }

            // An accusative of duration is not an object of the verb.
            if (actualCase == 4 && IsDurationAccusativeNoun(noun))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The noun counts as a direct argument only when the verb precedes it. Every node in
        /// between must then be a word other than an infinitive, and either modify this noun or be
        /// an adverb, soft modifier or particle. When the verb and noun are adjacent, the loop is
        /// empty and the result is true.
        /// </summary>
        private bool IsDirectArgumentOfVerb(SyntaxNode verbNode, SyntaxNode nounNode, SyntaxGraph graph)
        {
            if (verbNode == null || nounNode == null || graph == null || verbNode.Index >= nounNode.Index)
            {
                return false;
            }

            for (int i = verbNode.Index + 1; i < nounNode.Index; i++)
            {
                SyntaxNode mid = graph.GetNode(i);
                if (mid == null)
                {
                    return false;
                }

                // Non-word nodes and infinitives always end the direct-argument window.
                if (!mid.IsWord)
                {
                    return false;
                }

                if (mid.Analyses.Any(IsInfinitive))
                {
                    return false;
                }

                // Modifiers of the noun itself, adverbs, soft modifier adverbs and particles
                // may stand between the verb and its object; anything else breaks the relation.
                bool linksUpToNoun = graph.Outgoing(mid.Index).Any(e => e.Type == SyntaxEdgeType.Modifier && e.Target == nounNode);
                if (linksUpToNoun)
                {
                    continue;
                }

                if (!mid.Analyses.Any(IsAdverbLike) && !IsSoftModifierAdverbNode(mid) && !IsNominalPhraseParticle(mid.NormalizedText ?? ""))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
