using System.Collections.Generic;
using Word = Microsoft.Office.Interop.Word;

namespace LT_Spelling_1
{
    /// <summary>
    /// One issue shown in the checker pane: the wrong text, its suggestions and where the scan
    /// found it (snapshot offsets plus the paragraph's Word bounds), with the live Word range
    /// resolved on demand.
    /// </summary>
    public class SpellingIssue
    {
        public string WrongWord { get; set; }
        public List<string> Suggestions { get; set; } = new List<string>();
        public bool SuggestionsLoaded { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public int GlobalOccurrenceIndex { get; set; }
        public int ParagraphOccurrenceIndex { get; set; }
        public bool IsFirstInSentence { get; set; }
        public bool IsSoftCapitalized { get; set; }
        public bool IsWithinQuote { get; set; }
        public SpellChecker.WordContext WordContext { get; set; }
        public Word.Range IssueRange { get; set; }
        public int ParagraphId { get; set; }
        public int ParagraphWordStart { get; set; }
        public int ParagraphWordEnd { get; set; }
        public int ParagraphTextStart { get; set; }
        public int WordContentOffset { get; set; }

        // The first suggestion, or null when there is none.
        public string PrimarySuggestion
        {
            get { return Suggestions != null && Suggestions.Count > 0 ? Suggestions[0] : null; }
        }
    }
}
