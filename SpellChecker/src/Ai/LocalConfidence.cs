using System.Collections.Generic;

namespace SpellChecker.Ai
{
    /// <summary>
    /// Local-first AI verification: a deterministic 0–100 score for a single local
    /// spelling issue. Only issues whose confidence falls below
    /// <see cref="EscalationThreshold"/> are escalated to AI verification; the
    /// rest are kept as-is.
    /// </summary>
    public static class LocalConfidence
    {
        /// <summary>Issues below this confidence go to AI verification.</summary>
        public const int EscalationThreshold = 70;

        /// <summary>
        /// When the word is unknown to the dictionary and is capitalized mid-sentence,
        /// the confidence is capped here so it always escalates instead of being
        /// settled locally.
        /// </summary>
        private const int CapitalizedUnknownCeiling = 50;

        public static int Compute(string word, bool wordKnownToDictionary,
            IList<string> suggestions, bool capitalizedMidSentence)
        {
            // Null suggestions count as zero, so the always-escalate path also covers them.
            int count = suggestions == null ? 0 : suggestions.Count;
            if (count == 0)
            {
                // No candidates at all: always escalate.
                return 20;
            }

            // Dictionary-known words start low because the flag is then grammatical and less sure;
            // e.g. an unknown word with 1 suggestion at distance 1 gives 70+20+12=102, clamped to
            // 100.
            int confidence = wordKnownToDictionary ? 35 : 70;

            if (count <= 2)
            {
                confidence += 20;
            }
            else if (count <= 5)
            {
                confidence += 8;
            }
            else if (count <= 9)
            {
                confidence -= 8;
            }
            else
            {
                confidence -= 22;
            }

            if (!wordKnownToDictionary)
            {
                // Distance is measured to the first suggestion only, so suggestion order affects
                // the score.
                int distance = AiSuggestionRules.Levenshtein(word, suggestions[0]);
                if (distance <= 1)
                {
                    confidence += 12;
                }
                else if (distance == 2)
                {
                    confidence += 4;
                }
                else
                {
                    confidence -= 15;
                }

                if (capitalizedMidSentence && confidence > CapitalizedUnknownCeiling)
                {
                    // Mid-sentence capitals are often proper names, so the score stays below the
                    // 70 threshold and the issue always goes to AI review.
                    confidence = CapitalizedUnknownCeiling;
                }
            }

            // Worst case is 35-22=13 for known words, or 70-22-15=33 for unknown ones; the clamps
            // keep the score in 0–100 in any case.
            if (confidence < 0)
            {
                return 0;
            }

            return confidence > 100 ? 100 : confidence;
        }

        public static bool NeedsAiVerification(int confidence)
        {
            return confidence < EscalationThreshold;
        }
    }
}
