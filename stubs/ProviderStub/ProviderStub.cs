// Stand-in for the outside servers the library calls, listening on 127.0.0.1 only:
// - the AI providers: OpenAI chat completions, Anthropic messages, Gemini interactions, and LM Studio's
//   local server (OpenAI-compatible chat completions and its REST model list);
// - the licence activation server, which refuses every activation (HTTP 409).
// Answers are computed from the text sent. Given a tab-separated file of wrong and right words, it reports
// each listed wrong word found in the text with its right form as the suggestion, and judges verify items
// by the same list; without a file it reports nothing. A request without the key it was started with gets
// the provider's authentication error.
// Run: mono ProviderStub.exe <port> <key> [words.tsv]; tests use ProviderStub.Start/Stop in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class ProviderStub
    {
        /// <summary>The one model LM Studio's model list shows as loaded, with its quantization.</summary>
        public const string LoadedModel = "stub-model";
        public const string LoadedQuantization = "Q4_K_M";

        private static readonly Regex WordPattern = new Regex(@"[\p{L}\p{N}]+");
        // One verify item as the library writes it: "[id] Sakinys: ..." then "    Žodis: word".
        private static readonly Regex VerifyItemPattern = new Regex(@"^\[(\d+)\] Sakinys: .*\n\s+Žodis: (.*)$", RegexOptions.Multiline);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _key;
        private readonly Dictionary<string, string> _words = new Dictionary<string, string>(StringComparer.Ordinal);

        private ProviderStub(string key, string wordsFile)
        {
            _key = key;
            if (!string.IsNullOrEmpty(wordsFile))
            {
                foreach (string line in File.ReadAllLines(wordsFile, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length >= 2 && parts[0].Trim().Length > 0)
                    {
                        _words[parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }
        }

        public static ProviderStub Start(int port, string key, string wordsFile)
        {
            ProviderStub stub = new ProviderStub(key, wordsFile);
            stub._listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            stub._listener.Start();
            new Thread(stub.Listen) { IsBackground = true }.Start();
            return stub;
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            Dictionary<string, object> json = null;
            // A body that is not a JSON object leaves json null and still gets status 200 with an
            // empty question, whereas the real APIs answer malformed JSON with a 400 error.
            try { json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body) as Dictionary<string, object>; } catch { }

            int status = 200;
            object reply;
            string bearer = "Bearer " + _key;
            if (path.EndsWith("/v1/messages"))
            {
                if (request.Headers["x-api-key"] != _key)
                {
                    status = 401;
                    reply = new Dictionary<string, object> { { "type", "error" }, { "error", new Dictionary<string, object> { { "type", "authentication_error" }, { "message", "invalid x-api-key" } } } };
                }
                else
                {
                    // The anthropic-version header is not checked here, though Anthropic's
                    // messages API rejects a request without it.
                    reply = AnthropicReply(json);
                }
            }
            else if (path.EndsWith("/interactions"))
            {
                if (request.Headers["x-goog-api-key"] != _key)
                {
                    status = 400;
                    reply = new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", 400 }, { "message", "API key not valid. Please pass a valid API key." }, { "status", "INVALID_ARGUMENT" } } } };
                }
                else
                {
                    string answer = Answer(Convert.ToString(Get(json, "input")));
                    reply = new Dictionary<string, object>
                    {
                        { "status", "completed" },
                        { "steps", new[] { new Dictionary<string, object> { { "type", "model_output" }, { "content", new[] { Text(answer) } } } } }
                    };
                }
            }
            else if (path.EndsWith("/chat/completions") || path.EndsWith("/api/v0/models"))
            {
                // OpenAI and LM Studio share the bearer key and the error shape.
                if (request.Headers["Authorization"] != bearer)
                {
                    status = 401;
                    reply = new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", "Incorrect API key provided." }, { "type", "invalid_request_error" }, { "code", "invalid_api_key" } } } };
                }
                else if (path.EndsWith("/api/v0/models"))
                {
                    // Only one model is listed, and each entry has fewer fields than LM Studio
                    // gives, with no publisher, arch, compatibility_type or max_context_length.
                    reply = new Dictionary<string, object>
                    {
                        { "object", "list" },
                        { "data", new[] { new Dictionary<string, object> { { "id", LoadedModel }, { "object", "model" }, { "type", "llm" }, { "quantization", LoadedQuantization }, { "state", "loaded" } } } }
                    };
                }
                else
                {
                    // Any model name, even a missing one, is echoed back, and a request with
                    // stream set still gets one whole JSON reply, whereas OpenAI rejects an
                    // unknown model and streams server-sent events when stream is true.
                    string answer = Answer(LastContent(json, "user"));
                    // The reply has no id, created or usage fields, all of which OpenAI's chat
                    // completion objects carry.
                    reply = new Dictionary<string, object>
                    {
                        { "object", "chat.completion" },
                        { "model", Get(json, "model") },
                        { "choices", new[] { new Dictionary<string, object> { { "index", 0 }, { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", answer } } }, { "finish_reason", "stop" } } } }
                    };
                }
            }
            else if (request.HttpMethod == "POST")
            {
                // Licence activation: always refused, in the body LicenseActivationClient reads.
                status = 409;
                reply = new Dictionary<string, object> { { "ok", false }, { "error", "The licence key is already activated on the allowed number of computers." } };
            }
            else
            {
                status = 404;
                reply = new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", "Not found: " + path } } } };
            }

            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object AnthropicReply(Dictionary<string, object> json)
        {
            string answer = Answer(LastContent(json, "user"));
            // With the assistant turn prefilled with "{", the reply continues after it.
            if (LastContent(json, "assistant") == "{" && answer.StartsWith("{"))
            {
                answer = answer.Substring(1);
            }
            // The message has no id, stop_sequence or usage, which Anthropic's message objects
            // always carry.
            return new Dictionary<string, object>
            {
                { "type", "message" },
                { "role", "assistant" },
                { "model", Get(json, "model") },
                { "content", new[] { Text(answer) } },
                { "stop_reason", "end_turn" }
            };
        }

        private static Dictionary<string, object> Text(string text)
        {
            return new Dictionary<string, object> { { "type", "text" }, { "text", text } };
        }

        private static object Get(Dictionary<string, object> json, string name)
        {
            return json != null && json.ContainsKey(name) ? json[name] : null;
        }

        private static string LastContent(Dictionary<string, object> json, string role)
        {
            string content = null;
            foreach (Dictionary<string, object> message in (Get(json, "messages") as object[] ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                if (Convert.ToString(Get(message, "role")) == role)
                {
                    content = Convert.ToString(Get(message, "content"));
                }
            }
            return content ?? "";
        }

        // A verify request is answered item by item; anything else is checked as text.
        private string Answer(string text)
        {
            MatchCollection items = VerifyItemPattern.Matches(text ?? "");
            if (items.Count > 0)
            {
                List<object> results = new List<object>();
                foreach (Match item in items)
                {
                    string right;
                    bool error = _words.TryGetValue(item.Groups[2].Value.Trim(), out right);
                    results.Add(new Dictionary<string, object>
                    {
                        { "id", int.Parse(item.Groups[1].Value) },
                        { "reason", error ? "listed misspelling" : "not listed" },
                        { "error", error },
                        { "suggestions", error ? new[] { right } : new string[0] }
                    });
                }
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "results", results } });
            }

            List<Match> words = WordPattern.Matches(text ?? "").Cast<Match>().ToList();
            List<object> issues = new List<object>();
            for (int i = 0; i < words.Count; i++)
            {
                string right;
                if (!_words.TryGetValue(words[i].Value, out right))
                {
                    continue;
                }
                // Context: up to two words either side, exactly as written.
                int from = words[Math.Max(0, i - 2)].Index;
                Match last = words[Math.Min(words.Count - 1, i + 2)];
                int sentenceStart = text.LastIndexOfAny(new[] { '.', '!', '?', '\n' }, Math.Max(0, words[i].Index - 1)) + 1;
                int sentenceEnd = text.IndexOfAny(new[] { '.', '!', '?', '\n' }, words[i].Index);
                string sentence = text.Substring(sentenceStart, (sentenceEnd < 0 ? text.Length : sentenceEnd + 1) - sentenceStart);
                int at = words[i].Index - sentenceStart;
                issues.Add(new Dictionary<string, object>
                {
                    { "word", words[i].Value },
                    { "context", text.Substring(from, last.Index + last.Length - from) },
                    { "reason", "listed misspelling" },
                    { "fixed_sentence", (sentence.Substring(0, at) + right + sentence.Substring(at + words[i].Length)).Trim() },
                    { "confidence", "high" },
                    { "suggestions", new[] { right } }
                });
            }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "issues", issues } });
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: ProviderStub.exe <port> <key> [words.tsv]");
                return 2;
            }
            ProviderStub.Start(port, args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine("ProviderStub listening on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
