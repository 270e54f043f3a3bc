/*
 * Sends grammar-check and verification prompts to the Claude Messages endpoint and returns the
 * text of each reply. The public entry points share one path: CheckParagraphs removes duplicates
 * and packs paragraphs, CheckPack and VerifyBatch hand a send function to AiEngineHelpers, and
 * that function runs RequestWithRetry, then SendChat, then SendChatCore, which builds the JSON
 * body, posts it and extracts the first text block. When a 400 reply mentions temperature or
 * prefill, the model is recorded in one of two shared per-model caches, and the body is rebuilt
 * without that field and resent. ValidateAsync uses the same body builder and caches, but sends
 * one small asynchronous request. All state is static and shared across threads: the HttpClient,
 * both caches and EndpointOverride.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    /// <summary>
    /// Anthropic Claude Messages API client (https://docs.anthropic.com/claude/reference/messages_post).
    /// </summary>
    public static class ClaudeGrammarClient
    {
        private const string DefaultEndpoint = "https://api.anthropic.com/v1/messages";
        /// <summary>
        /// Sent as the anthropic-version header on every request, on both the validation path and
        /// the checking path.
        /// </summary>
        private const string AnthropicVersion = "2023-06-01";
        /// <summary>
        /// Output token budget for grammar and verify calls; ValidateAsync passes 8 instead, so its
        /// check reply stays tiny.
        /// </summary>
        private const int MaxResponseTokens = 4096;

        /// <summary>
        /// System prompt for VerifyBatch. It demands one JSON object whose results array holds id,
        /// reason, error and suggestions for each item, and AiEngineHelpers.ParseVerifyResults
        /// receives that reply. Because a system prompt is present, these calls also send the "{"
        /// prefill unless the model is cached as rejecting it.
        /// </summary>
        private const string VerifySystemPrompt =
            "Tu esi patyręs lietuvių kalbos redaktorius. Lokalus kalbos tikrintuvas pažymėjo žodžius kaip GALIMAI klaidingus, bet jis gali klysti (ypač dėl linksnių, derinimo ir valdymo). Gausi sąrašą: kiekvienas įrašas turi sakinį, kuriame tikrinamas žodis pažymėtas «šitaip», ir lokalaus tikrintuvo siūlymus (jie gali būti nesąmoningi).\n"
            + "Kiekvienam įrašui nuspręsk, ar pažymėtas žodis ŠIAME sakinyje TIKRAI netaisyklingas.\n"
            + "TAISYKLĖS: (1) Jei žodis taisyklingas arba galimos kelios vienodai teisingos formos (pvz. \"turima omenyje\" ir \"turimas omenyje\") – error=false. (2) Jei abejoji – error=false. (3) Jei klaida – pasiūlyk 1–3 TO PAČIO žodžio (ta pati šaknis) taisyklingas formas; NIEKADA nesiūlyk sinonimo, kito žodžio ar kelių žodžių iš karto (išimtis – neteisingas prielinksnis / jungtukas ar žodis, kuris tikrai rašomas kaip du žodžiai). (4) Prieš atsakydamas pakeisk žodį pirmu pasiūlymu ir įsitikink, kad visas sakinys tampa visiškai taisyklingas; jei ne – error=false. (5) Nesiūlyk to paties žodžio be pakeitimo. (6) Išlaikyk didžiąsias / mažąsias raides.\n"
            + "Atsakyk TIK vienu JSON objektu: {\"results\":[{\"id\":<įrašo numeris>,\"reason\":\"<iki 12 žodžių>\",\"error\":true|false,\"suggestions\":[\"...\"]}]}. Kiekvienam įrašui – lygiai vienas rezultatas; jei error=false, suggestions palik tuščią.";

        /// <summary>
        /// One client is shared by every request and created once at type initialization, so the
        /// TLS setting in CreateHttpClient is applied before the first call.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        // Per-model capability cache. Models that rejected the `temperature` or
        // assistant-prefill field are remembered here for the rest of the session.
        // Keys are the Claude model id; matching is case-insensitive.
        private static readonly ConcurrentDictionary<string, bool> TemperatureUnsupported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written only by LearnFromRejection and read by UsesPrefill; entries are only ever set to
        /// true and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> PrefillUnsupported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Optional override for the Anthropic /v1/messages endpoint URL. Null/blank
        /// uses the default.
        /// </summary>
        public static string EndpointOverride { get; set; }

        private static string Endpoint
        {
            // Read on every request, so a changed override takes effect from the next call; a
            // whitespace-only value counts as unset.
            get { return string.IsNullOrWhiteSpace(EndpointOverride) ? DefaultEndpoint : EndpointOverride; }
        }

        private static HttpClient CreateHttpClient()
        {
            try
            {
                // ORs TLS 1.2 into the process-wide allowed protocols and keeps any already
                // enabled; if this throws, the failure is swallowed and the client is still
                // created.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            // When this timeout expires, the request raises TaskCanceledException while the
            // caller's token is not cancelled; SendChatCore maps that case to status 408.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        // ---- temperature rejection learning ------------------------------

        private static bool IsTemperatureRejection(int statusCode, string message)
        {
            // Only a 400 counts as a field rejection; 401, 429, 529 and other codes return false,
            // so they never trigger the learned resend.
            if (statusCode != 400)
            {
                return false;
            }

            // A null message is treated as empty and gives false; the match is a case-insensitive
            // substring test, so any message containing "Temperature" qualifies.
            return (message ?? "").IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- assistant-prefill rejection learning ------------------------

        private static bool IsPrefillRejection(int statusCode, string message)
        {
            if (statusCode != 400)
            {
                return false;
            }

            // Same rule as the temperature test: a 400 whose message contains "prefill" in any
            // letter case.
            return (message ?? "").IndexOf("prefill", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Decides whether we should assistant-prefill "{". Off when there is no system
        /// prompt; otherwise we prefill unless we've learned the model rejects it.
        /// </summary>
        private static bool UsesPrefill(string model, string systemPrompt)
        {
            // No system prompt means no prefill, so ValidateAsync, which passes null, never sends
            // the assistant turn. SendChatCore calls this again after the response to decide
            // whether to put "{" back. A null model is looked up as empty.
            return !string.IsNullOrEmpty(systemPrompt) && !PrefillUnsupported.ContainsKey(model ?? "");
        }

        // ---- request building ---------------------------------------------

        /// <summary>
        /// Builds the JSON request body for Claude. Per-model knobs:
        /// <list type="bullet">
        /// <item>Omit <c>temperature</c> entirely on models we've seen reject it.</item>
        /// <item>Drop the assistant prefill ("{") on models we've learned reject it.</item>
        /// </list>
        /// </summary>
        private static string BuildRequestJson(string model, string systemPrompt, string userText, int maxTokens)
        {
            // Keys become the top-level JSON fields model, max_tokens, optional temperature,
            // optional system and messages.
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["model"] = model;
            request["max_tokens"] = maxTokens;
            // A null model is looked up as empty, matching how LearnFromRejection stores it;
            // temperature 0 goes out unless this model was cached as rejecting it.
            if (!TemperatureUnsupported.ContainsKey(model ?? ""))
            {
                request["temperature"] = 0;
            }

            if (!string.IsNullOrEmpty(systemPrompt))
            {
                // Added only when a prompt is given; validation requests carry no system field.
                request["system"] = systemPrompt;
            }

            List<object> messages = new List<object>();
            messages.Add(new Dictionary<string, object> { { "role", "user" }, { "content", userText } });
            if (UsesPrefill(model, systemPrompt))
            {
                // The assistant turn comes after the user turn, so the model continues from "{";
                // ExtractContent then prepends the "{" that the reply text leaves out.
                messages.Add(new Dictionary<string, object> { { "role", "assistant" }, { "content", "{" } });
            }
            request["messages"] = messages;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The serializer's default length cap would make Serialize throw on a large packed
            // request, so the cap is lifted to the maximum.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer.Serialize(request);
        }

        // ---- error translation --------------------------------------------

        private static string DescribeFailure(int statusCode, string serverMessage, string model)
        {
            // Maps the status to bilingual text via UiText.T. Cases 401 and 404 drop the server
            // text; 403, 429, 529 and the default case append it. The default case matters for
            // learning: a 400 becomes "Claude error (400). " plus the server text, and SendChat's
            // filter searches that text for temperature or prefill.
            switch (statusCode)
            {
                case 401:
                    return UiText.T(
                        "Neteisingas arba nebegaliojantis API raktas.",
                        "Invalid or expired API key.");
                case 403:
                    return UiText.T(
                        "Raktas neturi teisės naudotis šiuo modeliu ar paslauga. ",
                        "The key is not allowed to use this model or service. ")
                        + serverMessage;
                case 404:
                    return UiText.T(
                        "Modelis \"" + model + "\" nerastas arba neprieinamas su šiuo raktu.",
                        "Model \"" + model + "\" was not found or is not available with this key.");
                case 429:
                    return UiText.T(
                        "Viršytas užklausų limitas arba nepakanka lėšų (patikrinkite Anthropic sąskaitą / billing). ",
                        "Rate limit exceeded or insufficient funds (check your Anthropic billing). ")
                        + serverMessage;
                case 529:
                    return UiText.T(
                        "Claude serveriai šiuo metu perkrauti, bandykite vėliau. ",
                        "Claude servers are overloaded right now, try again later. ")
                        + serverMessage;
                default:
                    return UiText.T("Claude klaida (", "Claude error (")
                        + statusCode + "). " + serverMessage;
            }
        }

        // ---- API-key validation -------------------------------------------

        /// <summary>Validates the key and model with a minimal request.</summary>
        public static async Task<AiValidationResult> ValidateAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Įveskite API raktą.", "Enter the API key.") };
            }

            if (string.IsNullOrWhiteSpace(model))
            {
                // A blank model falls back to the catalogue default for Claude; DescribeFailure
                // names this resolved value on a 404.
                model = AiModelCatalog.DefaultModel(AiProvider.Claude);
            }

            try
            {
                // Counts learned resends, capped at two, so at most three requests go out, for
                // example one rejected for temperature and then one resent without it.
                int attempt = 0;
                while (true)
                {
                    // The body is rebuilt on each pass, so a field learned in the previous pass is
                    // left out.
                    string json = BuildRequestJson(
                        model.Trim(), null, "Atsakyk vienu žodžiu: OK", 8);

                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
                    {
                        // The key and model are trimmed here, so whitespace pasted around the key
                        // does not reach the header.
                        request.Headers.Add("x-api-key", apiKey.Trim());
                        request.Headers.Add("anthropic-version", AnthropicVersion);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                        {
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Any 2xx status counts as success; the body is not parsed.
                            if (response.IsSuccessStatusCode)
                            {
                                return new AiValidationResult { Ok = true, Message = UiText.T("Raktas ir modelis veikia.", "The key and model work.") };
                            }

                            // Error text is pulled from the body by the OpenAI client's shared
                            // extractor and fed to both learning and DescribeFailure.
                            string serverMessage = OpenAiGrammarClient.ExtractErrorMessage(body);

                            // Because of short-circuiting, LearnFromRejection is not called once
                            // attempt reaches 2, so no cache is written then. The cache key is the
                            // trimmed model, the same value BuildRequestJson looked up.
                            if (attempt < 2 && LearnFromRejection(model.Trim(), (int)response.StatusCode, serverMessage))
                            {
                                attempt++;
                                continue;
                            }

                            // ResolvedModel is left null here and on every other path of this
                            // method.
                            return new AiValidationResult
                            {
                                Ok = false,
                                Message = DescribeFailure((int)response.StatusCode, serverMessage, model)
                            };
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Covers both user cancellation and the 100-second client timeout, since both
                // raise TaskCanceledException.
                return new AiValidationResult { Ok = false, Message = UiText.T("Užklausa nutraukta arba baigėsi laikas. Patikrinkite interneto ryšį.", "The request was cancelled or timed out. Check your internet connection.") };
            }
            catch (HttpRequestException ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Nepavyko prisijungti prie Claude: ", "Could not connect to Claude: ") + ex.Message };
            }
            catch (Exception ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Klaida: ", "Error: ") + ex.Message };
            }
        }

        // ---- grammar checking ---------------------------------------------

        public static AiParagraphResult CheckParagraph(string text, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Runs the batch path with one paragraph; a null text is keyed and looked up as empty.
            Dictionary<string, AiParagraphResult> results = CheckParagraphs(new List<string> { text ?? "" }, apiKey, model, cancellationToken);
            AiParagraphResult result;
            if (!results.TryGetValue(text ?? "", out result))
            {
                // If the batch has no entry under that key, an empty result carrying the text is
                // returned instead of null.
                return new AiParagraphResult { Text = text ?? "" };
            }

            return result;
        }

        /// <summary>Checks many paragraphs by packing them into shared calls; every paragraph gets an entry back.</summary>
        public static Dictionary<string, AiParagraphResult> CheckParagraphs(IList<string> paragraphs, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Keys are ordinal, so paragraphs that differ only in letter case stay separate, while
            // exact duplicates share one entry and one check.
            Dictionary<string, AiParagraphResult> results = new Dictionary<string, AiParagraphResult>(StringComparer.Ordinal);
            foreach (string paragraph in paragraphs)
            {
                // Placeholder entries mean every paragraph gets a result even if no pack returns
                // one for it.
                if (!results.ContainsKey(paragraph ?? ""))
                {
                    results[paragraph ?? ""] = new AiParagraphResult { Text = paragraph ?? "" };
                }
            }

            // Packs are built from the distinct keys and limited by MaxPackLength; each pack goes
            // through one pipeline run.
            foreach (List<string> pack in OpenAiGrammarClient.PackParagraphs(results.Keys, OpenAiGrammarClient.MaxPackLength))
            {
                // Checked between packs, so a cancellation stops the loop before the next network
                // round.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (KeyValuePair<string, AiParagraphResult> item in CheckPack(pack, apiKey, model, cancellationToken))
                {
                    // Entries returned for a pack replace the placeholders with the same key.
                    results[item.Key] = item.Value;
                }
            }

            return results;
        }

        /// <summary>Checks one pack of paragraphs through the shared check pipeline.</summary>
        public static Dictionary<string, AiParagraphResult> CheckPack(IList<string> pack, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Local function that captures key, model and token, so the pipeline only supplies the
            // system prompt and user text.
            string Send(string systemPrompt, string userText)
                => RequestWithRetry(systemPrompt, userText, apiKey, model, cancellationToken);

            return AiEngineHelpers.RunCheckPack(pack, Send, cancellationToken);
        }

        /// <summary>Asks the model whether each borderline item is a real error.</summary>
        public static Dictionary<int, VerifyVerdict> VerifyBatch(IList<VerifyItem> items, string apiKey, string model, CancellationToken cancellationToken)
        {
            // A null or empty list returns an empty map without any request.
            if (items == null || items.Count == 0)
                return new Dictionary<int, VerifyVerdict>();

            string userText = AiEngineHelpers.BuildVerifyRequestText(items);
            // All items go out in one request; ParseVerifyResults maps the reply back onto the
            // given items.
            string json = RequestWithRetry(VerifySystemPrompt, userText, apiKey, model, cancellationToken);
            return AiEngineHelpers.ParseVerifyResults(json, items);
        }

        private static string RequestWithRetry(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            // There are two retry layers: AiEngineHelpers.RequestWithRetry wraps the whole
            // SendChat call, while SendChat itself resends only after learning a rejected field.
            return AiEngineHelpers.RequestWithRetry(
                () => SendChat(systemPrompt, userText, apiKey, model, cancellationToken), cancellationToken);
        }

        // ---- request/response shapes --------------------------------------

        /// <summary>
        /// Sends one request. Retries (at most twice) after learning that a sent
        /// field (e.g. <c>temperature</c>) is not supported by this model; the
        /// learned state is cached.
        /// </summary>
        private static string SendChat(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    return SendChatCore(systemPrompt, userText, apiKey, model, cancellationToken);
                }
                catch (AiException ex) when (retries < 2 && LearnFromRejection(model, ex.StatusCode, ex.Message))
                {
                    // The exception filter runs LearnFromRejection only while retries is below 2,
                    // so the cache is written before this body runs, and the next SendChatCore
                    // builds a body without the field. Other AiExceptions pass through unchanged
                    // to the outer retry layer.
                    retries++;
                    continue;
                }
            }
        }

        /// <summary>
        /// Temperature is checked first, so a message naming both flags only temperature; a later
        /// rejection can then flag prefill. Returns true whenever a rejection is recognised, even
        /// if the model was already flagged.
        /// </summary>
        private static bool LearnFromRejection(string model, int statusCode, string message)
        {
            if (IsTemperatureRejection(statusCode, message))
            {
                TemperatureUnsupported[model ?? ""] = true;
                return true;
            }

            if (IsPrefillRejection(statusCode, message))
            {
                PrefillUnsupported[model ?? ""] = true;
                return true;
            }

            return false;
        }

        private static string SendChatCore(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Uses the full response budget, unlike the 8-token validation request.
            string json = BuildRequestJson(model, systemPrompt, userText, MaxResponseTokens);

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
            {
                // The key and model are used as passed, without the trimming ValidateAsync
                // applies.
                request.Headers.Add("x-api-key", apiKey);
                request.Headers.Add("anthropic-version", AnthropicVersion);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                try
                {
                    // Blocks on the async call; GetAwaiter().GetResult() rethrows the original
                    // exception rather than an AggregateException, so the catch clauses below
                    // match.
                    using (HttpResponseMessage response = Http.SendAsync(request, cancellationToken).GetAwaiter().GetResult())
                    {
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            int status = (int)response.StatusCode;
                            // The message is DescribeFailure's translated text; SendChat's filter
                            // inspects that text for learned rejections.
                            AiException aiException = new AiException(status, DescribeFailure(status, OpenAiGrammarClient.ExtractErrorMessage(body), model));
                            // Only rate-limit (429) and overload (529) replies get a back-off
                            // hint, read from the response and body.
                            if (status == 429 || status == 529)
                            {
                                aiException.RetryAfter = OpenAiGrammarClient.ExtractRetryAfter(response, body);
                            }
                            throw aiException;
                        }

                        // Runs only for successful replies and before the content is extracted.
                        AiRuntime.NoteUsage(model, body);
                        // Recomputes the prefill choice from the current cache to decide whether
                        // to restore the "{".
                        return ExtractContent(body, UsesPrefill(model, systemPrompt));
                    }
                }
                catch (TaskCanceledException)
                {
                    // A cancellation requested by the caller is rethrown as is; otherwise the
                    // cancellation came from the client timeout and is reported as status 408.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }

                    throw new AiException(408, UiText.T("Claude užklausai baigėsi laikas.", "The Claude request timed out."));
                }
                catch (HttpRequestException ex)
                {
                    // Status 0 marks a connection failure, as AiException documents.
                    throw new AiException(0, UiText.T("Nepavyko prisijungti prie Claude: ", "Could not connect to Claude: ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// Assembles the text block from an Anthropic Messages response. Anthropic
        /// returns a <c>content</c> array of typed blocks; we want the first one with
        /// <c>type == "text"</c>. With assistant-prefill, the response text starts
        /// mid-JSON, so we prepend the "{" we forced.
        /// </summary>
        internal static string ExtractContent(string responseBody, bool prefillUsed)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;

            // A top-level JSON value that is not an object, or an object without content, yields
            // an empty string.
            Dictionary<string, object> response = serializer.DeserializeObject(responseBody) as Dictionary<string, object>;
            if (response == null || !response.ContainsKey("content"))
            {
                return "";
            }

            // The content value must be enumerable, such as a deserialized array; any other value
            // gives an empty string.
            System.Collections.IEnumerable content = response["content"] as System.Collections.IEnumerable;
            if (content == null)
            {
                return "";
            }

            // Skips blocks that are not objects, whose type is not "text" or that lack a text
            // field; only the first matching block is used and later ones are ignored.
            foreach (object block in content)
            {
                Dictionary<string, object> blockDict = block as Dictionary<string, object>;
                if (blockDict == null
                    || !blockDict.ContainsKey("type")
                    || Convert.ToString(blockDict["type"]) != "text"
                    || !blockDict.ContainsKey("text"))
                {
                    continue;
                }

                string text = Convert.ToString(blockDict["text"]);
                // With prefill, a reply text of "results":[]} becomes {"results":[]}, restoring a
                // complete JSON object.
                return prefillUsed ? ("{" + text) : text;
            }

            // When no text block is found, the result is an empty string even when prefill was
            // used.
            return "";
        }
    }
}
