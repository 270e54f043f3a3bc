using System.Collections.Generic;

using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    /// <summary>Borderline items sent to the verification pass per request.</summary>
    public sealed class VerifyItem
    {
        public int Id { get; set; }
        public string Sentence { get; set; }
        public string Word { get; set; }
        /// <summary>
        /// Sent only as hints; the prompt tells the model these may be nonsense.
        /// </summary>
        public List<string> LocalSuggestions { get; set; } = new List<string>();
    }

    /// <summary>The verdict for one borderline token: real error or not, plus same-root suggestions only.</summary>
    public sealed class VerifyVerdict
    {
        public bool IsError { get; set; }
        /// <summary>
        /// Empty when IsError is false, as the prompt asks.
        /// </summary>
        public List<string> Suggestions { get; set; } = new List<string>();
    }
}
