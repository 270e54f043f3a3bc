namespace SpellChecker.Ai
{
    /// <summary>
    /// Per-provider defaults: the model used when the user has chosen none, and the provider's
    /// name as shown to the user.
    /// </summary>
    public static class AiModelCatalog
    {
        public static string DefaultModel(AiProvider provider)
        {
            switch (provider)
            {
                case AiProvider.Claude: return "claude-sonnet-5";
                case AiProvider.Gemini: return "gemini-3.7-flash";
                // LM Studio serves whatever the user has loaded; LmStudioGrammarClient.ResolveModel
                // replaces this with a loaded model when it is not one.
                case AiProvider.LmStudio: return "openai/gpt-oss-20b";
                default: return "gpt-6-luna";
            }
        }

        public static string DisplayName(AiProvider provider)
        {
            switch (provider)
            {
                case AiProvider.Claude: return "Claude";
                case AiProvider.Gemini: return "Gemini";
                case AiProvider.LmStudio: return "LM Studio";
                default: return "OpenAI";
            }
        }
    }
}
