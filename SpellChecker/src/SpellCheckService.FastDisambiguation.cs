/*
 * Narrows the morphological analyses of one sentence token by looking at its neighbours, as part
 * of the partial SpellCheckService class. The Try…Fast methods read a FastDisambiguationTokenInfo
 * array; each returns false and leaves selected null, or returns true with a reduced list of that
 * token's analyses. Most of them return true only when the kept list is non-empty and shorter than
 * the original. Their helper scans walk left or right inside small windows, stop at null or
 * boundary tokens, and go on only through tokens that CanPassThroughNominalMaterialFast or
 * CanCrossForSubjectSearchFast accept. The Score… methods work on ContextToken lists with
 * per-token analysis lists and add fixed bonuses and penalties per analysis, so readings of one
 * token can be ranked against each other. Shared state read here is _prepositionQuestions, keyed
 * by preposition text, and modifier-to-noun agreement counts when ScoreModifierAgreement reaches
 * 55.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace SpellChecker
{
    public partial class SpellCheckService
    {
        /// <summary>
        /// Drops the adjective and numeral readings of a token that also has one of the
        /// comparison-form adverb readings. It does not drop them when a noun within two positions
        /// on either side agrees with one of those readings.
        /// </summary>
        private bool TryPreferStandaloneAdverbOverUnattachedAdjectiveFast(
    FastDisambiguationTokenInfo[] info,
    int index,
    out List<WordMetadata> selected)
        {
            selected = null;

            FastDisambiguationTokenInfo item = info[index];
            // Both the adjective and the adverb flags must be set, so the token is really split
            // between the two parts of speech.
            if (item == null || !item.HasAdjective || !item.HasAdverb || item.Analyses == null)
                return false;

            bool hasStandaloneAdverb =
                item.Analyses.Where(IsStandaloneAdverbialComparisonForm).Any();

            if (!hasStandaloneAdverb)
                return false;

            // Comparison forms are excluded from the removal set, so a reading tagged both
            // adjective and comparison form survives with the adverb readings.
            List<WordMetadata> adjectives =
                item.Analyses
                    .Where(a => (IsAdjective(a) || IsNumeralLike(a)) &&
                                !IsStandaloneAdverbialComparisonForm(a))
                    .ToList();

            if (adjectives.Count == 0)
                return false;

            // Jei kaimyninis daiktavardis tikrai iš dešinės arba kairės suderina šį būdvardį,
            // paliekame būdvardį. Tokiu atveju tinka IZLAIDYTAS / DIDELIS VAIKAS.
            if (HasAgreementHeadForAnyAnalysisFast(info, index, adjectives, 2))
                return false;

            // Kept readings are those not in the adjectives list, so adverb and any other readings
            // stay.
            selected = item.Analyses
                .Where(a => !adjectives.Contains(a))
                .ToList();

            // Fails unless something was removed and something kept. For example, with 3 analyses
            // of which 1 is in adjectives, 2 are kept and the method returns true.
            return selected.Count > 0 && selected.Count < item.Analyses.Count;
        }

        /// <summary>
        /// Matches a reading purely by its Fnr code against five listed values. A null reading is
        /// never matched.
        /// </summary>
        private static bool IsStandaloneAdverbialComparisonForm(WordMetadata analysis)
        {
            if (analysis == null)
                return false;

            // ligiau, daugiau, mažiau, geriau, blogiau.
            return analysis.Fnr == 1208 ||
                   analysis.Fnr == 1209 ||
                   analysis.Fnr == 1212 ||
                   analysis.Fnr == 515 ||   // geriau
                   analysis.Fnr == 522;     // blogiau
        }

        /// <summary>
        /// Looks for any noun-like neighbour that agrees with any of the given modifiers. It scans
        /// leftward first and then rightward, returning on the first hit. Null or boundary tokens
        /// end a direction, and punctuation is skipped without ending it. A word that neither
        /// matches nor passes CanPassThroughNominalMaterialFast also ends that direction.
        /// </summary>
        private bool HasAgreementHeadForAnyAnalysisFast(
            FastDisambiguationTokenInfo[] info,
            int index,
            List<WordMetadata> modifiers,
            int window)
        {
            if (info == null || modifiers == null || modifiers.Count == 0)
                return false;

            // The window counts positions, punctuation included. For example, index 5 with window
            // 2 checks 4 and 3 on the left and 6 and 7 on the right, clamped to the array ends.
            int first = Math.Max(0, index - window);
            int last = Math.Min(info.Length - 1, index + window);

            // Į kairę leidžiame būdvardinius jungtukus tipo „didelis ir faktas“.
            for (int i = index - 1; i >= first; i--)
            {
                FastDisambiguationTokenInfo node = info[i];
                if (node == null || node.IsBoundary)
                    break;

                if (!node.IsWord)
                    continue;

                if (NodeHasMatchingNounForAnyModifierFast(node, modifiers))
                    return true;

                if (!CanPassThroughNominalMaterialFast(node))
                    break;
            }

            // Į dešinę leidžiame IZLAIDYTAS GA MENEVIS, DIDELIS IR MALONUS.
            for (int i = index + 1; i <= last; i++)
            {
                FastDisambiguationTokenInfo node = info[i];
                if (node == null || node.IsBoundary)
                    break;

                if (!node.IsWord)
                    continue;

                if (NodeHasMatchingNounForAnyModifierFast(node, modifiers))
                    return true;

                if (!CanPassThroughNominalMaterialFast(node))
                    break;
            }

            return false;
        }

        /// <summary>
        /// True as soon as any pair of a non-null modifier and a noun-like reading of the node
        /// scores 55 or more in ScoreModifierAgreement. The nested loops stop at the first such
        /// pair.
        /// </summary>
        private bool NodeHasMatchingNounForAnyModifierFast(
            FastDisambiguationTokenInfo node,
            List<WordMetadata> modifiers)
        {
            if (node == null || node.Analyses == null || modifiers == null)
                return false;

            foreach (WordMetadata modifier in modifiers)
            {
                if (modifier == null)
                    continue;

                foreach (WordMetadata noun in node.Analyses.Where(IsNounLike))
                {
                    if (ScoreModifierAgreement(modifier, noun) >= 55)
                        return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Removes adverb readings that IsPredicativeKaipAdjectiveForm accepts when
        /// HasPredicativeCarrierForKaipFormFast finds nothing around the token. The token's other
        /// readings are left untouched.
        /// </summary>
        private bool TrySuppressPredicativeKaipWithoutCarrierFast(
    FastDisambiguationTokenInfo[] info,
    int index,
    out List<WordMetadata> selected)
        {
            selected = null;

            FastDisambiguationTokenInfo item = info[index];
            if (item == null || !item.HasAdjective || !item.HasAdverb)
                return false;

            bool hasPredicativeKaipForm = item.Analyses.Any(a =>
                IsAdverbLike(a) &&
                IsPredicativeKaipAdjectiveForm(a));

            if (!hasPredicativeKaipForm)
                return false;

            if (HasPredicativeCarrierForKaipFormFast(info, index))
                return false;

            // Keeps a reading unless it meets both tests used at the start of this method, which
            // mirrors that check by De Morgan's law.
            selected = item.Analyses
                .Where(a => !IsAdverbLike(a) || !IsPredicativeKaipAdjectiveForm(a))
                .ToList();

            return selected.Count > 0 && selected.Count < item.Analyses.Count;
        }

        /// <summary>
        /// Counts as a carrier in three cases. The first is a preceding word "kaip", or "kaip"
        /// followed by "ir" just before the token, compared by exact string equality. The second is
        /// any token within four places on either side with a būti-verb or verbal-adjective
        /// reading. The third is an infinitive, which counts only to the right.
        /// </summary>
        private bool HasPredicativeCarrierForKaipFormFast(
            FastDisambiguationTokenInfo[] info,
            int index)
        {
            // Tikram „kaip raidė“/palyginimui šalia leidžiame prašalyvio konstrukciją.
            if (index > 0)
            {
                FastDisambiguationTokenInfo before = info[index - 1];

                if (before != null &&
                    before.IsWord &&
                    before.Text == "kaip")
                {
                    return true;
                }

                if (before != null &&
                    before.IsWord &&
                    before.Text == "ir" &&
                    index > 1)
                {
                    FastDisambiguationTokenInfo before2 = info[index - 2];

                    if (before2 != null &&
                        before2.IsWord &&
                        before2.Text == "kaip")
                    {
                        return true;
                    }
                }
            }

            // For example, index 2 gives the window 0 to 6, and the token itself is skipped in the
            // loop.
            int first = Math.Max(0, index - 4);
            int last = Math.Min(info.Length - 1, index + 4);

            for (int i = first; i <= last; i++)
            {
                if (i == index)
                    continue;

                FastDisambiguationTokenInfo node = info[i];
                // Boundary tokens are skipped here rather than ending the scan, so the ±4 window
                // can reach past them.
                if (node == null || node.IsBoundary)
                    continue;

                if (node.Analyses.Any(IsButiVerb))
                    return true;

                if (node.Analyses.Any(IsVerbalAdjectiveLike))
                    return true;

                if (i > index && node.Analyses.Any(IsInfinitive))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Removes finite-verb readings when context marks the token as something other than a
        /// predicate. The flag useFiniteVerb decides this, and true means the finite readings are
        /// removed. The token must keep at least one non-finite reading.
        /// </summary>
        private bool TrySelectFiniteHomonymAnalysisFast(
    FastDisambiguationTokenInfo[] info,
    int index,
    out List<WordMetadata> selected)
        {
            selected = null;

            FastDisambiguationTokenInfo item = info[index];
            if (item == null || !item.HasFinite)
                return false;

            // hasNonFiniteAnalysis is true when some analysis is not a finite verb, so there is an
            // alternative to keep. Without one, removing finite readings would empty the set.
            bool hasNonFiniteAnalysis =
                item.Analyses.Any(a => !IsFiniteVerb(a));

            if (!hasNonFiniteAnalysis)
                return false;

            bool useFiniteVerb = false;

            // Laiko prieveiksmiai dažnai tinka kaip finitiniai,
            // bet: Tik ANKSČIAU KALBĖJO—išsprūdo.
            if (item.Text == "vėliau" ||
                item.Text == "anksčiau" ||
                item.Text == "tuomet" ||
                item.Text == "tada")
            {
                // This is the only assignment that can leave the flag false. It runs before the
                // later checks, which only ever set the flag to true, so any of those checks
                // overrides it.
                useFiniteVerb = HasReliableFinitePredicateNearbyFast(info, index);
            }

            // Apatiniai FOMOS prieveiksmio nenaikiname tik padavaliu kaip PASIKARTOJO,
            // nes tikras sakinio dalyvis gali turėti pats savo pasyvų/refleksyvų kandidatą.
            if (item.Text == "metu")
            {
                // For "metu" a successful fixed temporal selection is returned directly, without
                // the final non-empty and shorter-list check.
                if (TrySelectFixedTemporalAnalysisFast(info, index, out List<WordMetadata> timeTemporalAnalyses))
                {
                    selected = timeTemporalAnalyses;
                    return true;
                }
            }

            // The preposition result both sets the flag and decides which question list is used
            // for the completed-object test.
            int prepIndex = FindNearestPrepositionToLeftFast(info, index);
            if (prepIndex >= 0 && _prepositionQuestions.TryGetValue(info[prepIndex].Text ?? "", out string[] questions))
            {
                // If an object answering one of the preposition's questions already appears
                // between the preposition and this token, the phrase counts as closed and the flag
                // is left alone.
                if (HasCompletedPrepositionObjectBetweenFast(info, prepIndex, index, questions))
                {
                    // būflos su objektu praėjo: pora tikrai nebevaldys.
                }
                else
                {
                    useFiniteVerb = true;
                }
            }
            else if (prepIndex >= 0)
            {
                // A preposition found to the left whose text has no entry in _prepositionQuestions
                // sets the flag with no object check.
                useFiniteVerb = true;
            }

            // Genityvinis dalyvinis būdvardis prieš BŪTOJO KARTĄ / APIMTĮ VELTUI
            // nepaneigia šių fiksuotų laiko junginių.
            if (HasPrecedingAgreeingGenitiveAdjectiveFast(info, index))
                useFiniteVerb = true;

            if (!useFiniteVerb)
                return false;

            // Everything except finite-verb readings is kept. The earlier check that a non-finite
            // reading exists guarantees the list is not empty.
            selected = item.Analyses
                .Where(a => !IsFiniteVerb(a))
                .ToList();

            return selected.Count > 0 && selected.Count < item.Analyses.Count;
        }


        /// <summary>
        /// True when the token has a genitive noun-like reading (Linksnis 2) and the directly
        /// preceding token is a word with an adjective reading that AdjectiveMatchesNoun accepts
        /// for it. It looks at one position only, so punctuation between the two words makes it
        /// fail. Index 0 has no predecessor and returns false.
        /// </summary>
        private bool HasPrecedingAgreeingGenitiveAdjectiveFast(
            FastDisambiguationTokenInfo[] info,
            int index)
        {
            if (info == null ||
                index <= 0 ||
                index >= info.Length)
            {
                return false;
            }

            FastDisambiguationTokenInfo current = info[index];

            if (current == null ||
                current.Analyses == null)
            {
                return false;
            }

            List<WordMetadata> genitiveNouns =
                current.Analyses
                    .Where(a => IsNounLike(a) && a.Linksnis == 2)
                    .ToList();

            if (genitiveNouns.Count == 0)
            {
                return false;
            }

            FastDisambiguationTokenInfo previous = info[index - 1];

            if (previous == null ||
                !previous.IsWord ||
                previous.Analyses == null)
            {
                return false;
            }

            foreach (WordMetadata noun in genitiveNouns)
            {
                foreach (WordMetadata adjective in
                    previous.Analyses.Where(IsAdjective))
                {
                    if (AdjectiveMatchesNoun(
                            adjective,
                            noun,
                            requireNominative: true,
                            requireCaseAcceptable: true))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Searches five positions each way, ignoring boundaries, for another token with a finite
        /// reading. It returns true if that reading either has a subject found by
        /// FindSubjectForVerbFast or has a form that allows an implicit subject.
        /// </summary>
        private bool HasReliableFinitePredicateNearbyFast(
            FastDisambiguationTokenInfo[] info,
            int index)
        {
            int first = Math.Max(0, index - 5);
            int last = Math.Min(info.Length - 1, index + 5);

            for (int i = first; i <= last; i++)
            {
                if (i == index)
                    continue;

                FastDisambiguationTokenInfo candidate = info[i];
                if (candidate == null || !candidate.HasFinite)
                    continue;

                foreach (WordMetadata verb in candidate.Analyses.Where(IsFiniteVerb))
                {
                    if (FindSubjectForVerbFast(info, i, verb) >= 0)
                        return true;

                    if (AllowsImplicitSubjectByForm(verb))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the index of a token that can act as subject for the verb reading, or -1 if none
        /// is found. It checks left neighbours first, so a left match wins even when a right match
        /// is closer. Each direction covers up to four positions. For example, a verb at 6 tries 5,
        /// 4, 3, 2 and then 7 to 10.
        /// </summary>
        private int FindSubjectForVerbFast(
            FastDisambiguationTokenInfo[] info,
            int verbIndex,
            WordMetadata verb)
        {
            int first = Math.Max(0, verbIndex - 4);
            int last = Math.Min(info.Length - 1, verbIndex + 4);

            // When the verb allows a genitive subject, a genitive subject candidate is accepted
            // even if VerbMatchesSubject fails.
            bool genitiveSubjectRole = AllowsGenitiveSubjectVerb(verb);

            for (int i = verbIndex - 1; i >= first; i--)
            {
                // The crossing test runs before the candidate test, so a token that cannot be
                // crossed is never accepted as subject either.
                if (!CanCrossForSubjectSearchFast(info[i]))
                    break;

                if (info[i].Analyses.Any(a => IsPotentialSubject(a) && VerbMatchesSubject(verb, a)) ||
                    (genitiveSubjectRole &&
                     info[i].Analyses.Any(IsGenitiveSubjectCandidate)))
                {
                    return i;
                }
            }

            for (int i = verbIndex + 1; i <= last; i++)
            {
                if (!CanCrossForSubjectSearchFast(info[i]))
                    break;

                if (info[i].Analyses.Any(a => IsPotentialSubject(a) && VerbMatchesSubject(verb, a)) ||
                    (genitiveSubjectRole &&
                     info[i].Analyses.Any(IsGenitiveSubjectCandidate)))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Keeps one modifier reading of a token that has a verbal-adjective modifier reading,
        /// choosing the reading that best agrees with a noun up to 24 positions to the right. Each
        /// pair that passes the 55 agreement threshold gets a useful score. The winner must reach
        /// 100.
        /// </summary>
        private bool TrySelectPreposedModifierAnalysisFast(
    FastDisambiguationTokenInfo[] info,
    int index,
    out List<WordMetadata> selected)
        {
            selected = null;

            FastDisambiguationTokenInfo item = info[index];
            if (item == null || !item.HasAdjective)
                return false;

            // Prašalyvis savo skyryba atskiria būdvardinį analizės variantą
            // nuo dalyvio formos GĘSĖLĘ. Jo negalima naikinti kaip prieveiksmio.
            if (item.Analyses.Any(IsPadalyvisLike))
                return false;

            List<WordMetadata> modifierAnalyses = item.Analyses
                .Where(a => IsAdjective(a) || IsNumeralLike(a))
                .ToList();

            // Because both counts must be at most one, this exits only when the token has a single
            // analysis overall. One modifier reading among three analyses still goes on.
            if (modifierAnalyses.Count <= 1 && item.Analyses.Count <= 1)
                return false;

            if (!modifierAnalyses.Any(IsVerbalAdjectiveLike))
                return false;

            WordMetadata bestModifier = null;
            int bestScore = int.MinValue;

            int prepIndex = FindNearestPrepositionToLeftFast(info, index);

            string prepText = null;
            string[] questions = null;

            if (prepIndex >= 0)
            {
                prepText = info[prepIndex].Text ?? "";
                // When the text has no entry, TryGetValue leaves questions null, so the
                // preposition bonus below cannot apply.
                _prepositionQuestions.TryGetValue(prepText, out questions);
            }

            int last = Math.Min(info.Length - 1, index + 24);

            for (int i = index + 1; i <= last; i++)
            {
                FastDisambiguationTokenInfo right = info[i];

                if (right == null || right.IsBoundary)
                    break;

                if (!right.IsWord)
                    continue;

                // BETARPIS GANYKLOS... yra vieno sakinio dalis.
                // Toliau vadintis DAUGELIS VISI nebėra tas pats padaliukas,
                // bet per jungtį dalyvis vis dar gali surišti į daiktavardį.
                if (_prepositionQuestions.ContainsKey(right.Text ?? ""))
                {
                    // A preposition to the right has its phrase skipped. The scan jumps to the
                    // object or comma index, and the loop increment moves past it. A result of -1
                    // ends the scan.
                    int after = SkipPrepositionPhraseFast(info, i);

                    if (after <= i)
                        break;

                    i = after;
                    continue;
                }

                // A word that can only be a finite verb ends the search for a head.
                if (right.HasFinite &&
                    !right.HasNoun &&
                    !right.HasVerbalAdjective)
                {
                    break;
                }

                // Words without a noun reading are not scored and may only be passed over.
                if (!right.HasNoun)
                {
                    if (!CanPassThroughNominalMaterialFast(right))
                        break;

                    continue;
                }

                foreach (WordMetadata modifier in modifierAnalyses)
                {
                    foreach (WordMetadata noun in right.Analyses.Where(IsNounLike))
                    {
                        int score = ScoreModifierAgreement(modifier, noun);
                        if (score < 55)
                            continue;

                        int distance = i - index;
                        // The distance penalty is capped at 20 × 3 = 60. For example, agreement 70
                        // at distance 2 gives 64, which fails alone but becomes 174 with the +110
                        // preposition bonus.
                        int useful = score - Math.Min(distance, 20) * 3;

                        if (questions != null && CanAnswerAnyQuestion(noun, questions))
                        {
                            useful += 110;
                        }
                        else if (prepIndex < 0)
                        {
                            // The +95 bonus applies only when there is no preposition to the left
                            // at all, to a nominative or "kas" noun paired with a verbal-adjective
                            // modifier.
                            if (noun.Linksnis == 1 || HasQuestion(noun, "kas"))
                            {
                                if (IsVerbalAdjectiveLike(modifier))
                                    useful += 95;
                            }
                        }

                        // A genitive noun followed within six positions by a non-genitive nominal
                        // loses 50, which favours that later noun as the head.
                        if (IsGenitiveNominal(noun) &&
                            HasNonGenitiveNominalToRightFast(info, i, 6))
                        {
                            useful -= 50;
                        }

                        // Strict comparison keeps the first pair reaching the top score, in
                        // modifier-list order and then noun order.
                        if (useful > bestScore)
                        {
                            bestScore = useful;
                            bestModifier = modifier;
                        }
                    }
                }

                // A token with a noun reading that reaches this point always passes, so the scan
                // goes on and later nouns can still win.
                if (!CanPassThroughNominalMaterialFast(right))
                    break;
            }

            if (bestModifier == null || bestScore < 100)
                return false;

            // Keeps the winning reading and any reading SameMorphAnalysis treats as equal to it,
            // together with every non-modifier reading. The other adjective and numeral readings
            // are dropped.
            selected = item.Analyses
                .Where(a => SameMorphAnalysis(a, bestModifier) || !modifierAnalyses.Contains(a))
                .ToList();

            return selected.Count > 0 && selected.Count < item.Analyses.Count;
        }

        /// <summary>
        /// True if a noun-like non-genitive reading appears within window positions to the right.
        /// It stops at a boundary, at a preposition listed in _prepositionQuestions, or at a word
        /// that cannot be passed.
        /// </summary>
        private bool HasNonGenitiveNominalToRightFast(
            FastDisambiguationTokenInfo[] info,
            int index,
            int window)
        {
            int last = Math.Min(info.Length - 1, index + window);

            for (int i = index + 1; i <= last; i++)
            {
                FastDisambiguationTokenInfo node = info[i];
                if (node == null || node.IsBoundary)
                    break;

                if (!node.IsWord)
                    continue;

                if (_prepositionQuestions.ContainsKey(node.Text ?? ""))
                    break;

                if (node.Analyses.Any(a => IsNounLike(a) && !IsGenitiveNominal(a)))
                    return true;

                if (!CanPassThroughNominalMaterialFast(node))
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns the index of the preposition's object, meaning the first noun-like reading that
        /// answers one of its questions, or of a comma, within six positions. It returns -1 when
        /// the text is not a listed preposition or nothing is found.
        /// </summary>
        private int SkipPrepositionPhraseFast(
            FastDisambiguationTokenInfo[] info,
            int prepIndex)
        {
            string prepText = info[prepIndex].Text ?? "";

            if (!_prepositionQuestions.TryGetValue(prepText, out string[] questions))
                return -1;

            int last = Math.Min(info.Length - 1, prepIndex + 6);

            for (int i = prepIndex + 1; i <= last; i++)
            {
                FastDisambiguationTokenInfo node = info[i];

                if (node == null || node.IsBoundary)
                    break;

                if (!node.IsWord)
                {
                    // Returning the comma index lets the caller resume scanning just after the
                    // comma.
                    if (node.IsComma)
                        return i;

                    continue;
                }

                if (node.Analyses.Any(a => IsNounLike(a) && CanAnswerAnyQuestion(a, questions)))
                    return i;

                if (!CanPassThroughNominalMaterialFast(node))
                    break;
            }

            return -1;
        }

        /// <summary>
        /// True whenever FindNearestPrepositionToLeftFast reports any index, whatever lies between
        /// that preposition and the token.
        /// </summary>
        private bool IsInsidePrepositionalPhraseFast(
            FastDisambiguationTokenInfo[] info,
            int index)
        {
            return FindNearestPrepositionToLeftFast(info, index) >= 0;
        }

        /// <summary>
        /// Skips null and non-word tokens and returns -1 when no word lies to the left.
        /// </summary>
        private static int PreviousWordIndexFast(
            FastDisambiguationTokenInfo[] info,
            int index)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (info[i] != null && info[i].IsWord)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Decides whether a nominal-phrase scan may continue past a token. A non-word passes only
        /// if it is a comma. Particles and coordinators pass before the preposition test, so text
        /// listed as both still passes. A finite-only word stops the scan. Any other word passes if
        /// it has a noun, adjective, adverb or verbal-adjective reading, or no analyses at all.
        /// </summary>
        private bool CanPassThroughNominalMaterialFast(FastDisambiguationTokenInfo item)
        {
            if (item == null)
                return false;

            if (!item.IsWord)
                return item.IsComma;

            if (item.IsBoundary)
                return false;

            if (IsNominalInsertionParticleText(item.Text ?? "") ||
                IsCoordinatingTokenText(item.Text ?? ""))
            {
                return true;
            }

            if (_prepositionQuestions.ContainsKey(item.Text ?? ""))
                return false;

            if (item.HasFinite &&
                !item.HasNoun &&
                !item.HasVerbalAdjective)
            {
                return false;
            }

            return item.HasNoun ||
                   item.HasAdjective ||
                   item.HasAdverb ||
                   item.HasVerbalAdjective ||
                   item.Analyses.Count == 0;
        }

        /// <summary>
        /// Decides whether the subject search may cross a token. It checks prepositions before
        /// particles and coordinators, unlike CanPassThroughNominalMaterialFast. Only a finite
        /// reading with neither a noun nor an adverb reading blocks it, and any other word,
        /// adjectives included, can be crossed.
        /// </summary>
        private bool CanCrossForSubjectSearchFast(FastDisambiguationTokenInfo item)
        {
            if (item == null || item.IsBoundary)
                return false;

            if (!item.IsWord)
                return item.IsComma;

            if (_prepositionQuestions.ContainsKey(item.Text ?? ""))
                return false;

            if (IsNominalInsertionParticleText(item.Text ?? "") ||
                IsCoordinatingTokenText(item.Text ?? ""))
            {
                return true;
            }

            if (item.HasFinite && !item.HasNoun && !item.HasAdverb)
                return false;

            return true;
        }

        /// <summary>
        /// True when readings fall into at least two of seven part-of-speech groups. With fewer
        /// groups it is also true when they differ in case, gender, number or conjugation, since
        /// anonymous types compare by property values in Distinct. For example, a nominative and a
        /// genitive noun reading give one group but two signatures, so the result is true.
        /// </summary>
        private static bool HasUsefulAmbiguityForSentenceDisambiguation(List<WordMetadata> analyses)
        {
            if (analyses == null || analyses.Count <= 1)
                return false;

            bool hasFiniteVerb = analyses.Any(IsFiniteVerb);
            bool hasNoun = analyses.Any(IsNounLike);
            bool hasAdjective = analyses.Any(IsAdjective);
            bool hasAdverb = analyses.Any(IsAdverbLike);
            bool hasPreposition = analyses.Any(IsPrepositionWord);
            bool hasInfinitive = analyses.Any(IsInfinitive);
            bool hasPadalyvis = analyses.Any(IsPadalyvisLike);

            int categoryCount = 0;
            if (hasFiniteVerb) categoryCount++;
            if (hasNoun) categoryCount++;
            if (hasAdjective) categoryCount++;
            if (hasAdverb) categoryCount++;
            if (hasPreposition) categoryCount++;
            if (hasInfinitive) categoryCount++;
            if (hasPadalyvis) categoryCount++;

            if (categoryCount >= 2)
                return true;

            var distinctMorphSignatures = analyses
                .Select(a => new
                {
                    a.Linksnis,
                    a.Gim,
                    a.Dgs,
                    a.Asmenuote
                })
                .Distinct()
                .Count();

            return distinctMorphSignatures > 1;
        }

        /// <summary>
        /// Sums the contributions of every category the analysis belongs to. The category tests do
        /// not exclude one another, so a reading that is both noun-like and adjective gets both
        /// parts. Invalid input scores 0.
        /// </summary>
        private int ScoreAnalysisChoice(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int index,
            WordMetadata analysis)
        {
            if (tokens == null ||
                analysesByToken == null ||
                analysis == null ||
                index < 0 ||
                index >= tokens.Count)
            {
                return 0;
            }

            string word = NormalizeTokenText(tokens[index]);
            int score = 0;

            if (analysis.IsExactMatch)
                score += 2;

            if (analysis.IsCaseAcceptable)
                score += 2;

            // Preposition scoring applies either by the reading's tag or by the token text being a
            // listed preposition.
            if (IsPrepositionWord(analysis) || _prepositionQuestions.ContainsKey(word))
                score += ScorePrepositionLikeAnalysis(tokens, analysesByToken, index, analysis);

            if (IsFiniteVerb(analysis))
                score += ScoreFiniteVerbAnalysis(tokens, analysesByToken, index, analysis);

            if (IsInfinitive(analysis))
                score += 15;

            if (IsPadalyvisLike(analysis))
                score += 20;

            if (IsAdverbLike(analysis))
                score += ScoreAdverbLikeAnalysis(tokens, analysesByToken, index, analysis);

            if (IsNounLike(analysis))
                score += ScoreNounLikeAnalysis(tokens, analysesByToken, index, analysis);

            if (IsAdjective(analysis) || IsNumeralLike(analysis))
                score += ScoreModifierLikeAnalysis(tokens, analysesByToken, index, analysis);

            if (IsConnectorOrParticleAnalysis(word, analysis))
                score += 60;

            return score;
        }
        /// <summary>
        /// Starts at 30 and adjusts for context. For example, an alternative non-verb reading (-45)
        /// plus a matching subject (+125) three positions away (-12) gives 98. A pronoun subject
        /// adds 35 more.
        /// </summary>
        private int ScoreFiniteVerbAnalysis(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int index,
            WordMetadata verb)
        {
            int score = 30;
            string word = NormalizeTokenText(tokens[index]);

            if (HasAlternativeNonVerbReading(analysesByToken, index))
                score -= 45;

            if (LooksLikeFixedTemporalExpression(tokens, analysesByToken, index))
                score -= 220;

            if (IsTemporalAdverbialTokenLike(tokens, analysesByToken, index))
                score -= 90;

            if (IsInsidePrepositionalPhrase(tokens, analysesByToken, index))
                score -= 120;

            var subjectCandidate = FindBestSubjectForVerbChoice(tokens, analysesByToken, index, verb);

            if (subjectCandidate != null)
            {
                if (VerbMatchesSubject(verb, subjectCandidate.Analysis))
                {
                    score += 125;
                }
                else
                {
                    bool genitiveSubjectMatch =
                        AllowsGenitiveSubjectVerb(verb) &&
                        IsGenitiveSubjectCandidate(subjectCandidate.Analysis);

                    if (genitiveSubjectMatch)
                        score += 80;
                    else
                        score -= 70;
                }

                // The distance penalty is capped at 8 × 4 = 32.
                score -= Math.Min(Math.Abs(index - subjectCandidate.Index), 8) * 4;

                if (IsPronounText(NormalizeTokenText(tokens[subjectCandidate.Index])))
                    score += 35;
            }
            else if (AllowsImplicitSubjectByForm(verb))
            {
                // -ant, -ką, -dama% dažnai turi sakinyje paslėptą papildinį,
                // ypač su „pat“: pats žinodamas.
                score += 35;
            }
            else
            {
                score -= 45;
            }

            if (HasStrongerFinitePredicateNearby(tokens, analysesByToken, index, verb))
                score -= 90;

            // For these two words an alternative non-verb reading costs a further 80 on top of the
            // earlier 45, 125 in all.
            if (word == "vėliau" || word == "metu")
            {
                if (HasAlternativeNonVerbReading(analysesByToken, index))
                    score -= 80;
            }

            return score;
        }
        /// <summary>
        /// Starts at 40 and adds bonuses for fixed temporal use, preposition objects, genitive
        /// before a head, subject role, and agreeing modifiers to the left. A case-5 or "kuo"
        /// reading of "metu" in a fixed temporal expression can gain 170 + 60.
        /// </summary>
        private int ScoreNounLikeAnalysis(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int index,
            WordMetadata noun)
        {
            int score = 40;
            string word = NormalizeTokenText(tokens[index]);

            if (LooksLikeFixedTemporalExpression(tokens, analysesByToken, index))
            {
                if (noun.Linksnis == 5 || HasQuestion(noun, "kuo"))
                    score += 170;
            }

            if (IsPrepositionObjectByLeftPreposition(tokens, analysesByToken, index, noun))
                score += 120;

            if (IsGenitiveNominal(noun) &&
                HasNominalHeadToRight(tokens, analysesByToken, index, 8))
            {
                score += 90;
            }

            if (noun.Linksnis == 1 || HasQuestion(noun, "kas"))
            {
                if (HasFinitePredicateNearbyForSubject(tokens, analysesByToken, index))
                    score += 75;
            }

            if (HasMatchingModifierToLeft(tokens, analysesByToken, index, noun, 5))
                score += 65;

            // Pvz. KANDŲS DIENOS: būdvardinė dalyvinė forma veliavo į dešinę
            // derinama su daiktavardžiu KANDŲS DIENOS pagal giminę,
            // skaičių ir nominatyvą.
            if (HasMatchingPredicateLikeModifierToLeft(
                    tokens,
                    analysesByToken,
                    index,
                    noun,
                    20))
            {
                score += 120;
            }

            if (word == "metu")
            {
                if (noun.Linksnis == 5 || HasQuestion(noun, "kuo"))
                    score += 60;
            }

            if (IsLikelyPunctuationOnlyNeighbor(tokens, index))
                score -= 5;

            return score;
        }

        /// <summary>
        /// Verbal-adjective readings start 10 points above plain ones. An agreement head within 18
        /// positions adds its score only when that score is positive. An adverb-like modifier loses
        /// 40.
        /// </summary>
        private int ScoreModifierLikeAnalysis(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int index,
            WordMetadata modifier)
        {
            int score = IsVerbalAdjectiveLike(modifier) ? 45 : 35;

            int headScore = FindBestAgreementHeadScore(
                tokens,
                analysesByToken,
                index,
                modifier,
                18);

            if (headScore > 0)
                score += headScore;

            if (IsAdverbLike(modifier))
                score -= 40;

            return score;
        }

        /// <summary>
        /// Starts at 55. For example, "vėliau" as the first token, temporal, with a finite
        /// predicate near it, scores 55 + 65 + 55 + 12 + 55 = 242 before the kaip check.
        /// </summary>
        private int ScoreAdverbLikeAnalysis(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int index,
            WordMetadata adverb)
        {
            int score = 55;
            string word = NormalizeTokenText(tokens[index]);

            if (IsTemporalAdverbialTokenLike(tokens, analysesByToken, index))
                score += 65;

            if (HasFinitePredicateNearby(tokens, analysesByToken, index, 5))
                score += 55;

            if (index == 0)
                score += 12;

            // Turiniai laiko/morfologiniai prieveiksmiai tinka net prieš 'į'
            // dėl pažangos „vėliau į Prūsų žemes“
            if (word == "vėliau" || word == "anksčiau" || word == "tuomet" || word == "tada")
                score += 55;

            // KAIP raidė/kaip forma į priekį sujungia dalyviniai plokštelėti
            // JO BÜTIMAS PING—KAIP IŠ MÚSŲ
            if (IsPredicativeKaipAdjectiveForm(adverb) &&
                !HasPredicativeCarrierForKaipForm(tokens, analysesByToken, index))
            {
                score -= 160;
            }

            return score;
        }

        /// <summary>
        /// The single Fnr and Id exclusion is tested first, because its Fnr is also one of the
        /// accepted codes. Null is never accepted.
        /// </summary>
        private static bool IsPredicativeKaipAdjectiveForm(WordMetadata a)
        {
            if (a == null)
                return false;

            // ATSIGIRTI kaip prieveiksmis yra leistina ir politiška.
            if (a.Fnr == 1238 && a.Id == 76183)
                return false;

            return a.Fnr == 1236 ||   // kaip: piestas, plikas, durims, smalsims
                   a.Fnr == 1238 ||   // kaip: blizgantis, kurianis
                   a.Fnr == 600;      // lygintinio laipsnio -iau% kaip: raudoniau
        }

        /// <summary>
        /// Counts as a carrier any token within four positions, skipping hard boundaries, that has
        /// a būti-verb or verbal-adjective reading. An adjective reading counts too when it is at
        /// most two positions away. No "kaip" neighbour or infinitive test is made here.
        /// </summary>
        private bool HasPredicativeCarrierForKaipForm(
            List<ContextToken> tokens,
            List<List<WordMetadata>> analysesByToken,
            int index)
        {
            int first = Math.Max(0, index - 4);
            int last = Math.Min(tokens.Count - 1, index + 4);

            for (int i = first; i <= last; i++)
            {
                if (i == index)
                    continue;

                ContextToken token = tokens[i];
                if (token == null || IsHardBoundaryToken(token))
                    continue;

                List<WordMetadata> analyses = GetAnalysesAt(analysesByToken, i);

                if (analyses.Any(IsButiVerb) || analyses.Any(IsVerbalAdjectiveLike))
                    return true;

                if (analyses.Any(IsAdjective) && Math.Abs(i - index) <= 2)
                    return true;
            }

            return false;
        }
    }
}
