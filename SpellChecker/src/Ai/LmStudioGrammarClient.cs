using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpellChecker.Ai
{
    // LM Studio's local server: OpenAI-compatible chat completions under {base}/v1/chat/completions
    // (https://lmstudio.ai/docs/developer/openai-compat), and the model list of its REST API under
    // {base}/api/v0/models, which tells which models are loaded and their quantization. The prompts
    // and reply parsing are OpenAiGrammarClient's.
    public static class LmStudioGrammarClient
    {
        /// <summary>
        /// Local models can be slow, so the client waits longer than the cloud clients do.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        // Loaded models from the last model list read, in the server's order: id and quantization
        // ("" when the server gives none). Replaced whole on each read.
        private static volatile List<KeyValuePair<string, string>> _loadedModels = new List<KeyValuePair<string, string>>();

        // Set once the server rejects the json_schema response format; later requests then ask for
        // plain text and rely on the prompt's JSON instruction.
        private static volatile bool _schemaUnsupported;

        /// <summary>The reply mode requests are sent in; part of the cache key.</summary>
        public static string ReplyModeTag
        {
            get { return _schemaUnsupported ? "text" : "schema"; }
        }

        /// <summary>The quantization of a loaded model, or null when the model is not known to be loaded.</summary>
        public static string QuantizationFor(string model)
        {
            foreach (KeyValuePair<string, string> loaded in _loadedModels)
            {
                if (string.Equals(loaded.Key, (model ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return string.IsNullOrEmpty(loaded.Value) ? null : loaded.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The loaded model matching the given one (spelled as the server does), else the first
        /// loaded model; the model as given when no list has been read or none is loaded.
        /// </summary>
        public static string ResolveModel(string model)
        {
            List<KeyValuePair<string, string>> loaded = _loadedModels;
            foreach (KeyValuePair<string, string> entry in loaded)
            {
                if (string.Equals(entry.Key, (model ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Key;
                }
            }
            return loaded.Count > 0 ? loaded[0].Key : model;
        }

        /// <summary>
        /// Reads the server's model list. A failure keeps the list read before, so a server that is
        /// briefly away does not change the cache key.
        /// </summary>
        public static void RefreshBlocking(string baseUrl, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return;
            }
            try
            {
                RefreshAsync(baseUrl, apiKey, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        private static async Task RefreshAsync(string baseUrl, string apiKey, CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Root(baseUrl) + "/api/v0/models"))
            {
                AddAuthorization(request, apiKey);
                using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        int status = (int)response.StatusCode;
                        throw new AiException(status, DescribeFailure(status, OpenAiGrammarClient.ExtractErrorMessage(body), null));
                    }
                    Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body) as Dictionary<string, object>;
                    IEnumerable data = root != null && root.ContainsKey("data") ? root["data"] as IEnumerable : null;
                    List<KeyValuePair<string, string>> loaded = new List<KeyValuePair<string, string>>();
                    foreach (object item in data ?? new object[0])
                    {
                        Dictionary<string, object> entry = item as Dictionary<string, object>;
                        // Embedding models cannot answer chat requests; models on disk but not in
                        // memory would be loaded first, which the user decides in LM Studio.
                        if (entry == null || !entry.ContainsKey("id")
                            || (entry.ContainsKey("type") && Convert.ToString(entry["type"]) == "embeddings")
                            || (entry.ContainsKey("state") && Convert.ToString(entry["state"]) != "loaded"))
                        {
                            continue;
                        }
                        string quantization = entry.ContainsKey("quantization") ? Convert.ToString(entry["quantization"]) : "";
                        loaded.Add(new KeyValuePair<string, string>(Convert.ToString(entry["id"]), quantization ?? ""));
                    }
                    _loadedModels = loaded;
                }
            }
        }

        // The user may give the server address with or without the OpenAI-style "/v1" suffix.
        private static string Root(string baseUrl)
        {
            string root = (baseUrl ?? "").Trim().TrimEnd('/');
            if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            {
                root = root.Substring(0, root.Length - 3);
            }
            return root;
        }

        // LM Studio asks for a key only when its server requires authentication; the placeholder
        // key is sent as is and ignored by a server that does not.
        private static void AddAuthorization(HttpRequestMessage request, string apiKey)
        {
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
            }
        }

        private static string BuildRequestJson(string model, string systemPrompt, string userText, bool jsonMode, int? maxTokens)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["model"] = model;
            List<object> messages = new List<object>();
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                messages.Add(new Dictionary<string, object> { { "role", "system" }, { "content", systemPrompt } });
            }
            messages.Add(new Dictionary<string, object> { { "role", "user" }, { "content", userText } });
            body["messages"] = messages;
            body["temperature"] = 0;
            if (jsonMode && !_schemaUnsupported)
            {
                // LM Studio takes json_schema rather than OpenAI's json_object; any object is
                // allowed, the prompt names the fields.
                body["response_format"] = new Dictionary<string, object>
                {
                    { "type", "json_schema" },
                    { "json_schema", new Dictionary<string, object> { { "name", "reply" }, { "schema", new Dictionary<string, object> { { "type", "object" } } } } }
                };
            }
            if (maxTokens.HasValue)
            {
                body["max_tokens"] = maxTokens.Value;
            }
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body);
        }

        private static string DescribeFailure(int statusCode, string serverMessage, string model)
        {
            switch (statusCode)
            {
                case 401:
                case 403:
                    return UiText.T("LM Studio serveris atmetė API raktą. ", "The LM Studio server rejected the API key. ") + serverMessage;
                case 404:
                    return UiText.T("Modelis \"" + model + "\" neįkeltas LM Studio serveryje. ", "Model \"" + model + "\" is not loaded on the LM Studio server. ") + serverMessage;
                default:
                    return UiText.T("LM Studio klaida (", "LM Studio error (") + statusCode + "). " + serverMessage;
            }
        }

        /// <summary>Reads the model list and sends a one-word request to the resolved model.</summary>
        public static async Task<AiValidationResult> ValidateAsync(string baseUrl, string apiKey, string model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Įveskite LM Studio serverio adresą.", "Enter the LM Studio server address.") };
            }
            try
            {
                await RefreshAsync(baseUrl, apiKey, cancellationToken).ConfigureAwait(false);
                string resolved = ResolveModel(string.IsNullOrWhiteSpace(model) ? AiModelCatalog.DefaultModel(AiProvider.LmStudio) : model.Trim());
                string json = BuildRequestJson(resolved, null, "Atsakyk vienu žodžiu: OK", false, 8);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Root(baseUrl) + "/v1/chat/completions"))
                {
                    AddAuthorization(request, apiKey);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            return new AiValidationResult { Ok = true, Message = UiText.T("Serveris ir modelis veikia.", "The server and model work."), ResolvedModel = resolved };
                        }
                        return new AiValidationResult { Ok = false, Message = DescribeFailure((int)response.StatusCode, OpenAiGrammarClient.ExtractErrorMessage(body), resolved) };
                    }
                }
            }
            catch (AiException ex)
            {
                return new AiValidationResult { Ok = false, Message = ex.Message };
            }
            catch (TaskCanceledException)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Užklausa nutraukta arba baigėsi laikas.", "The request was cancelled or timed out.") };
            }
            catch (HttpRequestException ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Nepavyko prisijungti prie LM Studio: ", "Could not connect to LM Studio: ") + ex.Message };
            }
            catch (Exception ex)
            {
                return new AiValidationResult { Ok = false, Message = UiText.T("Klaida: ", "Error: ") + ex.Message };
            }
        }

        public static Dictionary<string, AiParagraphResult> CheckPack(string baseUrl, IList<string> pack, string apiKey, string model, CancellationToken cancellationToken)
        {
            return AiEngineHelpers.RunCheckPack(pack, (systemPrompt, text) => RequestWithRetry(baseUrl, systemPrompt, text, apiKey, model, cancellationToken), cancellationToken);
        }

        public static Dictionary<int, VerifyVerdict> VerifyBatch(string baseUrl, IList<VerifyItem> items, string apiKey, string model, CancellationToken cancellationToken)
        {
            if (items == null || items.Count == 0)
            {
                return new Dictionary<int, VerifyVerdict>();
            }
            string requestText = AiEngineHelpers.BuildVerifyRequestText(items);
            return AiEngineHelpers.ParseVerifyResults(RequestWithRetry(baseUrl, OpenAiGrammarClient.VerifyPrompt, requestText, apiKey, model, cancellationToken), items);
        }

        private static string RequestWithRetry(string baseUrl, string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            return AiEngineHelpers.RequestWithRetry(() => SendChat(baseUrl, systemPrompt, userText, apiKey, model, cancellationToken), cancellationToken);
        }

        private static string SendChat(string baseUrl, string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            try
            {
                return SendChatCore(baseUrl, systemPrompt, userText, apiKey, model, cancellationToken);
            }
            catch (AiException ex) when (ex.StatusCode == 400 && !_schemaUnsupported
                && (ex.Message.IndexOf("response_format", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("json_schema", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // A server or model without structured output: ask again for plain text.
                _schemaUnsupported = true;
                return SendChatCore(baseUrl, systemPrompt, userText, apiKey, model, cancellationToken);
            }
        }

        private static string SendChatCore(string baseUrl, string systemPrompt, string userText, string apiKey, string model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new AiException(0, UiText.T("Nenurodytas LM Studio serverio adresas.", "The LM Studio server address is not set."), true);
            }
            string json = BuildRequestJson(model, systemPrompt, userText, true, null);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Root(baseUrl) + "/v1/chat/completions"))
            {
                AddAuthorization(request, apiKey);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                try
                {
                    using (HttpResponseMessage response = Http.SendAsync(request, cancellationToken).GetAwaiter().GetResult())
                    {
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            int status = (int)response.StatusCode;
                            throw new AiException(status, DescribeFailure(status, OpenAiGrammarClient.ExtractErrorMessage(body), model));
                        }
                        AiRuntime.NoteUsage(model, body);
                        return OpenAiGrammarClient.ExtractContent(body);
                    }
                }
                catch (TaskCanceledException)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        throw new AiException(408, UiText.T("LM Studio užklausai baigėsi laikas.", "The LM Studio request timed out."));
                    }
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    throw new AiException(0, UiText.T("Nepavyko prisijungti prie LM Studio: ", "Could not connect to LM Studio: ") + ex.Message);
                }
            }
        }
    }
}
