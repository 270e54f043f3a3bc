/*
 * Holds the result of checking one input word: its status, match flags, position and quote flags,
 * context, morphology analyses and suggestions.
 */
using System.Collections.Generic;

namespace SpellChecker
{
    public class SpellCheckResponse
    {
        /// <summary>
        /// Both lists start empty rather than null, and Status stays EmptyInput until a caller sets
        /// it.
        /// </summary>
        public SpellCheckResponse()
        {
            MorphologyAnalyses = new List<WordMetadata>();
            Suggestions = new List<SuggestionResult>();
            Status = SpellCheckStatus.EmptyInput;
        }

        public string Input { get; set; }

        public SpellCheckStatus Status { get; set; }

        public bool HasExactLexiconMatch { get; set; }

        public bool HasMorphologyMatch { get; set; }

        public bool IsFirstInSentence;

        public bool SoftCapital;

        public bool IsWithinQuote;

        public WordContext WordContext;

        public List<WordMetadata> MorphologyAnalyses { get; set; }

        public List<SuggestionResult> Suggestions { get; set; }
    }
}
