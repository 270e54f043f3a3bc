/*
 * A single entry point that routes validation, pack checking and batch verification to the client
 * of the chosen provider, and gives each provider's pack size limit. Overloads without a provider
 * read AiSettingsStore.CurrentProvider at call time. The LmStudio client alone also receives a
 * base URL, taken from LmStudioBaseUrlOverride when that is set and from the stored settings
 * otherwise. Any provider value without its own case falls to the OpenAiGrammarClient branch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    public static class AiGrammarClient
    {
        // Gemini has a large context window; one request can cover many paragraphs or even a whole
        // document, which keeps free-tier/quota usage low.
        public const int GeminiMaxPackLength = 7000;

        // Local LM Studio models are smaller with a short context window, so the pack stays modest;
        // a paragraph that still does not fit is checked on its own.
        public const int LmStudioMaxPackLength = 2500;

        /// <summary>Overrides the LM Studio server address.</summary>
        public static string LmStudioBaseUrlOverride { get; set; }

        /// <summary>
        /// Resolved on each access, so a change to the override or to the stored setting applies to
        /// the next call.
        /// </summary>
        private static string LmStudioBaseUrl
        {
            get { return !string.IsNullOrWhiteSpace(LmStudioBaseUrlOverride) ? LmStudioBaseUrlOverride : AiSettingsStore.GetBaseUrl(AiProvider.LmStudio); }
        }

        /// <summary>
        /// Returns the character budget for one pack. Providers without a case of their own, OpenAi
        /// included, use OpenAiGrammarClient.MaxPackLength.
        /// </summary>
        public static int MaxPackLengthFor(AiProvider provider)
        {
            switch (provider)
            {
                case AiProvider.LmStudio: return LmStudioMaxPackLength;
                case AiProvider.Gemini: return GeminiMaxPackLength;
                default: return OpenAiGrammarClient.MaxPackLength;
            }
        }

        /// <summary>
        /// Reads the current provider on every access, so switching providers changes the limit
        /// immediately.
        /// </summary>
        public static int MaxPackLength { get { return MaxPackLengthFor(AiSettingsStore.CurrentProvider); } }

        /// <summary>
        /// Packing works the same way for every provider; only maxChars differs.
        /// </summary>
        public static List<List<string>> PackParagraphs(IEnumerable<string> paragraphs, int maxChars)
        {
            return OpenAiGrammarClient.PackParagraphs(paragraphs, maxChars);
        }

        public static Task<AiValidationResult> ValidateAsync(AiProvider provider, string apiKey, string model, CancellationToken cancellationToken)
        {
            return ValidateAsync(provider, apiKey, model, null, cancellationToken);
        }

        /// <summary>Validates the provider/model; for LM Studio a given base URL is used instead of the configured one.</summary>
        public static Task<AiValidationResult> ValidateAsync(AiProvider provider, string apiKey, string model, string baseUrl, CancellationToken cancellationToken)
        {
            switch (provider)
            {
                case AiProvider.LmStudio:
                    // A blank baseUrl falls back to the configured address. The baseUrl argument
                    // is not passed to the other providers.
                    return LmStudioGrammarClient.ValidateAsync(string.IsNullOrWhiteSpace(baseUrl) ? LmStudioBaseUrl : baseUrl, apiKey, model, cancellationToken);
                case AiProvider.Claude:
                    return ClaudeGrammarClient.ValidateAsync(apiKey, model, cancellationToken);
                case AiProvider.Gemini:
                    return GeminiGrammarClient.ValidateAsync(apiKey, model, cancellationToken);
                default:
                    return OpenAiGrammarClient.ValidateAsync(apiKey, model, cancellationToken);
            }
        }

        /// <summary>
        /// Uses the provider that is current at call time.
        /// </summary>
        public static Dictionary<string, AiParagraphResult> CheckPack(IList<string> pack, string apiKey, string model, CancellationToken cancellationToken)
        {
            return CheckPack(AiSettingsStore.CurrentProvider, pack, apiKey, model, cancellationToken);
        }

        public static Dictionary<string, AiParagraphResult> CheckPack(AiProvider provider, IList<string> pack, string apiKey, string model, CancellationToken cancellationToken)
        {
            switch (provider)
            {
                case AiProvider.LmStudio:
                    return LmStudioGrammarClient.CheckPack(LmStudioBaseUrl, pack, apiKey, model, cancellationToken);
                case AiProvider.Claude:
                    return ClaudeGrammarClient.CheckPack(pack, apiKey, model, cancellationToken);
                case AiProvider.Gemini:
                    return GeminiGrammarClient.CheckPack(pack, apiKey, model, cancellationToken);
                default:
                    return OpenAiGrammarClient.CheckPack(pack, apiKey, model, cancellationToken);
            }
        }

        /// <summary>
        /// Always routed by AiSettingsStore.CurrentProvider, since there is no overload that takes
        /// a provider.
        /// </summary>
        public static Dictionary<int, VerifyVerdict> VerifyBatch(IList<VerifyItem> items, string apiKey, string model, CancellationToken cancellationToken)
        {
            switch (AiSettingsStore.CurrentProvider)
            {
                case AiProvider.LmStudio:
                    return LmStudioGrammarClient.VerifyBatch(LmStudioBaseUrl, items, apiKey, model, cancellationToken);
                case AiProvider.Claude:
                    return ClaudeGrammarClient.VerifyBatch(items, apiKey, model, cancellationToken);
                case AiProvider.Gemini:
                    return GeminiGrammarClient.VerifyBatch(items, apiKey, model, cancellationToken);
                default:
                    return OpenAiGrammarClient.VerifyBatch(items, apiKey, model, cancellationToken);
            }
        }
    }
}
