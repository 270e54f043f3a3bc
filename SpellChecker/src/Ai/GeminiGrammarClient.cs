/*
 * Sends requests to the Gemini interactions endpoint and returns the model's reply text. It serves
 * three jobs: grammar-checking paragraph packs, verifying flagged words, and probing whether a key
 * and model work. CheckPack and VerifyBatch both go through RequestWithRetry, then SendChat, then
 * SendChatCore, and SendChatCore throws AiException on any failure. ValidateAsync has its own
 * async loop and turns every failure into an AiValidationResult instead of throwing.
 * BuildRequestJson reads two process-wide dictionaries that LearnFromRejection fills, so a field
 * rejection learned in one call shapes every later request for that model, whichever path sent it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    // Google Gemini Interactions API client. CheckPack sends one pack to the
    // grammar editor and parses its corrected-paragraph JSON; VerifyBatch runs
    // the second pass over flagged words; ValidateAsync checks the key and model.
    //
    // The model is chosen by the user, so the client does not hardcode which
    // fields a model accepts. A 4xx rejection whose message names "thinking" or
    // the JSON response format is remembered for the rest of the session, and
    // the request is rebuilt without that field and retried. Other errors are
    // explained to the user instead.
    public static class GeminiGrammarClient
    {
        private const string DefaultEndpoint = "https://generativelanguage.googleapis.com/v1beta/interactions";
        private const string ApiRevision = "2026-05-20";
        /// <summary>
        /// Output cap for CheckPack and VerifyBatch requests; the validation probe passes its own
        /// smaller limit of 512.
        /// </summary>
        private const int MaxResponseTokens = 8192;

        // Test hook: points the client at a different endpoint. When empty,
        // DefaultEndpoint is used.
        public static string EndpointOverride { get; set; }

        /// <summary>
        /// Resolved on every request, so changing EndpointOverride takes effect on the next call; a
        /// whitespace-only override counts as unset.
        /// </summary>
        private static string Endpoint
        {
            get { return string.IsNullOrWhiteSpace(EndpointOverride) ? DefaultEndpoint : EndpointOverride; }
        }

        /// <summary>
        /// The |= adds TLS 1.2 to the already enabled protocols without removing any, and a failure
        /// to change the setting is ignored. The 100-second timeout applies to every request; when
        /// it expires HttpClient raises TaskCanceledException, which both request paths catch and
        /// report.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            return new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        /// <summary>
        /// One shared client for all requests, created during static initialization, so the TLS
        /// setting is applied before the first send.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        // ---- auto-adaptation ----

        // Models on which the account rejected "thinking"; on them every later
        // request omits the field (re-learned on the next launch).
        private static readonly ConcurrentDictionary<string, bool> ThinkingUnsupported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Models on which the account rejected response_format / mime_type.
        private static readonly ConcurrentDictionary<string, bool> JsonFormatUnsupported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive substring test that returns on the first word found; a null message is
        /// treated as empty and matches nothing. For example, "Unknown field THINKING_LEVEL"
        /// matches "thinking".
        /// </summary>
        private static bool Mentions(string message, params string[] words)
        {
            foreach (string w in words)
            {
                if ((message ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // A 4xx rejection naming a field means "this model does not take it":
        // remember that for the session and let the caller retry without it.
        // Auth, not-found, timeout and quota errors are never learned from.
        private static bool LearnFromRejection(string model, int statusCode, string message)
        {
            // Only 4xx codes outside this list can teach anything. For example, 400 or 422 may be
            // learned from, while 429, 500 and 0 (no response) return false at once.
            if (statusCode < 400 || statusCode >= 500 || statusCode == 401 || statusCode == 403
                || statusCode == 404 || statusCode == 408 || statusCode == 429)
            {
                return false;
            }

            // A null model maps to "", the same key BuildRequestJson looks up, so the lookups stay
            // consistent.
            string key = model ?? "";
            // At most one field is learned per rejection, with thinking tried first. The
            // ContainsKey guards make a repeated rejection for an already learned field return
            // false, which ends the caller's retry loop instead of spinning. For example, a
            // message naming both thinking and mime_type first drops thinking; the retry then
            // drops the JSON format; a third rejection returns false.
            if (!ThinkingUnsupported.ContainsKey(key) && Mentions(message, "thinking"))
            {
                ThinkingUnsupported[key] = true;
                return true;
            }
            if (!JsonFormatUnsupported.ContainsKey(key) && Mentions(message, "response_format", "mime_type", "response_mime"))
            {
                JsonFormatUnsupported[key] = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the request body from the learned state at call time. thinking_level goes into
        /// generation_config, while response_format sits at the root and is sent only when jsonMode
        /// is set and the model has not rejected it.
        /// </summary>
        private static string BuildRequestJson(string model, string systemPrompt, string userText, int maxTokens, bool jsonMode)
        {
            var root = new Dictionary<string, object>();
            root["model"] = model;
            root["input"] = userText;
            // Opt out of server-side storage of the request.
            root["store"] = false;
            // Left out when null or empty, as in the validation probe, which passes null.
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                root["system_instruction"] = systemPrompt;
            }

            var genConfig = new Dictionary<string, object>();
            genConfig["max_output_tokens"] = maxTokens;
            // Omitted once a model is known to reject it.
            if (!ThinkingUnsupported.ContainsKey(model ?? ""))
            {
                genConfig["thinking_level"] = "low";
            }
            // The probe calls with jsonMode false, so it never sends response_format; only
            // SendChatCore asks for a JSON reply.
            if (jsonMode && !JsonFormatUnsupported.ContainsKey(model ?? ""))
            {
                root["response_format"] = new Dictionary<string, object>
                {
                    { "type", "text" },
                    { "mime_type", "application/json" }
                };
            }
            root["generation_config"] = genConfig;

            // The serializer's default length limit would make Serialize throw on large packs, so
            // it is lifted to int.MaxValue.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(root);
        }

        // Plain explanation of a rejected request for the user.
        private static string DescribeFailure(int statusCode, string serverMessage, string model)
        {
            // Most cases append the server's own message. Code 404 replaces it with the model
            // name, and any unlisted code, such as 500, falls to the default with its number
            // shown.
            switch (statusCode)
            {
                case 400:
                    return UiText.T("Gemini atmetė užklausą: ", "Gemini rejected the request: ") + serverMessage;
                case 401:
                case 403:
                    return UiText.T("Neteisingas arba nebegaliojantis API raktas (arba raktas neturi teisės). ",
                                    "Invalid or expired API key (or the key is not allowed). ") + serverMessage;
                case 404:
                    return UiText.T("Modelis \"" + model + "\" nerastas arba neprieinamas su šiuo raktu.",
                                    "Model \"" + model + "\" was not found or is not available with this key.");
                case 429:
                    return UiText.T("Viršytas užklausų limitas arba nepakanka lėšų (patikrinkite Google AI Studio billing). ",
                                    "Rate limit exceeded or insufficient funds (check your Google AI Studio billing). ") + serverMessage;
                case 503:
                    return UiText.T("Gemini serveriai šiuo metu perkrauti, bandykite vėliau. ",
                                    "Gemini servers are overloaded right now, try again later. ") + serverMessage;
                default:
                    return UiText.T("Gemini klaida (", "Gemini error (") + statusCode + "). " + serverMessage;
            }
        }

        /// <summary>
        /// The two helpers shown in this file both add these headers, so the key never travels in
        /// the URL.
        /// </summary>
        private static void AddHeaders(HttpRequestMessage request, string apiKey)
        {
            // Header auth, not ?key=. The Api-Revision pin keeps the response
            // shape this client parses stable.
            request.Headers.Add("x-goog-api-key", apiKey);
            request.Headers.Add("Api-Revision", ApiRevision);
        }

        /// <summary>
        /// Returns rather than throws for network, timeout and HTTP failures. A blank model falls
        /// back to the catalog default for Gemini, and the key and model are trimmed before use.
        /// </summary>
        public static async Task<AiValidationResult> ValidateAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Įveskite API raktą.", "Enter the API key.") };
            }
            if (string.IsNullOrWhiteSpace(model))
            {
                model = AiModelCatalog.DefaultModel(AiProvider.Gemini);
            }

            try
            {
                // The probe is retried field-less at most twice.
                for (int attempt = 0; ; attempt++)
                {
                    string requestJson = BuildRequestJson(model.Trim(), null, "Atsakyk vienu žodžiu: OK", 512, false);

                    using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
                    {
                        AddHeaders(request, apiKey.Trim());
                        request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                        using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                        {
                            // The body is read before the status check, because the error path
                            // needs it to extract the server's message; on success it is
                            // discarded.
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                return new AiValidationResult { Ok = true, Message = UiText.T("Raktas ir modelis veikia.", "The key and model work.") };
                            }
                            string msg = OpenAiGrammarClient.ExtractErrorMessage(body);
                            // LearnFromRejection runs only while attempts remain; once it returns
                            // false, or the limit is hit, the failure is described to the user.
                            if (attempt < 2 && LearnFromRejection(model.Trim(), (int)response.StatusCode, msg))
                            {
                                continue; // rejected field forgotten above: retry field-less
                            }
                            return new AiValidationResult { Ok = false, Message = DescribeFailure((int)response.StatusCode, msg, model) };
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // This catch covers both cancellation through the token and the HttpClient
                // timeout, which is why the message mentions both.
                return new AiValidationResult { Ok = false, Message = UiText.T("Užklausa nutraukta arba baigėsi laikas. Patikrinkite interneto ryšį.", "The request was cancelled or timed out. Check your internet connection.") };
            }
            catch (HttpRequestException ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Nepavyko prisijungti prie Gemini: ", "Could not connect to Gemini: ") + ex.Message };
            }
            catch (Exception ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Klaida: ", "Error: ") + ex.Message };
            }
        }

        public static Dictionary<string, AiParagraphResult> CheckPack(
            IList<string> pack,
            string apiKey,
            string model,
            CancellationToken cancellationToken)
        {
            // AiEngineHelpers supplies the system prompt and text for each call, so the pack
            // layout and parsing of the result live there. This client only sends the text and
            // returns the raw reply.
            return AiEngineHelpers.RunCheckPack(pack, (systemPromptArg, text) =>
                RequestWithRetry(systemPromptArg, text, apiKey, model, cancellationToken), cancellationToken);
        }

        // Second pass: asks the model which of the flagged words are actually
        // wrong in their sentence and how to correct them.
        public static Dictionary<int, VerifyVerdict> VerifyBatch(
            IList<VerifyItem> items,
            string apiKey,
            string model,
            CancellationToken cancellationToken)
        {
            // A null or empty list returns an empty result without any request.
            if (items == null || items.Count == 0)
            {
                return new Dictionary<int, VerifyVerdict>();
            }

            string requestText = AiEngineHelpers.BuildVerifyRequestText(items);

            // The prompt fixes the reply as one JSON object whose results carry id, reason, error
            // and suggestions; ParseVerifyResults maps those ids back to the items.
            string systemPrompt =
                "Tu esi patyręs lietuvių kalbos redaktorius. Lokalus kalbos tikrintuvas pažymėjo žodžius kaip GALIMAI klaidingus, bet jis gali klysti (ypač dėl linksnių, derinimo ir valdymo). Gausi sąrašą: kiekvienas įrašas turi sakinį, kuriame tikrinamas žodis pažymėtas «šitaip», ir lokalaus tikrintuvo siūlymus (jie gali būti nesąmoningi).\n" +
                "Kiekvienam įrašui nuspręsk, ar pažymėtas žodis ŠIAME sakinyje TIKRAI netaisyklingas.\n" +
                "TAISYKLĖS: (1) Jei žodis taisyklingas arba galimos kelios vienodai teisingos formos (pvz. \"turima omenyje\" ir \"turimas omenyje\") – error=false. (2) Jei abejoji – error=false. (3) Jei klaida – pasiūlyk 1–3 TO PAČIO žodžio (ta pati šaknis) taisyklingas formas; NIEKADA nesiūlyk sinonimo, kito žodžio ar kelių žodžių iš karto (išimtis – neteisingas prielinksnis / jungtukas ar žodis, kuris tikrai rašomas kaip du žodžiai). (4) Prieš atsakydamas pakeisk žodį pirmu pasiūlymu ir įsitikink, kad visas sakinys tampa visiškai taisyklingas; jei ne – error=false. (5) Nesiūlyk to paties žodžio be pakeitimo. (6) Išlaikyk didžiąsias / mažąsias raides.\n" +
                "Atsakyk TIK vienu JSON objektu: {\"results\":[{\"id\":<įrašo numeris>,\"reason\":\"<iki 12 žodžių>\",\"error\":true|false,\"suggestions\":[\"...\"]}]}. Kiekvienam įrašui – lygiai vienas rezultatas; jei error=false, suggestions palik tuščią.";

            string raw = RequestWithRetry(systemPrompt, requestText, apiKey, model, cancellationToken);
            return AiEngineHelpers.ParseVerifyResults(raw, items);
        }

        private static string RequestWithRetry(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            // The outer retry wraps all of SendChat, so every outer attempt repeats the full
            // field-adaptation loop with whatever was learned before.
            return AiEngineHelpers.RequestWithRetry(() => SendChat(systemPrompt, userText, apiKey, model, cancellationToken), cancellationToken);
        }

        private static string SendChat(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Adaptation loop: SendChatCore throws AiException carrying the HTTP
            // status and the server's own message, so a rejection that names a
            // rejected field is learned and the request retried without it.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return SendChatCore(systemPrompt, userText, apiKey, model, cancellationToken);
                }
                catch (AiException ex) when (attempt < 3 && LearnFromRejection(model, ex.StatusCode, ex.Message))
                {
                    // The rejected field is now omitted; try again.
                }
            }
        }

        // POST to the interactions endpoint with x-goog-api-key; the body names
        // the model and carries input/system_instruction/generation_config.
        private static string SendChatCore(string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            // Chat requests always ask for a JSON reply unless this model has already rejected
            // that format.
            string requestJson = BuildRequestJson(model, systemPrompt, userText, MaxResponseTokens, true);

            using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
            {
                AddHeaders(request, apiKey);
                request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                try
                {
                    // Blocking through GetAwaiter().GetResult() rethrows the original exception
                    // rather than an AggregateException, so the catch clauses below see
                    // TaskCanceledException and HttpRequestException directly.
                    HttpResponseMessage response = Http.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
                    using (response)
                    {
                        string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        if (!response.IsSuccessStatusCode)
                        {
                            int code = (int)response.StatusCode;
                            string msg = OpenAiGrammarClient.ExtractErrorMessage(responseBody);
                            // For 4xx codes outside the excluded set, the raw server message is
                            // kept so LearnFromRejection can search it for field names; every
                            // other code carries user-facing text. A 408 also keeps the raw text,
                            // but LearnFromRejection ignores that code.
                            AiException ex = new AiException(code,
                                (code >= 400 && code < 500 && code != 401 && code != 403 && code != 404 && code != 429)
                                    ? msg // other 4xx: raw message, SendChat adapts
                                    : DescribeFailure(code, msg, model),
                                false);
                            // RetryAfter is filled only for 429 and 503, the responses where the
                            // server may say how long to wait.
                            if (code == 429 || code == 503)
                            {
                                ex.RetryAfter = OpenAiGrammarClient.ExtractRetryAfter(response, responseBody);
                            }
                            throw ex;
                        }

                        // Usage is recorded only for successful responses, before the reply text
                        // is extracted.
                        AiRuntime.NoteUsage(model, responseBody);
                        return ExtractContent(responseBody);
                    }
                }
                catch (TaskCanceledException)
                {
                    // If the token is not cancelled, the cancellation came from the HttpClient
                    // timeout. It is reported as status 408, which LearnFromRejection never learns
                    // from. A real user cancellation is rethrown as-is.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        throw new AiException(408, UiText.T("Gemini užklausai baigėsi laikas.", "The Gemini request timed out."), false);
                    }
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    // Status 0 marks a failure with no HTTP response at all; being below 400, it
                    // is never learned from.
                    throw new AiException(0, UiText.T("Nepavyko prisijungti prie Gemini: ", "Could not connect to Gemini: ") + ex.Message, false);
                }
            }
        }

        // Concatenate the reply text from steps[] entries of type "model_output".
        internal static string ExtractContent(string responseBody)
        {
            // A root that is not a JSON object, or has no usable steps array, yields an empty
            // string instead of an exception.
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(responseBody) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("steps"))
            {
                return "";
            }
            IEnumerable steps = root["steps"] as IEnumerable;
            if (steps == null)
            {
                return "";
            }

            var builder = new StringBuilder();
            foreach (object entry in steps)
            {
                var step = entry as Dictionary<string, object>;
                // Steps of any other type are skipped, so only model output reaches the caller.
                if (step == null || !step.ContainsKey("type") || Convert.ToString(step["type"]) != "model_output")
                {
                    continue;
                }
                if (!step.ContainsKey("content"))
                {
                    continue;
                }
                IEnumerable content = step["content"] as IEnumerable;
                if (content == null)
                {
                    continue;
                }
                foreach (object item in content)
                {
                    var part = item as Dictionary<string, object>;
                    // A part without a type is accepted, while a part typed as anything but text
                    // is skipped. Text from all steps and parts is joined with no separator, so a
                    // JSON reply split across parts, such as "{\"results\":" and "[]}", comes back
                    // whole as "{\"results\":[]}".
                    if (part != null && part.ContainsKey("text") && (!part.ContainsKey("type") || Convert.ToString(part["type"]) == "text"))
                    {
                        builder.Append(Convert.ToString(part["text"]));
                    }
                }
            }

            return builder.ToString();
        }
    }
}
