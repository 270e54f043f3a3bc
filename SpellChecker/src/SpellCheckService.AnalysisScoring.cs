/*
 * Scores and filters the competing morphological readings of tokens in a sentence by looking at
 * nearby tokens. The tokens list and analysesByToken are parallel: the list at position i holds
 * the readings of token i, and GetAnalysesAt turns a missing or out-of-range slot into an empty
 * list. Most helpers walk left or right from an index inside a fixed window. They stop at hard
 * boundaries, and usually also at commas, prepositions or tokens that read only as finite verbs.
 * They add up or compare fixed integer bonuses and penalties, such as subject fit for a verb,
 * agreement with a head noun, and whether a preposition has an object. ApplyContextFilter narrows
 * a word's readings using the results of EvaluateContextRules, and GetOrAddSentenceAnalysis caches
 * one sentence analysis for each sentence text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Returns 0 when the token text is not a key of _prepositionQuestions. Otherwise it looks
        /// up to 8 tokens to the right for a noun-like reading that can answer one of that entry's
        /// questions. It returns +120 if it finds one and -120 if not. For example, with the
        /// preposition at index 3, tokens 4 through 11 are checked, and the scan stops early at a
        /// hard boundary or a comma.
        /// </summary>
        private int ScorePrepositionLikeAnalysis(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index, WordMetadata analysis)
        {
            string text = NormalizeTokenText(tokens[index]);
            string[] questions;
            if (!_prepositionQuestions.TryGetValue(text, out questions))
            {
                return 0;
            }

            // The window is clamped to the list end, so a preposition that ends the sentence gets
            // -120.
            for (int i = index + 1; i < tokens.Count && i <= index + 8; i++)
            {
                if (IsHardBoundaryToken(tokens[i]) || (tokens[i] != null && tokens[i].IsComma))
                {
                    break;
                }

                var nextAnalyses = GetAnalysesAt(analysesByToken, i);
                if (nextAnalyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                {
                    return 120;
                }
            }

            return -120;
        }

        /// <summary>
        /// Searches up to 7 tokens left and 8 tokens right of the verb, scanning outward from the
        /// verb in each direction. Each side stops at the first token that CanCrossForSubjectSearch
        /// rejects, and that token is not scored. The candidate with the strictly highest score
        /// wins, so on a tie the one found first is kept, and left-side candidates come first.
        /// Returns null when no token yields a candidate.
        /// </summary>
        private SyntaxLikeSubject FindBestSubjectForVerbChoice(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int verbIndex, WordMetadata verb)
        {
            SyntaxLikeSubject best = null;
            int radius = 7;
            int start = Math.Max(0, verbIndex - radius);
            int end = Math.Min(tokens.Count - 1, verbIndex + 8);
            // Computed once so that every position is scored under the same genitive rule.
            bool allowGenitive = AllowsGenitiveSubjectVerb(verb);

            for (int i = verbIndex - 1; i >= start; i--)
            {
                if (!CanCrossForSubjectSearch(tokens, analysesByToken, i))
                {
                    break;
                }

                var candidate = ScoreSubjectAt(tokens, analysesByToken, i, verb, allowGenitive, -1, verbIndex - i);
                if (candidate != null && (best == null || candidate.Score > best.Score))
                {
                    best = candidate;
                }
            }

            // The right side uses a reach of 8 rather than the left radius of 7. It also gets no
            // direction bonus in ScoreSubjectAt.
            for (int i = verbIndex + 1; i <= end; i++)
            {
                if (!CanCrossForSubjectSearch(tokens, analysesByToken, i))
                {
                    break;
                }

                var candidate = ScoreSubjectAt(tokens, analysesByToken, i, verb, allowGenitive, 1, i - verbIndex);
                if (candidate != null && (best == null || candidate.Score > best.Score))
                {
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Picks the best reading at one index that could be a subject of the verb. A reading that
        /// agrees with the verb gets +100. Failing that, an allowed genitive gets +65, and anything
        /// else gets -60. Then it adds +25 for Linksnis 1 or the "kas" question, +15 if the token
        /// is left of the verb, and +35 if the token text is in _pronounPersons. It subtracts 4 per
        /// token of distance. For example, an agreeing pronoun with Linksnis 1 one token left
        /// scores 100+25+15+35-4 = 171.
        /// </summary>
        private SyntaxLikeSubject ScoreSubjectAt(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index, WordMetadata verb, bool allowGenitive, int direction, int distance)
        {
            var analyses = GetAnalysesAt(analysesByToken, index);
            WordMetadata best = null;
            int bestScore = int.MinValue;

            foreach (var candidate in analyses)
            {
                bool potential = IsPotentialSubject(candidate) || (allowGenitive && IsGenitiveSubjectCandidate(candidate));
                if (!potential)
                {
                    continue;
                }

                int score = 0;
                if (VerbMatchesSubject(verb, candidate))
                {
                    score += 100;
                }
                else if (allowGenitive && IsGenitiveSubjectCandidate(candidate))
                {
                    score += 65;
                }
                else
                {
                    score -= 60;
                }

                // Either test earns the bonus once; a reading passing both still gets only +25.
                if (candidate.Linksnis == 1 || HasQuestion(candidate, "kas"))
                {
                    score += 25;
                }
                if (direction < 0)
                {
                    score += 15;
                }
                if (IsPronounText(NormalizeTokenText(tokens[index])))
                {
                    score += 35;
                }

                // The distance is capped at 8, so the largest penalty is 32. A subject 10 tokens
                // away costs the same as one 8 away.
                score -= Math.Min(distance, 8) * 4;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // Null means no reading at this index passed the subject filter. Callers treat that as
            // "no candidate" instead of as a low score.
            if (best == null)
            {
                return null;
            }

            return new SyntaxLikeSubject
            {
                Index = index,
                Analysis = best,
                Score = bestScore
            };
        }

        /// <summary>
        /// Decides whether the subject search may score this token and keep going past it. Null
        /// tokens, hard boundaries, prepositions and non-word tokens other than commas stop the
        /// search. Insertion particles and coordinators always pass. Any other word passes unless
        /// its readings include a finite verb with no noun-like or adverb-like alternative. A word
        /// with no readings at all passes.
        /// </summary>
        private bool CanCrossForSubjectSearch(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index)
        {
            ContextToken token = tokens[index];
            if (token == null)
            {
                return false;
            }
            if (IsHardBoundaryToken(token))
            {
                return false;
            }
            // Among punctuation, only a comma lets the search continue.
            if (!token.IsWord)
            {
                return token.IsComma;
            }

            string normalized = NormalizeTokenText(token);
            if (_prepositionQuestions.ContainsKey(normalized))
            {
                return false;
            }

            if (IsNominalInsertionParticleText(normalized) || IsCoordinatingTokenText(normalized))
            {
                return true;
            }

            var analyses = GetAnalysesAt(analysesByToken, index);
            bool hasFiniteOnly = analyses.Any(IsFiniteVerb) && !analyses.Any(IsNounLike) && !analyses.Any(IsAdverbLike);
            return !hasFiniteOnly;
        }

        /// <summary>
        /// Gives the current verb a strength of 30 plus its best subject score. It returns true if
        /// some finite-verb reading within 5 tokens, not cut off by a separator, reaches that
        /// strength plus 80. For example, if the current subject scores 100, the current strength
        /// is 130, so another verb needs a subject scoring at least 180. With no current subject,
        /// another verb needs a subject scoring at least 80.
        /// </summary>
        private bool HasStrongerFinitePredicateNearby(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index, WordMetadata currentVerb)
        {
            int start = Math.Max(0, index - 5);
            int end = Math.Min(tokens.Count - 1, index + 5);
            int currentStrength = 30;
            var currentSubject = FindBestSubjectForVerbChoice(tokens, analysesByToken, index, currentVerb);
            if (currentSubject != null)
            {
                currentStrength += currentSubject.Score;
            }

            for (int i = start; i <= end; i++)
            {
                // Skips the verb itself and every token cut off from it by a comma, boundary or
                // clause-joining word. Only predicates in the same stretch can compete.
                if (i == index || HasPredicateSeparatorBetweenTokens(tokens, Math.Min(i, index), Math.Max(i, index)))
                {
                    continue;
                }

                foreach (var other in GetAnalysesAt(analysesByToken, i).Where(IsFiniteVerb))
                {
                    // Runs a full subject search for every finite reading of every nearby token.
                    var subject = FindBestSubjectForVerbChoice(tokens, analysesByToken, i, other);
                    int otherStrength = 30 + (subject == null ? 0 : subject.Score);
                    if (otherStrength >= currentStrength + 80)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks only the tokens strictly between the two indexes, so neighbouring indexes never
        /// have a separator. Null tokens are skipped. A comma, a hard boundary, a coordinator or
        /// one of the listed words counts as a separator.
        /// </summary>
        private bool HasPredicateSeparatorBetweenTokens(List<ContextToken> tokens, int leftIndex, int rightIndex)
        {
            for (int i = leftIndex + 1; i < rightIndex && i < tokens.Count; i++)
            {
                ContextToken ct = tokens[i];
                if (ct == null)
                {
                    continue;
                }
                if (ct.IsComma || IsHardBoundaryToken(ct))
                {
                    return true;
                }
                string text = NormalizeTokenText(ct);
                if (IsCoordinatingTokenText(text) || text == "kad" || text == "kai" || text == "nes" || text == "jei" || text == "nors")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Combines the two directional searches. The leftward window is capped at 14, while the
        /// rightward one uses the full window. Each search returns int.MinValue when it finds no
        /// head, and that case becomes 0, so a caller cannot tell "no head" from a head whose
        /// adjusted score is exactly 0.
        /// </summary>
        private int FindBestAgreementHeadScore(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int modifierIndex, WordMetadata modifier, int window)
        {
            int best = int.MinValue;
            best = Math.Max(best, FindBestAgreementHeadScoreInDirection(tokens, analysesByToken, modifierIndex, modifier, 1, window));
            best = Math.Max(best, FindBestAgreementHeadScoreInDirection(tokens, analysesByToken, modifierIndex, modifier, -1, Math.Min(window, 14)));
            return best == int.MinValue ? 0 : best;
        }

        private int FindBestAgreementHeadScoreInDirection(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int modifierIndex,
            WordMetadata modifier,
            int direction,
            int window)
        {
            int best = int.MinValue;
            // The end index is clamped to the list in the chosen direction. The loop condition
            // below compares against it according to the direction.
            int end = direction > 0 ? Math.Min(tokens.Count - 1, modifierIndex + window) : Math.Max(0, modifierIndex - window);

            for (int i = modifierIndex + direction; direction > 0 ? i <= end : i >= end; i += direction)
            {
                ContextToken token = tokens[i];
                if (token == null)
                {
                    break;
                }
                if (IsHardBoundaryToken(token))
                {
                    break;
                }
                if (!token.IsWord)
                {
                    continue;
                }

                string text = NormalizeTokenText(token);
                if (IsNominalInsertionParticleText(text) || IsCoordinatingTokenText(text))
                {
                    continue;
                }

                // Going right, the preposition and the stretch up to its object are skipped, and
                // the loop increment then moves one past the returned index. So neither the
                // preposition's object nor a comma that ended the skip is scored as a head. Going
                // left, or when no object is found, the search ends here.
                if (_prepositionQuestions.ContainsKey(text))
                {
                    int afterPreposition = SkipPrepositionPhraseForDisambiguation(tokens, analysesByToken, i);
                    if (afterPreposition <= i || direction < 0)
                    {
                        break;
                    }
                    i = afterPreposition;
                    continue;
                }

                var analyses = GetAnalysesAt(analysesByToken, i);
                // Unlike the subject search, a verbal-adjective reading also keeps a finite-verb
                // token from ending the search here.
                bool predicateNearby = analyses.Any(IsFiniteVerb) && !analyses.Any(IsNounLike) && !analyses.Any(IsVerbalAdjectiveLike);

                if (predicateNearby)
                {
                    break;
                }

                foreach (var analysis in analyses.Where(IsNounLike))
                {
                    // The raw agreement score must reach 55 before any adjustment. The later
                    // penalties can push an accepted head well below 55.
                    int score = ScoreModifierAgreement(modifier, analysis);
                    if (score < 55)
                    {
                        continue;
                    }

                    // The distance penalty is 3 per token, capped at 18 tokens, so at most 54. For
                    // example, raw agreement 80 with a non-genitive head 2 tokens to the right and
                    // no comma gives 80 - 6 + 12 = 86.
                    int distance = Math.Abs(i - modifierIndex);
                    score -= Math.Min(distance, 18) * 3;
                    if (direction > 0)
                    {
                        score += 12;
                    }
                    if (IsVerbalAdjectiveLike(modifier) && (analysis.Linksnis == 1 || HasQuestion(analysis, "kas")) && direction > 0)
                    {
                        score += 85;
                    }
                    // A genitive head to the right loses 45 when a non-genitive nominal follows
                    // within 8 tokens. That following nominal is the more likely head.
                    if (IsGenitiveNominal(analysis) && direction > 0 && HasNominalHeadToRight(tokens, analysesByToken, i, 8))
                    {
                        score -= 45;
                    }
                    if (CrossesCommaTokens(tokens, modifierIndex, i))
                    {
                        score -= 8;
                    }

                    if (score > best)
                    {
                        best = score;
                    }
                }

                // The token just scored must still be passable, or the search ends after it.
                if (!CanPassThroughNominalMaterialForDisambiguation(tokens, analysesByToken, i))
                {
                    break;
                }
            }

            return best;
        }

        /// <summary>
        /// Scans left within the window and stops only at hard boundaries. Null tokens are passed
        /// over, because IsHardBoundaryToken returns false for them. It is true when an adjective
        /// or numeral reading is also verbal-adjective-like and scores at least 55 in agreement
        /// with the noun. Commas and verbs do not stop this scan.
        /// </summary>
        private bool HasMatchingPredicateLikeModifierToLeft(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int nounIndex, WordMetadata noun, int window)
        {
            int start = Math.Max(0, nounIndex - window);
            for (int i = nounIndex - 1; i >= start; i--)
            {
                if (IsHardBoundaryToken(tokens[i]))
                {
                    break;
                }
                var prevAnalyses = GetAnalysesAt(analysesByToken, i);
                foreach (var prev in prevAnalyses.Where(a => IsAdjective(a) || IsNumeralLike(a)))
                {
                    if (IsVerbalAdjectiveLike(prev) && ScoreModifierAgreement(prev, noun) >= 55)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Like the predicate-like variant, but any adjective or numeral reading qualifies. It also
        /// stops at null tokens and skips punctuation and insertion particles. Commas and verbs
        /// still do not stop it inside the window.
        /// </summary>
        private bool HasMatchingModifierToLeft(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int nounIndex, WordMetadata noun, int window)
        {
            int start = Math.Max(0, nounIndex - window);
            for (int i = nounIndex - 1; i >= start; i--)
            {
                ContextToken token = tokens[i];
                if (token == null)
                {
                    break;
                }
                if (IsHardBoundaryToken(token))
                {
                    break;
                }
                if (!token.IsWord)
                {
                    continue;
                }
                if (IsNominalInsertionParticleText(NormalizeTokenText(token)))
                {
                    continue;
                }
                var prevAnalyses = GetAnalysesAt(analysesByToken, i);
                foreach (var prev in prevAnalyses.Where(a => IsAdjective(a) || IsNumeralLike(a)))
                {
                    if (ScoreModifierAgreement(prev, noun) >= 55)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True at the first token within the window that has a noun-like reading which is not
        /// genitive. The scan ends at a null, a hard boundary, a preposition, or a token that
        /// nominal material cannot pass through.
        /// </summary>
        private bool HasNominalHeadToRight(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index, int window)
        {
            int end = Math.Min(tokens.Count - 1, index + window);
            for (int i = index + 1; i <= end; i++)
            {
                ContextToken token = tokens[i];
                if (token == null)
                {
                    break;
                }
                if (IsHardBoundaryToken(token))
                {
                    break;
                }
                if (!token.IsWord)
                {
                    continue;
                }

                string text = NormalizeTokenText(token);
                if (_prepositionQuestions.ContainsKey(text))
                {
                    break;
                }

                var analyses = GetAnalysesAt(analysesByToken, i);
                if (analyses.Any(a => IsNounLike(a) && !IsGenitiveNominal(a)))
                {
                    return true;
                }

                if (!CanPassThroughNominalMaterialForDisambiguation(tokens, analysesByToken, i))
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up to 6 tokens left. A comma, null or hard boundary ends the search with false.
        /// The first preposition reached decides the result: true only if the noun can answer one
        /// of its questions. Nothing beyond that preposition is looked at.
        /// </summary>
        private bool IsPrepositionObjectByLeftPreposition(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index, WordMetadata noun)
        {
            for (int i = index - 1; i >= 0 && i >= index - 6; i--)
            {
                ContextToken token = tokens[i];
                if (token == null)
                {
                    break;
                }
                if (IsHardBoundaryToken(token))
                {
                    break;
                }
                if (!token.IsWord)
                {
                    if (token.IsComma)
                    {
                        break;
                    }
                    continue;
                }

                string text = NormalizeTokenText(token);
                string[] questions;
                if (_prepositionQuestions.TryGetValue(text, out questions))
                {
                    return CanAnswerAnyQuestion(noun, questions);
                }

                if (!CanPassThroughNominalMaterialForDisambiguation(tokens, analysesByToken, i))
                {
                    break;
                }
            }

            return false;
        }

        private bool HasFinitePredicateNearbyForSubject(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index)
        {
            return HasFinitePredicateNearby(tokens, analysesByToken, index, 6);
        }

        /// <summary>
        /// Has no boundary checks. A finite-verb reading anywhere within the window, across commas
        /// or sentence boundaries, makes this true. Only the token at index itself is left out.
        /// </summary>
        private bool HasFinitePredicateNearby(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index, int window)
        {
            int start = Math.Max(0, index - window);
            int end = Math.Min(tokens.Count - 1, index + window);

            for (int i = start; i <= end; i++)
            {
                if (i == index)
                {
                    continue;
                }

                var analyses = GetAnalysesAt(analysesByToken, i);
                if (analyses.Any(IsFiniteVerb))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same leftward stops as IsPrepositionObjectByLeftPreposition, but with a reach
        /// of 5. Any preposition reached makes this true, whether or not the token could be its
        /// object.
        /// </summary>
        private bool IsInsidePrepositionalPhrase(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index)
        {
            for (int i = index - 1; i >= 0 && i >= index - 5; i--)
            {
                ContextToken token = tokens[i];
                if (token == null)
                {
                    break;
                }
                if (IsHardBoundaryToken(token))
                {
                    break;
                }
                if (!token.IsWord)
                {
                    if (token.IsComma)
                    {
                        break;
                    }
                    continue;
                }

                string text = NormalizeTokenText(token);
                if (_prepositionQuestions.ContainsKey(text))
                {
                    return true;
                }

                if (!CanPassThroughNominalMaterialForDisambiguation(tokens, analysesByToken, i))
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies only to the token "metu". It is true when the previous word is one of the listed
        /// words or has a noun-like genitive reading. That previous word is found by skipping
        /// punctuation without any boundary check.
        /// </summary>
        private bool LooksLikeFixedTemporalExpression(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index)
        {
            string text = NormalizeTokenText(tokens[index]);
            if (text == "metu")
            {
                int previousWordIndex = PreviousWordIndex(tokens, index);
                if (previousWordIndex >= 0)
                {
                    string previous = NormalizeTokenText(tokens[previousWordIndex]);
                    if (previous == "tuo" || previous == "šiuo" || previous == "anuo" || previous == "kitu" || previous == "kurio")
                    {
                        return true;
                    }
                    if (GetAnalysesAt(analysesByToken, previousWordIndex).Any(a => IsNounLike(a) && IsGenitiveNominal(a)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the listed words directly. Failing that, it accepts any reading that answers
        /// "kada", either through HasQuestion or through a case-insensitive match on Klausimas.
        /// </summary>
        private bool IsTemporalAdverbialTokenLike(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index)
        {
            string w = NormalizeTokenText(tokens[index]);
            if (w == "vėliau" || w == "anksčiau" || w == "dabar" || w == "tada" || w == "tuomet" ||
                w == "šiandien" || w == "vakar" || w == "rytoj")
            {
                return true;
            }

            var analyses = GetAnalysesAt(analysesByToken, index);
            return analyses.Any(a => HasQuestion(a, "kada") || string.Equals(a.Klausimas, "kada", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when at least one reading is not a finite verb and is noun-like, adjectival,
        /// adverb-like or numeral-like.
        /// </summary>
        private bool HasAlternativeNonVerbReading(List<List<WordMetadata>> analysesByToken, int index)
        {
            var analyses = GetAnalysesAt(analysesByToken, index);
            return analyses.Any(a => !IsFiniteVerb(a) && (IsNounLike(a) || IsAdjective(a) || IsAdverbLike(a) || IsNumeralLike(a)));
        }

        /// <summary>
        /// A null or non-finite reading is false. Among finite readings, only Asmenuote values 1,
        /// 2, 4 and 5, or an IsLiepiamoji form, are true.
        /// </summary>
        private bool AllowsImplicitSubjectByForm(WordMetadata verb)
        {
            if (verb == null || !IsFiniteVerb(verb))
            {
                return false;
            }
            return verb.Asmenuote == 1 || verb.Asmenuote == 2 || verb.Asmenuote == 4 || verb.Asmenuote == 5 || verb.IsLiepiamoji();
        }

        /// <summary>
        /// The text test comes first and ignores the reading's own fields. Otherwise the reading
        /// must have Fnr from 1400 to 1599 inclusive and Linksnis 0.
        /// </summary>
        private bool IsConnectorOrParticleAnalysis(string text, WordMetadata analysis)
        {
            if (analysis == null)
            {
                return false;
            }
            if (IsNominalInsertionParticleText(text) || IsCoordinatingTokenText(text))
            {
                return true;
            }
            return analysis.Fnr >= 1400 && analysis.Fnr <= 1599 && analysis.Linksnis == 0;
        }

        /// <summary>
        /// Differs from CanCrossForSubjectSearch in three ways. It does not test hard boundaries
        /// itself, so callers do that first. A verbal-adjective reading keeps a finite-verb token
        /// passable. A word passes only if it has a noun-like, adjectival, numeral,
        /// verbal-adjective or adverb-like reading. A word with no readings at all also passes, so
        /// unknown words never block a scan.
        /// </summary>
        private bool CanPassThroughNominalMaterialForDisambiguation(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int index)
        {
            ContextToken token = tokens[index];
            if (token == null)
            {
                return false;
            }
            if (!token.IsWord)
            {
                return token.IsComma;
            }

            string normalized = NormalizeTokenText(token);
            if (IsNominalInsertionParticleText(normalized) || IsCoordinatingTokenText(normalized))
            {
                return true;
            }
            if (_prepositionQuestions.ContainsKey(normalized))
            {
                return false;
            }

            var analyses = GetAnalysesAt(analysesByToken, index);
            bool hasFiniteOnly = analyses.Any(IsFiniteVerb) && !analyses.Any(IsNounLike) && !analyses.Any(IsVerbalAdjectiveLike);
            if (hasFiniteOnly)
            {
                return false;
            }

            return analyses.Any(IsNounLike) || analyses.Any(IsAdjective) || analyses.Any(IsNumeralLike) ||
                   analyses.Any(IsVerbalAdjectiveLike) || analyses.Any(IsAdverbLike) || analyses.Count == 0;
        }

        /// <summary>
        /// Returns -1 when the token is not a preposition. Otherwise it looks up to 8 tokens right
        /// and returns the index of the first comma, or of the first token with a noun-like reading
        /// that answers one of the preposition's questions. Other words are walked over. A null, a
        /// hard boundary or an exhausted window gives -1.
        /// </summary>
        private int SkipPrepositionPhraseForDisambiguation(List<ContextToken> tokens, List<List<WordMetadata>> analysesByToken, int prepIndex)
        {
            string text = NormalizeTokenText(tokens[prepIndex]);
            string[] questions;
            if (!_prepositionQuestions.TryGetValue(text, out questions))
            {
                return -1;
            }

            int end = Math.Min(tokens.Count - 1, prepIndex + 8);
            for (int i = prepIndex + 1; i <= end; i++)
            {
                ContextToken token = tokens[i];
                if (token == null)
                {
                    break;
                }
                if (IsHardBoundaryToken(token))
                {
                    break;
                }
                if (!token.IsWord)
                {
                    if (token.IsComma)
                    {
                        return i;
                    }
                    continue;
                }

                var analyses = GetAnalysesAt(analysesByToken, i);
                if (analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Skips nulls and punctuation. Returns -1 when no word lies to the left.
        /// </summary>
        private int PreviousWordIndex(List<ContextToken> tokens, int index)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (tokens[i] != null && tokens[i].IsWord)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The check is exclusive at both ends and does not depend on argument order. For example,
        /// a=5 and b=2 check indexes 3 and 4 only.
        /// </summary>
        private bool CrossesCommaTokens(List<ContextToken> tokens, int a, int b)
        {
            int start = Math.Min(a, b) + 1;
            int end = Math.Max(a, b) - 1;
            for (int i = start; i <= end && i < tokens.Count; i++)
            {
                if (tokens[i] != null && tokens[i].IsComma)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null token is not a boundary. Scans that must stop at nulls test for them separately.
        /// Sentence boundaries and the listed punctuation, including a plain hyphen, count as
        /// boundaries.
        /// </summary>
        private bool IsHardBoundaryToken(ContextToken token)
        {
            if (token == null)
            {
                return false;
            }
            if (token.IsSentenceBoundary)
            {
                return true;
            }
            string t = NormalizeTokenText(token);
            return t == ":" || t == ";" || t == "–" || t == "—" || t == "-";
        }

        private static bool IsCoordinatingTokenText(string text)
        {
            return text == "ir" || text == "bei" || text == "arba" || text == "ar" || text == "nei";
        }

        /// <summary>
        /// Null is mapped to the empty string before the lookup.
        /// </summary>
        private static bool IsPronounText(string text)
        {
            return _pronounPersons.ContainsKey(text ?? "");
        }

        /// <summary>
        /// Prefers NormalizedText and falls back to Text when that is blank. The result is trimmed
        /// and lowercased with the invariant culture, so comparisons with the lowercase literals in
        /// this file match. A null token or blank text gives "".
        /// </summary>
        private static string NormalizeTokenText(ContextToken token)
        {
            if (token == null)
            {
                return "";
            }
            string value = token.NormalizedText;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = token.Text;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            return value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns a new empty list for a null outer list, an out-of-range index or a null slot.
        /// Otherwise it returns the stored list itself, so a caller that changes the result changes
        /// the shared analyses.
        /// </summary>
        private static List<WordMetadata> GetAnalysesAt(List<List<WordMetadata>> analysesByToken, int index)
        {
            if (analysesByToken == null || index < 0 || index >= analysesByToken.Count || analysesByToken[index] == null)
            {
                return new List<WordMetadata>();
            }
            return analysesByToken[index];
        }

        /// <summary>
        /// Looks only at the position, never at token contents. It is true for the first and last
        /// index and for anything outside them. For example, with 5 tokens, indexes 0 and 4 are
        /// true.
        /// </summary>
        private bool IsLikelyPunctuationOnlyNeighbor(List<ContextToken> tokens, int index)
        {
            return index <= 0 || index >= tokens.Count - 1;
        }

        /// <summary>
        /// The cache key is the sentence text alone. Two contexts with equal text but different
        /// token lists share the first analysis built. Because of the Lazy wrapper with
        /// ExecutionAndPublication, AnalyseSentence runs only when Value is read, and at most once
        /// for the stored wrapper.
        /// </summary>
        private SentenceAnalysis GetOrAddSentenceAnalysis(WordContext context)
        {
            if (context == null || context.Tokens == null || string.IsNullOrEmpty(context.SentenceText))
            {
                return null;
            }

            return _sentenceAnalysisCache.GetOrAdd(context.SentenceText, _ =>
                new Lazy<SentenceAnalysis>(() => AnalyseSentence(context.Tokens), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        /// <summary>
        /// Null or empty input gives a new empty list. Without a usable context and target index,
        /// the input list is returned unchanged. Otherwise each non-null reading goes through
        /// EvaluateContextRules. Hard fails are dropped, and the survivors are narrowed by how many
        /// rules applied and by their score.
        /// </summary>
        private List<WordMetadata> ApplyContextFilter(string input, List<WordMetadata> analyses, WordContext context)
        {
            if (analyses == null || analyses.Count == 0)
            {
                return new List<WordMetadata>();
            }
            if (context == null || context.Tokens == null || context.TargetTokenIndex < 0)
            {
                return analyses;
            }

            // Null readings are left out here, so every later return built from the scored list
            // has no nulls.
            var scored = new List<(WordMetadata Analysis, ContextRuleResult Rule)>();
            bool anyRuleAppliedAtAll = false;
            bool anyHardFailAtAll = false;
            for (int i = 0; i < analyses.Count; i++)
            {
                var analysis = analyses[i];
                if (analysis == null)
                {
                    continue;
                }

                var rule = EvaluateContextRules(analysis, context);
                if (rule.AppliedRules > 0)
                {
                    anyRuleAppliedAtAll = true;
                }
                if (rule.HardFail)
                {
                    anyHardFailAtAll = true;
                    continue;
                }
                scored.Add((analysis, rule));
            }

            // Every reading hard-failed or was null, so the result is empty, not the original
            // list.
            if (scored.Count == 0)
            {
                return new List<WordMetadata>();
            }

            // When no surviving reading had a rule apply, the survivors are returned if any rule
            // applied or any hard fail happened at all. If neither happened, the original list is
            // returned as passed in, including any null entries.
            int maxApplied = scored.Max(x => x.Rule.AppliedRules);
            if (maxApplied <= 0)
            {
                if (anyRuleAppliedAtAll || anyHardFailAtAll)
                {
                    return scored.Select(x => x.Analysis).ToList();
                }
                return analyses;
            }

            int bestScore = scored.Max(x => x.Rule.Score);
            // Readings that tie on both counts survive: the most applied rules and the highest
            // score across all candidates. When no reading holds both, those holding either do.
            var best = scored.Where(x => x.Rule.AppliedRules == maxApplied && x.Rule.Score == bestScore).Select(x => x.Analysis).ToList();
            if (best.Count > 0)
            {
                return best;
            }
            // For example, take A with 2 rules and score 10, B with 2 rules and score 5, and C
            // with 1 rule and score 20. Then maxApplied is 2 and bestScore is 20. No reading has
            // both, so A, B and C all survive here.
            return scored.Where(x => x.Rule.AppliedRules == maxApplied || x.Rule.Score == bestScore).Select(x => x.Analysis).ToList();
        }
    }
}
